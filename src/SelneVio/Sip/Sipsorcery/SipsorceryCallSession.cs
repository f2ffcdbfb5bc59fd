/*
 * Wraps a SIPSorcery user agent as one call, outgoing or incoming, and turns its events into a
 * single stream of state changes that ends exactly once. Commands such as dial, answer and hangup
 * are serialised on one semaphore, while the agent's callbacks feed state changes through Change
 * and End, both of which take the state lock and go quiet once the call has ended. Media is built
 * lazily by PrepareMediaAsync before the first INVITE or answer. Hold, SIP INFO and transfer wait
 * on completion sources that the transport-level response and NOTIFY handlers fill. DisposeAsync
 * hangs up, waits for media cleanup and detaches from the shared transport.
 */
using System.Text;
using System.Threading.Channels;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SelneVio;
using SelneVio.Internal;

namespace SelneVio.Sip.Sipsorcery;

internal sealed class SipsorceryCallSession : ISipCallSession, IAsyncDisposable
{
    private readonly SIPTransport _transport;
    private readonly SIPUserAgent _agent;
    private readonly SipAccountOptions _account;
    private readonly VoipClientOptions _clientOptions;
    private readonly CallOptions _options;
    private readonly SipsorceryOptions _adapterOptions;
    private readonly IAudioDeviceBackend _audioBackend;
    private readonly SIPEndPoint? _proxy;
    private readonly SIPServerUserAgent? _server;
    private readonly SIPRequest? _invite;
    /// <summary>
    /// Serialises BeginDialAsync, AcceptAsync and HangupAsync so a hangup cannot run in the middle
    /// of a dial or answer.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Serialises DisposeAsync so a second concurrent dispose waits and then sees _disposed.
    /// </summary>
    private readonly SemaphoreSlim _disposeLock = new(1, 1);
    /// <summary>
    /// Guards _terminalState and the raising of StateChanged, so a state change cannot be reported
    /// after or interleaved with the terminal one.
    /// </summary>
    private readonly object _stateLock = new();
    private SipCallStateEventArgs? _terminalState;
    private SipsorceryMediaSession? _media;
    /// <summary>
    /// Set only while a hold re-INVITE is in flight; ReceiveResponse completes it and End fails it.
    /// </summary>
    private TaskCompletionSource<SIPResponse>? _holdResult;
    /// <summary>
    /// Set only while a transfer waits for its NOTIFY; both NOTIFY paths read the sipfrag status
    /// into it.
    /// </summary>
    private TaskCompletionSource<int>? _transferNotify;
    /// <summary>
    /// The dialog the REFER was sent in, kept so a NOTIFY that arrives after the agent has dropped
    /// that dialog can still be matched by its Call-ID and tags.
    /// </summary>
    private SIPDialogue? _transferDialog;
    /// <summary>
    /// Dialog CSeq captured just before a hold re-INVITE; responses with this CSeq or lower belong
    /// to earlier INVITEs.
    /// </summary>
    private int _holdSequence;
    /// <summary>
    /// Identity of the last RTP event end packet reported, used to drop repeated end packets of the
    /// same tone.
    /// </summary>
    private (uint ssrc, uint timestamp, byte eventId)? _lastDtmf;
    /// <summary>
    /// Media stop task started by End, awaited by HangupAsync and DisposeAsync when the call has
    /// already ended.
    /// </summary>
    private Task _cleanup = Task.CompletedTask;
    private volatile bool _ended;
    private volatile bool _disposed;
    /// <summary>
    /// Set before media is prepared, so a dial that fails part way still cannot be started again.
    /// </summary>
    private bool _begun;

    public string CallId { get; }
    public CallDirection Direction { get; }
    public string LocalParty { get; }
    public string RemoteParty { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public IReadOnlyList<Codec> OfferedCodecs { get; }
    /// <summary>
    /// Null until End runs; after that it holds the one terminal state that was raised.
    /// </summary>
    public SipCallStateEventArgs? TerminalState { get { lock (_stateLock) return _terminalState; } }

    public event EventHandler<SipCallStateEventArgs>? StateChanged;
    public event EventHandler<DtmfEventArgs>? DtmfReceived;
    public event EventHandler<MediaStats>? StatsUpdated;

    public SipsorceryCallSession(SIPTransport transport, SIPUserAgent agent, SipAccountOptions account,
        string destination, CallOptions options, VoipClientOptions clientOptions,
        SipsorceryOptions adapterOptions, IAudioDeviceBackend audioBackend, SIPEndPoint? proxy)
    {
        _transport = transport;
        _agent = agent;
        _account = account;
        _options = options;
        _clientOptions = clientOptions;
        _adapterOptions = adapterOptions;
        _audioBackend = audioBackend;
        _proxy = proxy;
        // The "N" format gives 32 hex digits with no hyphens, and the value is also used as the
        // INVITE Call-ID in BeginDialAsync.
        CallId = Guid.NewGuid().ToString("N");
        Direction = CallDirection.Outgoing;
        LocalParty = account.SipUri;
        RemoteParty = destination;
        // The caller's headers are copied into a case-insensitive dictionary, so later changes to
        // the options do not reach this call.
        Headers = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(options.Headers, StringComparer.OrdinalIgnoreCase));
        // Call options override the client default list, and codecs the audio encoder cannot
        // handle are dropped, keeping the configured order.
        OfferedCodecs = (options.Codecs ?? clientOptions.Media.Codecs)
            .Where(codec => Media.VoipAudioEncoder.IsSupported(codec.ToString())).ToArray();
        // Outgoing sessions have no server agent; the INVITE is only sent later by BeginDialAsync.
        HookEvents();
    }

