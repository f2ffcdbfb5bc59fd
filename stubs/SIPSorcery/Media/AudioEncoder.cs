// Part of the plain stand-in for SIPSorcery (SIPSorcery.Media): the managed audio codecs. G.711
// mu-law and A-law are written from ITU-T G.711's segmented laws and G.722 from ITU-T G.722 (see
// G722Codec); Opus hands on to the Concentus package (48 kHz, mono PCM); L16 is the PCM itself in
// network byte order. G.729 is not available: no package for it is served here and a codec
// written out for it would outgrow its callers, so encoding or decoding it throws
// NotSupportedException.
using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    /// <summary>Encodes and decodes the audio formats it supports; keeps codec state per instance.</summary>
    public class AudioEncoder : IAudioEncoder, IDisposable
    {
        /// <summary>Largest Opus packet asked of the encoder; 120 ms of 48 kHz PCM is the largest decoded frame.</summary>
        private const int OpusMaxPacket = 4000;
        private const int OpusMaxFrameMs = 120;

        private readonly List<AudioFormat> _formats = new()
        {
            new AudioFormat(AudioCodecsEnum.PCMU, 0),
            new AudioFormat(AudioCodecsEnum.PCMA, 8),
            new AudioFormat(AudioCodecsEnum.G722, 9)
        };
        private G722Codec _g722Encoder, _g722Decoder;
        private IOpusEncoder _opusEncoder;
        private IOpusDecoder _opusDecoder;

        public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
        {
            if (includeLinearFormats) _formats.Add(new AudioFormat(AudioCodecsEnum.L16, 117, 16000));
            if (includeOpus) _formats.Add(new AudioFormat(AudioCodecsEnum.OPUS, 111, 48000, 2, "useinbandfec=1"));
        }

        public List<AudioFormat> SupportedFormats => _formats;

        public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMU: return Array.ConvertAll(pcm, MuLawEncode);
                case AudioCodecsEnum.PCMA: return Array.ConvertAll(pcm, ALawEncode);
                case AudioCodecsEnum.G722: return (_g722Encoder ??= new G722Codec()).Encode(pcm);
                case AudioCodecsEnum.L16:
                    var payload = new byte[pcm.Length * 2];
                    for (var index = 0; index < pcm.Length; index++)
                    {
                        payload[2 * index] = (byte)(pcm[index] >> 8);
                        payload[2 * index + 1] = (byte)pcm[index];
                    }
                    return payload;
                case AudioCodecsEnum.OPUS:
                    if (_opusEncoder?.SampleRate != format.ClockRate)
                    {
                        _opusEncoder?.Dispose();
                        _opusEncoder = OpusCodecFactory.CreateEncoder(format.ClockRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                    }
                    var packet = new byte[OpusMaxPacket];
                    var length = _opusEncoder.Encode(pcm, pcm.Length, packet, packet.Length);
                    return packet.AsSpan(0, length).ToArray();
                default: throw Unsupported(format);
            }
        }

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMU: return Array.ConvertAll(encodedSample, MuLawDecode);
                case AudioCodecsEnum.PCMA: return Array.ConvertAll(encodedSample, ALawDecode);
                case AudioCodecsEnum.G722: return (_g722Decoder ??= new G722Codec()).Decode(encodedSample);
                case AudioCodecsEnum.L16:
                    var pcm = new short[encodedSample.Length / 2];
                    for (var index = 0; index < pcm.Length; index++)
                        pcm[index] = (short)(encodedSample[2 * index] << 8 | encodedSample[2 * index + 1]);
                    return pcm;
                case AudioCodecsEnum.OPUS:
                    if (_opusDecoder?.SampleRate != format.ClockRate)
                    {
                        _opusDecoder?.Dispose();
                        _opusDecoder = OpusCodecFactory.CreateDecoder(format.ClockRate, 1);
                    }
                    var frame = new short[format.ClockRate / 1000 * OpusMaxFrameMs];
                    var samples = _opusDecoder.Decode(encodedSample, frame, frame.Length, false);
                    return frame.AsSpan(0, samples).ToArray();
                default: throw Unsupported(format);
            }
        }

        public void Dispose()
        {
            _opusEncoder?.Dispose();
            _opusDecoder?.Dispose();
            _opusEncoder = null;
            _opusDecoder = null;
        }

        private static NotSupportedException Unsupported(AudioFormat format) =>
            new($"The stand-in's AudioEncoder does not support {format.FormatName}.");

        /// <summary>
        /// G.711 mu-law of the sample's 14 most significant bits: bias 33, eight segments of sixteen
        /// steps, all bits inverted; positive values have the sign bit set once inverted.
        /// </summary>
        private static byte MuLawEncode(short sample)
        {
            var linear = sample >> 2;
            var sign = linear < 0 ? 0x80 : 0;
            var magnitude = Math.Min(Math.Abs(linear), 8158) + 33;
            var segment = 7;
            while (segment > 0 && (magnitude & (0x20 << segment)) == 0) segment--;
            return (byte)~(sign | segment << 4 | (magnitude >> (segment + 1)) & 0x0F);
        }

        private static short MuLawDecode(byte code)
        {
            var value = ~code;
            var segment = (value >> 4) & 7;
            var magnitude = ((((value & 0x0F) << 3) + 132) << segment) - 132;
            return (short)((value & 0x80) != 0 ? -magnitude : magnitude);
        }

        /// <summary>
        /// G.711 A-law on the 16-bit scale (its 13 most significant bits, negative values in one's
        /// complement): segments 0 and 1 share one step, each further segment doubles it; the sign
        /// bit is set for positive values and the even bits are inverted.
        /// </summary>
        private static byte ALawEncode(short sample)
        {
            var sign = sample >= 0 ? 0x80 : 0;
            var magnitude = sample >= 0 ? sample : ~sample;
            var segment = 7;
            while (segment > 0 && (magnitude & (0x80 << segment)) == 0) segment--;
            var mantissa = segment == 0 ? magnitude >> 4 : (magnitude >> (segment + 3)) & 0x0F;
            return (byte)((sign | segment << 4 | mantissa) ^ 0x55);
        }

        private static short ALawDecode(byte code)
        {
            var value = code ^ 0x55;
            var segment = (value >> 4) & 7;
            var magnitude = segment == 0 ? ((value & 0x0F) << 4) + 8 : (((value & 0x0F) << 4) + 0x108) << (segment - 1);
            return (short)((value & 0x80) != 0 ? magnitude : -magnitude);
        }
    }
}
