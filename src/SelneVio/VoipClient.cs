/*
 * Wraps a SIP transport port as the public client. It keeps configured accounts and live calls,
 * and forwards transport events to user handlers through one EventDispatcher. _lifecycle
 * serializes start, stop, register and unregister. _dialGate serializes dialling, incoming-call
 * admission and stop, so the call-limit check and insertion never interleave. Calls enter through
 * AddCall and leave through CallEnded, and their session disposal and history save then run as
 * background tasks that StopAsync awaits. With shared audio enabled, a SharedAudioRouter sits
 * between the transport and the audio backend and enables conferences and device switching.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SelneVio.Internal;

namespace SelneVio;

/// <summary>SIP user agent facade. It owns a transport port.</summary>
public sealed class VoipClient : IVoipClient
{
    private readonly VoipClientOptions _options;
    private readonly ISipTransportPort _transport;
    private readonly IAudioDeviceBackend _audio;

    /// <summary>
    /// Null unless Media.SharedAudioDevice is set; conference and device-switch methods throw
    /// through RequireRouter when it is null.
    /// </summary>
    private readonly Audio.SharedAudioRouter? _router;
    private readonly ILogger<VoipClient> _logger;
    private readonly EventDispatcher _events;
    /// <summary>
    /// Flags read and written with Volatile and Interlocked, where 0 means false and 1 means true.
    /// </summary>
    private int _started;
    private int _disposed;
    private readonly SemaphoreSlim _lifecycle = new(1, 1), _dialGate = new(1, 1);
    private readonly ConcurrentDictionary<string, SipAccountOptions> _accounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, VoipCall> _calls = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one pending cleanup task per ended call ID, which StopAsync waits on. It also stops
    /// CallEnded from cleaning the same call twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _cleanup = new(StringComparer.Ordinal);

    internal VoipClient(VoipClientOptions options, ISipTransportPort transport, IAudioDeviceBackend audio, ICallHistoryStore history, ILogger<VoipClient>? logger = null, AudioCacheBank? audioCache = null)
    {
        options.Validate();
        _options = options;
        _transport = transport;
        _audio = audio;
        if (options.Media.SharedAudioDevice)
            _router = new Audio.SharedAudioRouter(audio, options.TimeProvider);
        History = history;
        AudioCache = audioCache ?? new AudioCacheBank(options.AudioCache);
        _logger = logger ?? NullLogger<VoipClient>.Instance;
        _events = new EventDispatcher(_logger);
        // A later account with the same Id overwrites an earlier one.
        foreach (var account in options.Accounts)
            _accounts[account.Id] = account;
        _transport.IncomingCall += OnIncomingCall;
        _transport.RegistrationStateChanged += OnRegistration;
        _transport.Trace += OnTrace;
    }

    public bool IsStarted => Volatile.Read(ref _started) != 0;
    /// <summary>
    /// Sorted by ordinal Id, so DialAsync's default account is the one with the lowest Id, not the
    /// first one configured.
    /// </summary>
    public IReadOnlyList<SipAccountOptions> Accounts => _accounts.Values.OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
    public IReadOnlyCollection<IVoipCall> Calls => _calls.Values.Cast<IVoipCall>().ToArray();
    public ICallHistoryStore History { get; }

    public AudioCacheBank AudioCache { get; }
    /// <summary>
    /// Router member IDs with no live call in _calls are skipped.
    /// </summary>
    public IReadOnlyCollection<IVoipCall> ConferenceCalls => _router?.ConferenceMembers.Select(id => _calls.TryGetValue(id, out var call) ? call : null).OfType<IVoipCall>().ToArray() ?? Array.Empty<IVoipCall>();

    public event EventHandler<IncomingCallEventArgs>? IncomingCall;
    public event EventHandler<RegistrationStateEventArgs>? RegistrationStateChanged;
    public event EventHandler<CallStateEventArgs>? CallStateChanged;
    public event EventHandler<MediaStatsEventArgs>? MediaStatsUpdated;
    public event EventHandler<SipTraceEventArgs>? Trace;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because disposal may have begun while this call was
            // waiting.
            ThrowIfDisposed();
            if (IsStarted) return;
            _options.Validate();
            try
            {
                await _transport.StartAsync(_options, _router ?? _audio, cancellationToken).ConfigureAwait(false);
                // The started flag is set before registration, so incoming calls arriving during
                // registration pass the IsStarted check.
                Volatile.Write(ref _started, 1);
                foreach (var account in Accounts) await _transport.RegisterAsync(account, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including a failed registration, resets the flag. The transport is
                // then stopped with its own timeout rather than the caller's token, which may
                // already be cancelled, and the original exception is rethrown.
                Volatile.Write(ref _started, 0);
                using var stopTimeout = new CancellationTokenSource(_options.ShutdownTimeout);
                try { await _transport.StopAsync(stopTimeout.Token).ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogWarning(ex, "Transport cleanup after a failed start failed."); }
                throw;
            }
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Holding _dialGate as well keeps new dials and incoming admissions out for the whole
            // shutdown; it is always taken after _lifecycle.
            await _dialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (Interlocked.Exchange(ref _started, 0) == 0) return;
                // One ShutdownTimeout covers every hangup and the transport stop together.
                using var stopTimeout = new CancellationTokenSource(_options.ShutdownTimeout);
                // Enumerating the concurrent dictionary does not throw when CallEnded removes
                // entries during the loop.
                foreach (var call in _calls.Values)
                {
                    try
                    {
                        await call.HangupAsync(stopTimeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Call shutdown failed.");
                        // A hangup that throws or times out still marks the call ended, as a local
                        // termination.
                        call.Fail("Client stopped", TerminationReason.Local);
                    }
                }
                // Whether or not the transport stop succeeds, this waits for every pending session
                // disposal and history save before returning.
                try { await _transport.StopAsync(stopTimeout.Token).ConfigureAwait(false); }
                finally { await Task.WhenAll(_cleanup.Values).ConfigureAwait(false); }
            }
            finally { _dialGate.Release(); }
        }
        finally { _lifecycle.Release(); }
    }

    public async Task RegisterAsync(SipAccountOptions account, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(account);
        account.Validate();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The account is stored before the transport call, so it stays in Accounts even if
        // registration throws.
        try { EnsureStarted(); _accounts[account.Id] = account; await _transport.RegisterAsync(account, cancellationToken).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    public async Task UnregisterAsync(string accountId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The account is removed locally even if transport unregistration throws.
        try { EnsureStarted(); _accounts.TryRemove(accountId, out _); await _transport.UnregisterAsync(accountId, cancellationToken).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    public async Task<IVoipCall> DialAsync(string destination, CallOptions? options = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        Validation.Token(destination, nameof(destination));
        options ??= new CallOptions();
        options.Validate();
        await _dialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStarted();
            // Only calls still in _calls count toward the limit; CallEnded removes finished ones.
            if (_calls.Count >= _options.MaxConcurrentCalls) throw new VoipInvalidStateException("Maximum concurrent calls reached.");
            // With no AccountId, the lowest Id is used; an unknown AccountId gives null and the
            // configuration exception below.
            var account = options.AccountId is null ? Accounts.FirstOrDefault() : _accounts.GetValueOrDefault(options.AccountId);
            if (account is null) throw new VoipConfigurationException("Select a configured SIP account before dialling.");
            var session = await _transport.CreateOutgoingAsync(account, destination, options, cancellationToken).ConfigureAwait(false);
            var call = AddCall(session, options.RingTimeout);
            try { await call.BeginDialAsync(cancellationToken).ConfigureAwait(false); }
            catch { call.Fail("Dial initiation failed", cancellationToken.IsCancellationRequested ? TerminationReason.Cancelled : TerminationReason.ProtocolError); throw; }
            return call;
        }
        finally { _dialGate.Release(); }
    }

    public Task<IReadOnlyList<AudioDeviceInfo>> GetAudioDevicesAsync(CancellationToken cancellationToken = default)
        => _audio.GetDevicesAsync(cancellationToken);

    private VoipCall AddCall(ISipCallSession session, TimeSpan ringTimeout)
    {
        var call = new VoipCall(this, session, _options.TimeProvider, _events, ringTimeout);
        // A duplicate ID throws before AttachSession, so that session is never attached; otherwise
        // the call is attached only once it is in _calls.
        if (!_calls.TryAdd(call.CallId, call)) throw new VoipInvalidStateException("Duplicate call ID from transport.");
        call.AttachSession();
        return call;
    }

    /// <summary>
    /// Event handlers cannot be awaited, so the task is handed to Observe, which logs it if it
    /// faults.
    /// </summary>
    private void OnIncomingCall(object? sender, ISipCallSession session) => Observe(HandleIncomingAsync(session));
    private async Task HandleIncomingAsync(ISipCallSession session)
    {
        await _dialGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Sessions arriving while stopped, or already ended, are disposed without being
            // rejected or raised to the user.
            if (!IsStarted || session.TerminalState is not null)
            {
                await session.DisposeAsync().ConfigureAwait(false);
                return;
            }
            if (_calls.Count >= _options.MaxConcurrentCalls)
            {
                // At the call limit the session gets 486 Busy Here, and it is disposed even if
                // sending the rejection throws.
                try { await session.RejectAsync(486, "Busy Here", CancellationToken.None).ConfigureAwait(false); }
                finally { await session.DisposeAsync().ConfigureAwait(false); }
                return;
            }
            var call = AddCall(session, _options.IncomingRingTimeout);
            // The state is checked after attaching and again after ringing starts, because the
            // session may end at either point; IncomingCall is raised only for a call still live.
            if (CallStateMachine.IsTerminal(call.State)) return;
            call.SetIncomingRinging();
            if (CallStateMachine.IsTerminal(call.State)) return;
            _events.Raise(IncomingCall, this, new IncomingCallEventArgs(call));
        }
        finally { _dialGate.Release(); }
    }

    /// <summary>
    /// The continuation runs only for faulted tasks, so successful and cancelled operations are not
    /// logged.
    /// </summary>
    private void Observe(Task task) => task.ContinueWith(t => _logger.LogError(t.Exception, "SDK background operation failed."), CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    private void OnRegistration(object? sender, RegistrationStateEventArgs args) => _events.Raise(RegistrationStateChanged, this, args);
    private void OnTrace(object? sender, SipTraceEventArgs args) { if (_options.TraceSip) _events.Raise(Trace, this, args); }
    internal void RaiseState(CallStateEventArgs args) => _events.Raise(CallStateChanged, this, args);
    internal void RaiseStats(MediaStatsEventArgs args) => _events.Raise(MediaStatsUpdated, this, args);
    internal void CallEnded(VoipCall call)
    {
        // RunContinuationsAsynchronously keeps StopAsync's awaiting continuation from running
        // inline on the cleanup thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The task is registered before removal and the start of work, so a StopAsync already past
        // this point still awaits it. A second CallEnded for the same ID returns here while
        // cleanup is pending.
        if (!_cleanup.TryAdd(call.CallId, completion.Task)) return;
        _calls.TryRemove(call.CallId, out _);
        _ = Task.Run(() => CompleteCleanupAsync(call, completion));
    }
    private async Task CompleteCleanupAsync(VoipCall call, TaskCompletionSource completion)
    {
        // The completion is signalled and the entry removed even if cleanup throws.
        try { await CleanupCallAsync(call).ConfigureAwait(false); }
        finally { completion.TrySetResult(); _cleanup.TryRemove(call.CallId, out _); }
    }
    private async Task CleanupCallAsync(VoipCall call)
    {
        // Each step has its own try, so the history record is saved even when session disposal
        // fails.
        try { await call.DisposeSessionAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogError(ex, "Call session disposal failed."); }
        try { await History.SaveAsync(call.CreateHistoryRecord()).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogError(ex, "Call history persistence failed."); }
    }

    /// <summary>
    /// Always false without a router.
    /// </summary>
    internal bool IsInConference(string callId) => _router?.IsInConference(callId) == true;

    /// <summary>On-device conferencing: mix two connected calls so all three parties hear each other.</summary>
    public async Task MergeAsync(IVoipCall first, IVoipCall second, CancellationToken cancellationToken = default)
    {
        var router = RequireRouter("Conferences");
        // Both calls must be VoipCall instances owned by this client and must be different calls.
        if (first is not VoipCall a || second is not VoipCall b || !ReferenceEquals(a.Owner, this) || !ReferenceEquals(b.Owner, this) || ReferenceEquals(a, b))
            throw new VoipConfigurationException("Merge two different calls on this client.");
        if (!a.IsConnected || !b.IsConnected) throw new VoipInvalidStateException("Both calls must be connected to merge them.");
        // The union counts current members plus the two calls, so 5 members plus one new call
        // gives 6 and is allowed, while 5 plus two new calls gives 7 and is rejected.
        if (router.ConferenceMembers.Union(new[] { a.CallId, b.CallId }).Count() > 6)
            throw new VoipInvalidStateException("A local conference holds at most six calls.");
        // Calls on local hold are resumed before joining.
        foreach (var call in new[] { a, b })
            if (call.State == CallState.LocalHeld) await call.UnholdAsync(cancellationToken).ConfigureAwait(false);
        router.Join(a.CallId, b.CallId);
    }

    /// <summary>Take one call out of the conference; the rest keep talking to each other.</summary>
    public Task SplitAsync(IVoipCall call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The method runs synchronously, so the token is checked only here.
        cancellationToken.ThrowIfCancellationRequested();
        RequireRouter("Conferences").Leave(call.CallId);
        return Task.CompletedTask;
    }

    public Task SwitchAudioDevicesAsync(string? captureDeviceId, string? playbackDeviceId, CancellationToken cancellationToken = default)
        => RequireRouter("Switching audio devices during calls").SwitchDevicesAsync(captureDeviceId, playbackDeviceId, cancellationToken);

    private Audio.SharedAudioRouter RequireRouter(string feature)
        => _router ?? throw new VoipConfigurationException($"{feature} require MediaOptions.SharedAudioDevice = true.");
    private void EnsureStarted() { if (!IsStarted) throw new VoipInvalidStateException("Start the client before issuing SIP commands."); }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    public async ValueTask DisposeAsync()
    {
        // Only the first DisposeAsync does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // StopAsync runs without a token, and the teardown in finally runs even if it throws.
        try { await StopAsync().ConfigureAwait(false); }
        finally
        {
            _transport.IncomingCall -= OnIncomingCall;
            _transport.RegistrationStateChanged -= OnRegistration;
            _transport.Trace -= OnTrace;
            await _transport.DisposeAsync().ConfigureAwait(false);
            // The dispatcher is drained after the transport is disposed, so events raised during
            // transport shutdown are still delivered; the router is disposed last.
            await _events.DisposeAsync().ConfigureAwait(false);
            if (_router is not null) await _router.DisposeAsync().ConfigureAwait(false);
        }
    }
}