    public SipsorceryCallSession(SIPTransport transport, SIPUserAgent agent, SipAccountOptions account,
        SIPRequest invite, VoipClientOptions clientOptions,
        SipsorceryOptions adapterOptions, IAudioDeviceBackend audioBackend)
    {
        _transport = transport;
        _agent = agent;
        _account = account;
        _options = new CallOptions();
        _invite = invite;
        _clientOptions = clientOptions;
        _adapterOptions = adapterOptions;
        _audioBackend = audioBackend;
        CallId = invite.Header.CallId;
        Direction = CallDirection.Incoming;
        LocalParty = account.SipUri;
        RemoteParty = invite.Header.From.FromURI.ToString();
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only headers SIPSorcery did not parse itself are exposed. "X-Account: 42" becomes key
        // "X-Account" with value "42"; a line with no colon, or one starting with a colon, is
        // skipped, and a repeated name keeps the last value.
        foreach (var header in invite.Header.UnknownHeaders)
        {
            var index = header.IndexOf(':');
            if (index > 0) headers[header[..index].Trim()] = header[(index + 1)..].Trim();
        }
        Headers = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(headers);
        try
        {
            // Lists the codecs in the caller's audio offer that map to a known codec, without
            // duplicates; a body that cannot be parsed as SDP yields an empty list instead of
            // failing the constructor.
            OfferedCodecs = SDP.ParseSDPDescription(invite.Body).Media
                .Where(media => media.Media == SDPMediaTypesEnum.audio)
                .SelectMany(media => media.MediaFormats.Values)
                .Select(format => SipsorceryMediaSession.MapCodec(format.Name()))
                .Where(codec => codec is not null)
                .Select(codec => codec!.Value)
                .Distinct()
                .ToArray();
        }
        catch
        {
            OfferedCodecs = [];
        }
        // Handlers are attached before the INVITE is accepted, so a cancel or ring timeout raised
        // from then on reaches this session.
        HookEvents();
        // Only a pending server transaction is created here; nothing is answered until AcceptAsync
        // or rejected until RejectAsync or HangupAsync.
        _server = agent.AcceptCall(invite);
    }

