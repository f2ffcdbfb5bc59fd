/*
 * Encodes and decodes RTP audio for the formats in Catalog, leaving out GSM when its native
 * library cannot load. Each call takes _gate, maps the format to a catalog entry by name and
 * rejects empty input. For GSM, L16 and G.729 it then checks rate, channel count and frame size.
 * GSM goes to a lazily created GsmCodec, and every other codec goes to SIPSorcery's AudioEncoder.
 * The static members list or test the available codecs and adjust offered G.729 capabilities for
 * negotiation, and Dispose releases both coders once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SelneVio.Media;

/// <summary>
/// Wraps the managed SIPSorcery codecs and adds native GSM and a 16 kHz L16 payload.
/// </summary>
internal sealed class VoipAudioEncoder : IAudioEncoder, IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Fixed per instance from Catalog. GetEntry consults it, so a codec dropped here is refused
    /// even when its name matches.
    /// </summary>
    private readonly List<AudioFormat> _formats = Catalog.Where(IsAvailable).Select(static entry => entry.Format).ToList();
    private readonly AudioEncoder _managed = new(true, true);
    private GsmCodec? _gsm;
    private bool _disposed;

    internal static IReadOnlyList<string> DisplayCodecNames => Array.AsReadOnly(
        Catalog.Where(IsAvailable).Select(static entry => entry.DisplayName).ToArray());

    /// <summary>
    /// Returns a fresh list on each read, so callers cannot change _formats.
    /// </summary>
    public List<AudioFormat> SupportedFormats => new(_formats);

    internal static bool IsSupported(string name) =>
        Catalog.Any(entry => string.Equals(entry.Format.FormatName, name, StringComparison.OrdinalIgnoreCase) &&
            IsAvailable(entry));

    /// <summary>SIPSorcery reports the offered Opus channel count but uses mono PCM for it.</summary>
    internal static int GetPcmChannelCount(AudioFormat format) =>
        format.Codec == AudioCodecsEnum.OPUS ? 1 : format.ChannelCount;

    /// <summary>
    /// Sets fmtp annexb=no on every locally offered G.729 capability.
    /// </summary>
    internal static void ApplyNegotiationConstraints(RTPSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        foreach (var stream in session.AudioStreamList)
        {
            // Streams without a local track or capability list are skipped.
            var capabilities = stream.LocalTrack?.Capabilities;
            if (capabilities is null) continue;
            for (var index = 0; index < capabilities.Count; index++)
            {
                if (string.Equals(capabilities[index].Name(), "G729",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The updated capability is written back into the list by index, replacing the
                    // old entry.
                    capabilities[index] = capabilities[index].WithUpdatedFmtp("annexb=no");
                }
            }
        }
    }

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var entry = GetEntry(format);
            // Emptiness is checked after GetEntry, so an unknown format with empty input reports
            // NotSupportedException first.
            if (pcm.Length == 0) throw new ArgumentException("An audio frame cannot be empty.", nameof(pcm));
            switch (entry.Format.Codec)
            {
                case AudioCodecsEnum.GSM:
                    ValidateMonoRate(format, 8_000);
                    // Up to six 160-sample blocks, 20 ms each at 8 kHz, so 480 samples pass and
                    // 500 fail.
                    ValidateBlocks(pcm.Length, 160, 6, nameof(pcm));
                    return EncodeGsm(pcm);
                case AudioCodecsEnum.L16:
                    ValidateMonoRate(format, 16_000);
                    // At 16 kHz, 120 ms is 16 × 120 = 1,920 samples; no block size is enforced.
                    if (pcm.Length > 1_920) throw new ArgumentException("L16 frames cannot exceed 120 milliseconds.", nameof(pcm));
                    break;
                case AudioCodecsEnum.G729:
                    ValidateMonoRate(format, 8_000);
                    // G.729 takes 10 ms blocks of 80 samples, at most twelve, which again makes
                    // 120 ms.
                    ValidateBlocks(pcm.Length, 80, 12, nameof(pcm));
                    break;
            }
            // Other codecs use SIPSorcery's managed encoder.
            return _managed.EncodeAudio(pcm, format);
        }
    }

    public short[] DecodeAudio(byte[] payload, AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(payload);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var entry = GetEntry(format);
            if (payload.Length == 0) throw new ArgumentException("An audio payload cannot be empty.", nameof(payload));
            switch (entry.Format.Codec)
            {
                case AudioCodecsEnum.GSM:
                    ValidateMonoRate(format, 8_000);
                    ValidateBlocks(payload.Length, 33, 6, nameof(payload));
                    return (_gsm ??= new GsmCodec()).Decode(payload);
                case AudioCodecsEnum.L16:
                    ValidateMonoRate(format, 16_000);
                    // Two bytes per 16-bit sample, up to 1,920 samples, so odd lengths are
                    // refused.
                    ValidateBlocks(payload.Length, 2, 1_920, nameof(payload));
                    break;
                case AudioCodecsEnum.G729:
                    ValidateMonoRate(format, 8_000);
                    // Each 10-byte G.729 frame stands for 10 ms, so twelve frames is the 120 ms
                    // ceiling.
                    ValidateBlocks(payload.Length, 10, 12, nameof(payload));
                    break;
            }
            // Concentus failures are rewrapped as InvalidDataException, the same type GsmCodec
            // throws for bad payloads.
            try { return _managed.DecodeAudio(payload, format); }
            catch (Concentus.OpusException exception)
            {
                throw new System.IO.InvalidDataException("The Opus audio payload could not be decoded.", exception);
            }
        }
    }

    private byte[] EncodeGsm(short[] pcm)
    {
        var codec = _gsm ??= new GsmCodec();
        // Output is 33 bytes per 160-sample block: 480 samples give 99 bytes, with frame k written
        // at offset 33k.
        var payload = new byte[(pcm.Length / 160) * 33];
        for (var offset = 0; offset < pcm.Length; offset += 160)
        {
            var frame = codec.Encode(pcm.AsSpan(offset, 160).ToArray());
            if (frame.Length != 33) throw new InvalidOperationException("The GSM encoder returned an invalid frame.");
            frame.CopyTo(payload, offset / 160 * 33);
        }
        return payload;
    }

    /// <summary>
    /// Matches by name, ignoring case, then requires the entry's codec among this instance's
    /// formats. The caller's clock rate and channels are checked later by the codec-specific
    /// validation.
    /// </summary>
    private CodecEntry GetEntry(AudioFormat format) =>
        Catalog.FirstOrDefault(entry =>
            string.Equals(entry.Format.FormatName, format.FormatName, StringComparison.OrdinalIgnoreCase) &&
            _formats.Any(available => available.Codec == entry.Format.Codec))
       ?? throw new NotSupportedException("The requested audio codec is unavailable.");

    private static bool IsAvailable(CodecEntry entry) => entry.Format.Codec is not AudioCodecsEnum.GSM ||
        GsmCodec.IsAvailable;

    private static void ValidateMonoRate(AudioFormat format, int sampleRate)
    {
        if (format.ClockRate != sampleRate || format.RtpClockRate != sampleRate || format.ChannelCount != 1)
            throw new ArgumentException("The negotiated audio rate or channel count is unsupported.", nameof(format));
    }

    private static void ValidateBlocks(int length, int blockSize, int maximumBlocks, string parameterName)
    {
        // Rejects lengths below one block, not a whole multiple, or above the cap: with block 33
        // and cap 6, 99 passes, while 50 and 231 fail.
        if (length < blockSize || length % blockSize != 0 || length / blockSize > maximumBlocks)
            throw new ArgumentException("The audio frame or payload has an invalid length.", parameterName);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The managed encoder is disposed even if disposing GSM throws.
            try { _gsm?.Dispose(); }
            finally { _managed.Dispose(); }
        }
    }

    /// <summary>
    /// G.722 carries a 16 kHz sample rate but an 8 kHz RTP clock.
    /// </summary>
    private static readonly CodecEntry[] Catalog = [
        new(new AudioFormat(AudioCodecsEnum.PCMU, 0, 8_000, 1, null), "PCMU"),
        new(new AudioFormat(AudioCodecsEnum.PCMA, 8, 8_000, 1, null), "PCMA"),
        new(new AudioFormat(AudioCodecsEnum.G722, 9, 16_000, 8_000, 1, null), "G.722"),
        new(new AudioFormat(AudioCodecsEnum.OPUS, 111, 48_000, 2, "useinbandfec=1"), "Opus"),
        new(new AudioFormat(AudioCodecsEnum.G729, 18, 8_000, 1, "annexb=no"), "G.729"),
        new(new AudioFormat(AudioCodecsEnum.GSM, 3, 8_000, 1, null), "GSM"),
        new(new AudioFormat(AudioCodecsEnum.L16, 117, 16_000, 1, null), "L16 (16 kHz)")];

    private sealed record CodecEntry(AudioFormat Format, string DisplayName);
}
