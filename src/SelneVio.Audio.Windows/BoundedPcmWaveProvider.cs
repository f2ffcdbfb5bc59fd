/*
 * Holds 48 kHz, 16-bit mono PCM in a fixed-size circular byte buffer that other code fills in
 * 960-sample frames and NAudio drains through Read. AddFrame writes samples as little-endian byte
 * pairs after the current data. When the buffer is full, it discards the oldest bytes instead of
 * blocking. Read always fills the whole requested range and pads any shortfall with silence. Both
 * paths share _head and _count under one lock, and two counters record dropped frames and silent
 * samples.
 */
using NAudio.Wave;

namespace SelneVio.Audio.Windows;

internal sealed class BoundedPcmWaveProvider : IWaveProvider
{
    private const int FrameSamples = 960;
    /// <summary>
    /// 960 samples × 2 bytes gives 1920 bytes per frame.
    /// </summary>
    private const int FrameBytes = FrameSamples * sizeof(short);

    private readonly byte[] _buffer;
    private readonly object _sync = new();
    private int _head;
    private int _count;
    private long _droppedFrames;
    private long _underflowSamples;

    public BoundedPcmWaveProvider(int frameCapacity)
    {
        _buffer = new byte[checked(frameCapacity * FrameBytes)];
        WaveFormat = new WaveFormat(48000, 16, 1);
    }

    public WaveFormat WaveFormat { get; }

    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);

    public long UnderflowSamples => Interlocked.Read(ref _underflowSamples);

    public void AddFrame(ReadOnlySpan<short> samples)
    {
        if (samples.Length != FrameSamples)
        {
            throw new ArgumentException("A PCM frame must contain exactly 960 samples (20 ms at 48 kHz).", nameof(samples));
        }

        lock (_sync)
        {
            // With 10 frames (19200 bytes) and 19000 bytes queued, this gives 1720, so only that
            // much old audio is skipped, not a whole frame.
            int overflowBytes = Math.Max(0, _count + FrameBytes - _buffer.Length);
            if (overflowBytes > 0)
            {
                // Dropping from the front keeps the newest audio. Each overflow counts as one
                // dropped frame, even when only part of a frame is discarded.
                _head = (_head + overflowBytes) % _buffer.Length;
                _count -= overflowBytes;
                Interlocked.Increment(ref _droppedFrames);
            }

            int tail = (_head + _count) % _buffer.Length;
            foreach (short sample in samples)
            {
                // Each index wraps on its own, so a sample can straddle the end of the array.
                _buffer[tail] = unchecked((byte)sample);
                _buffer[(tail + 1) % _buffer.Length] = unchecked((byte)(sample >> 8));
                tail = (tail + 2) % _buffer.Length;
            }

            _count += FrameBytes;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (offset > buffer.Length - count)
        {
            throw new ArgumentException("The requested wave buffer range is invalid.");
        }

        if (count % sizeof(short) != 0)
        {
            throw new ArgumentException("PCM reads must contain complete 16-bit samples.", nameof(count));
        }

        lock (_sync)
        {
            int bytesRead = Math.Min(count, _count);
            // The copy splits at the array end: with head 18000 in a 19200-byte buffer and 1920
            // bytes to read, 1200 bytes come from the end and 720 from the start.
            int firstChunk = Math.Min(bytesRead, _buffer.Length - _head);
            _buffer.AsSpan(_head, firstChunk).CopyTo(buffer.AsSpan(offset));
            _buffer.AsSpan(0, bytesRead - firstChunk).CopyTo(buffer.AsSpan(offset + firstChunk));
            _head = (_head + bytesRead) % _buffer.Length;
            _count -= bytesRead;

            // Any bytes not covered by queued data are zeroed as silence and tallied in whole
            // samples. The full count is always returned, so the caller never sees a short read.
            buffer.AsSpan(offset + bytesRead, count - bytesRead).Clear();
            Interlocked.Add(ref _underflowSamples, (count - bytesRead) / sizeof(short));
        }

        return count;
    }

    public void Clear()
    {
        lock (_sync)
        {
            Array.Clear(_buffer);
            _head = 0;
            _count = 0;
        }
    }
}
