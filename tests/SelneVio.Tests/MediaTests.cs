using System.Buffers.Binary;

namespace SelneVio.Tests;

/// <summary>Call media between two SDK clients: prompts, recording, mute, RTP DTMF, stats, codec negotiation.</summary>
public sealed class MediaTests : IDisposable
{
    /// <summary>
    /// This frequency is used both to generate the tone and to detect it.
    /// </summary>
    private const int ToneHz = 1000;
    private readonly string _dir = Directory.CreateTempSubdirectory("selnevio-media-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(Codec.Pcmu)]
    [InlineData(Codec.G722)]
    [InlineData(Codec.Opus)]
    public async Task PromptPlayedByA_IsInBsRecording(Codec codec)
    {
        var media = new MediaOptions { Codecs = [codec] };
        await using var a = await SdkHarness.StartAsync("a", media);
        await using var b = await SdkHarness.StartAsync("b", media);
        var (callA, callB) = await a.ConnectAsync(b);
        await callB.StartRecordingAsync(Path.Combine(_dir, "b.wav"));
        var played = await callA.PlayAsync(WriteTone(0.6)).WaitAsync(SdkHarness.Timeout);
        // Gives the last tone packets time to reach B before its recording stops.
        await Task.Delay(200);
        var recording = await callB.StopRecordingAsync();
        Assert.Equal(PlaybackOutcome.Completed, played.Outcome);
        Assert.True(HasTone(RemoteChannel(recording)), $"No {ToneHz} Hz tone in B's recording over {codec}.");
        await callA.HangupAsync();
    }

    [Fact]
    public async Task MutedCaller_SendsSilence_UntilUnmuted()
    {
        var media = new MediaOptions { StatsInterval = TimeSpan.FromMilliseconds(100) };
        await using var a = await SdkHarness.StartAsync("a", media);
        await using var b = await SdkHarness.StartAsync("b", media);
        var (callA, callB) = await a.ConnectAsync(b);
        await callA.MuteAsync();
        // Looped, so the tone is still playing when A unmutes and B records again.
        var playing = callA.PlayAsync(WriteTone(0.2), new PlaybackOptions { Loop = true });
        var muted = await RecordAsync(callB, "muted.wav");
        await callA.UnmuteAsync();
        var unmuted = await RecordAsync(callB, "unmuted.wav");
        await callA.StopPlaybackAsync();
        Assert.Equal(PlaybackOutcome.Stopped, (await playing.WaitAsync(SdkHarness.Timeout)).Outcome);
        // RecordAsync waits 300 ms, about 4800 samples at 16 kHz. More than 3000 samples, all
        // under 100 in magnitude, counts as silence despite codec noise.
        Assert.True(muted.Length > 3000 && muted.All(sample => Math.Abs(sample) < 100), $"B heard something while A was muted ({muted.Length} samples).");
        Assert.True(HasTone(unmuted), "B did not hear the tone after A unmuted.");
        await callA.HangupAsync();
    }

    [Fact]
    public async Task RtpDtmf_ReachesPeer_AndStopsItsPrompt()
    {
        await using var a = await SdkHarness.StartAsync("a");
        await using var b = await SdkHarness.StartAsync("b");
        var (callA, callB) = await a.ConnectAsync(b);
        var digits = new List<DtmfEventArgs>();
        callB.DtmfReceived += (_, e) => { lock (digits) digits.Add(e); };
        // StopOnDtmf ends the prompt on the first digit, so the result carries '5' and not '#'.
        var playing = callB.PlayAsync(WriteTone(0.2), new PlaybackOptions { Loop = true, StopOnDtmf = true });
        await callA.SendDtmfAsync("5#", DtmfMode.RtpEvent);
        var result = await playing.WaitAsync(SdkHarness.Timeout);
        // The '#' arrives after the prompt has already stopped, so wait for both digits
        // separately.
        await SdkHarness.UntilAsync(() => { lock (digits) return digits.Count == 2; });
        Assert.Equal((PlaybackOutcome.Dtmf, (char?)'5'), (result.Outcome, result.Digit));
        Assert.Equal("5#", string.Concat(digits.Select(d => d.Digit)));
        // RFC 4733 events of 1200 units at telephone-event's 8 kHz clock last 150 ms.
        Assert.All(digits, d => Assert.Equal(150, d.DurationMilliseconds));
        await callA.HangupAsync();
    }

    [Fact]
    public async Task MediaStats_CountPacketsBothWays()
    {
        var media = new MediaOptions { Codecs = [Codec.Pcmu], StatsInterval = TimeSpan.FromMilliseconds(200) };
        await using var a = await SdkHarness.StartAsync("a", media);
        await using var b = await SdkHarness.StartAsync("b", media);
        // Subscribe before connecting so no early update is missed. More than 5 packets each way
        // shows media flows in both directions.
        var stats = SdkHarness.Next<MediaStatsEventArgs>(h => a.Client.MediaStatsUpdated += h, e => e.Stats.PacketsReceived > 5 && e.Stats.PacketsSent > 5);
        var (callA, _) = await a.ConnectAsync(b);
        var args = await stats;
        Assert.Equal(callA.CallId, args.CallId);
        Assert.True(args.Stats.BytesSent > 0 && args.Stats.BytesReceived > 0);
        Assert.Equal(Codec.Pcmu, args.Stats.Codec);
        Assert.Equal(0, args.Stats.PacketsLost);
        await callA.HangupAsync();
    }

    [Fact]
    public async Task NoCommonCodecOrSrtpWithoutTls_FailsTheCallAtBothEnds()
    {
        await using var a = await SdkHarness.StartAsync("a", new MediaOptions { Codecs = [Codec.Pcmu] });
        await using var b = await SdkHarness.StartAsync("b", new MediaOptions { Codecs = [Codec.Pcma] });
        var incoming = b.NextIncomingAsync();
        var callA = await a.Client.DialAsync(b.Uri);
        var callB = await incoming;
        // The callee's answer throws. The caller must still reach Failed and not hang in ringing.
        await Assert.ThrowsAsync<VoipNegotiationException>(() => callB.AcceptAsync());
        await callA.StateAsync(CallState.Failed);

        // Required SRTP on a UDP account: the answer fails before any media, and the caller still gets its final response.
        await using var c = await SdkHarness.StartAsync("c", new MediaOptions { Srtp = SrtpPolicy.Required });
        incoming = c.NextIncomingAsync();
        callA = await a.Client.DialAsync(c.Uri);
        var callC = await incoming;
        await Assert.ThrowsAsync<VoipConfigurationException>(() => callC.AcceptAsync());
        await callA.StateAsync(CallState.Failed);
    }

    /// <summary>Records the call until 15 more packets (300 ms) came in and returns the remote (right) channel.</summary>
    private async Task<short[]> RecordAsync(IVoipCall call, string name)
    {
        await call.StartRecordingAsync(Path.Combine(_dir, name));
        // A baseline count, so the wait is for 15 more packets than before.
        var start = call.Stats.PacketsReceived;
        await SdkHarness.UntilAsync(() => call.Stats.PacketsReceived >= start + 15);
        return RemoteChannel(await call.StopRecordingAsync());
    }

    /// <summary>A 48 kHz mono 16-bit WAV of a sine tone at ToneHz.</summary>
    private string WriteTone(double seconds)
    {
        var path = Path.Combine(_dir, $"tone-{Guid.NewGuid():N}.wav");
        // For example, 0.6 s gives 28800 samples.
        var samples = (int)(48000 * seconds);
        // A 44-byte RIFF header followed by 2 bytes per sample.
        var bytes = new byte[44 + samples * 2];
        "RIFF"u8.CopyTo(bytes); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 36 + samples * 2);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        // Format 1 is PCM; channel count 1.
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), 1);
        // The byte rate is 48000 samples times 2 bytes, which is 96000.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), 48000); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), 96000);
        // Block align is 2 bytes; bits per sample is 16.
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        "data"u8.CopyTo(bytes.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), samples * 2);
        for (var i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + i * 2), (short)(8000 * Math.Sin(2 * Math.PI * ToneHz * i / 48000)));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The right channel (the remote party) of a CallRecorder WAV: 16 kHz stereo 16-bit.</summary>
    private static short[] RemoteChannel(string path)
    {
        // Assumes the plain 44-byte header that CallRecorder writes.
        var bytes = File.ReadAllBytes(path).AsSpan(44);
        // Each stereo frame holds two 16-bit samples, 4 bytes in all.
        var samples = new short[bytes.Length / 4];
        // Offset 2 inside each frame selects the right channel.
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes[(i * 4 + 2)..]);
        return samples;
    }

    /// <summary>Whether some 50 ms block is loud and has most of its energy at ToneHz (Goertzel).</summary>
    private static bool HasTone(short[] samples)
    {
        // 800 samples at 16 kHz is 50 ms. That holds exactly 50 cycles of 1000 Hz, so the tone
        // lands on a Goertzel bin.
        const int block = 800;
        // 16000 is the recording's sample rate, not the 48 kHz of the prompt file.
        var coefficient = 2 * Math.Cos(2 * Math.PI * ToneHz / 16000.0);
        // A half-block hop, so a tone straddling a block boundary still fills some whole block.
        for (var start = 0; start + block <= samples.Length; start += block / 2)
        {
            double s1 = 0, s2 = 0, energy = 0;
            for (var i = start; i < start + block; i++)
            {
                (s1, s2) = (samples[i] + coefficient * s1 - s2, s1);
                energy += (double)samples[i] * samples[i];
            }
            var power = s1 * s1 + s2 * s2 - coefficient * s1 * s2;
            // A mean square above 1e6 means an RMS above 1000. For a pure tone on the bin, power
            // equals (block/2)·energy, so the ratio is 1. Above 0.7 means most of the energy is at
            // the tone.
            if (energy / block > 1000 * 1000 && power / (block / 2.0 * energy) > 0.7) return true;
        }
        return false;
    }
}
