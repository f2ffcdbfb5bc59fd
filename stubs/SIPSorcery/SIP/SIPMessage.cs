// Stand-in for SIPSorcery's SIPRequest and SIPResponse: message objects that the stand-in's
// transports hand to each other in one process (a copy per hop, no wire format), with the SIP
// text rendered for traces and digest authentication done for real.
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.SIP
{
    public abstract class SIPMessageBase
    {
        public SIPHeader Header;
        public string Body;
        /// <summary>The channel the message was received on (or sent from).</summary>
        public SIPEndPoint LocalSIPEndPoint;
        /// <summary>The channel of the other side.</summary>
        public SIPEndPoint RemoteSIPEndPoint;

        protected abstract string FirstLine { get; }

        internal SIPMessageBase CopyMessage()
        {
            var copy = (SIPMessageBase)MemberwiseClone();
            copy.Header = Header.Copy();
            return copy;
        }

        public override string ToString() => FirstLine + "\r\n" + Header + "\r\n" + Body;
    }

    public class SIPRequest : SIPMessageBase
    {
        public SIPMethodsEnum Method;
        public SIPURI URI;

        public SIPRequest(SIPMethodsEnum method, SIPURI uri)
        {
            Method = method; URI = uri; Header = new SIPHeader();
        }

        protected override string FirstLine => $"{Method} {URI} SIP/2.0";

        public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPToHeader to, SIPFromHeader from)
        {
            var request = new SIPRequest(method, uri)
            {
                Header = new SIPHeader(from, to, 1, SIPHeader.GetNewCallId()) { CSeqMethod = method }
            };
            return request;
        }

        public SIPRequest Copy() => (SIPRequest)CopyMessage();

        /// <summary>
        /// A copy with the next CSeq that answers the 401/407 challenges with digest credentials.
        /// </summary>
        public SIPRequest DuplicateAndAuthenticate(List<SIPAuthenticationHeader> authenticationHeaders, string username, string password)
        {
            var copy = Copy();
            copy.Header.CSeq++;
            copy.Header.AuthenticationHeaders = authenticationHeaders.Select(challenge =>
            {
                var c = challenge.SIPDigest;
                var uri = URI.ToString();
                return new SIPAuthenticationHeader(new SIPAuthorisationDigest(
                    c.AuthorisationType == SIPAuthorisationHeadersEnum.ProxyAuthenticate ? SIPAuthorisationHeadersEnum.ProxyAuthorization : SIPAuthorisationHeadersEnum.Authorize)
                {
                    Realm = c.Realm, Nonce = c.Nonce, Opaque = c.Opaque, Username = username, URI = uri,
                    Response = SIPAuthorisationDigest.GetDigest(username, c.Realm, password, uri, Method.ToString(), c.Nonce)
                });
            }).ToList();
            return copy;
        }
    }

    public class SIPResponse : SIPMessageBase
    {
        public int StatusCode;
        public string ReasonPhrase;

        public SIPResponse(SIPResponseStatusCodesEnum responseStatusCode, string reasonPhrase)
        {
            StatusCode = (int)responseStatusCode;
            ReasonPhrase = reasonPhrase ?? SIPResponseStatusCodes.GetStatusTypeForCode(responseStatusCode);
            Header = new SIPHeader();
        }

        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

        protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

        /// <summary>A response to the request, addressed back to the channel it came from.</summary>
        public static SIPResponse GetResponse(SIPRequest sipRequest, SIPResponseStatusCodesEnum responseCode, string reasonPhrase)
        {
            var header = sipRequest.Header.Copy();
            return new SIPResponse(responseCode, reasonPhrase)
            {
                Header = new SIPHeader(header.From, header.To, header.CSeq, header.CallId) { CSeqMethod = header.CSeqMethod },
                LocalSIPEndPoint = sipRequest.LocalSIPEndPoint,
                RemoteSIPEndPoint = sipRequest.RemoteSIPEndPoint
            };
        }

        public SIPResponse Copy() => (SIPResponse)CopyMessage();
    }
}
