/*
 * Turns a seekable WAV stream into mono 16-bit samples at 48 kHz. Decode walks the RIFF chunks to
 * find one format chunk and one data chunk. It checks the encoding, channel count, rate and size
 * limits, then reads the data in whole-frame blocks. Each channel sample is converted to a
 * 16-bit-range int by ReadSample, the channels are averaged, and the result is fed to a Resampler
 * sized up front from the frame count. ToOutputRate feeds an existing mono buffer through the same
 * Resampler, whose Finish pads any unwritten output with the last sample.
 */
using System.Buffers.Binary;

namespace SelneVio.Audio;

/// <summary>A decoded WAV file: its mono samples at the output rate, with the rate, channel count and
/// encoding it was stored in.</summary>
internal sealed record DecodedWave(short[] Samples, int SourceSampleRate, int SourceChannels, string SourceFormat);

/// <summary>
/// Decodes a WAV stream to mono 16-bit PCM at the output rate. Accepts PCM 8/16/24/32, IEEE float 32/64 and
/// G.711 A-law/µ-law, in plain or extensible wrapping; other codecs such as IMA/MS-ADPCM are refused.
/// Multichannel audio is mixed down.
/// </summary>
internal static class WaveDecoder
{
    /// <summary>Rate of the decoded output, in Hz.</summary>
    internal const int OutputRate = 48000;

    /// <summary>
    /// Format tags as stored in the first field of the fmt chunk; Extensible means the real tag
    /// sits in the SubFormat field.
    /// </summary>
    private const ushort Pcm = 1;
    private const ushort IeeeFloat = 3;
    private const ushort ALaw = 6;
    private const ushort MuLaw = 7;
    private const ushort Extensible = 65534;

    /// <summary>
    /// Every rejected file raises InvalidDataException via Invalid. The stream is left open but its
    /// position is moved.
    /// </summary>
    internal static DecodedWave Decode(Stream stream, long maximumFileBytes, TimeSpan maximumDuration)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
            throw Invalid("The WAV stream must be seekable.");
        // 44 bytes is the canonical minimal header: a 12-byte RIFF header, a 24-byte fmt chunk and
        // an 8-byte data chunk header.
        if (stream.Length < 44)
            throw Invalid("The file is too small to be a WAV file.");
        if (stream.Length > maximumFileBytes)
            throw Invalid($"The WAV file is larger than the {maximumFileBytes / (1024 * 1024)} MiB limit.");

        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        if (ReadId(reader) != "RIFF")
            throw Invalid("Only little-endian RIFF/WAVE files are supported.");
        // The RIFF size counts from after its own field, so adding 8 gives the end offset.
        // Clamping to the stream length keeps a declared size larger than the file from driving
        // the chunk walk past it.
        var riffEnd = Math.Min(reader.ReadUInt32() + 8L, stream.Length);
        if (riffEnd < 12)
            throw Invalid("The WAV RIFF length is invalid.");
        if (ReadId(reader) != "WAVE")
            throw Invalid("The file is not a WAV audio file.");

        byte[]? format = null;
        long dataStart = -1, dataLength = 0;
        // Each pass needs a full 8-byte chunk header; chunks other than fmt and data are skipped
        // by the position update below.
        while (riffEnd - stream.Position >= 8)
        {
            var id = ReadId(reader);
            long length = reader.ReadUInt32();
            var start = stream.Position;
            var remaining = riffEnd - start;
            if (id == "data")
            {
                if (dataStart >= 0)
                    throw Invalid("A WAV file must contain one audio data chunk.");
                // A data size of zero, or one that runs past the file (some streamed output), means
                // "the whole rest of the file".
                if (length == 0 || length > remaining)
                    length = remaining;
                dataStart = start;
                dataLength = length;
            }
            else
            {
                if (length > remaining)
                    throw Invalid("A WAV chunk extends past the end of the file.");
                // Duplicate fmt chunks are rejected, and the 65536 cap bounds the allocation made
                // by ReadBytes.
                if (id == "fmt " && (format is not null || length is < 16 or > 65536))
                    throw Invalid("The WAV format chunk is invalid.");
                if (id == "fmt ")
                    format = reader.ReadBytes((int)length);
            }
            // RIFF chunks are padded to even length, so a chunk of length 17 at start 100 puts the
            // next header at 118. Clamping to riffEnd ends the loop on a truncated file.
            stream.Position = Math.Min(riffEnd, start + length + (length & 1));
        }
        if (format is null || dataStart < 0 || dataLength == 0)
            throw Invalid("The WAV file needs a format chunk and a non-empty data chunk.");

