// Stand-in for SIPSorcery's SDPAudioVideoMediaFormat: one payload format of an SDP media
// announcement (its a=rtpmap and a=fmtp values), with the well-known static payload types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.Net
{
    public struct SDPAudioVideoMediaFormat
    {
        public const int DEFAULT_AUDIO_CHANNEL_COUNT = 1;

        public static SDPAudioVideoMediaFormat Empty = new SDPAudioVideoMediaFormat { _isNonEmpty = false };

        private bool _isNonEmpty;

        public SDPMediaTypesEnum Kind { get; private set; }
        public int ID { get; private set; }
        /// <summary>The a=rtpmap value, e.g. PCMU/8000 or opus/48000/2.</summary>
        public string Rtpmap { get; private set; }
        /// <summary>The a=fmtp value, or null.</summary>
        public string Fmtp { get; private set; }

        public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int id, string rtpmap, string fmtp = null)
        {
            Kind = kind;
            ID = id;
            // Static payload types (RFC 3551) may be offered without an rtpmap line.
            Rtpmap = rtpmap ?? StaticRtpmap(id);
            Fmtp = fmtp;
            _isNonEmpty = true;
        }

        public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int id, string name, int clockRate, int channels = DEFAULT_AUDIO_CHANNEL_COUNT, string fmtp = null)
            : this(kind, id, channels > 1 ? $"{name}/{clockRate}/{channels}" : $"{name}/{clockRate}", fmtp) { }

        public bool IsEmpty() => !_isNonEmpty;

        public string Name() => Rtpmap?.Split('/')[0];

        public int ClockRate() => int.TryParse(Rtpmap?.Split('/').ElementAtOrDefault(1), out var rate) ? rate : 0;

        public int Channels() => int.TryParse(Rtpmap?.Split('/').ElementAtOrDefault(2), out var channels) ? channels : DEFAULT_AUDIO_CHANNEL_COUNT;

        public SDPAudioVideoMediaFormat WithUpdatedFmtp(string fmtp) => new SDPAudioVideoMediaFormat(Kind, ID, Rtpmap, fmtp);

        public SDPAudioVideoMediaFormat WithUpdatedRtpmap(string rtpmap) => new SDPAudioVideoMediaFormat(Kind, ID, rtpmap, Fmtp);

        /// <summary>
        /// The local formats that the remote list also holds, compared by name, clock rate and
        /// channels, in the local order. Payload IDs are the remote's.
        /// </summary>
        public static List<SDPAudioVideoMediaFormat> GetCompatibleFormats(List<SDPAudioVideoMediaFormat> a, List<SDPAudioVideoMediaFormat> b)
        {
            var compatible = new List<SDPAudioVideoMediaFormat>();
            if (a == null || b == null) return compatible;
            foreach (var format in a)
            {
                var match = b.FirstOrDefault(other => AreMatch(format, other));
                if (!match.IsEmpty()) compatible.Add(match);
            }
            return compatible;
        }

        public static bool AreMatch(SDPAudioVideoMediaFormat format1, SDPAudioVideoMediaFormat format2) =>
            format1.Kind == format2.Kind && string.Equals(format1.Name(), format2.Name(), StringComparison.OrdinalIgnoreCase) &&
            format1.ClockRate() == format2.ClockRate() && format1.Channels() == format2.Channels();

        private static string StaticRtpmap(int id) => id switch
        {
            0 => "PCMU/8000",
            3 => "GSM/8000",
            8 => "PCMA/8000",
            9 => "G722/8000",
            18 => "G729/8000",
            _ => null
        };
    }
}
