// Part of the plain stand-in for SIPSorceryMedia.Abstractions (not served by the package registry
// here): the audio format and codec names that the SDK and the stand-in's RTP session share.
namespace SIPSorceryMedia.Abstractions
{
    /// <summary>The audio codecs a format can name.</summary>
    public enum AudioCodecsEnum
    {
        PCMU,
        GSM,
        PCMA,
        G722,
        L16,
        G729,
        OPUS
    }

    /// <summary>
    /// One audio format: the codec, its RTP payload type, the PCM sample rate (ClockRate), the rate of
    /// the RTP timestamps (RtpClockRate), the channel count and the fmtp parameters.
    /// </summary>
    public struct AudioFormat
    {
        public const int DEFAULT_CLOCK_RATE = 8000;
        public const int DEFAULT_CHANNEL_COUNT = 1;

        public AudioCodecsEnum Codec { get; }
        public int FormatID { get; }
        /// <summary>The codec's name, as SDP names it in a=rtpmap (e.g. PCMU, G722, OPUS).</summary>
        public string FormatName { get; }
        public int ClockRate { get; }
        public int RtpClockRate { get; }
        public int ChannelCount { get; }
        public string Parameters { get; }

        /// <summary>
        /// A format whose RTP clock runs at its sample rate, except G.722: it samples at 16 kHz and
        /// its RTP clock runs at 8 kHz (RFC 3551), whichever of the two rates is given.
        /// </summary>
        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate = DEFAULT_CLOCK_RATE,
            int channelCount = DEFAULT_CHANNEL_COUNT, string parameters = null)
            : this(codec, formatID, codec == AudioCodecsEnum.G722 ? 16000 : clockRate,
                codec == AudioCodecsEnum.G722 ? 8000 : clockRate, channelCount, parameters)
        {
        }

        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int rtpClockRate,
            int channelCount, string parameters)
        {
            Codec = codec;
            FormatID = formatID;
            FormatName = codec.ToString();
            ClockRate = clockRate;
            RtpClockRate = rtpClockRate;
            ChannelCount = channelCount;
            Parameters = parameters;
        }
    }
}