        // The fmt fields sit at fixed offsets: tag 0, channels 2, rate 4, block align 12, bits 14.
        // The byte rate at offset 8 is not read.
        var tag = BinaryPrimitives.ReadUInt16LittleEndian(format);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(2));
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(format.AsSpan(4));
        var blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(12));
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(14));
        // The 16-bit value at offset 16 is the extension size, which must cover the 22 extension
        // bytes read here.
        if (tag == Extensible)
        {
            // The real format is the first two bytes of the SubFormat GUID at offset 24; the GUID's
            // other 14 bytes must be the standard tail.
            if (format.Length < 40
                || BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(16)) < 22
                || !format.AsSpan(26, 14).SequenceEqual(SubFormatTail))
                throw Invalid("The WAV extensible format chunk is invalid.");
            tag = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(24));
        }

        // Only the listed tag and bit-depth pairs are accepted; a bytesPerSample of 0 marks
        // everything else as unsupported.
        var (bytesPerSample, encoding) = (tag, bits) switch
        {
            (Pcm, 8) => (1, "PCM 8-bit"),
            (Pcm, 16) => (2, "PCM 16-bit"),
            (Pcm, 24) => (3, "PCM 24-bit"),
            (Pcm, 32) => (4, "PCM 32-bit"),
            (IeeeFloat, 32) => (4, "float 32-bit"),
            (IeeeFloat, 64) => (8, "float 64-bit"),
            (ALaw, 8) => (1, "G.711 A-law"),
            (MuLaw, 8) => (1, "G.711 mu-law"),
            _ => (0, ""),
        };
        if (bytesPerSample == 0)
            throw Invalid($"Unsupported WAV encoding (format {tag}, {bits}-bit). Use PCM 8/16/24/32-bit, float 32/64-bit, A-law or mu-law.");
        if (channels is < 1 or > 8)
            throw Invalid("WAV audio must have 1 to 8 channels.");
        if (sampleRate is < 8000 or > 192000)
            throw Invalid("WAV audio must be sampled at 8 to 192 kHz.");
        // For example, stereo 24-bit audio must declare a block align of 6.
        if (blockAlign != channels * bytesPerSample)
            throw Invalid("The WAV block alignment does not match its channels and sample size.");

        // A trailing partial frame is dropped: 1001 data bytes at block align 4 give 250 frames.
        var frames = dataLength / blockAlign;
        if (frames == 0)
            throw Invalid("The WAV file contains no complete audio frames.");
        // The limit is converted to frames at the source rate; ten minutes at 44100 Hz allows
        // 26,460,000 frames.
        if (frames > (long)(maximumDuration.TotalSeconds * sampleRate))
            throw Invalid($"The WAV audio is longer than the {maximumDuration:g} limit.");

        // Integer division rounds down, so 44100 frames at 44100 Hz give 48000 outputs and one
        // frame at 8000 Hz gives 6.
        var outputLength = frames * OutputRate / sampleRate;
        if (outputLength is < 1 or > int.MaxValue)
            throw Invalid("The WAV audio is too short or too long to decode.");
        var resampler = new Resampler((int)sampleRate, new short[outputLength]);

        stream.Position = dataStart;
        // Read in chunks of about 64 KiB, rounded down to whole frames.
        var buffer = new byte[Math.Max(blockAlign, 65536 / blockAlign * blockAlign)];
        var remainingBytes = frames * blockAlign;
        while (remainingBytes > 0)
        {
            var read = (int)Math.Min(buffer.Length, remainingBytes);
            // ReadExactly throws EndOfStreamException if the stream ends before the requested
            // bytes.
            stream.ReadExactly(buffer, 0, read);
            remainingBytes -= read;
            // Mix to mono in integer arithmetic, truncating.
            for (var offset = 0; offset < read; offset += blockAlign)
            {
                // Each channel value lies within about ±32768, so eight channels sum to at most
                // 262144 and an int is wide enough. The division below truncates toward zero.
                var sample = 0;
                for (var channel = 0; channel < channels; channel++)
                    sample += ReadSample(buffer.AsSpan(offset + channel * bytesPerSample, bytesPerSample), tag);
                resampler.Push(sample / channels);
            }
        }
        return new DecodedWave(resampler.Finish(), (int)sampleRate, channels, encoding);
    }

    /// <summary>Resamples a mono 16-bit PCM signal to the output rate by linear interpolation,
    /// downsampling by averaging the frames that fall in each output slot.</summary>
    internal static short[] ToOutputRate(ReadOnlySpan<short> mono, int sampleRate)
    {
        if (sampleRate is < 8000 or > 192000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be 8 to 192 kHz.");
        if (mono.IsEmpty)
            throw new ArgumentException("Audio must contain at least one sample.", nameof(mono));
        // The long cast keeps the multiplication by 48000 from overflowing int.
        var outputLength = mono.Length * (long)OutputRate / sampleRate;
        if (outputLength is < 1 or > int.MaxValue)
            throw new ArgumentException("The audio is too short or too long.", nameof(mono));

        var resampler = new Resampler(sampleRate, new short[outputLength]);
        foreach (var sample in mono)
            resampler.Push(sample);
        return resampler.Finish();
    }

    /// <summary>
    /// The byte-span length selects the width. For 24-bit audio, bytes 00 00 80 give -8388608,
    /// which the shift turns into -32768.
    /// </summary>
    private static int ReadSample(ReadOnlySpan<byte> bytes, ushort tag) => tag switch
    {
        // PCM 8-bit is unsigned (128 is silence); wider PCM is signed little-endian, shifted down to 16 bits.
        Pcm when bytes.Length == 1 => (bytes[0] - 128) << 8,
        Pcm when bytes.Length == 2 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
        Pcm when bytes.Length == 3 => (bytes[0] | (bytes[1] << 8) | ((sbyte)bytes[2] << 16)) >> 8,
        Pcm => BinaryPrimitives.ReadInt32LittleEndian(bytes) >> 16,
        IeeeFloat when bytes.Length == 4 => FromFloat(BinaryPrimitives.ReadSingleLittleEndian(bytes)),
        IeeeFloat => FromFloat(BinaryPrimitives.ReadDoubleLittleEndian(bytes)),
        ALaw => DecodeALaw(bytes[0]),
        _ => DecodeMuLaw(bytes[0]),
    };

    /// <summary>
    /// NaN becomes silence and out-of-range values are clamped. For example, 0.5 gives 16383.5,
    /// which Math.Round rounds to even as 16384.
    /// </summary>
    private static int FromFloat(double value)
        => double.IsNaN(value) ? 0 : (int)Math.Round(Math.Clamp(value, -1.0, 1.0) * 32767);

    /// <summary>ITU-T G.711 µ-law (the North-American companding of the classic PSTN codecs).</summary>
    internal static short DecodeMuLaw(byte encoded)
    {
        // µ-law stores inverted bits, and a bias of 0x84 is added before the shift and removed
        // after. Byte 0xFF decodes to 0; byte 0x00 gives magnitude 252 << 7 = 32256 and returns
        // -32124.
        var value = ~encoded & 0xFF;
        var magnitude = ((value & 0x0F) << 3) + 0x84 << ((value >> 4) & 0x07);
        return (short)((value & 0x80) != 0 ? 0x84 - magnitude : magnitude - 0x84);
    }

    /// <summary>ITU-T G.711 A-law (the European companding).</summary>
    internal static short DecodeALaw(byte encoded)
    {
        // A-law toggles alternate bits with XOR 0x55, and here a set sign bit means positive. Byte
        // 0xD5 becomes 0x80, exponent 0, magnitude 8, and returns +8.
        var value = encoded ^ 0x55;
        var exponent = (value >> 4) & 0x07;
        var magnitude = (value & 0x0F) << 4;
        magnitude = exponent == 0 ? magnitude + 8 : (magnitude + 0x108) << (exponent - 1);
        return (short)((value & 0x80) != 0 ? magnitude : -magnitude);
    }

    /// <summary>
    /// Compared against bytes 26 to 39 of an extensible fmt chunk, following the two-byte tag
    /// inside the SubFormat GUID.
    /// </summary>
    private static readonly byte[] SubFormatTail = [0, 0, 0, 0, 16, 0, 128, 0, 0, 170, 0, 56, 155, 113];

    /// <summary>
    /// Writes only into the caller-sized output and never past its end; input beyond what fills it
    /// is dropped.
    /// </summary>
    private sealed class Resampler(int sourceRate, short[] output)
    {
        /// <summary>
        /// _input counts source frames pushed, _written counts filled output slots, _previous holds
        /// the last clamped sample, and _sum and _count average source frames while downsampling.
        /// </summary>
        private long _input;
        private int _written;
        private int _previous;
        private long _sum;
        private int _count;

        public void Push(int sample)
        {
            sample = Math.Clamp(sample, short.MinValue, short.MaxValue);
            if (sourceRate == OutputRate)
            {
                if (_written < output.Length)
                    output[_written++] = (short)sample;
            }
            else if (sourceRate > OutputRate)
            {
                _sum += sample;
                ++_count;
                // A slot is emitted once the input covers the next output boundary. At 96000 Hz
                // each slot averages two frames.
                if (_written < output.Length && (_input + 1) * OutputRate >= (_written + 1) * (long)sourceRate)
                    Emit((short)(_sum / _count));
            }
            else
            {
                // Every output point earlier than the current frame's time is interpolated from
                // the previous and current samples. At 8000 Hz the second push writes six points
                // at fractions 0 through 5/6 between the first two samples. The first push writes
                // nothing.
                while (_input > 0 && _written < output.Length && (long)_written * sourceRate < _input * OutputRate)
                {
                    // Output point p lies between source frames (_input - 1) and _input at fraction f.
                    var fraction = (_written * (double)sourceRate / OutputRate) - (_input - 1);
                    output[_written++] = (short)Math.Round(_previous + ((sample - _previous) * fraction));
                }
            }
            _previous = sample;
            _input++;
        }

        private void Emit(short value)
        {
            output[_written++] = value;
            _sum = 0;
            _count = 0;
        }

        public short[] Finish()
        {
            // When downsampling, a partly filled slot still holding an average is emitted before
            // padding.
            if (sourceRate > OutputRate && _count > 0 && _written < output.Length)
                Emit((short)(_sum / _count));
            // Fill any output the input did not reach with the last level.
            while (_written < output.Length)
                output[_written++] = (short)_previous;
            return output;
        }
    }

    /// <summary>
    /// ReadBytes returns fewer than four bytes at end of stream, so the resulting id fails every
    /// comparison.
    /// </summary>
    private static string ReadId(BinaryReader reader)
        => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));

    private static InvalidDataException Invalid(string message) => new(message);
}
