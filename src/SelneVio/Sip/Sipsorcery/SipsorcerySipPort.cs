using System.Collections.Concurrent;
using System.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SelneVio.Internal;

namespace SelneVio.Sip.Sipsorcery;

/// <summary>
/// The SIP stack under VoipClient, on SIPSorcery: one SIPTransport with the client's channels, a
/// registration for each account, and a SipsorceryCallSession for each call.
/// </summary>
internal sealed class SipsorcerySipPort : ISipTransportPort
{
    private readonly SipsorceryOptions _adapterOptions;
    /// <summary>
    /// Keyed by account Id with ordinal comparison, so Ids that differ only in case are separate
    /// registrations.
    /// </summary>
    private readonly ConcurrentDictionary<string, Registration> _registrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Guarded by locking the list itself, because both transport callbacks and callers add to it.
    /// </summary>
    private readonly List<SipsorceryCallSession> _sessions = new();
    private VoipClientOptions? _options;
    private IAudioDeviceBackend? _audio;
    private SIPTransport? _transport;
    private CancellationTokenSource? _keepAlive;

    public SipsorcerySipPort(SipsorceryOptions adapterOptions) => _adapterOptions = adapterOptions;

    public event EventHandler<ISipCallSession>? IncomingCall;
    public event EventHandler<RegistrationStateEventArgs>? RegistrationStateChanged;
    public event EventHandler<SipTraceEventArgs>? Trace;

    /// <summary>
    /// One registration's state. The Call-ID and From tag stay fixed for its lifetime, so every
    /// refresh and the final Expires 0 REGISTER carry the same ones.
    /// </summary>
    private sealed class Registration(SipAccountOptions account)
    {
        public SipAccountOptions Account { get; } = account;
        public CancellationTokenSource Stop { get; } = new();
        public string CallId { get; } = SIPHeader.GetNewCallId();
        public string Tag { get; } = SIPHeader.GetDefaultTag();
        /// <summary>
        /// This is a field rather than a property so Interlocked can take it by reference. Each
        /// REGISTER goes out with a higher CSeq than the one before.
        /// </summary>
        public int CSeq;
        /// <summary>
        /// Starts completed, so an UnregisterAsync that finds the registration before RegisterAsync
        /// assigns the loop does not block.
        /// </summary>
        public Task Loop = Task.CompletedTask;
    }

