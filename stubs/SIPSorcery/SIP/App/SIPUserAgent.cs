// Stand-in for SIPSorcery's SIPUserAgent: one call's signalling over the stand-in's in-process
// SIPTransport. It places and answers INVITEs with the SDP its IMediaSession offers and answers,
// and handles the dialogue's in-dialogue requests: BYE, re-INVITE (a sendonly or inactive offer
// is a remote hold), REFER (transfers, reported by NOTIFY with sipfrag bodies), NOTIFY, and an
// INVITE with Replaces for its dialogue. INFO and other requests are left to the transport's
// other listeners.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App
{
    public class SIPUserAgent : IDisposable
    {
        private const string SdpContentType = "application/sdp";
        private readonly SIPTransport _transport;
        private readonly SIPEndPoint _outboundProxy;
        private readonly object _sync = new object();
        private SIPClientUserAgent _uac;
        private SIPServerUserAgent _uas;
        private IMediaSession _media;
        private volatile bool _acked;

        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallTrying;
        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallRinging;
        public event Action<ISIPClientUserAgent, SIPResponse> ClientCallAnswered;
        public event Action<ISIPClientUserAgent, string, SIPResponse> ClientCallFailed;
        public event Action<SIPDialogue> OnCallHungup;
        public event Action<ISIPServerUserAgent, SIPRequest> ServerCallCancelled;
        /// <summary>An answered incoming call got no ACK in time.</summary>
        public event Action<ISIPServerUserAgent> ServerCallRingTimeout;
        public event Action RemotePutOnHold;
        public event Action RemoteTookOffHold;
        public event Action<RTPEvent, RTPHeader> OnRtpEvent;
        /// <summary>A REFER arrived: return true to carry out the transfer, false to decline it.</summary>
        public event Func<SIPUserField, string, bool> OnTransferRequested;
        /// <summary>The sipfrag body of each NOTIFY about a transfer this side asked for.</summary>
        public event Action<string> OnTransferNotify;

        /// <summary>
        /// isTransportExclusive is ignored here: this stub subscribes to every request the
        /// transport receives either way, whereas SIPSorcery's SIPUserAgent subscribes to the
        /// transport's request event only when the transport is exclusive, and otherwise leaves it
        /// to the caller to pass in requests for its dialogue.
        /// </summary>
        public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy, bool isTransportExclusive = false)
        {
            _transport = transport;
            _outboundProxy = outboundProxy;
            _transport.SIPTransportRequestReceived += OnRequestAsync;
        }

        public SIPDialogue Dialogue { get; private set; }
        public bool IsCallActive => Dialogue != null;
        public bool IsOnLocalHold { get; private set; }
        public bool IsOnRemoteHold { get; private set; }

        private void UseMedia(IMediaSession media)
        {
            if (ReferenceEquals(_media, media)) return;
            if (_media != null) _media.OnRtpEvent -= ForwardRtpEvent;
            _media = media;
            media.OnRtpEvent += ForwardRtpEvent;
        }

        private void ForwardRtpEvent(IPEndPoint remote, RTPEvent rtpEvent, RTPHeader header) => OnRtpEvent?.Invoke(rtpEvent, header);

        private SetDescriptionResultEnum SetRemote(SdpType type, string body, out SDP sdp)
        {
            sdp = null;
            try { sdp = SDP.ParseSDPDescription(body); }
            catch (Exception) { return SetDescriptionResultEnum.Error; }
            return string.IsNullOrWhiteSpace(body) ? SetDescriptionResultEnum.Error : _media.SetRemoteDescription(type, sdp);
        }

        /// <summary>Sends the INVITE and returns; progress comes through the ClientCall events. A ring timeout (seconds) cancels it.</summary>
        public Task InitiateCallAsync(SIPCallDescriptor sipCallDescriptor, IMediaSession mediaSession, int ringTimeout = 0)
        {
            UseMedia(mediaSession);
            sipCallDescriptor.ContentType ??= SdpContentType;
            sipCallDescriptor.Content = mediaSession.CreateOffer(sipCallDescriptor.MangleIPAddress).ToString();
            var uac = _uac = new SIPClientUserAgent(_transport, _outboundProxy);
            uac.CallTrying += (u, response) => ClientCallTrying?.Invoke(u, response);
            uac.CallRinging += (u, response) => ClientCallRinging?.Invoke(u, response);
            uac.CallFailed += (u, error, response) => ClientCallFailed?.Invoke(u, error, response);
            uac.CallAnswered += (u, response) => _ = AnsweredAsync(u, response);
            uac.Call(sipCallDescriptor);
            if (ringTimeout > 0) _ = Task.Delay(TimeSpan.FromSeconds(ringTimeout)).ContinueWith(_ => uac.Cancel(), TaskScheduler.Default);
            return Task.CompletedTask;
        }

        private async Task AnsweredAsync(ISIPClientUserAgent uac, SIPResponse response)
        {
            if (SetRemote(SdpType.answer, response.Body, out _) != SetDescriptionResultEnum.OK)
            {
                SendBye(uac.SIPDialogue);
                ClientCallFailed?.Invoke(uac, "The remote SDP answer could not be used.", response);
                return;
            }
            Dialogue = uac.SIPDialogue;
            await _media.Start().ConfigureAwait(false);
            ClientCallAnswered?.Invoke(uac, response);
        }

        /// <summary>Takes an incoming INVITE: the server user agent for it, which has told the caller it rings.</summary>
        public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
        {
            var uas = new SIPServerUserAgent(_transport, inviteRequest);
            uas.CallCancelled += (u, cancel) => ServerCallCancelled?.Invoke(u, cancel);
            _uas = uas;
            uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
            return uas;
        }

        /// <summary>Answers with the media session's answer to the offer; false (after 488) when the offer is unusable, or when the call is gone.</summary>
        public async Task<bool> Answer(SIPServerUserAgent uas, IMediaSession mediaSession, IPAddress publicIpAddress = null)
        {
            if (uas.IsCancelled || uas.IsUASAnswered) return false;
            UseMedia(mediaSession);
            if (SetRemote(SdpType.offer, uas.CallRequest.Body, out _) != SetDescriptionResultEnum.OK)
            {
                uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
                return false;
            }
            var dialogue = uas.Answer(SdpContentType, mediaSession.CreateAnswer(publicIpAddress).ToString());
            if (dialogue == null) return false;
            _uas = uas;
            Dialogue = dialogue;
            await mediaSession.Start().ConfigureAwait(false);
            _ = WatchAckAsync(uas);
            return true;
        }

        private async Task WatchAckAsync(SIPServerUserAgent uas)
        {
            await Task.Delay(SIPTransaction.TimeoutTransaction).ConfigureAwait(false);
            if (!_acked && ReferenceEquals(_uas, uas) && Dialogue == uas.SIPDialogue) ServerCallRingTimeout?.Invoke(uas);
        }

        public void Cancel() => _uac?.Cancel();

        /// <summary>BYE for an established call, CANCEL for one still ringing out.</summary>
        public void Hangup()
        {
            var dialogue = Dialogue;
            if (dialogue == null) { _uac?.Cancel(); return; }
            if (Swap(dialogue, null)) SendBye(dialogue);
        }

        /// <summary>Replaces the current dialogue if it still is the given one; ending it closes the media.</summary>
        private bool Swap(SIPDialogue current, SIPDialogue next)
        {
            lock (_sync)
            {
                if (Dialogue != current) return false;
                Dialogue = next;
            }
            if (next == null) _media?.Close("The call ended.");
            return true;
        }

        private void SendBye(SIPDialogue dialogue) =>
            new SIPNonInviteTransaction(_transport, dialogue.GetInDialogRequest(SIPMethodsEnum.BYE), _outboundProxy).SendRequest();

        private void Respond(SIPRequest request, SIPResponseStatusCodesEnum status) =>
            _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

        public void PutOnHold() => SetLocalHold(true);
        public void TakeOffHold() => SetLocalHold(false);

        /// <summary>Sends a re-INVITE offering sendonly (hold) or sendrecv media.</summary>
        private void SetLocalHold(bool hold)
        {
            var dialogue = Dialogue;
            if (dialogue == null) return;
            IsOnLocalHold = hold;
            _media.SetMediaStreamStatus(SDPMediaTypesEnum.audio, hold ? MediaStreamStatusEnum.SendOnly : MediaStreamStatusEnum.SendRecv);
            var reinvite = dialogue.GetInDialogRequest(SIPMethodsEnum.INVITE);
            reinvite.Header.Contact.Add(SIPMessages.Contact(_transport, dialogue.LocalUserField.URI.User, dialogue.RemoteTarget.Protocol));
            SIPMessages.SetBody(reinvite, SdpContentType, _media.CreateOffer(null).ToString());
            _ = _transport.SendRequestAsync(reinvite, _outboundProxy, response =>
            {
                if (response.StatusCode < 200) return;
                if (response.IsSuccessStatusCode)
                {
                    SIPMessages.SendAck(_transport, _outboundProxy, reinvite, response, dialogue.RemoteTarget);
                    SetRemote(SdpType.answer, response.Body, out _);
                }
            });
        }

        private void ApplyRemoteHold(SDP offer)
        {
            var status = offer.Media.FirstOrDefault(m => m.Media == SDPMediaTypesEnum.audio)?.MediaStreamStatus
                ?? offer.SessionMediaStreamStatus ?? MediaStreamStatusEnum.SendRecv;
            var held = status is MediaStreamStatusEnum.SendOnly or MediaStreamStatusEnum.Inactive;
            if (held == IsOnRemoteHold) return;
            IsOnRemoteHold = held;
            if (held) RemotePutOnHold?.Invoke(); else RemoteTookOffHold?.Invoke();
        }

        private Task OnRequestAsync(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
        {
            var header = request.Header;
            var uas = _uas;
            var dialogue = Dialogue;
            if (request.Method == SIPMethodsEnum.CANCEL)
            {
                if (uas != null && header.CallId == uas.CallRequest.Header.CallId && header.From.FromTag == uas.CallRequest.Header.From.FromTag)
                {
                    Respond(request, SIPResponseStatusCodesEnum.Ok);
                    uas.Cancel(request);
                }
            }
            else if (request.Method == SIPMethodsEnum.ACK) { if (header.CallId == uas?.CallRequest.Header.CallId) _acked = true; }
            else if (dialogue == null) { }
            else if (request.Method == SIPMethodsEnum.INVITE && header.To.ToTag == null && header.Replaces != null) ReplacingCallReceived(request, dialogue);
            else if (header.CallId == dialogue.CallId && header.To.ToTag == dialogue.LocalTag && header.From.FromTag == dialogue.RemoteTag)
            {
                switch (request.Method)
                {
                    case SIPMethodsEnum.BYE:
                        Respond(request, SIPResponseStatusCodesEnum.Ok);
                        if (Swap(dialogue, null)) OnCallHungup?.Invoke(dialogue);
                        break;
                    case SIPMethodsEnum.INVITE:
                        if (SetRemote(SdpType.offer, request.Body, out var offer) != SetDescriptionResultEnum.OK)
                        {
                            Respond(request, SIPResponseStatusCodesEnum.NotAcceptableHere);
                            break;
                        }
                        var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                        ok.Header.Contact.Add(SIPMessages.Contact(_transport, dialogue.LocalUserField.URI.User, request.LocalSIPEndPoint.Protocol));
                        SIPMessages.SetBody(ok, SdpContentType, _media.CreateAnswer(null).ToString());
                        _ = _transport.SendResponseAsync(ok);
                        ApplyRemoteHold(offer);
                        break;
                    case SIPMethodsEnum.REFER:
                        TransferRequested(request, dialogue);
                        break;
                    case SIPMethodsEnum.NOTIFY:
                        Respond(request, SIPResponseStatusCodesEnum.Ok);
                        if ((header.Event ?? "").StartsWith("refer", StringComparison.OrdinalIgnoreCase)) OnTransferNotify?.Invoke(request.Body ?? "");
                        break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>An INVITE that replaces this dialogue (RFC 3891): answered at once, and the old dialogue ended by BYE.</summary>
        private void ReplacingCallReceived(SIPRequest request, SIPDialogue dialogue)
        {
            var parts = request.Header.Replaces.Split(';');
            if (parts[0].Trim() != dialogue.CallId) return;
            string Tag(string name) => parts.Skip(1).Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0].Trim() == name)?.ElementAtOrDefault(1);
            if (Tag("to-tag") != dialogue.LocalTag || Tag("from-tag") != dialogue.RemoteTag)
            {
                Respond(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                return;
            }
            var uas = new SIPServerUserAgent(_transport, request);
            if (SetRemote(SdpType.offer, request.Body, out var offer) != SetDescriptionResultEnum.OK)
            {
                uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
                return;
            }
            if (!Swap(dialogue, uas.Answer(SdpContentType, _media.CreateAnswer(null).ToString()))) return;
            _uas = uas;
            SendBye(dialogue);
            ApplyRemoteHold(offer);
        }

        /// <summary>A REFER: declined unless OnTransferRequested accepts it; else the target is called and the outcome notified.</summary>
        private void TransferRequested(SIPRequest request, SIPDialogue dialogue)
        {
            SIPUserField target;
            try { target = SIPUserField.ParseSIPUserField(request.Header.ReferTo); }
            catch (SIPValidationException) { target = null; }
            if (target == null) { Respond(request, SIPResponseStatusCodesEnum.BadRequest); return; }
            if (OnTransferRequested?.Invoke(target, request.Header.ReferredBy) != true) { Respond(request, SIPResponseStatusCodesEnum.Decline); return; }
            Respond(request, SIPResponseStatusCodesEnum.Accepted);
            SendNotify(dialogue, "SIP/2.0 100 Trying", false);
            var uri = target.URI.CopyOf();
            var replaces = uri.Headers?.Split('&').Select(Uri.UnescapeDataString)
                .FirstOrDefault(h => h.StartsWith("Replaces=", StringComparison.OrdinalIgnoreCase))?.Substring("Replaces=".Length);
            uri.Headers = null;
            var uac = new SIPClientUserAgent(_transport, _outboundProxy) { Replaces = replaces };
            uac.CallAnswered += (u, response) =>
            {
                SendNotify(dialogue, $"SIP/2.0 {response.StatusCode} {response.ReasonPhrase}", true);
                SetRemote(SdpType.answer, response.Body, out _);
                if (!Swap(dialogue, u.SIPDialogue)) return;
                _uac = uac;
                SendBye(dialogue);
                // The new dialogue starts with media both ways: a hold of the old one is over.
                IsOnLocalHold = false;
                if (IsOnRemoteHold) { IsOnRemoteHold = false; RemoteTookOffHold?.Invoke(); }
            };
            _media.SetMediaStreamStatus(SDPMediaTypesEnum.audio, MediaStreamStatusEnum.SendRecv);
            uac.CallFailed += (_, error, response) => SendNotify(dialogue, $"SIP/2.0 {response?.StatusCode ?? 503} {response?.ReasonPhrase ?? error}", true);
            uac.Call(new SIPCallDescriptor(null, null, uri.ToString(),
                new SIPFromHeader(dialogue.LocalUserField.Name, dialogue.LocalUserField.URI, null).ToString(), uri.ToString(), null, null, null,
                SIPCallDirection.Out, SdpContentType, _media.CreateOffer(null).ToString(), null));
        }

        private void SendNotify(SIPDialogue dialogue, string sipfrag, bool final)
        {
            var notify = dialogue.GetInDialogRequest(SIPMethodsEnum.NOTIFY);
            notify.Header.Event = "refer";
            notify.Header.UnknownHeaders.Add("Subscription-State: " + (final ? "terminated;reason=noresource" : "active"));
            SIPMessages.SetBody(notify, "message/sipfrag;version=2.0", sipfrag);
            new SIPNonInviteTransaction(_transport, notify, _outboundProxy).SendRequest();
        }

        /// <summary>Asks the remote side to call the destination (REFER); true when it accepts.</summary>
        public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[] customHeaders = null,
            string username = null, string password = null) =>
            SendReferAsync($"<{destination}>", timeout, ct, customHeaders, username, password);

        /// <summary>Asks the remote side to take the place of this side in the other dialogue (REFER with Replaces).</summary>
        public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[] customHeaders = null,
            string username = null, string password = null)
        {
            var target = transferee.RemoteUserField.URI.CopyOf();
            target.Headers = "Replaces=" + Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
            return SendReferAsync($"<{target}>", timeout, ct, customHeaders, username, password);
        }

        private async Task<bool> SendReferAsync(string referTo, TimeSpan timeout, CancellationToken ct, string[] customHeaders, string username, string password)
        {
            var dialogue = Dialogue;
            if (dialogue == null) return false;
            var refer = dialogue.GetInDialogRequest(SIPMethodsEnum.REFER);
            refer.Header.ReferTo = referTo;
            refer.Header.ReferredBy = dialogue.LocalUserField.URI.ToString();
            refer.Header.UnknownHeaders.AddRange(customHeaders ?? Array.Empty<string>());
            for (var attempt = 0; ; attempt++)
            {
                var final = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                var transaction = new SIPNonInviteTransaction(_transport, refer, _outboundProxy);
                transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, response) =>
                {
                    final.TrySetResult(response);
                    return Task.FromResult(SocketError.Success);
                };
                transaction.NonInviteTransactionFailed += (_, _) => final.TrySetResult(null);
                transaction.SendRequest();
                SIPResponse result;
                try { result = await final.Task.WaitAsync(timeout, ct).ConfigureAwait(false); }
                catch (TimeoutException) { return false; }
                if (attempt > 0 || result?.StatusCode is not (401 or 407) || password == null) return result?.IsSuccessStatusCode == true;
                refer = refer.DuplicateAndAuthenticate(result.Header.AuthenticationHeaders, username, password);
                dialogue.CSeq = refer.Header.CSeq;
            }
        }

        public void Dispose()
        {
            _transport.SIPTransportRequestReceived -= OnRequestAsync;
            if (_media != null) _media.OnRtpEvent -= ForwardRtpEvent;
        }
    }
}
