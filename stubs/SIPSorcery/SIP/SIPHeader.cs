// Stand-in for SIPSorcery's SIP header classes: From, To, Contact, digest authentication and the
// header block of a message, written out as SIP text for traces. Messages pass between the
// stand-in's transports as objects, so nothing here parses a whole message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SIPSorcery.SIP
{
    public class SIPFromHeader
    {
        public SIPUserField FromUserField;
        public SIPURI FromURI => FromUserField.URI;
        public string FromTag { get => FromUserField.GetParameter("tag"); set => FromUserField.SetParameter("tag", value); }

        public SIPFromHeader(string fromName, SIPURI fromURI, string fromTag)
        {
            FromUserField = new SIPUserField(fromName, fromURI, null);
            FromTag = fromTag;
        }

        private SIPFromHeader(SIPUserField field) { FromUserField = field; }

        public static SIPFromHeader ParseFromHeader(string fromHeaderStr) => new SIPFromHeader(SIPUserField.ParseSIPUserField(fromHeaderStr));
        public override string ToString() => FromUserField.ToString();
    }

    public class SIPToHeader
    {
        public SIPUserField ToUserField;
        public SIPURI ToURI => ToUserField.URI;
        public string ToTag { get => ToUserField.GetParameter("tag"); set => ToUserField.SetParameter("tag", value); }

        public SIPToHeader(string toName, SIPURI toURI, string toTag)
        {
            ToUserField = new SIPUserField(toName, toURI, null);
            ToTag = toTag;
        }

        private SIPToHeader(SIPUserField field) { ToUserField = field; }

        public static SIPToHeader ParseToHeader(string toHeaderStr) => new SIPToHeader(SIPUserField.ParseSIPUserField(toHeaderStr));
        public override string ToString() => ToUserField.ToString();
    }

    public class SIPContactHeader
    {
        public SIPUserField ContactUserField;
        public SIPURI ContactURI => ContactUserField.URI;

        public SIPContactHeader(string contactName, SIPURI contactURI)
        {
            ContactUserField = new SIPUserField(contactName, contactURI, null);
        }

        public override string ToString() => ContactUserField.ToString();
    }

    public enum SIPAuthorisationHeadersEnum { Unknown = 0, Authorize, ProxyAuthorization, ProxyAuthenticate, WWWAuthenticate }

    /// <summary>The fields of an RFC 2617 digest challenge or answer (MD5, no qop).</summary>
    public class SIPAuthorisationDigest
    {
        public SIPAuthorisationHeadersEnum AuthorisationType;
        public string Realm, Nonce, Username, URI, Response, Opaque;
        public string Algorithm = "MD5";

        public SIPAuthorisationDigest(SIPAuthorisationHeadersEnum authorisationType) { AuthorisationType = authorisationType; }

        /// <summary>MD5(MD5(user:realm:password):nonce:MD5(method:uri)) as lower-case hex.</summary>
        public static string GetDigest(string username, string realm, string password, string uri, string method, string nonce)
        {
            static string Md5(string text) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            return Md5($"{Md5($"{username}:{realm}:{password}")}:{nonce}:{Md5($"{method}:{uri}")}");
        }

        public override string ToString()
        {
            var fields = new List<string>();
            if (Username != null) fields.Add($"username=\"{Username}\"");
            fields.Add($"realm=\"{Realm}\"");
            fields.Add($"nonce=\"{Nonce}\"");
            if (URI != null) fields.Add($"uri=\"{URI}\"");
            if (Response != null) fields.Add($"response=\"{Response}\"");
            if (Opaque != null) fields.Add($"opaque=\"{Opaque}\"");
            fields.Add("algorithm=" + Algorithm);
            return "Digest " + string.Join(",", fields);
        }
    }

    public class SIPAuthenticationHeader
    {
        public SIPAuthorisationDigest SIPDigest;

        public SIPAuthenticationHeader(SIPAuthorisationDigest sipDigest) { SIPDigest = sipDigest; }

        public override string ToString() => SIPDigest.AuthorisationType switch
        {
            SIPAuthorisationHeadersEnum.WWWAuthenticate => "WWW-Authenticate",
            SIPAuthorisationHeadersEnum.ProxyAuthenticate => "Proxy-Authenticate",
            SIPAuthorisationHeadersEnum.ProxyAuthorization => "Proxy-Authorization",
            _ => "Authorization"
        } + ": " + SIPDigest;
    }

    public class SIPHeader
    {
        public SIPFromHeader From;
        public SIPToHeader To;
        public string CallId;
        public int CSeq;
        public SIPMethodsEnum CSeqMethod;
        public List<SIPContactHeader> Contact = new List<SIPContactHeader>();
        /// <summary>-1 when absent.</summary>
        public int Expires = -1;
        public string ContentType;
        public int ContentLength;
        public string Event;
        public string ReferTo;
        public string ReferredBy;
        public string Replaces;
        public List<SIPAuthenticationHeader> AuthenticationHeaders = new List<SIPAuthenticationHeader>();
        /// <summary>Headers the stack has no field for, each as "Name: value".</summary>
        public List<string> UnknownHeaders = new List<string>();

        public SIPHeader() { }

        public SIPHeader(SIPFromHeader from, SIPToHeader to, int cseq, string callId)
        {
            From = from; To = to; CSeq = cseq; CallId = callId;
        }

        public static string GetDefaultTag() => Guid.NewGuid().ToString("N").Substring(0, 10);
        public static string GetNewCallId() => Guid.NewGuid().ToString("N");

        internal SIPHeader Copy()
        {
            var copy = (SIPHeader)MemberwiseClone();
            copy.From = From == null ? null : SIPFromHeader.ParseFromHeader(From.ToString());
            copy.To = To == null ? null : SIPToHeader.ParseToHeader(To.ToString());
            copy.Contact = new List<SIPContactHeader>(Contact);
            copy.AuthenticationHeaders = new List<SIPAuthenticationHeader>(AuthenticationHeaders);
            copy.UnknownHeaders = new List<string>(UnknownHeaders);
            return copy;
        }

        /// <summary>
        /// This trace text has no Via, Max-Forwards or Route lines because this stub's header keeps
        /// no such fields. SIPSorcery's SIPHeader carries those fields and writes them out.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            void Line(string name, object value) { if (value != null) text.Append(name).Append(": ").Append(value).Append("\r\n"); }
            Line("To", To); Line("From", From); Line("Call-ID", CallId); Line("CSeq", $"{CSeq} {CSeqMethod}");
            foreach (var contact in Contact) Line("Contact", contact);
            if (Expires >= 0) Line("Expires", Expires);
            Line("Event", Event); Line("Refer-To", ReferTo); Line("Referred-By", ReferredBy); Line("Replaces", Replaces);
            foreach (var auth in AuthenticationHeaders) text.Append(auth).Append("\r\n");
            foreach (var header in UnknownHeaders) text.Append(header).Append("\r\n");
            Line("Content-Type", ContentType);
            Line("Content-Length", ContentLength);
            return text.ToString();
        }
    }
}
