// Stand-in for SIPSorcery's STUN URI and client. The URI is parsed for real (RFC 7064/7065); the
// client does no address discovery: no request leaves the process, so it finds no public address.
using System;
using System.Net;
using System.Threading.Tasks;

namespace SIPSorcery.Net
{
    public enum STUNSchemesEnum { stun, stuns, turn, turns }

    public class STUNUri
    {
        public const int DEFAULT_STUN_PORT = 3478;
        public const int DEFAULT_STUN_TLS_PORT = 5349;

        public STUNSchemesEnum Scheme = STUNSchemesEnum.stun;
        public string Host;
        public int Port = DEFAULT_STUN_PORT;

        /// <summary>Reads scheme:host[:port][?transport=udp|tcp|tls].</summary>
        public static bool TryParse(string uriStr, out STUNUri uri)
        {
            uri = null;
            var colon = uriStr?.IndexOf(':') ?? -1;
            if (colon <= 0 || !Enum.TryParse<STUNSchemesEnum>(uriStr.Substring(0, colon), true, out var scheme)) return false;
            var rest = uriStr.Substring(colon + 1);
            var result = new STUNUri { Scheme = scheme, Port = scheme is STUNSchemesEnum.stuns or STUNSchemesEnum.turns ? DEFAULT_STUN_TLS_PORT : DEFAULT_STUN_PORT };
            var query = rest.IndexOf('?');
            if (query >= 0)
            {
                var parameter = rest.Substring(query + 1).Split('=', 2);
                if (parameter.Length != 2 || !parameter[0].Equals("transport", StringComparison.OrdinalIgnoreCase) ||
                    parameter[1].ToLowerInvariant() is not ("udp" or "tcp" or "tls")) return false;
                // The transport value is only checked, never stored: this stub's result has no
                // protocol field, while SIPSorcery's STUNUri keeps the chosen transport in its
                // Protocol field.
                rest = rest.Substring(0, query);
            }
            var portIndex = rest.StartsWith("[") ? rest.IndexOf("]:", StringComparison.Ordinal) + 1 : rest.LastIndexOf(':');
            if (portIndex > 0)
            {
                if (!int.TryParse(rest.Substring(portIndex + 1), out var port) || port is < 1 or > 65535) return false;
                result.Port = port;
                rest = rest.Substring(0, portIndex);
            }
            if (rest.Length == 0 || rest.IndexOfAny(new[] { '/', '@', ' ', ':' }) >= 0 && !rest.StartsWith("[")) return false;
            result.Host = rest;
            uri = result;
            return true;
        }
    }

    public static class STUNClient
    {
        public const int DEFAULT_STUN_PORT = STUNUri.DEFAULT_STUN_PORT;

        /// <summary>Always null here: the stand-in sends no STUN binding request.</summary>
        public static Task<IPAddress> GetPublicIPAddressAsync(string stunServer, int port = DEFAULT_STUN_PORT) => Task.FromResult<IPAddress>(null);
    }
}