    private void HookEvents()
    {
        _agent.ClientCallTrying += (_, response) => Change(CallState.OutgoingTrying, "Remote SIP endpoint is processing INVITE.", status: response.StatusCode);
        _agent.ClientCallRinging += (_, response) => Change(CallState.OutgoingRinging, "Remote SIP endpoint is ringing.", status: response.StatusCode);
        // An answer can arrive after a local hangup or cancel has already ended the call. In that
        // case the new dialog is torn down at once instead of reporting Active.
        _agent.ClientCallAnswered += (_, response) =>
        {
            lock (_stateLock)
                if (_ended) { _agent.Hangup(); return; }
            _media?.AllowAudio();
            Change(CallState.Active, "SIP call answered and media negotiated.", status: response.StatusCode);
        };
        // Maps the final status to a termination reason; a failure with no response at all, such
        // as a transport or media error, is reported as MediaFailed. For example 486 gives Busy
        // and Terminated, while 408 gives NoAnswer but Failed, since 408 is not among the normal
        // endings.
        _agent.ClientCallFailed += (_, reason, response) =>
        {
            var status = response is null ? null : (int?)response.StatusCode;
            var termination = status switch
            {
                486 or 600 => TerminationReason.Busy,
                603 => TerminationReason.Declined,
                408 => TerminationReason.NoAnswer,
                480 => TerminationReason.NoAnswer,
                487 => TerminationReason.Cancelled,
                null => TerminationReason.MediaFailed,
                _ => TerminationReason.Failed
            };
            // Busy, decline, unavailable and cancelled are normal endings and are reported as
            // Terminated. Other final statuses, and failures without a response, count as Failed.
            End(status is 480 or 486 or 487 or 600 or 603 ? CallState.Terminated : CallState.Failed, "SIP INVITE failed.", termination, status);
        };
        _agent.OnCallHungup += _ => End(CallState.Terminated, "Remote SIP endpoint ended the call.", TerminationReason.Remote);
        _agent.ServerCallCancelled += (_, _) => End(CallState.Terminated, "Remote SIP endpoint cancelled INVITE.", TerminationReason.Cancelled, 487);
        _agent.ServerCallRingTimeout += _ => End(CallState.Failed, "SIP answer was not acknowledged.", TerminationReason.NoAnswer);
        _agent.RemotePutOnHold += () =>
            Change(_agent.IsOnLocalHold ? CallState.LocalHeld : CallState.RemoteHeld,
                "Remote endpoint placed the call on hold.", remoteHeld: true);
        _agent.RemoteTookOffHold += () =>
            Change(_agent.IsOnLocalHold ? CallState.LocalHeld : CallState.Active,
                "Remote endpoint resumed media.", remoteHeld: false);
        _agent.OnRtpEvent += ReceiveDtmf;
        // Incoming REFER requests are always refused; this session only sends transfers.
        _agent.OnTransferRequested += static (_, _) => false;
        // Reads the sipfrag in a NOTIFY for the agent's own REFER. A line "SIP/2.0 200 OK" splits
        // into "SIP/2.0", "200", "OK" and completes the transfer wait with 200; provisional lines
        // such as "SIP/2.0 100 Trying" are ignored.
        _agent.OnTransferNotify += body =>
        {
            foreach (var line in body.Split('\n'))
            {
                var fields = line.Trim().Split(' ', 3);
                if (fields.Length >= 2 && fields[0].Equals("SIP/2.0", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(fields[1], out var status) && status >= 200) _transferNotify?.TrySetResult(status);
            }
        };
        // These transport handlers see traffic for every call on the transport, so each one
        // filters by Call-ID or dialog, and DisposeAsync must remove them.
        _transport.SIPResponseInTraceEvent += ReceiveResponse;
        _transport.SIPTransportRequestReceived += ReceiveTransferNotifyAsync;
    }

    /// <summary>
    /// Handles a NOTIFY that the agent no longer routes because its dialog is gone, which can
    /// happen once the transferee ends the original call. Only a refer event on the saved transfer
    /// dialog, with matching Call-ID and tags, is taken and answered with 200 OK.
    /// </summary>
    private async Task ReceiveTransferNotifyAsync(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        var dialog = _transferDialog;
        var notify = _transferNotify;
        // While the agent still has a dialog, this handler does nothing and the agent's own
        // OnTransferNotify path handles the NOTIFY.
        if (notify is null || dialog is null || _agent.Dialogue is not null || request.Method != SIPMethodsEnum.NOTIFY ||
            request.Header.CallId != dialog.CallId || request.Header.From.FromTag != dialog.RemoteTag ||
            request.Header.To.ToTag != dialog.LocalTag ||
            !(request.Header.Event ?? "").StartsWith("refer", StringComparison.OrdinalIgnoreCase)) return;
        foreach (var line in (request.Body ?? "").Split('\n'))
        {
            var fields = line.Trim().Split(' ', 3);
            if (fields.Length >= 2 && fields[0].Equals("SIP/2.0", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(fields[1], out var status) && status >= 200) notify.TrySetResult(status);
        }
        await _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null), false)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Completes a pending hold wait with the first final response to an INVITE on this Call-ID
    /// newer than the captured CSeq. If the dialog CSeq was 3 before the re-INVITE, a late 200 for
    /// CSeq 3 is ignored and a 200 for CSeq 4 is taken.
    /// </summary>
    private void ReceiveResponse(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
    {
        if (response.Header.CallId == CallId && response.Header.CSeqMethod == SIPMethodsEnum.INVITE &&
            response.Header.CSeq > _holdSequence && response.StatusCode >= 200) _holdResult?.TrySetResult(response);
    }

    private async Task PrepareMediaAsync(CancellationToken cancellationToken)
    {
        // Media is built once per session; a second dial or answer attempt reuses a session that
        // finished initializing.
        if (_media is not null) return;
        var mediaPolicy = _options.Srtp ?? _clientOptions.Media.Srtp;
        // SDES carries the SRTP keys in clear SDP, so Required needs TLS on the account. For
        // inbound calls it also needs TLS on the socket the INVITE actually arrived on.
        if (mediaPolicy == SrtpPolicy.Required &&
            (_account.Transport != SipTransport.Tls ||
             (Direction == CallDirection.Incoming && _invite?.LocalSIPEndPoint.Protocol != SIPProtocolsEnum.tls)))
            throw new VoipConfigurationException("SDES SRTP requires TLS signalling to protect its SDP encryption keys.");
        // Required always uses SRTP. Optional uses it only for an incoming offer that has an
        // RTP/SAVP audio line, and outgoing calls under Optional offer plain RTP.
        var secure = mediaPolicy == SrtpPolicy.Required;
        if (Direction == CallDirection.Incoming && mediaPolicy == SrtpPolicy.Optional &&
            !string.IsNullOrWhiteSpace(_invite?.Body))
            secure = SDP.ParseSDPDescription(_invite.Body).Media.Any(media => media.Media == SDPMediaTypesEnum.audio && media.Transport == "RTP/SAVP");
        _media = new SipsorceryMediaSession(_options.Codecs ?? _clientOptions.Media.Codecs, secure, _clientOptions, _adapterOptions,
            _audioBackend, _options.AllowEarlyMedia, Direction == CallDirection.Incoming, CallId);
        try
        {
            // The signalling peer address is set before initialization and before any event
            // handlers are attached, so that InitializeAsync already has it.
            _media.SignallingPeer = await SignallingPeerAsync(cancellationToken).ConfigureAwait(false);
            _media.StatsUpdated += (_, stats) => StatsUpdated?.Invoke(this, stats);
            _media.Failed += (_, reason) => End(CallState.Failed, reason, TerminationReason.MediaFailed);
            await _media.InitializeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A media session that did not finish initializing is not kept, so a retry builds a new one.
            await _media.DisposeAsync().ConfigureAwait(false);
            _media = null;
            throw;
        }
    }

    /// <summary>
    /// Returns the address media is expected to come from: the INVITE's source for incoming calls,
    /// else the outbound proxy, else the destination host. An IP literal is used as is; a DNS name
    /// prefers the first IPv4 result and falls back to the first of any family. A parse or lookup
    /// failure yields null instead of an error.
    /// </summary>
    private async Task<System.Net.IPAddress?> SignallingPeerAsync(CancellationToken cancellationToken)
    {
        if (Direction == CallDirection.Incoming)
            return _invite?.RemoteSIPEndPoint?.Address;
        if (_proxy is not null) return _proxy.Address;
        try
        {
            var destination = SIPURI.ParseSIPURIRelaxed(RemoteParty);
            var host = destination.HostAddress;
            if (System.Net.IPAddress.TryParse(host, out var literal)) return literal;
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            return addresses.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or ArgumentException or SIPValidationException)
        {
            return null;
        }
    }

    public async Task BeginDialAsync(CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Incoming sessions and a second dial are both refused here, and this exception skips
            // the catch handlers below, so the session state is not changed.
            if (_begun || Direction != CallDirection.Outgoing) throw new VoipInvalidStateException("This call cannot start another INVITE.");
            EnsureNotEnded();
            _begun = true;
            await PrepareMediaAsync(cancellationToken).ConfigureAwait(false);
            // The From URI uses the account URI with its protocol switched to the configured
            // transport; the Call-ID is forced to this session's CallId so ReceiveResponse can
            // match responses.
            var uri = SIPURI.ParseSIPURI(_account.SipUri);
            uri.Protocol = SipsorcerySipPort.MapProtocol(_account.Transport);
            var call = new SIPCallDescriptor(_account.Username, _account.Password, RemoteParty,
                new SIPFromHeader(_account.DisplayName, uri, null).ToString(), RemoteParty, null,
                Headers.Select(header => header.Key + ": " + header.Value).ToList(),
                _account.AuthenticationUsername ?? _account.Username,
                SIPCallDirection.Out, "application/sdp", null, _adapterOptions.PublicMediaAddress) { CallId = CallId };
            Change(CallState.OutgoingTrying, "Sending SIP INVITE.");
            // The ring timeout is rounded up to whole seconds, so 2.5 seconds is sent as 3.
            await _agent.InitiateCallAsync(call, _media, (int)Math.Ceiling(_options.RingTimeout.TotalSeconds)).WaitAsync(cancellationToken).ConfigureAwait(false);
            // A dispose that ran while the INVITE was pending turns a completed dial into an
            // ObjectDisposedException, which the handler below then reports as a failed call.
            EnsureNotDisposed();
        }
        catch (OperationCanceledException)
        {
            // Cancellation sends CANCEL for the pending INVITE and ends the call as Terminated
            // before rethrowing.
            _agent.Cancel();
            End(CallState.Terminated, "Dial cancelled.", TerminationReason.Cancelled);
            throw;
        }
        catch (Exception exception) when (exception is not VoipInvalidStateException)
        {
            // Any other failure while dialling ends the call as Failed, reported as MediaFailed. A
            // refused second dial or an ended call leaves the session as it is.
            End(CallState.Failed, "Could not start the SIP call.", TerminationReason.MediaFailed);
            throw;
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Valid only for an incoming call whose INVITE has not yet been answered.
    /// </summary>
    public async Task AcceptAsync(CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureNotEnded();
            if (_server is null || _server.IsUASAnswered) throw new VoipInvalidStateException("This call is not waiting for an answer.");
            await PrepareMediaAsync(cancellationToken).ConfigureAwait(false);
            var answerTask = _agent.Answer(_server, _media, _adapterOptions.PublicMediaAddress);
            bool answered;
            try
            {
                answered = await answerTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The answer task keeps running after cancellation; it is observed so a late
                // success is hung up and a late failure is not left unobserved.
                _ = ObserveCancelledAnswerAsync(answerTask);
                End(CallState.Terminated, "Answer cancelled.", TerminationReason.Cancelled);
                throw;
            }
            // A false result means the offer could not be negotiated, which is reported with
            // status 488 and handled by the Failed path below.
            if (!answered)
                throw new VoipNegotiationException("The incoming SDP could not be negotiated.", 488);
            // A cancel or hangup may have ended the call while the answer was in progress; the new
            // dialog is then torn down instead of reporting Active.
            if (_ended) { _agent.Hangup(); return; }
            // Audio is allowed only after the answer, so nothing flows before the call is reported
            // Active.
            _media!.AllowAudio();
            Change(CallState.Active, "Incoming SIP call answered.", status: 200);
        }
        catch (OperationCanceledException)
        {
            // Cancellation was already recorded as Terminated above. It must not fall into the
            // Failed handler below.
            throw;
        }
        catch (Exception exception) when (exception is not VoipInvalidStateException)
        {
            // A call that is already answered or ended is left as it is. Any other failure ends it,
            // and an INVITE still waiting gets its final response.
            End(CallState.Failed, "Could not answer the incoming SIP call.", TerminationReason.Failed);
            if (_server is { IsUASAnswered: false }) _server.Reject(SIPResponseStatusCodesEnum.InternalServerError, null);
            throw;
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Fire-and-forget follower for a cancelled answer: if the 200 OK still went out, the resulting
    /// dialog is closed with BYE.
    /// </summary>
    private async Task ObserveCancelledAnswerAsync(Task<bool> task)
    {
        try
        {
            if (await task.ConfigureAwait(false)) _agent.Hangup();
        }
        catch
        {
            // Absence of an acknowledgement remains governed by the User Agent timeout.
        }
    }

    /// <summary>
    /// Does not take the command semaphore. The status code is passed to the stack unchecked, and
    /// only 480 and 486 get their own termination reasons; every other code is reported as
    /// Declined.
    /// </summary>
    public Task RejectAsync(int statusCode, string? reason, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNotEnded();
        if (_server is null || _server.IsUASAnswered) throw new VoipInvalidStateException("Only pending incoming calls can be rejected.");
        _server.Reject((SIPResponseStatusCodesEnum)statusCode, reason);
        End(CallState.Terminated, reason, statusCode == 480 ? TerminationReason.NoAnswer : statusCode == 486 ? TerminationReason.Busy : TerminationReason.Declined, statusCode);
        return Task.CompletedTask;
    }

    public async Task HangupAsync(CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A call ended by the remote side or by an earlier command only needs its media
            // cleanup awaited.
            if (_ended) { await _cleanup.ConfigureAwait(false); return; }
            if (_media is not null) await _media.StopAsync().ConfigureAwait(false);
            var established = _agent.IsCallActive;
            // End is called before any signalling, so a late answer handler finds the call ended
            // and hangs up. An established dialog gets BYE, a pending incoming INVITE gets 603
            // Decline, and a dialled but unanswered INVITE gets CANCEL; an outgoing call never
            // dialled only ends locally.
            End(CallState.Terminated,
                established ? "Local user ended the call." : "Local user cancelled the call.",
                established ? TerminationReason.Local : TerminationReason.Cancelled);
            if (established) _agent.Hangup();
            else if (_server is { IsUASAnswered: false }) _server.Reject(SIPResponseStatusCodesEnum.Decline, "Declined");
            else if (_begun) _agent.Cancel();
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Runs outside the command semaphore. If the hold or resume re-INVITE fails, it sends a
    /// re-INVITE back to the previous hold state, and if that is rejected or throws as well, the
    /// call is hung up; the first error is always rethrown.
    /// </summary>
    public async Task SetHoldAsync(bool hold, CancellationToken cancellationToken)
    {
        EnsureActive();
        if (_agent.IsOnLocalHold == hold) return;
        var previous = _agent.IsOnLocalHold;
        try
        {
            var response = await SendHoldReinviteAsync(hold, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new SelneVioException("The remote endpoint rejected the hold re-INVITE.", response.StatusCode);
            _media?.SetHeld(hold);
            // Leaving local hold while the remote side still holds reports RemoteHeld rather than
            // Active.
            Change(hold ? CallState.LocalHeld : _agent.IsOnRemoteHold ? CallState.RemoteHeld : CallState.Active,
                hold ? "Local hold accepted." : "Media resumed.", remoteHeld: _agent.IsOnRemoteHold);
        }
        catch
        {
            if (!_ended)
            {
                try
                {
                    var recovery = await SendHoldReinviteAsync(previous, CancellationToken.None).ConfigureAwait(false);
                    if (!recovery.IsSuccessStatusCode) await HangupAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch { await HangupAsync(CancellationToken.None).ConfigureAwait(false); }
            }
            throw;
        }
    }

    /// <summary>
    /// Captures the dialog CSeq before sending, so only responses to this re-INVITE complete the
    /// wait. The wait reuses the transfer timeout, a timeout becomes VoipTimeoutException, and the
    /// completion source is cleared however the wait ends.
    /// </summary>
    private async Task<SIPResponse> SendHoldReinviteAsync(bool hold, CancellationToken cancellationToken)
    {
        _holdSequence = _agent.Dialogue.CSeq;
        var completion = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _holdResult = completion;
        try
        {
            if (hold) _agent.PutOnHold(); else _agent.TakeOffHold();
            return await completion.Task.WaitAsync(_adapterOptions.TransferTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new VoipTimeoutException("The remote endpoint did not acknowledge the hold re-INVITE.");
        }
        finally { _holdResult = null; }
    }

    public Task<PlaybackResult> PlayAsync(AudioPrompt prompt, bool loop, CancellationToken cancellationToken)
    {
        EnsureActive();
        return (_media ?? throw new VoipInvalidStateException("The call has no media session to play into.")).PlayAsync(prompt, loop, cancellationToken);
    }

    /// <summary>
    /// Stopping playback or recording is allowed in any state and does nothing when there is no
    /// media session.
    /// </summary>
    public void StopPlayback(PlaybackOutcome outcome, char? digit = null) => _media?.StopPlayback(outcome, digit);

    public string? RecordingPath => _media?.RecordingPath;

    public void StartRecording(string path)
    {
        EnsureActive();
        (_media ?? throw new VoipInvalidStateException("The call has no media session to record.")).StartRecording(path);
    }

    public string? StopRecording() => _media?.StopRecording();

    public Task SetMutedAsync(bool muted, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureActive();
        _media?.SetMuted(muted);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Digits are sent one at a time in order, and cancellation is checked between digits; a
    /// failure stops the remaining digits.
    /// </summary>
    public async Task SendDtmfAsync(string digits, DtmfMode mode, CancellationToken cancellationToken)
    {
        EnsureActive();
        foreach (var digit in digits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (mode == DtmfMode.RtpEvent)
            {
                // A negative negotiated payload ID means telephone-event was not agreed in SDP.
                if (_media?.AudioStream?.NegotiatedRtpEventPayloadID < 0)
                    throw new VoipNegotiationException("The peer did not negotiate telephone-event. Use SIP INFO if the PBX supports it.");
                await _media.SendDtmf(EncodeTone(digit), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Builds an in-dialog INFO in the dtmf-relay format with a fixed 120 ms duration;
                // for "5" the body is "Signal=5", CRLF, "Duration=120", CRLF, and Content-Length
                // counts its UTF-8 bytes.
                var info = _agent.Dialogue.GetInDialogRequest(SIPMethodsEnum.INFO);
                info.Header.ContentType = "application/dtmf-relay";
                info.Body = $"Signal={digit}\r\nDuration=120\r\n";
                info.Header.ContentLength = Encoding.UTF8.GetByteCount(info.Body);
                var response = await SendTransactionalAsync(info, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new SelneVioException("The peer rejected DTMF SIP INFO.", response.StatusCode);
            }
        }
    }

    /// <summary>
    /// Sends a non-INVITE request in a new transaction for each attempt. A 401 or 407 to the first
    /// attempt resends the request once with credentials; a second challenge ends the loop with
    /// VoipAuthenticationException. Any other final response is returned, whatever its status.
    /// </summary>
    private async Task<SIPResponse> SendTransactionalAsync(SIPRequest request, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var completion = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            var transaction = new SIPNonInviteTransaction(_transport, request, _proxy);
            transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, response) =>
            {
                completion.TrySetResult(response);
                return Task.FromResult(System.Net.Sockets.SocketError.Success);
            };
            transaction.NonInviteTransactionFailed += (_, _) => completion.TrySetException(new VoipTransportException("The SIP INFO transaction failed."));
            transaction.SendRequest();
            try
            {
                // The transfer timeout also bounds each INFO attempt.
                var response = await completion.Task.WaitAsync(_adapterOptions.TransferTimeout, cancellationToken).ConfigureAwait(false);
                if (attempt == 0 && response.StatusCode is (int)SIPResponseStatusCodesEnum.Unauthorised or (int)SIPResponseStatusCodesEnum.ProxyAuthenticationRequired)
                    request = request.DuplicateAndAuthenticate(response.Header.AuthenticationHeaders,
                        _account.AuthenticationUsername ?? _account.Username, _account.Password);
                else return response;
            }
            catch (TimeoutException) { throw new VoipTimeoutException("The SIP INFO transaction timed out."); }
        }
        throw new VoipAuthenticationException("SIP INFO authentication failed.");
    }

    public Task<TransferResult> BlindTransferAsync(string destination, CancellationToken cancellationToken)
    {
        // The destination is normalised against the account before parsing, so the REFER target is
        // a full SIP URI.
        var uri = SIPURI.ParseSIPURI(SipsorcerySipPort.NormalizeDestination(destination, _account));
        return TransferAsync(() => _agent.BlindTransfer(uri, _adapterOptions.TransferTimeout, cancellationToken, null,
            _account.AuthenticationUsername ?? _account.Username, _account.Password), cancellationToken);
    }

    public Task<TransferResult> AttendedTransferAsync(ISipCallSession consultation, CancellationToken cancellationToken)
    {
        // The consultation call must be a different session on the same transport and must have an
        // established dialog, since its dialog is used to build the Replaces target.
        if (consultation is not SipsorceryCallSession target || !ReferenceEquals(target._transport, _transport) ||
            ReferenceEquals(target, this) || !target._agent.IsCallActive)
            throw new VoipInvalidStateException("The consultation must be an established call on this client.");
        return TransferAsync(() => _agent.AttendedTransfer(target._agent.Dialogue, _adapterOptions.TransferTimeout,
            cancellationToken, null, _account.AuthenticationUsername ?? _account.Username, _account.Password), cancellationToken);
    }

    /// <summary>
    /// Arms the NOTIFY wait and saves the dialog before the REFER is sent, so an early NOTIFY is
    /// not lost. A rejected REFER returns to the established state with a failed result. An
    /// accepted REFER waits for a final NOTIFY status, where 2xx is success and, say, 503 is
    /// accepted but failed. A NOTIFY timeout still reports the REFER as accepted.
    /// </summary>
    private async Task<TransferResult> TransferAsync(Func<Task<bool>> transfer, CancellationToken cancellationToken)
    {
        EnsureActive();
        _transferNotify = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _transferDialog = _agent.Dialogue;
        Change(CallState.Transferring, "Sending SIP REFER.");
        try
        {
            if (!await transfer().ConfigureAwait(false))
            {
                Change(EstablishedState, "Transfer REFER was rejected.", remoteHeld: _agent.IsOnRemoteHold);
                return new TransferResult(false, false, null, "The endpoint rejected the REFER request.");
            }
            try
            {
                var status = await _transferNotify.Task.WaitAsync(_adapterOptions.TransferTimeout, cancellationToken).ConfigureAwait(false);
                return new TransferResult(true, status is >= 200 and < 300, status, "Transfer result reported by SIP NOTIFY.");
            }
            catch (TimeoutException)
            {
                return new TransferResult(true, false, null, "REFER accepted; transfer completion was not confirmed by NOTIFY.");
            }
        }
        catch
        {
            // An exception or cancellation restores the established state before rethrowing;
            // timeouts of the NOTIFY wait are handled above and do not reach here.
            Change(EstablishedState, "Transfer failed or cancelled.", remoteHeld: _agent.IsOnRemoteHold);
            throw;
        }
        finally
        {
            _transferNotify = null;
            _transferDialog = null;
        }
    }

    /// <summary>
    /// Compares only the Call-ID part of a Replaces value, the text before its first semicolon,
    /// with this session's dialog Call-ID; tags are not compared.
    /// </summary>
    internal bool MatchesReplaces(string replaces)
    {
        var dialogue = _agent.Dialogue;
        return dialogue is not null && replaces.Split(';')[0] == dialogue.CallId;
    }

    /// <summary>
    /// Returns false when the INFO is not a dtmf-relay request in this session's active dialog or
    /// carries no valid digit, so the caller knows the request was not taken. The Duration field
    /// keeps its 120 ms default unless it parses to 1 to 5000.
    /// </summary>
    internal bool ReceiveInfo(SIPRequest request)
    {
        if (_ended || !_agent.IsCallActive || request.Header.From.FromTag != _agent.Dialogue.RemoteTag ||
            request.Header.To.ToTag != _agent.Dialogue.LocalTag ||
            !string.Equals(request.Header.ContentType, "application/dtmf-relay", StringComparison.OrdinalIgnoreCase)) return false;
        char? digit = null; var duration = 120;
        foreach (var line in (request.Body ?? "").Split('\n'))
        {
            var field = line.Trim().Split('=', 2);
            if (field.Length != 2) continue;
            // A body of "Signal=#" and "Duration=250" lines yields '#' with 250 ms; "Signal=12" is
            // ignored because the signal must be a single character.
            if (field[0].Equals("Signal", StringComparison.OrdinalIgnoreCase) && field[1].Length == 1 && "0123456789*#ABCD".Contains(field[1][0])) digit = field[1][0];
            if (field[0].Equals("Duration", StringComparison.OrdinalIgnoreCase) && int.TryParse(field[1], out var value) && value is > 0 and <= 5000) duration = value;
        }
        if (digit is null) return false;
        DtmfReceived?.Invoke(this, new DtmfEventArgs(digit.Value, duration));
        return true;
    }

    /// <summary>
    /// Maps a digit to its RFC 4733 telephone-event code: '0' to '9' give 0 to 9, '*' is 10, '#' is
    /// 11 and 'A' to 'D' give 12 to 15, so 'C' gives 14. Any other character throws.
    /// </summary>
    private static byte EncodeTone(char digit) => digit switch
    {
        >= '0' and <= '9' => (byte)(digit - '0'),
        '*' => 10,
        '#' => 11,
        >= 'A' and <= 'D' => (byte)(12 + digit - 'A'),
        _ => throw new ArgumentException("Invalid DTMF digit.")
    };

    /// <summary>
    /// Inverse of EncodeTone; event codes above 15 yield null and are not reported as digits.
    /// </summary>
    private static char? DecodeTone(byte tone) => tone switch
    {
        <= 9 => (char)('0' + tone),
        10 => '*',
        11 => '#',
        >= 12 and <= 15 => (char)('A' + tone - 12),
        _ => null
    };

    private void EnsureNotEnded()
    {
        if (_ended || _disposed) throw new VoipInvalidStateException("The call has ended.");
    }

    private void EnsureNotDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SipsorceryCallSession));
    }

    private void EnsureActive()
    {
        EnsureNotEnded();
        if (!_agent.IsCallActive) throw new VoipInvalidStateException("An established SIP dialog is required.");
    }

    /// <summary>
    /// Local hold takes precedence over remote hold when both are in effect.
    /// </summary>
    private CallState EstablishedState => _agent.IsOnLocalHold switch
    {
        true => CallState.LocalHeld,
        false when _agent.IsOnRemoteHold => CallState.RemoteHeld,
        _ => CallState.Active
    };

    /// <summary>
    /// Changes after the call has ended are dropped. StateChanged is raised while holding the state
    /// lock, so handlers must not block on this session.
    /// </summary>
    private void Change(CallState state, string reason, TerminationReason? termination = null, int? status = null, bool? remoteHeld = null)
    {
        lock (_stateLock)
        {
            if (_ended) return;
            StateChanged?.Invoke(this, new SipCallStateEventArgs(state, reason, termination, status, remoteHeld));
        }
    }

    /// <summary>
    /// Only the first caller takes effect. It records the terminal state, fails a pending hold
    /// wait, starts stopping media into _cleanup and raises the terminal event once.
    /// </summary>
    private void End(CallState state, string reason, TerminationReason termination, int? status = null)
    {
        lock (_stateLock)
        {
            if (_ended) return;
            _ended = true;
            _terminalState = new SipCallStateEventArgs(state, reason, termination, status);
            _holdResult?.TrySetException(new VoipInvalidStateException("The call ended during its re-INVITE."));
            _cleanup = _media?.StopAsync() ?? Task.CompletedTask;
            StateChanged?.Invoke(this, _terminalState);
        }
    }

    /// <summary>
    /// Hangup runs first so a live call is ended, and its media cleanup is awaited before the
    /// transport handlers are removed and the agent and media are disposed. _disposed is set last,
    /// so an exception part way leaves it unset and a later dispose runs the steps again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _disposeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            await HangupAsync(CancellationToken.None).ConfigureAwait(false);
            await _cleanup.ConfigureAwait(false);
            _transport.SIPResponseInTraceEvent -= ReceiveResponse;
            _transport.SIPTransportRequestReceived -= ReceiveTransferNotifyAsync;
            _agent.Dispose();
            if (_media is not null) await _media.DisposeAsync().ConfigureAwait(false);
            _disposed = true;
        }
        finally
        {
            _disposeLock.Release();
        }
    }

    /// <summary>
    /// Only end-of-event packets are reported, and repeated end packets for one tone share SSRC,
    /// timestamp and event ID, so they are reported once.
    /// </summary>
    private void ReceiveDtmf(RTPEvent rtpEvent, RTPHeader header)
    {
        if (!rtpEvent.EndOfEvent) return;
        var tone = (header.SyncSource, header.Timestamp, rtpEvent.EventID);
        if (_lastDtmf is { } previous && previous.ssrc == tone.SyncSource &&
            previous.timestamp == tone.Timestamp && previous.eventId == tone.EventID) return;
        _lastDtmf = tone;
        var digit = DecodeTone(rtpEvent.EventID);
        // Duration is in RTP timestamp units at the telephone-event clock rate, falling back to
        // 8000 Hz when none is found or it is not positive. A duration of 1280 at 8000 Hz is
        // reported as 160 ms.
        var clockRate = _media?.AudioRemoteTrack?.Capabilities
            .FirstOrDefault(format => format.Name() == "telephone-event").ClockRate() ?? 8000;
        if (clockRate <= 0) clockRate = 8000;
        if (digit is not null)
            DtmfReceived?.Invoke(this, new DtmfEventArgs(digit.Value, (int)Math.Round(rtpEvent.Duration * 1000.0 / clockRate)));
    }
}
