// Part of the plain stand-in for SIPSorceryMedia.Abstractions (not served by the package registry
// here): the contract of an audio codec set.
using System.Collections.Generic;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>Encodes 16-bit PCM into a format's payload and decodes it back.</summary>
    public interface IAudioEncoder
    {
        /// <summary>The formats this encoder can encode and decode.</summary>
        List<AudioFormat> SupportedFormats { get; }

        /// <summary>Encodes PCM sampled at the format's ClockRate into one payload.</summary>
        byte[] EncodeAudio(short[] pcm, AudioFormat format);

        /// <summary>Decodes one payload into PCM at the format's ClockRate.</summary>
        short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
    }
}
