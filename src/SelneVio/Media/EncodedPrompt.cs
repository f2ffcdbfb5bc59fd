/*
 * Encodes a prompt into 20 ms frames of one audio format on a background task while readers take
 * the frames already done. The constructor sizes the frame array and starts Encode at once. Encode
 * stores frames in order and advances _ready, which TryGetFrame, Ready and IsComplete read, so
 * playback can begin before encoding ends. Memory use goes to the callback supplied by the prompt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SelneVio.Media;

internal sealed class EncodedPrompt
{
    /// <summary>
    /// One fiftieth of the sample rate, so each frame covers 20 ms of source audio.
    /// </summary>
    internal const int FrameSamples = AudioPrompt.SampleRate / 50;

    private readonly AudioPrompt _prompt;
    private readonly AudioFormat _format;
    private readonly byte[][] _frames;
    private readonly Action<long> _reportMemory;
    /// <summary>
    /// Frames below this count are stored. It is written only after the frame itself, so a reader
    /// that sees the count also sees the frame.
    /// </summary>
    private int _ready;
    private volatile bool _failed;

    private EncodedPrompt(AudioPrompt prompt, AudioFormat format, Action<long> reportMemory)
    {
        _prompt = prompt;
        _format = format;
        _reportMemory = reportMemory;
        _frames = new byte[FrameCount(prompt)][];
        reportMemory((long)_frames.Length * IntPtr.Size);
        _ = Task.Run(Encode);
    }

    internal static EncodedPrompt For(AudioPrompt prompt, AudioFormat format)
    {
        return prompt.GetOrAddEncoding(Key(format), (p, report) => new EncodedPrompt(p, format, report));
    }

    internal static string Key(AudioFormat format)
    {
        return $"{format.FormatName.ToUpperInvariant()}/{format.ClockRate}/{format.ChannelCount}/{format.Parameters}";
    }

    internal static int FrameCount(AudioPrompt prompt)
    {
        // Ceiling division: with 320-sample frames, 641 samples give (641 + 319) / 320 = 3 frames,
        // the last one mostly padding.
        return (prompt.Samples.Length + FrameSamples - 1) / FrameSamples;
    }

    internal int Count => _frames.Length;

    internal int Ready => Volatile.Read(ref _ready);

    internal bool IsComplete => Ready == _frames.Length;

    internal bool TryGetFrame(int index, out byte[] payload)
    {
        // Once encoding fails, every frame is refused, even ones stored earlier.
        if (!_failed && index < Volatile.Read(ref _ready) && _frames[index] is { } frame)
        {
            payload = frame;
            return true;
        }
        payload = Array.Empty<byte>();
        return false;
    }

    internal static short[] PcmFrame(AudioPrompt prompt, int index, AudioFormat format)
    {
        var source = new short[FrameSamples];
        var start = index * FrameSamples;
        // A short final frame copies fewer samples and leaves the buffer's tail zero, which pads
        // it with silence.
        var length = Math.Clamp(prompt.Samples.Length - start, 0, FrameSamples);
        prompt.Samples.Span.Slice(start, length).CopyTo(source);
        var frame = format.ClockRate == AudioPrompt.SampleRate ? source : Downsample(source, format.ClockRate);
        var channels = VoipAudioEncoder.GetPcmChannelCount(format);
        // Mono samples are repeated per channel: with two channels, a, b becomes a, a, b, b.
        if (channels <= 1) return frame;
        var interleaved = new short[frame.Length * channels];
        for (var sample = 0; sample < frame.Length; sample++)
        {
            for (var channel = 0; channel < channels; channel++)
                interleaved[sample * channels + channel] = frame[sample];
        }
        return interleaved;
    }

    private static short[] Downsample(short[] frame, int rate)
    {
        // With an exact integer factor, each output sample averages that many inputs, so at factor
        // 2 the pair 100, 300 gives 200. Other rates go to the resampler.
        if (rate > 0 && AudioPrompt.SampleRate % rate == 0)
        {
            var factor = AudioPrompt.SampleRate / rate;
            var result = new short[frame.Length / factor];
            for (var index = 0; index < result.Length; index++)
            {
                var sum = 0;
                for (var offset = 0; offset < factor; offset++) sum += frame[index * factor + offset];
                result[index] = (short)(sum / factor);
            }
            return result;
        }
        return PcmResampler.Resample(frame, AudioPrompt.SampleRate, rate);
    }

    private void Encode()
    {
        try
        {
            using var encoder = new VoipAudioEncoder();
            var pending = 0L;
            for (var index = 0; index < _frames.Length; index++)
            {
                var payload = encoder.EncodeAudio(PcmFrame(_prompt, index, _format), _format);
                _frames[index] = payload;
                Volatile.Write(ref _ready, index + 1);
                // Each frame counts its payload plus 24 bytes of overhead. Memory is reported in
                // batches of at least 64 KiB, with the remainder reported after the loop.
                pending += payload.Length + 24L;
                if (pending >= 64L * 1024)
                {
                    _reportMemory(pending);
                    pending = 0;
                }
            }
            _reportMemory(pending);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException
            or NotSupportedException or System.IO.InvalidDataException)
        {
            _failed = true;
        }
    }
}
