// Stand-in for SIPSorcery's SIPURI, SIPEndPoint and SIPUserField: SIP URIs parsed from and written
// to text, and the protocol+address+port of a channel in the stand-in's in-process transport.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// Parses SIP URIs into a user, a host that keeps any port, an escaped header tail and an
    /// ordered parameter list, and writes them back in the same order, so CopyOf makes its copy by
    /// writing the URI out and parsing that text again. ParseSIPURI splits at the first ';' or '?'
    /// after the scheme and at the last '@' before it. Protocol is read from the transport
    /// parameter, falling back to the scheme. Setting Protocol replaces that parameter, and leaves
    /// it out for udp, and for tls under sips. SIPEndPoint fixes its protocol, address and port
    /// when built. SIPUserField keeps its parameters as one ";name=value" string, which it splits
    /// on ';' to read or rewrite.
    /// </summary>
    public class SIPURI
    {
        public SIPSchemesEnum Scheme = SIPSchemesEnum.sip;
        public string User;
        /// <summary>host[:port].</summary>
        public string Host;
        /// <summary>The URI's header part (after '?'), escaped, or null.</summary>
        public string Headers;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public SIPURI(string user, string host, string paramsAndHeaders, SIPSchemesEnum scheme = SIPSchemesEnum.sip,
            SIPProtocolsEnum protocol = SIPProtocolsEnum.udp)
        {
            User = user; Host = host; Scheme = scheme;
            if (!string.IsNullOrEmpty(paramsAndHeaders)) ParseTail(paramsAndHeaders);
            if (protocol != SIPProtocolsEnum.udp) Protocol = protocol;
        }

        /// <summary>The transport parameter; sips means tls, no parameter means udp.</summary>
        public SIPProtocolsEnum Protocol
        {
            get
            {
                var transport = GetParameter("transport");
                if (transport != null && Enum.TryParse<SIPProtocolsEnum>(transport, true, out var protocol)) return protocol;
                return Scheme == SIPSchemesEnum.sips ? SIPProtocolsEnum.tls : SIPProtocolsEnum.udp;
            }
            set
            {
                _parameters.RemoveAll(p => p.Key.Equals("transport", StringComparison.OrdinalIgnoreCase));
                if (value != SIPProtocolsEnum.udp && !(value == SIPProtocolsEnum.tls && Scheme == SIPSchemesEnum.sips))
                    _parameters.Add(new KeyValuePair<string, string>("transport", value.ToString()));
            }
        }

        /// <summary>The host without its port.</summary>
        public string HostAddress => Host.StartsWith("[") ? Host.Substring(0, Host.IndexOf(']') + 1)
            : Host.Contains(':') ? Host.Substring(0, Host.IndexOf(':')) : Host;

        /// <summary>The port written in the host, or null.</summary>
        public string HostPort => Host.Length > HostAddress.Length ? Host.Substring(HostAddress.Length + 1) : null;

        public string GetParameter(string name) =>
            _parameters.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>Parses a sip: or sips: URI; anything else throws SIPValidationException.</summary>
        public static SIPURI ParseSIPURI(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri) || uri.Any(c => char.IsWhiteSpace(c) || c == '<' || c == '>' || c == '"'))
                throw new SIPValidationException(SIPValidationFieldsEnum.URI, "A SIP URI cannot be empty or contain spaces, quotes or angle brackets.");
            var colon = uri.IndexOf(':');
            var scheme = colon > 0 ? uri.Substring(0, colon).ToLowerInvariant() : null;
            if (scheme != "sip" && scheme != "sips")
                throw new SIPValidationException(SIPValidationFieldsEnum.URI, $"'{uri}' does not start with sip: or sips:.");
            var rest = uri.Substring(colon + 1);
            var tail = rest.IndexOfAny(new[] { ';', '?' });
            var userHost = tail < 0 ? rest : rest.Substring(0, tail);
            var at = userHost.LastIndexOf('@');
            var host = userHost.Substring(at + 1);
            if (host.Length == 0 || at == 0)
                throw new SIPValidationException(SIPValidationFieldsEnum.URI, $"'{uri}' has no host or an empty user.");
            return new SIPURI(at < 0 ? null : userHost.Substring(0, at), host, tail < 0 ? null : rest.Substring(tail),
                scheme == "sips" ? SIPSchemesEnum.sips : SIPSchemesEnum.sip);
        }

        /// <summary>As ParseSIPURI, but takes angle brackets and a missing scheme (sip: is assumed).</summary>
        public static SIPURI ParseSIPURIRelaxed(string partialURI)
        {
            var uri = (partialURI ?? "").Trim().TrimStart('<').TrimEnd('>');
            if (!uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                uri = "sip:" + uri;
            return ParseSIPURI(uri);
        }

        public SIPURI CopyOf() => ParseSIPURI(ToString());

        private void ParseTail(string tail)
        {
            var question = tail.IndexOf('?');
            if (question >= 0) { Headers = tail.Substring(question + 1); tail = tail.Substring(0, question); }
            foreach (var part in tail.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                _parameters.Add(new KeyValuePair<string, string>(eq < 0 ? part : part.Substring(0, eq), eq < 0 ? null : part.Substring(eq + 1)));
            }
        }

        public override string ToString() =>
            $"{Scheme}:{(User == null ? "" : User + "@")}{Host}" +
            string.Concat(_parameters.Select(p => ";" + p.Key + (p.Value == null ? "" : "=" + p.Value))) +
            (Headers == null ? "" : "?" + Headers);
    }

    /// <summary>A protocol, address and port; in the stand-in it names a channel of the process.</summary>
    public class SIPEndPoint
    {
        public SIPProtocolsEnum Protocol { get; private set; }
        public IPAddress Address { get; private set; }
        public int Port { get; private set; }

        public SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port)
        {
            Protocol = protocol; Address = address; Port = port;
        }

        public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint) : this(protocol, endPoint.Address, endPoint.Port) { }

        public IPEndPoint GetIPEndPoint() => new IPEndPoint(Address, Port);

        public override string ToString() => $"{Protocol}:{GetIPEndPoint()}";
    }

    /// <summary>A name-addr: optional display name, URI and header parameters (such as tag).</summary>
    public class SIPUserField
    {
        public string Name;
        public SIPURI URI;
        /// <summary>Parameters after the URI, each as ";name=value".</summary>
        public string Parameters;

        public SIPUserField() { }

        public SIPUserField(string name, SIPURI uri, string paramsAndHeaders)
        {
            Name = name; URI = uri; Parameters = paramsAndHeaders;
        }

        public static SIPUserField ParseSIPUserField(string userFieldStr)
        {
            var text = (userFieldStr ?? "").Trim();
            var open = text.IndexOf('<');
            if (open < 0)
            {
                var semi = text.IndexOf(';');
                return new SIPUserField(null, SIPURI.ParseSIPURIRelaxed(semi < 0 ? text : text.Substring(0, semi)), semi < 0 ? null : text.Substring(semi));
            }
            var close = text.IndexOf('>', open);
            if (close < 0) throw new SIPValidationException(SIPValidationFieldsEnum.Headers, "A '<' has no matching '>'.");
            var name = text.Substring(0, open).Trim().Trim('"');
            var rest = text.Substring(close + 1).Trim();
            return new SIPUserField(name.Length == 0 ? null : name, SIPURI.ParseSIPURI(text.Substring(open + 1, close - open - 1)), rest.Length == 0 ? null : rest);
        }

        internal string GetParameter(string name) => (Parameters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Length > 1 ? p[1].Trim() : "").FirstOrDefault();

        internal void SetParameter(string name, string value)
        {
            var kept = (Parameters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !p.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            Parameters = string.Concat(kept.Select(p => ";" + p)) + (value == null ? "" : $";{name}={value}");
            if (Parameters.Length == 0) Parameters = null;
        }

        public override string ToString() => (Name == null ? "" : $"\"{Name}\" ") + $"<{URI}>{Parameters}";
    }
}
