// Stand-in for SIPSorcery's call descriptor and INVITE user agents: the client side sends the
// INVITE through the stand-in's in-process transport and follows its responses (digest
// authentication, ACK, CANCEL); the server side answers an INVITE it was handed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP.App
{
    /// <summary>
    /// This stub's interface declares only the descriptor and the dialogue; SIPSorcery's
    /// ISIPClientUserAgent also declares the call events and the Call and Cancel methods.
    /// </summary>
    public interface ISIPClientUserAgent
    {
        SIPCallDescriptor CallDescriptor { get; }
        SIPDialogue SIPDialogue { get; }
    }

    /// <summary>
    /// This stub's interface has only these four members; SIPSorcery's ISIPServerUserAgent also
    /// declares methods such as Answer, Reject and Progress.
    /// </summary>
    public interface ISIPServerUserAgent
    {
        SIPRequest CallRequest { get; }
        SIPDialogue SIPDialogue { get; }
        bool IsUASAnswered { get; }
        bool IsCancelled { get; }
    }

    /// <summary>What a call is placed to and as.</summary>
    public class SIPCallDescriptor
    {
        public string Username, Password, Uri, From, To, AuthUsername, ContentType, Content;
        public List<string> CustomHeaders;
        public SIPCallDirection CallDirection;
        public IPAddress MangleIPAddress;
        public string CallId;

        /// <summary>
        /// The routeSet argument is ignored and not stored in this stub, unlike SIPSorcery's
        /// descriptor, which keeps it in its RouteSet field.
        /// </summary>
        public SIPCallDescriptor(string username, string password, string uri, string from, string to, string routeSet,
            List<string> customHeaders, string authUsername, SIPCallDirection callDirection, string contentType, string content,
            IPAddress mangleIPAddress)
        {
            Username = username; Password = password; Uri = uri; From = from; To = to;
            CustomHeaders = customHeaders; AuthUsername = authUsername; CallDirection = callDirection;
            ContentType = contentType; Content = content; MangleIPAddress = mangleIPAddress;
        }
    }

    internal static class SIPMessages
    {
        internal static void SetBody(SIPMessageBase message, string contentType, string body)
        {
            message.Body = body;
            message.Header.ContentType = body == null ? null : contentType;
            message.Header.ContentLength = body == null ? 0 : Encoding.UTF8.GetByteCount(body);
        }

        /// <summary>This side's contact: the user at the transport's channel for the protocol.</summary>
        internal static SIPContactHeader Contact(SIPTransport transport, string user, SIPProtocolsEnum protocol)
        {
            var endPoint = transport.GetDefaultSIPEndPoint(protocol) ?? transport.GetDefaultSIPEndPoint();
            return new SIPContactHeader(null, endPoint == null ? null : new SIPURI(user, endPoint.GetIPEndPoint().ToString(), null,
                SIPSchemesEnum.sip, endPoint.Protocol));
        }

        /// <summary>The ACK for a 2xx response to an INVITE.</summary>
        internal static void SendAck(SIPTransport transport, SIPEndPoint outboundProxy, SIPRequest invite, SIPResponse response, SIPURI target)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, target.CopyOf()) { Header = invite.Header.Copy() };
            ack.Header.To = SIPToHeader.ParseToHeader(response.Header.To.ToString());
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            ack.Header.AuthenticationHeaders.Clear();
            SetBody(ack, null, null);
            _ = transport.SendRequestAsync(ack, outboundProxy, null);
        }

        /// <summary>The remote target of a message: its Contact, or else the channel it came from.</summary>
        internal static SIPURI Target(SIPMessageBase message, string user) =>
            message.Header.Contact.FirstOrDefault()?.ContactURI?.CopyOf() ??
            new SIPURI(user, message.RemoteSIPEndPoint.GetIPEndPoint().ToString(), null, SIPSchemesEnum.sip, message.RemoteSIPEndPoint.Protocol);
    }

    public class SIPClientUserAgent : ISIPClientUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly SIPEndPoint _outboundProxy;
        private readonly object _sync = new object();
        private SIPRequest _invite;
        private bool _authenticated, _final, _cancelled;

        public event Action<ISIPClientUserAgent, SIPResponse> CallTrying;
        public event Action<ISIPClientUserAgent, SIPResponse> CallRinging;
        public event Action<ISIPClientUserAgent, SIPResponse> CallAnswered;
        public event Action<ISIPClientUserAgent, string, SIPResponse> CallFailed;

        public SIPCallDescriptor CallDescriptor { get; private set; }
        public SIPDialogue SIPDialogue { get; private set; }
        /// <summary>The Replaces header of the INVITE (attended transfer), or null.</summary>
        internal string Replaces;

        public SIPClientUserAgent(SIPTransport sipTransport, SIPEndPoint outboundProxy)
        {
            _transport = sipTransport; _outboundProxy = outboundProxy;
        }

        public SIPRequest Call(SIPCallDescriptor sipCallDescriptor)
        {
            CallDescriptor = sipCallDescriptor;
            var uri = SIPURI.ParseSIPURIRelaxed(sipCallDescriptor.Uri);
            var from = SIPFromHeader.ParseFromHeader(sipCallDescriptor.From);
            from.FromTag = SIPHeader.GetDefaultTag();
            var invite = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, uri, SIPToHeader.ParseToHeader(sipCallDescriptor.To), from);
            invite.Header.CallId = sipCallDescriptor.CallId ?? invite.Header.CallId;
            invite.Header.Contact.Add(SIPMessages.Contact(_transport, from.FromURI.User, uri.Protocol));
            invite.Header.Replaces = Replaces;
            invite.Header.UnknownHeaders.AddRange(sipCallDescriptor.CustomHeaders ?? new List<string>());
            SIPMessages.SetBody(invite, sipCallDescriptor.ContentType, sipCallDescriptor.Content);
            Send(invite);
            return invite;
        }

        private async void Send(SIPRequest invite)
        {
            lock (_sync) _invite = invite;
            // The INVITE goes straight to the transport with a response callback, whereas
            // SIPSorcery's client agent sends it through an INVITE client transaction.
            var result = await _transport.SendRequestAsync(invite, _outboundProxy, OnResponse).ConfigureAwait(false);
            if (result != System.Net.Sockets.SocketError.Success && Finish())
                CallFailed?.Invoke(this, $"The INVITE could not be sent: {result}.", null);
        }

        private bool Finish() { lock (_sync) { if (_final) return false; return _final = true; } }

        private void OnResponse(SIPResponse response)
        {
            if (response.StatusCode == 100) CallTrying?.Invoke(this, response);
            else if (response.StatusCode < 200) CallRinging?.Invoke(this, response);
            else if (response.StatusCode is 401 or 407 && !_authenticated && !_cancelled && CallDescriptor.Password != null)
            {
                _authenticated = true;
                Send(_invite.DuplicateAndAuthenticate(response.Header.AuthenticationHeaders,
                    CallDescriptor.AuthUsername ?? CallDescriptor.Username, CallDescriptor.Password));
            }
            else if (!Finish()) return;
            else if (response.IsSuccessStatusCode)
            {
                var invite = _invite;
                var dialogue = new SIPDialogue
                {
                    CallId = invite.Header.CallId, LocalTag = invite.Header.From.FromTag, RemoteTag = response.Header.To.ToTag,
                    CSeq = invite.Header.CSeq, RemoteTarget = SIPMessages.Target(response, response.Header.To.ToURI.User),
                    LocalUserField = invite.Header.From.FromUserField, RemoteUserField = response.Header.To.ToUserField
                };
                SIPMessages.SendAck(_transport, _outboundProxy, invite, response, dialogue.RemoteTarget);
                SIPDialogue = dialogue;
                CallAnswered?.Invoke(this, response);
            }
            else CallFailed?.Invoke(this, response.ReasonPhrase, response);
        }

        /// <summary>Sends CANCEL for the INVITE while it has no final response.</summary>
        public void Cancel()
        {
            SIPRequest invite;
            lock (_sync)
            {
                if (_final || _invite == null || _cancelled) return;
                _cancelled = true;
                invite = _invite;
            }
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI.CopyOf()) { Header = invite.Header.Copy() };
            cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
            cancel.Header.Contact.Clear();
            SIPMessages.SetBody(cancel, null, null);
            new SIPNonInviteTransaction(_transport, cancel, _outboundProxy).SendRequest();
        }
    }

    public class SIPServerUserAgent : ISIPServerUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly object _sync = new object();
        private readonly string _localTag = SIPHeader.GetDefaultTag();
        private bool _final;

        public event Action<ISIPServerUserAgent, SIPRequest> CallCancelled;

        public SIPRequest CallRequest { get; }
        public SIPDialogue SIPDialogue { get; private set; }
        public bool IsUASAnswered { get; private set; }
        public bool IsCancelled { get; private set; }

        public SIPServerUserAgent(SIPTransport sipTransport, SIPRequest inviteRequest)
        {
            _transport = sipTransport; CallRequest = inviteRequest;
        }

        private SIPResponse Response(SIPResponseStatusCodesEnum status, string reasonPhrase)
        {
            var response = SIPResponse.GetResponse(CallRequest, status, reasonPhrase);
            if (status != SIPResponseStatusCodesEnum.Trying) response.Header.To.ToTag = _localTag;
            return response;
        }

        private bool TakeFinal() { lock (_sync) { if (_final) return false; return _final = true; } }

        public void Progress(SIPResponseStatusCodesEnum progressStatus, string reasonPhrase, string[] customHeaders, string progressContentType, string progressBody)
        {
            if (_final) return;
            var response = Response(progressStatus, reasonPhrase);
            response.Header.UnknownHeaders.AddRange(customHeaders ?? Array.Empty<string>());
            SIPMessages.SetBody(response, progressContentType, progressBody);
            _ = _transport.SendResponseAsync(response);
        }

        public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase, string[] customHeaders = null)
        {
            if (!TakeFinal()) return;
            var response = Response(failureStatus, reasonPhrase);
            response.Header.UnknownHeaders.AddRange(customHeaders ?? Array.Empty<string>());
            _ = _transport.SendResponseAsync(response);
        }

        /// <summary>Sends 200 OK with the body; the dialogue, or null when the call already had its final response.</summary>
        public SIPDialogue Answer(string contentType, string body)
        {
            if (!TakeFinal()) return null;
            var ok = Response(SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.Contact.Add(SIPMessages.Contact(_transport, CallRequest.URI.User ?? CallRequest.Header.To.ToURI.User, CallRequest.LocalSIPEndPoint.Protocol));
            SIPMessages.SetBody(ok, contentType, body);
            IsUASAnswered = true;
            SIPDialogue = new SIPDialogue
            {
                CallId = CallRequest.Header.CallId, LocalTag = _localTag, RemoteTag = CallRequest.Header.From.FromTag,
                RemoteTarget = SIPMessages.Target(CallRequest, CallRequest.Header.From.FromURI.User),
                LocalUserField = ok.Header.To.ToUserField, RemoteUserField = CallRequest.Header.From.FromUserField
            };
            _ = _transport.SendResponseAsync(ok);
            return SIPDialogue;
        }

        /// <summary>A CANCEL for the call: 487 to the INVITE unless it was answered first.</summary>
        internal bool Cancel(SIPRequest cancelRequest)
        {
            if (!TakeFinal()) return false;
            IsCancelled = true;
            _ = _transport.SendResponseAsync(Response(SIPResponseStatusCodesEnum.RequestTerminated, null));
            CallCancelled?.Invoke(this, cancelRequest);
            return true;
        }
    }
}
