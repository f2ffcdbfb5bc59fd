// Stand-in for SIPSorcery's SDP classes: a session description that renders real SDP text
// (RFC 8866) and parses it back. SDES crypto lines are carried as text; no keys are used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.Net
{
    /// <summary>The c= line of a session or media announcement.</summary>
    public class SDPConnectionInformation
    {
        public string ConnectionNetworkType = "IN";
        public string ConnectionAddressType = "IP4";
        public string ConnectionAddress;

        public SDPConnectionInformation(IPAddress address)
        {
            ConnectionAddress = address?.ToString() ?? "0.0.0.0";
            if (address?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ConnectionAddressType = "IP6";
        }

        public static SDPConnectionInformation ParseConnectionInformation(string line)
        {
            var fields = line.Substring(line.IndexOf('=') + 1).Trim().Split(' ');
            if (fields.Length < 3) throw new FormatException("Invalid SDP connection line.");
            return new SDPConnectionInformation(null) { ConnectionNetworkType = fields[0], ConnectionAddressType = fields[1], ConnectionAddress = fields[2] };
        }

        public override string ToString() => $"c={ConnectionNetworkType} {ConnectionAddressType} {ConnectionAddress}\r\n";
    }

    /// <summary>An SDES a=crypto line (RFC 4568): tag, suite and inline key, kept as text.</summary>
    public class SDPSecurityDescription
    {
        public enum CryptoSuites { unknown, AES_CM_128_HMAC_SHA1_80, AES_CM_128_HMAC_SHA1_32 }

        public uint Tag { get; set; } = 1;
        public CryptoSuites CryptoSuite { get; set; } = CryptoSuites.AES_CM_128_HMAC_SHA1_80;
        /// <summary>The key-params field, e.g. inline:base64 key and salt.</summary>
        public string KeyParams { get; set; }

        public static SDPSecurityDescription CreateNew(uint tag = 1, CryptoSuites suite = CryptoSuites.AES_CM_128_HMAC_SHA1_80) => new SDPSecurityDescription
        {
            Tag = tag, CryptoSuite = suite,
            KeyParams = "inline:" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(30))
        };

        public static SDPSecurityDescription Parse(string cryptoLine)
        {
            var fields = cryptoLine.Substring(cryptoLine.IndexOf(':') + 1).Trim().Split(' ');
            if (fields.Length < 3 || !uint.TryParse(fields[0], out var tag)) throw new FormatException("Invalid SDP crypto attribute.");
            return new SDPSecurityDescription
            {
                Tag = tag,
                CryptoSuite = Enum.TryParse<CryptoSuites>(fields[1], out var suite) ? suite : CryptoSuites.unknown,
                KeyParams = fields[2]
            };
        }

        public override string ToString() => $"a=crypto:{Tag} {CryptoSuite} {KeyParams}";
    }

    /// <summary>An m= section with its formats, direction, connection and crypto lines.</summary>
    public class SDPMediaAnnouncement
    {
        public const string MEDIA_FORMAT_ATTRIBUTE_PREFIX = "a=rtpmap:";
        public const string MEDIA_FORMAT_PARAMETERS_ATTRIBUTE_PREFIX = "a=fmtp:";

        public SDPMediaTypesEnum Media = SDPMediaTypesEnum.audio;
        public int Port;
        public string Transport = "RTP/AVP";
        public SDPConnectionInformation Connection;
        public Dictionary<int, SDPAudioVideoMediaFormat> MediaFormats = new Dictionary<int, SDPAudioVideoMediaFormat>();
        public List<SDPSecurityDescription> SecurityDescriptions = new List<SDPSecurityDescription>();
        /// <summary>The direction attribute, or null when the section has none (sendrecv by default).</summary>
        public MediaStreamStatusEnum? MediaStreamStatus { get; set; }

        public SDPMediaAnnouncement() { }

        public SDPMediaAnnouncement(SDPMediaTypesEnum mediaType, int port, List<SDPAudioVideoMediaFormat> mediaFormats)
        {
            Media = mediaType;
            Port = port;
            foreach (var format in mediaFormats ?? new List<SDPAudioVideoMediaFormat>()) MediaFormats[format.ID] = format;
        }

        public bool IsSecure => Transport == "RTP/SAVP";

        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append($"m={Media} {Port} {Transport} {string.Join(" ", MediaFormats.Keys)}\r\n");
            if (Connection != null) text.Append(Connection);
            foreach (var format in MediaFormats.Values)
            {
                if (format.Rtpmap != null) text.Append($"{MEDIA_FORMAT_ATTRIBUTE_PREFIX}{format.ID} {format.Rtpmap}\r\n");
                if (format.Fmtp != null) text.Append($"{MEDIA_FORMAT_PARAMETERS_ATTRIBUTE_PREFIX}{format.ID} {format.Fmtp}\r\n");
            }
            foreach (var crypto in SecurityDescriptions) text.Append(crypto).Append("\r\n");
            if (MediaStreamStatus is MediaStreamStatusEnum status) text.Append(MediaStreamStatusType.GetAttributeForMediaStreamStatus(status)).Append("\r\n");
            return text.ToString();
        }
    }

    /// <summary>Maps the direction attributes to <see cref="MediaStreamStatusEnum"/> and back.</summary>
    public static class MediaStreamStatusType
    {
        public static string GetAttributeForMediaStreamStatus(MediaStreamStatusEnum status) => "a=" + status.ToString().ToLowerInvariant();

        public static bool IsMediaStreamStatusAttribute(string attribute, out MediaStreamStatusEnum status)
        {
            status = MediaStreamStatusEnum.SendRecv;
            var name = attribute?.Trim().TrimStart('a', '=').ToLowerInvariant();
            foreach (MediaStreamStatusEnum value in Enum.GetValues(typeof(MediaStreamStatusEnum)))
                if (name == value.ToString().ToLowerInvariant()) { status = value; return true; }
            return false;
        }
    }

    /// <summary>A session description: origin, connection and media announcements.</summary>
    public class SDP
    {
        public const string CRLF = "\r\n";

        public decimal Version = 0;
        public string Username = "-";
        public string SessionId = Random.Shared.Next(1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
        public ulong AnnouncementVersion;
        public string AddressOrHost = IPAddress.Loopback.ToString();
        public string SessionName = "sipsorcery";
        public SDPConnectionInformation Connection;
        public List<SDPMediaAnnouncement> Media = new List<SDPMediaAnnouncement>();
        /// <summary>A session-level direction attribute, or null.</summary>
        public MediaStreamStatusEnum? SessionMediaStreamStatus { get; set; }

        public SDP() { }

        public SDP(IPAddress address) { AddressOrHost = address.ToString(); }

        public static SDP ParseSDPDescription(string sdpDescription)
        {
            if (string.IsNullOrWhiteSpace(sdpDescription)) throw new FormatException("The SDP is empty.");
            var sdp = new SDP();
            SDPMediaAnnouncement media = null;
            foreach (var raw in sdpDescription.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length < 2 || line[1] != '=') continue;
                var value = line.Substring(2);
                switch (line[0])
                {
                    case 'o':
                        var origin = value.Split(' ');
                        if (origin.Length < 6) throw new FormatException("Invalid SDP origin line.");
                        sdp.Username = origin[0]; sdp.SessionId = origin[1];
                        ulong.TryParse(origin[2], out sdp.AnnouncementVersion);
                        sdp.AddressOrHost = origin[5];
                        break;
                    case 's': sdp.SessionName = value; break;
                    case 'c':
                        var connection = SDPConnectionInformation.ParseConnectionInformation(line);
                        if (media == null) sdp.Connection = connection; else media.Connection = connection;
                        break;
                    case 'm':
                        var fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length < 3 || !int.TryParse(fields[1].Split('/')[0], out var port)) throw new FormatException("Invalid SDP media line.");
                        media = new SDPMediaAnnouncement
                        {
                            Media = Enum.TryParse<SDPMediaTypesEnum>(fields[0], true, out var kind) ? kind : SDPMediaTypesEnum.application,
                            Port = port,
                            Transport = fields[2]
                        };
                        foreach (var id in fields.Skip(3))
                            if (int.TryParse(id, out var formatId)) media.MediaFormats[formatId] = new SDPAudioVideoMediaFormat(media.Media, formatId, null);
                        sdp.Media.Add(media);
                        break;
                    case 'a':
                        if (MediaStreamStatusType.IsMediaStreamStatusAttribute(line, out var status))
                        {
                            if (media == null) sdp.SessionMediaStreamStatus = status; else media.MediaStreamStatus = status;
                        }
                        else if (media == null) { }
                        else if (line.StartsWith(SDPMediaAnnouncement.MEDIA_FORMAT_ATTRIBUTE_PREFIX) || line.StartsWith(SDPMediaAnnouncement.MEDIA_FORMAT_PARAMETERS_ATTRIBUTE_PREFIX))
                        {
                            var rtpmap = line.StartsWith(SDPMediaAnnouncement.MEDIA_FORMAT_ATTRIBUTE_PREFIX);
                            var attribute = line.Substring(line.IndexOf(':') + 1).Split(' ', 2);
                            if (attribute.Length == 2 && int.TryParse(attribute[0], out var id) && media.MediaFormats.TryGetValue(id, out var format))
                                media.MediaFormats[id] = rtpmap ? format.WithUpdatedRtpmap(attribute[1]) : format.WithUpdatedFmtp(attribute[1]);
                        }
                        else if (line.StartsWith("a=crypto:")) media.SecurityDescriptions.Add(SDPSecurityDescription.Parse(line));
                        break;
                }
            }
            return sdp;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append($"v={Version}{CRLF}o={Username} {SessionId} {AnnouncementVersion} IN {(AddressOrHost.Contains(':') ? "IP6" : "IP4")} {AddressOrHost}{CRLF}s={SessionName}{CRLF}");
            if (Connection != null) text.Append(Connection);
            text.Append("t=0 0" + CRLF);
            if (SessionMediaStreamStatus is MediaStreamStatusEnum status) text.Append(MediaStreamStatusType.GetAttributeForMediaStreamStatus(status)).Append(CRLF);
            foreach (var media in Media) text.Append(media);
            return text.ToString();
        }
    }
}
