using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using SelneVio.Sip.Sipsorcery;

namespace SelneVio.Tests;

/// <summary>The shared audio device (MediaOptions.SharedAudioDevice): local conference and device switch.</summary>
public sealed class ConferenceTests : IDisposable
{
    private static readonly MediaOptions Shared = new() { SharedAudioDevice = true };
    private readonly string _folder = Directory.CreateTempSubdirectory("selnevio-conference").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task MergedCallsHearEachOtherAndSplitTakesOneOut()
    {
        await using var a = await SdkHarness.StartAsync("a", Shared);
        await using var b = await SdkHarness.StartAsync("b");
        await using var c = await SdkHarness.StartAsync("c");
        var (ab, ba) = await a.ConnectAsync(b);
        var (ac, ca) = await a.ConnectAsync(c);

        await a.Client.MergeAsync(ab, ac);
        Assert.Equal(new HashSet<IVoipCall> { ab, ac }, a.Client.ConferenceCalls.ToHashSet());
        Assert.True(ab.IsInConference && ac.IsInConference);
        // A's device is silent, so a tone in C's recording came from B through A's mix.
        await ca.StartRecordingAsync(Path.Combine(_folder, "merged.wav"));
        await ba.PlayAsync(Tone(Path.Combine(_folder, "1000.wav"), 1000));
        Assert.True(ToneFrames(await ca.StopRecordingAsync(), 1000) >= 10);

        await a.Client.SplitAsync(ab);
        Assert.False(ab.IsInConference);
        // One call left is no conference; both calls go on, and C no longer hears B. A second tone keeps the
        // first one's tail, still on its way through A, out of the count.
        Assert.Empty(a.Client.ConferenceCalls);
        Assert.All(new[] { ab, ac }, call => Assert.Equal(CallState.Active, call.State));
        await ca.StartRecordingAsync(Path.Combine(_folder, "split.wav"));
        await ba.PlayAsync(Tone(Path.Combine(_folder, "1500.wav"), 1500));
        Assert.Equal(0, ToneFrames(await ca.StopRecordingAsync(), 1500));
    }

    [Fact]
    public async Task SeventhCallIsRefusedFromTheConference()
    {
        await using var a = await SdkHarness.StartAsync("a", Shared, maxConcurrentCalls: 7);
        await using var b = await SdkHarness.StartAsync("b", maxConcurrentCalls: 7);
        var calls = new List<IVoipCall>();
        for (var i = 0; i < 7; i++) calls.Add((await a.ConnectAsync(b)).Caller);
        for (var i = 0; i < 6; i += 2) await a.Client.MergeAsync(calls[i], calls[i + 1]);

        await Assert.ThrowsAsync<VoipInvalidStateException>(() => a.Client.MergeAsync(calls[0], calls[6]));
        Assert.Equal(6, a.Client.ConferenceCalls.Count);
        Assert.False(calls[6].IsInConference);
    }

    [Fact]
    public async Task SwitchingDevicesDuringACallReopensTheDeviceAndTheCallGoesOn()
    {
        var devices = new WatchedAudio();
        await using var a = await StartAsync(devices, new MediaOptions { SharedAudioDevice = true, CaptureDeviceId = "mic-1", PlaybackDeviceId = "speaker-1" });
        await using var b = await SdkHarness.StartAsync("b", new MediaOptions { StatsInterval = TimeSpan.FromMilliseconds(100) });
        var (ab, ba) = await a.ConnectAsync(b);
        Assert.Equal([("mic-1", "speaker-1")], devices.Opened);

        await a.Client.SwitchAudioDevicesAsync("mic-2", "speaker-2");
        Assert.Equal([("mic-1", "speaker-1"), ("mic-2", "speaker-2")], devices.Opened);
        // A's capture runs on through the switch, so B keeps receiving its packets.
        var received = ba.Stats.PacketsReceived;
        await SdkHarness.UntilAsync(() => ba.Stats.PacketsReceived > received + 10);
        Assert.Equal(CallState.Active, ab.State);
    }

    /// <summary>A phone as SdkHarness.StartAsync builds it, on the given device backend.</summary>
    private static async Task<Phone> StartAsync(IAudioDeviceBackend devices, MediaOptions media)
    {
        const int port = 29001;
        var user = "a" + port;
        var options = new VoipClientOptions
        {
            Accounts = [new SipAccountOptions { Domain = SdkHarness.Domain, Username = user, Password = "secret-" + user }],
            LocalAddress = "127.0.0.1",
            SipPort = port,
            Media = media,
        };
        var provider = new ServiceCollection().AddSelneVio(options).AddSipsorcery().AddSingleton<IAudioDeviceBackend>(devices).BuildServiceProvider();
        var client = provider.GetRequiredService<IVoipClient>();
        var registered = SdkHarness.Next<RegistrationStateEventArgs>(h => client.RegistrationStateChanged += h, e => e.State == RegistrationState.Registered);
        await client.StartAsync();
        await registered;
        return new Phone(client, provider, user, port);
    }

    /// <summary>A silent device that notes the capture and playback IDs of every open.</summary>
    private sealed class WatchedAudio : IAudioDeviceBackend
    {
        private readonly SilentAudioBackend _silent = new();
        private readonly ConcurrentQueue<(string?, string?)> _opened = new();

        public (string?, string?)[] Opened => _opened.ToArray();

        public Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default) => _silent.GetDevicesAsync(cancellationToken);

        public Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default)
        {
            _opened.Enqueue((options.CaptureDeviceId, options.PlaybackDeviceId));
            return _silent.OpenAsync(options, cancellationToken);
        }
    }

    /// <summary>Writes 0.6 s of a tone as a 48 kHz mono 16-bit WAV file.</summary>
    private static string Tone(string path, int frequency)
    {
        const int rate = 48000, samples = rate * 6 / 10;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * frequency * i / rate)));
        return path;
    }

    /// <summary>
    /// The 20 ms blocks of a call recording's remote channel (right; 16 kHz stereo) that hold the tone: not
    /// quiet, and most of their energy in the tone's frequency bin (Goertzel; a multiple of 50 Hz fills it).
    /// </summary>
    private static int ToneFrames(string recording, int frequency)
    {
        var bytes = File.ReadAllBytes(recording);
        var remote = Enumerable.Range(0, (bytes.Length - 44) / 4).Select(i => (double)BitConverter.ToInt16(bytes, 44 + i * 4 + 2)).ToArray();
        const int block = 320;
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / 16000);
        var frames = 0;
        for (var start = 0; start + block <= remote.Length; start += block)
        {
            double s1 = 0, s2 = 0, energy = 0;
            foreach (var x in remote.AsSpan(start, block))
            {
                (s1, s2) = (x + coefficient * s1 - s2, s1);
                energy += x * x;
            }
            var power = s1 * s1 + s2 * s2 - coefficient * s1 * s2;
            // A pure tone in the bin gives power = block * energy / 2.
            if (energy > block * 300.0 * 300.0 && power > block * energy / 4) frames++;
        }
        return frames;
    }
}