    /// <summary>
    /// Opens UDP and TCP on LocalAddress and SipPort (SipsorceryOptions' BindAddress and ports take
    /// their place where set) and TLS on TlsPort with the server certificate.
    /// </summary>
    public Task StartAsync(VoipClientOptions options, IAudioDeviceBackend audioBackend, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_transport is not null) throw new VoipInvalidStateException("The SIP transport is already started.");
        // IPAddress.Any in the adapter options means it is not set, so the client's LocalAddress
        // is parsed instead.
        var address = _adapterOptions.BindAddress.Equals(IPAddress.Any) ? IPAddress.Parse(options.LocalAddress) : _adapterOptions.BindAddress;
        var transport = new SIPTransport();
        try
        {
            // A port of 0 in the adapter options falls back to SipPort. UDP and TCP can share that
            // number because they are different protocols. TLS has no such fallback.
            transport.AddSIPChannel(new SIPUDPChannel(address, _adapterOptions.UdpPort != 0 ? _adapterOptions.UdpPort : options.SipPort));
            transport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(address, _adapterOptions.TcpPort != 0 ? _adapterOptions.TcpPort : options.SipPort)));
            transport.AddSIPChannel(new SIPTLSChannel(_adapterOptions.TlsServerCertificate, new IPEndPoint(address, _adapterOptions.TlsPort)));
        }
        catch (System.Net.Sockets.SocketException exception)
        {
            // Shutdown closes whichever channels were already added before the one that failed.
            transport.Shutdown();
            throw new VoipTransportException($"The SIP channels could not be opened on {address}: {exception.Message}", exception);
        }
        // Handlers are attached and the fields are set only after every channel has opened. A
        // failed start therefore leaves _transport null, and StartAsync can be called again.
        transport.SIPTransportRequestReceived += OnRequestAsync;
        transport.SIPRequestInTraceEvent += (local, remote, request) => OnTrace(true, local, remote, request);
        transport.SIPRequestOutTraceEvent += (local, remote, request) => OnTrace(false, local, remote, request);
        transport.SIPResponseInTraceEvent += (local, remote, response) => OnTrace(true, local, remote, response);
        transport.SIPResponseOutTraceEvent += (local, remote, response) => OnTrace(false, local, remote, response);
        (_options, _audio, _transport) = (options, audioBackend, transport);
        _keepAlive = new CancellationTokenSource();
        // This runs without being awaited. It ends on cancellation or on a socket error, and it
        // catches both itself.
        if (_adapterOptions.SipKeepAliveInterval is { } interval) _ = KeepAliveAsync(transport, interval, _keepAlive.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A message with no remote end point is logged against "registrar".
    /// </summary>
    private void OnTrace(bool received, SIPEndPoint? local, SIPEndPoint? remote, SIPMessageBase message) =>
        Trace?.Invoke(this, new SipTraceEventArgs($"{(received ? "IN" : "OUT")} {local} {(received ? "<-" : "->")} {remote?.ToString() ?? "registrar"}\r\n{message}"));

    /// <summary>
    /// Starts the account's registration: Registering, then Registered (refreshed at half the
    /// granted expiry) or Failed with the status; a refresh that fails is Expired; a failed try is
    /// retried after RegistrationRetryInterval.
    /// </summary>
    public Task RegisterAsync(SipAccountOptions account, CancellationToken cancellationToken)
    {
        var transport = _transport ?? throw new VoipInvalidStateException("Start the SIP transport before registering.");
        var registration = new Registration(account);
        // A second RegisterAsync for the same Id cancels the old loop without waiting for it. The
        // new registration starts with a new Call-ID and tag.
        if (_registrations.TryRemove(account.Id, out var previous)) previous.Stop.Cancel();
        _registrations[account.Id] = registration;
        // The loop runs on the thread pool and this method returns at once. Results arrive only
        // through RegistrationStateChanged.
        registration.Loop = Task.Run(() => RegisterLoopAsync(transport, registration));
        return Task.CompletedTask;
    }

    private async Task RegisterLoopAsync(SIPTransport transport, Registration registration)
    {
        var account = registration.Account;
        var token = registration.Stop.Token;
        var registered = false;
        while (!token.IsCancellationRequested)
        {
            Raise(account, RegistrationState.Registering, "Sending REGISTER.");
            var response = await SendRegisterAsync(transport, registration, account.RegistrationExpirySeconds, token).ConfigureAwait(false);
            // A cancelled registration raises nothing more, so no Failed follows an unregister or
            // a replacement.
            if (token.IsCancellationRequested) return;
            var wait = _adapterOptions.RegistrationRetryInterval;
            if (response is { IsSuccessStatusCode: true })
            {
                registered = true;
                // Refreshes at half the expiry the registrar granted, or half the requested one
                // when the response gives none. For example, a granted 3600 s is refreshed after
                // 1800 s.
                wait = TimeSpan.FromSeconds((response.Header.Expires > 0 ? response.Header.Expires : account.RegistrationExpirySeconds) / 2.0);
                Raise(account, RegistrationState.Registered, "Registered.", response.StatusCode);
            }
            else
            {
                // Expired is reported only for the first failure after a success. registered is
                // cleared below, so any further failure reports Failed.
                Raise(account, registered ? RegistrationState.Expired : RegistrationState.Failed,
                    response is null ? "The registrar did not answer." : $"The registrar answered {response.StatusCode} {response.ReasonPhrase}.",
                    response?.StatusCode);
                registered = false;
            }
            try { await Task.Delay(wait, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Raise(SipAccountOptions account, RegistrationState state, string reason, int? status = null) =>
        RegistrationStateChanged?.Invoke(this, new RegistrationStateEventArgs(account.Id, state, reason, status));

    /// <summary>REGISTER (with Expires) answered within RegistrationTimeout, a challenge answered once; null when none came.</summary>
    private async Task<SIPResponse?> SendRegisterAsync(SIPTransport transport, Registration registration, int expires, CancellationToken cancellationToken)
    {
        var account = registration.Account;
        var protocol = MapProtocol(account.Transport);
        var aor = SIPURI.ParseSIPURI(account.SipUri);
        var request = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, Registrar(account),
            new SIPToHeader(account.DisplayName, aor, null), new SIPFromHeader(account.DisplayName, aor, registration.Tag));
        request.Header.CallId = registration.CallId;
        request.Header.CSeq = Interlocked.Increment(ref registration.CSeq);
        request.Header.Expires = expires;
        if (transport.GetDefaultSIPEndPoint(protocol) is { } local)
            request.Header.Contact.Add(new SIPContactHeader(null, new SIPURI(account.Username, local.GetIPEndPoint().ToString(), null, SIPSchemesEnum.sip, protocol)));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers the proxy lookup, the first REGISTER and the authenticated retry
        // together.
        timeout.CancelAfter(_adapterOptions.RegistrationTimeout);
        try
        {
            var proxy = await ProxyEndPointAsync(account, timeout.Token).ConfigureAwait(false);
            var response = await SendAsync(transport, request, proxy, timeout.Token).ConfigureAwait(false);
            // Only a 401 or 407 is answered, and only once. A second challenge is returned as the
            // result and counts as a failure.
            if (response?.StatusCode is not ((int)SIPResponseStatusCodesEnum.Unauthorised or (int)SIPResponseStatusCodesEnum.ProxyAuthenticationRequired))
                return response;
            request = request.DuplicateAndAuthenticate(response.Header.AuthenticationHeaders, account.AuthenticationUsername ?? account.Username, account.Password);
            // The next REGISTER continues from the CSeq of the authenticated copy.
            registration.CSeq = request.Header.CSeq;
            return await SendAsync(transport, request, proxy, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or System.Net.Sockets.SocketException)
        {
            // Timeout, cancellation and socket errors, including a proxy name that does not
            // resolve, all return null and are reported as no answer.
            return null;
        }
    }

    /// <summary>
    /// TLS accounts register at a sips: URI.
    /// </summary>
    private static SIPURI Registrar(SipAccountOptions account) =>
        new(null, account.Domain, null, account.Transport == SipTransport.Tls ? SIPSchemesEnum.sips : SIPSchemesEnum.sip, MapProtocol(account.Transport));

    /// <summary>The final response to a non-INVITE request, or null when it failed.</summary>
    private static async Task<SIPResponse?> SendAsync(SIPTransport transport, SIPRequest request, SIPEndPoint? proxy, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the awaiting code does not run inside the
        // transaction's event callback.
        var completion = new TaskCompletionSource<SIPResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var transaction = new SIPNonInviteTransaction(transport, request, proxy);
        transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, response) =>
        {
            // TrySetResult lets whichever comes first, a final response or a failure, win. Later
            // signals are ignored.
            completion.TrySetResult(response);
            return Task.FromResult(System.Net.Sockets.SocketError.Success);
        };
        transaction.NonInviteTransactionFailed += (_, _) => completion.TrySetResult(null);
        transaction.SendRequest();
        // Cancellation stops only this wait. The transaction itself is left to finish on its own.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The account's outbound proxy (host[:port] or a SIP URI) as an end point, or null when it has none.</summary>
    private static async Task<SIPEndPoint?> ProxyEndPointAsync(SipAccountOptions account, CancellationToken cancellationToken)
    {
        if (account.OutboundProxy is null) return null;
        var uri = SIPURI.ParseSIPURIRelaxed(account.OutboundProxy);
        // The proxy's own transport is used only when it names one in a transport parameter.
        // Otherwise the account's transport is used.
        var protocol = uri.GetParameter("transport") is null ? MapProtocol(account.Transport) : uri.Protocol;
        // Brackets are removed so an IPv6 literal such as [::1] parses.
        var host = uri.HostAddress.Trim('[', ']');
        // When a name resolves to several addresses, an IPv4 one is preferred.
        var address = IPAddress.TryParse(host, out var literal) ? literal
            : (await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false)).OrderBy(a => a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork).First();
        // Without an explicit port, 5061 is used for TLS and 5060 otherwise.
        return new SIPEndPoint(protocol, address, int.TryParse(uri.HostPort, out var port) ? port : protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
    }

    public async Task UnregisterAsync(string accountId, CancellationToken cancellationToken)
    {
        // An unknown Id is ignored and raises no event.
        if (!_registrations.TryRemove(accountId, out var registration)) return;
        registration.Stop.Cancel();
        // The loop must have ended before the Expires 0 REGISTER goes out, so no refresh can
        // follow it and register the account again.
        await registration.Loop.ConfigureAwait(false);
        // When the transport is already stopped no REGISTER is sent, but Unregistered is still
        // raised below.
        var response = _transport is { } transport ? await SendRegisterAsync(transport, registration, 0, cancellationToken).ConfigureAwait(false) : null;
        Raise(registration.Account, RegistrationState.Unregistered,
            response is { IsSuccessStatusCode: true } ? "Unregistered." : "Unregistered here; the registrar did not confirm it.", response?.StatusCode);
    }

    /// <summary>An OPTIONS to each registered account's registrar every interval keeps the way to it open.</summary>
    private async Task KeepAliveAsync(SIPTransport transport, TimeSpan interval, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            // The first tick comes one interval after start, not immediately.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                foreach (var account in _registrations.Values.Select(registration => registration.Account))
                {
                    var aor = SIPURI.ParseSIPURI(account.SipUri);
                    var ping = SIPRequest.GetRequest(SIPMethodsEnum.OPTIONS, Registrar(account), new SIPToHeader(null, aor, null),
                        new SIPFromHeader(null, aor, SIPHeader.GetDefaultTag()));
                    // Each OPTIONS uses a new From tag, and its response is not awaited.
                    new SIPNonInviteTransaction(transport, ping, await ProxyEndPointAsync(account, cancellationToken).ConfigureAwait(false)).SendRequest();
                }
        }
        catch (Exception exception) when (exception is OperationCanceledException or System.Net.Sockets.SocketException) { }
    }

    public async Task<ISipCallSession> CreateOutgoingAsync(SipAccountOptions account, string destination, CallOptions options, CancellationToken cancellationToken)
    {
        var transport = _transport ?? throw new VoipInvalidStateException("Start the SIP transport before dialling.");
        var uri = NormalizeDestination(destination, account);
        // The URI is only validated here. The session receives the normalized string.
        try { SIPURI.ParseSIPURI(uri); }
        catch (SIPValidationException) { throw new VoipConfigurationException($"'{destination}' is not a SIP destination."); }
        var proxy = await ProxyEndPointAsync(account, cancellationToken).ConfigureAwait(false);
        // _options and _audio were set by StartAsync together with _transport, which was checked
        // above.
        var session = new SipsorceryCallSession(transport, new SIPUserAgent(transport, proxy), account, uri, options, _options!, _adapterOptions, _audio!, proxy);
        lock (_sessions) _sessions.Add(session);
        return session;
    }

    /// <summary>
    /// A sip: or sips: URI stays; a bare user or number (a tel: number without its visual
    /// separators) becomes a sip: URI at the account's domain, with the account's transport.
    /// </summary>
    internal static string NormalizeDestination(string destination, SipAccountOptions account)
    {
        var value = destination.Trim();
        // sip: and sips: URIs are returned unchanged, including any transport parameter.
        if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) return value;
        // Parameters after ';' and the separators - . ( ) are dropped, but spaces are kept. For
        // example, tel:+1-555-0100;ext=7 becomes +15550100.
        if (value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            value = new string(value[4..].Split(';')[0].Where(c => c is not ('-' or '.' or '(' or ')')).ToArray());
        // A value containing '@' keeps its own host. For example, 1001 on a TCP account becomes
        // sip:1001@<domain>;transport=tcp. UDP adds no transport parameter.
        return $"sip:{(value.Contains('@') ? value : value + "@" + account.Domain)}" +
            (account.Transport == SipTransport.Udp ? "" : ";transport=" + MapProtocol(account.Transport));
    }

    /// <summary>
    /// Any value other than Tcp or Tls maps to UDP.
    /// </summary>
    internal static SIPProtocolsEnum MapProtocol(SipTransport transport) => transport switch
    {
        SipTransport.Tcp => SIPProtocolsEnum.tcp,
        SipTransport.Tls => SIPProtocolsEnum.tls,
        _ => SIPProtocolsEnum.udp
    };

    private SipsorceryCallSession[] LiveSessions()
    {
        lock (_sessions)
        {
            // Ended sessions are dropped here whenever the live list is read.
            _sessions.RemoveAll(session => session.TerminalState is not null);
            return _sessions.ToArray();
        }
    }

    /// <summary>
    /// A new INVITE for a registered account becomes an inbound session (404 when the user has no
    /// account here); one with Replaces is left to the call it replaces (481 when none matches).
    /// INFO goes to the session whose dialog it is: 200 when taken, 481 otherwise.
    /// </summary>
    private async Task OnRequestAsync(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        // Requests that arrive after StopAsync are ignored.
        if (_transport is not { } transport) return;
        SIPResponseStatusCodesEnum status;
        // INFO is offered to each live session until one takes it. After that, only a new INVITE
        // is handled. An INVITE with a To tag belongs to an existing dialog, and other methods get
        // no response here.
        if (request.Method == SIPMethodsEnum.INFO)
            status = LiveSessions().Any(session => session.ReceiveInfo(request)) ? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist;
        else if (request.Method != SIPMethodsEnum.INVITE || request.Header.To.ToTag is not null) return;
        else if (request.Header.Replaces is { } replaces)
        {
            // The matching session answers the INVITE itself, so nothing is sent here.
            if (LiveSessions().Any(session => session.MatchesReplaces(replaces))) return;
            status = SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist;
        }
        else if (_registrations.Values.Select(registration => registration.Account)
            .FirstOrDefault(account => string.Equals(account.Username, request.URI.User, StringComparison.OrdinalIgnoreCase)) is { } account)
        {
            var session = new SipsorceryCallSession(transport, new SIPUserAgent(transport, null), account, request, _options!, _adapterOptions, _audio!);
            lock (_sessions) _sessions.Add(session);
            // The session joins the live list before the event is raised. INFO and Replaces
            // requests that arrive while a handler runs can therefore find it.
            IncomingCall?.Invoke(this, session);
            return;
        }
        else status = SIPResponseStatusCodesEnum.NotFound;
        await transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null), false).ConfigureAwait(false);
    }

    /// <summary>Unregisters the accounts, ends the calls left and closes the channels.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_transport is not { } transport) return;
        // Keep-alive pings stop before the accounts are unregistered.
        _keepAlive?.Cancel();
        // A snapshot is taken, because UnregisterAsync removes entries from the dictionary.
        foreach (var accountId in _registrations.Keys.ToArray())
            await UnregisterAsync(accountId, cancellationToken).ConfigureAwait(false);
        foreach (var session in LiveSessions())
        {
            // A failed hangup does not stop the other calls from ending. Cancellation still ends
            // the stop early.
            try { await session.HangupAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException) { }
        }
        transport.SIPTransportRequestReceived -= OnRequestAsync;
        transport.Shutdown();
        // Cleared so StartAsync can run again.
        _transport = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Five seconds is used when the port was never started.
        using var timeout = new CancellationTokenSource(_options?.ShutdownTimeout ?? TimeSpan.FromSeconds(5));
        // On timeout the channels are shut down at once, and any unregisters and hangups still
        // left are skipped.
        try { await StopAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { _transport?.Shutdown(); _transport = null; }
    }
}
