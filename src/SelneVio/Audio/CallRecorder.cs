/*
 * Turns two live 48-kHz mono sample streams, one per call direction, into one stereo 16-kHz WAV
 * file with local audio on the left and remote on the right. WriteLocal and WriteRemote downsample
 * each frame outside the lock, then queue it for its direction under _gate. Whenever both queues
 * hold a frame, pairs are interleaved and appended. If one direction runs more than MaxLag frames
 * ahead, its oldest frame is written against silence. The constructor writes a zero-length header
 * first, and Dispose drains what is left before rewriting that header.
 */
using System.Buffers.Binary;
using System.Text;

namespace SelneVio.Audio;

/// <summary>Records a call as a stereo 16-kHz 16-bit PCM WAV: 48-kHz audio is decimated 3:1 and the two directions
/// go to separate channels. The header is patched on dispose.</summary>
internal sealed class CallRecorder : IDisposable
{
    internal const int RecordRate = 16000;
    private const int Decimation = 3;
    private const int MaxLag = 10; // frames one direction may run ahead before the other is padded with silence

    private readonly FileStream _file;
    /// <summary>
    /// Decimated frames waiting for a partner from the other direction; they are only touched while
    /// _gate is held.
    /// </summary>
    private readonly Queue<short[]> _local = new(), _remote = new();
    /// <summary>
    /// Bytes of interleaved audio written after the 44-byte header, at 4 bytes per stereo sample
    /// frame.
    /// </summary>
    private long _dataBytes;
    private bool _closed;
    private readonly object _gate = new();

    public CallRecorder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // CreateNew makes the constructor throw if the file already exists, so an earlier
        // recording is never overwritten; the placeholder header puts audio at offset 44.
        _file = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        _file.Write(Header(0));
    }

    public string Path { get; }
    /// <summary>
    /// Each 16-kHz stereo sample frame is 4 bytes, so 64,000 bytes gives 64000 / 4 / 16000 = 1
    /// second.
    /// </summary>
    public TimeSpan Duration { get { lock (_gate) return TimeSpan.FromSeconds(_dataBytes / 4.0 / RecordRate); } }

    public void WriteLocal(ReadOnlySpan<short> frame48k) => Enqueue(_local, _remote, frame48k);
    public void WriteRemote(ReadOnlySpan<short> frame48k) => Enqueue(_remote, _local, frame48k);

    private void Enqueue(Queue<short[]> side, Queue<short[]> other, ReadOnlySpan<short> frame48k)
    {
        // Decimation runs before taking the lock, so only the queue and file work is serialized.
        var decimated = Downsample(frame48k);
        lock (_gate)
        {
            // Frames arriving after Dispose are dropped instead of being written to the closed
            // stream.
            if (_closed) return;
            // Matched frames are then written in order. A side holding more than MaxLag frames has
            // its oldest written against a silent frame as long as the incoming one. For example,
            // if remote audio stops, the eleventh queued local frame forces one local frame out
            // with a silent right channel.
            side.Enqueue(decimated);
            while (_local.Count > 0 && _remote.Count > 0) WritePair(_local.Dequeue(), _remote.Dequeue());
            while (side.Count > MaxLag) WritePair(side == _local ? side.Dequeue() : new short[decimated.Length], side == _remote ? side.Dequeue() : new short[decimated.Length]);
        }
    }

    /// <summary>
    /// Callers hold _gate. The shorter side is zero-padded, so a 320-sample left and a 300-sample
    /// right give 320 frames, or 1280 bytes, with the last 20 right samples silent.
    /// </summary>
    private void WritePair(short[] left, short[] right)
    {
        int frames = Math.Max(left.Length, right.Length);
        var bytes = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 4), i < left.Length ? left[i] : (short)0);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 4 + 2), i < right.Length ? right[i] : (short)0);
        }
        _file.Write(bytes);
        _dataBytes += bytes.Length;
    }

    private static short[] Downsample(ReadOnlySpan<short> frame48k)
    {
        // Trailing samples that do not fill a group of three are dropped, so both 960 and 961
        // input samples give 320 outputs.
        var result = new short[frame48k.Length / Decimation];
        // Each output is the mean of three consecutive inputs. The sum is computed as int, so it
        // cannot overflow before the division brings it back into short range.
        for (int i = 0; i < result.Length; i++)
            result[i] = (short)((frame48k[i * Decimation] + frame48k[i * Decimation + 1] + frame48k[i * Decimation + 2]) / Decimation);
        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns at once, so the header is rewritten only once.
            if (_closed) return;
            _closed = true;
            // Leftover frames are paired off, and a missing side becomes silence the length of the
            // other side's frame; the loop condition guarantees at least one side is present.
            while (_local.Count > 0 || _remote.Count > 0)
            {
                var l = _local.Count > 0 ? _local.Dequeue() : null;
                var r = _remote.Count > 0 ? _remote.Dequeue() : null;
                WritePair(l ?? new short[r!.Length], r ?? new short[l!.Length]);
            }
            // The header is rewritten at offset 0 with the final data length, replacing the
            // zero-length placeholder.
            _file.Position = 0;
            _file.Write(Header(_dataBytes));
            _file.Dispose();
        }
    }

    private static byte[] Header(long dataBytes)
    {
        var header = new byte[44];
        // The length is clamped so that size + 36 still fits the 32-bit RIFF field; data beyond
        // that limit is not reflected in the header.
        uint size = (uint)Math.Min(dataBytes, uint.MaxValue - 36L);
        Encoding.ASCII.GetBytes("RIFF").CopyTo(header, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), size + 36);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(header, 8);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 1); // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), 2); // stereo: left local, right remote
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), RecordRate);
        // Byte rate is 16000 × 4 = 64,000, and block alignment is 4 bytes (2 channels × 2 bytes),
        // both at 16 bits per sample.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), RecordRate * 4);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(header, 36);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), size);
        return header;
    }
}
