/*
 * Wraps one SIP call session as the public call object and tracks its state, timeline, answer and
 * end times, mute and hold flags and latest media stats. Session events and local commands both go
 * through Transition, which updates the state machine and timeline under a lock and then, outside
 * it, raises events to this call's subscribers and the owning client, and tells the client when
 * the call ends. Commands, transfers and disposal run one at a time through a single-slot
 * semaphore. A ring timer starts when dialling or ringing begins and ends the call unless
 * answering or termination cancels it. AttachSession must run after construction for session
 * events to reach the call.
 */
using SelneVio.Internal;

namespace SelneVio;

internal sealed class VoipCall : IVoipCall
{
    private readonly VoipClient _owner;
    private readonly ISipCallSession _session;
    private readonly TimeProvider _clock;
    private readonly EventDispatcher _events;
    private readonly CallStateMachine _state = new();
    /// <summary>
    /// Single-slot gate that serialises commands, transfers, ring-timeout cleanup and disposal, so
    /// two session operations never overlap.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Guards the answer and end times, termination reason, stats, mute and hold flags and
    /// timeline; state machine transitions are also made while holding it.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<CallStateTransition> _timeline = new();
    private readonly TimeSpan _ringTimeout;
    /// <summary>
    /// Cancelled when the call becomes Active or reaches a terminal state, which ends the ring
    /// timer's delay quietly.
    /// </summary>
    private readonly CancellationTokenSource _ringStop = new();
    private DateTimeOffset? _answeredAt;
    private DateTimeOffset? _endedAt;
    private TerminationReason? _terminationReason;
    private MediaStats _stats = new()
    {
        PacketsSent = 0, PacketsReceived = 0, PacketsLost = 0, BytesSent = 0, BytesReceived = 0, DroppedFrames = 0, JitterMilliseconds = 0,
        RoundTripMilliseconds = null, BitrateInKbps = 0, BitrateOutKbps = 0, Codec = null, IsEncrypted = false, NoInboundMedia = false, Timestamp = default
    };
    private bool _muted;
    private bool _remoteHeld;
    private PlaybackOptions? _playback;
    /// <summary>
    /// Incremented by each PlayAsync so a finishing playback clears _playback only if no newer
    /// playback has started since.
    /// </summary>
    private long _playbackGeneration;

    internal VoipCall(VoipClient owner, ISipCallSession session, TimeProvider clock, EventDispatcher events, TimeSpan ringTimeout)
    {
        _owner = owner; _session = session; _clock = clock; _events = events; _ringTimeout = ringTimeout;
        StartedAt = clock.GetUtcNow();
        // The timeline always opens with an Idle entry stamped at StartedAt.
        _timeline.Add(new(CallState.Idle, StartedAt, "Created"));
    }

    internal void AttachSession()
    {
        _session.StatsUpdated += OnStats;
        _session.DtmfReceived += OnDtmf;
        _session.StateChanged += OnState;
        // Applies any terminal state the session already holds, so a session that ended before the
        // handlers were attached still ends this call.
        if (_session.TerminalState is { } terminal) Transition(terminal);
    }

    public string CallId => _session.CallId;
    public CallDirection Direction => _session.Direction;
    public string LocalParty => _session.LocalParty;
    public string RemoteParty => _session.RemoteParty;
    public CallState State => _state.State;
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? AnsweredAt { get { lock (_sync) return _answeredAt; } }
    /// <summary>
    /// Zero until answered, then a live value until the end time freezes it; answered 10:00:00 and
    /// ended 10:02:30 gives 150 seconds.
    /// </summary>
    public TimeSpan Duration { get { lock (_sync) return _answeredAt is null ? TimeSpan.Zero : (_endedAt ?? _clock.GetUtcNow()) - _answeredAt.Value; } }
    public bool IsMuted { get { lock (_sync) return _muted; } }
    public bool IsRemoteHeld { get { lock (_sync) return _remoteHeld; } }
    public MediaStats Stats { get { lock (_sync) return _stats; } }
    /// <summary>
    /// Returns a copy, so callers neither see later entries nor race with Add.
    /// </summary>
    public IReadOnlyList<CallStateTransition> Timeline { get { lock (_sync) return _timeline.ToArray(); } }
    public IReadOnlyDictionary<string, string> Headers => _session.Headers;
    public IReadOnlyList<Codec> OfferedCodecs => _session.OfferedCodecs;

    public event EventHandler<CallStateEventArgs>? CallStateChanged;
    public event EventHandler<MediaStatsEventArgs>? MediaStatsUpdated;
    public event EventHandler<DtmfEventArgs>? DtmfReceived;

    internal async Task BeginDialAsync(CancellationToken ct)
    {
        await CommandAsync(async token =>
        {
            Transition(new(CallState.OutgoingTrying, "Dialling"));
            // Fire-and-forget; its cleanup waits on _commands, so it cannot run before this dial
            // command releases the gate.
            _ = WatchRingTimeoutAsync();
            await _session.BeginDialAsync(token).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    internal void SetIncomingRinging()
    {
        Transition(new(CallState.IncomingRinging, "Incoming INVITE"));
        _ = WatchRingTimeoutAsync();
    }

    private async Task WatchRingTimeoutAsync()
    {
        // An OperationCanceledException from _ringStop means the call was answered or ended and is
        // ignored; any other failure marks the call Failed with TransportError.
        try
        {
            // The delay runs on the injected TimeProvider, not on wall-clock time.
            await Task.Delay(_ringTimeout, _clock, _ringStop.Token).ConfigureAwait(false);
            // No cancellation token is passed, so the timeout cleanup is not abandoned once it has
            // started.
            await CommandAsync(async ct =>
            {
                // Captured before Transition, because Transition changes State to Terminated.
                bool incoming = State == CallState.IncomingRinging;
                // Rechecked inside the gate: if the call was answered or ended while waiting,
                // nothing happens.
                if (State is not (CallState.IncomingRinging or CallState.OutgoingTrying or CallState.OutgoingRinging)) return;
                Transition(new(CallState.Terminated, "Ring timeout", TerminationReason.Timeout));
                // An unanswered incoming call is rejected with 480, while an outgoing attempt is
                // hung up.
                if (incoming) await _session.RejectAsync(480, "Temporarily Unavailable", ct).ConfigureAwait(false);
                else await _session.HangupAsync(ct).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { Fail("Ring timeout cleanup failed", TerminationReason.TransportError); }
    }

    private void OnState(object? sender, SipCallStateEventArgs args) => Transition(args);
    private void OnStats(object? sender, MediaStats stats)
    {
        lock (_sync)
        {
            _stats = stats;
            // Stats are still stored after the call ends, so the history record keeps the last
            // values, but no events are raised.
            if (CallStateMachine.IsTerminal(State)) return;
        }
        var args = new MediaStatsEventArgs(CallId, stats);
        _events.Raise(MediaStatsUpdated, this, args);
        _owner.RaiseStats(args);
    }
    private void OnDtmf(object? sender, DtmfEventArgs args)
    {
        var playback = Volatile.Read(ref _playback);
        // A playback started with StopOnDtmf is stopped with the digit as its outcome before the
        // DTMF event is raised.
        if (playback is not null && playback.StopOnDtmf) _session.StopPlayback(PlaybackOutcome.Dtmf, args.Digit);
        _events.Raise(DtmfReceived, this, args);
    }

    public bool IsPlaying => Volatile.Read(ref _playback) is not null;

    public Task<PlaybackResult> PlayAsync(string path, PlaybackOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return PlayPathAsync(path, options, cancellationToken);
    }

    private async Task<PlaybackResult> PlayPathAsync(string path, PlaybackOptions? options, CancellationToken ct)
    {
        RequirePlayable();
        var prompt = await _owner.AudioCache.GetAsync(path, ct).ConfigureAwait(false);
        return await PlayAsync(prompt, options, ct).ConfigureAwait(false);
    }

    public async Task<PlaybackResult> PlayAsync(AudioPrompt prompt, PlaybackOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        options ??= new();
        RequirePlayable();
        // Example: play A takes generation 1, then play B takes 2; when A finishes, 2 does not
        // equal 1, so B's options stay set.
        long generation = Interlocked.Increment(ref _playbackGeneration);
        Volatile.Write(ref _playback, options);
        try
        {
            return await _session.PlayAsync(prompt, options.Loop, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Clears the options only if this playback is still the most recent one.
            if (Interlocked.Read(ref _playbackGeneration) == generation) Volatile.Write(ref _playback, null);
        }
    }

    public Task StopPlaybackAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Stopping is synchronous on the session, so an already completed task is returned.
        _session.StopPlayback(PlaybackOutcome.Stopped);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recording status is read from the session's RecordingPath, not stored here.
    /// </summary>
    public bool IsRecording => _session.RecordingPath is not null;
    public string? RecordingPath => _session.RecordingPath;
    public bool IsInConference => _owner.IsInConference(CallId);

    public Task StartRecordingAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        RequirePlayable();
        if (IsRecording) throw new VoipInvalidStateException("This call is already being recorded.");
        // File-system and permission failures are wrapped as VoipDeviceException; other exceptions
        // propagate unchanged.
        try { _session.StartRecording(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new VoipDeviceException($"The recording file could not be created: {ex.Message}", ex); }
        return Task.CompletedTask;
    }

    public Task<string> StopRecordingAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_session.StopRecording());
    }

    internal VoipClient Owner => _owner;
    internal bool IsConnected => State is CallState.Active or CallState.LocalHeld or CallState.RemoteHeld;
    private void RequirePlayable()
    {
        // Uses the same connected states as IsConnected.
        if (State is not (CallState.Active or CallState.LocalHeld or CallState.RemoteHeld))
            throw new VoipInvalidStateException($"Prompts can only be played into a connected call, not in {State}.");
    }

    private void Transition(SipCallStateEventArgs change)
    {
        CallStateEventArgs eventArgs;
        lock (_sync)
        {
            // A terminal state is final: later changes, including hold flags, are ignored.
            if (CallStateMachine.IsTerminal(State)) return;
            // The remote hold flag is updated even when the state change itself is refused.
            if (change.RemoteHeld is { } remoteHeld) _remoteHeld = remoteHeld;
            // A move the state machine rejects adds no timeline entry and raises no event.
            if (!_state.TryTransition(change.State, out var previous)) return;
            var now = _clock.GetUtcNow();
            _timeline.Add(new(change.State, now, change.Reason));
            if (change.State == CallState.Active)
            {
                // The ??= keeps the first answer time when the call returns to Active after hold
                // or transfer.
                _answeredAt ??= now;
                // Reaching Active without hold information means any remote hold has ended.
                if (change.RemoteHeld is null) _remoteHeld = false;
                _ringStop.Cancel();
            }
            if (change.State == CallState.RemoteHeld) _remoteHeld = true;
            if (CallStateMachine.IsTerminal(change.State))
            {
                _endedAt = now; _terminationReason = change.TerminationReason; _ringStop.Cancel();
            }
            // Built inside the lock, but raised after it is released so handlers never run while
            // it is held.
            eventArgs = new(CallId, previous, change.State, change.Reason, change.TerminationReason, change.SipStatusCode);
        }
        _events.Raise(CallStateChanged, this, eventArgs);
        _owner.RaiseState(eventArgs);
        // The client is told the call ended only after both state events have been raised.
        if (CallStateMachine.IsTerminal(change.State)) _owner.CallEnded(this);
    }

    internal void Fail(string reason, TerminationReason terminationReason)
        => Transition(new(CallState.Failed, reason, terminationReason));

    private async Task CommandAsync(Func<CancellationToken, Task> command, CancellationToken ct)
    {
        // The caller's token cancels the wait for the gate, and the same token is passed to the
        // command.
        await _commands.WaitAsync(ct).ConfigureAwait(false);
        try { await command(ct).ConfigureAwait(false); }
        finally { _commands.Release(); }
    }
    /// <summary>
    /// Reads State without taking the lock and throws unless it is one of the listed states.
    /// </summary>
    private void Require(params CallState[] states)
    {
        if (!states.Contains(State)) throw new VoipInvalidStateException($"Command is not valid in {State}.");
    }

    public Task AcceptAsync(CancellationToken cancellationToken = default) => CommandAsync(async ct =>
    {
        Require(CallState.IncomingRinging);
        // If the answer fails, the call is marked Failed and the exception is rethrown to the
        // caller.
        try { await _session.AcceptAsync(ct).ConfigureAwait(false); }
        catch { Fail("Answer failed", TerminationReason.ProtocolError); throw; }
    }, cancellationToken);

    private Task RejectAsync(int code, string reason, TerminationReason terminationReason, CancellationToken ct) => CommandAsync(async token =>
    {
        Require(CallState.IncomingRinging);
        // The call becomes Terminated only after the reject is sent; if sending throws, it stays
        // ringing.
        await _session.RejectAsync(code, reason, token).ConfigureAwait(false);
        Transition(new(CallState.Terminated, reason, terminationReason, code));
    }, ct);
    /// <summary>
    /// Each variant sends a different SIP status: 603 to decline, 486 for busy and 480 for no
    /// answer.
    /// </summary>
    public Task DeclineAsync(CancellationToken cancellationToken = default) => RejectAsync(603, "Decline", TerminationReason.Declined, cancellationToken);
    public Task BusyAsync(CancellationToken cancellationToken = default) => RejectAsync(486, "Busy Here", TerminationReason.Busy, cancellationToken);
    public Task NoAnswerAsync(CancellationToken cancellationToken = default) => RejectAsync(480, "Temporarily Unavailable", TerminationReason.NoAnswer, cancellationToken);

    public Task HangupAsync(CancellationToken cancellationToken = default) => CommandAsync(async ct =>
    {
        // Hanging up an ended call is a no-op rather than an error.
        if (CallStateMachine.IsTerminal(State)) return;
        var reason = State is CallState.OutgoingTrying or CallState.OutgoingRinging
            ? TerminationReason.Cancelled : TerminationReason.Local;
        // The call is marked terminated before the hangup is sent, so a failing or cancelled send
        // still leaves the call ended. A call that was dialled but not answered counts as
        // Cancelled, not Local.
        Transition(new(CallState.Terminated, "Local hangup", reason));
        await _session.HangupAsync(ct).ConfigureAwait(false);
    }, cancellationToken);

    public Task HoldAsync(CancellationToken cancellationToken = default) => CommandAsync(async ct =>
    {
        Require(CallState.Active, CallState.RemoteHeld);
        // The session is asked first, so a failed hold request leaves the state unchanged.
        await _session.SetHoldAsync(true, ct).ConfigureAwait(false);
        Transition(new(CallState.LocalHeld, "Local hold"));
    }, cancellationToken);

    public Task UnholdAsync(CancellationToken cancellationToken = default) => CommandAsync(async ct =>
    {
        Require(CallState.LocalHeld);
        await _session.SetHoldAsync(false, ct).ConfigureAwait(false);
        // Unholding returns the call to RemoteHeld if the far end still holds it, otherwise to
        // Active.
        Transition(new(IsRemoteHeld ? CallState.RemoteHeld : CallState.Active, "Local unhold"));
    }, cancellationToken);

    private Task SetMutedAsync(bool muted, CancellationToken ct) => CommandAsync(async token =>
    {
        Require(CallState.Active, CallState.LocalHeld, CallState.RemoteHeld);
        await _session.SetMutedAsync(muted, token).ConfigureAwait(false);
        // The flag is recorded only after the session has applied the change.
        lock (_sync) _muted = muted;
    }, ct);
    public Task MuteAsync(CancellationToken cancellationToken = default) => SetMutedAsync(true, cancellationToken);
    public Task UnmuteAsync(CancellationToken cancellationToken = default) => SetMutedAsync(false, cancellationToken);

    public Task SendDtmfAsync(string digits, DtmfMode mode = DtmfMode.RtpEvent, CancellationToken cancellationToken = default) => CommandAsync(async ct =>
    {
        Require(CallState.Active, CallState.LocalHeld, CallState.RemoteHeld);
        // For example "12#" passes, while an empty string, 129 characters or the letter E throws.
        if (string.IsNullOrEmpty(digits) || digits.Length > 128 || digits.Any(c => !"0123456789*#ABCD".Contains(c)) || !Enum.IsDefined(mode))
            throw new VoipConfigurationException("DTMF must contain 1..128 characters from 0123456789*#ABCD and a supported mode.");
        await _session.SendDtmfAsync(digits, mode, ct).ConfigureAwait(false);
    }, cancellationToken);

    public Task<TransferResult> BlindTransferAsync(string destination, CancellationToken cancellationToken = default)
    {
        Validation.Token(destination, nameof(destination));
        return TransferAsync(ct => _session.BlindTransferAsync(destination, ct), cancellationToken);
    }

    public Task<TransferResult> ConsultativeTransferAsync(IVoipCall consultationCall, CancellationToken cancellationToken = default)
    {
        // The consultation call must be a different VoipCall from the same client.
        if (consultationCall is not VoipCall other || !ReferenceEquals(other._owner, _owner) || ReferenceEquals(other, this))
            throw new VoipConfigurationException("Consultation must be a different call on the same client.");
        // The other call's state is checked without taking its command gate.
        other.Require(CallState.Active, CallState.LocalHeld, CallState.RemoteHeld);
        return TransferAsync(ct => _session.AttendedTransferAsync(other._session, ct), cancellationToken);
    }

    private async Task<TransferResult> TransferAsync(Func<CancellationToken, Task<TransferResult>> transfer, CancellationToken ct)
    {
        // Takes the gate directly rather than through CommandAsync because the transfer returns a
        // result.
        await _commands.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Require(CallState.Active, CallState.LocalHeld, CallState.RemoteHeld);
            var previous = State;
            Transition(new(CallState.Transferring, "Transfer requested"));
            // Afterwards the call goes back to its earlier state, for example Active to
            // Transferring to Active, but only if nothing else has moved it out of Transferring in
            // the meantime.
            try { return await transfer(ct).ConfigureAwait(false); }
            finally { if (State == CallState.Transferring) Transition(new(previous, "Transfer operation finished")); }
        }
        finally { _commands.Release(); }
    }

    internal async Task DisposeSessionAsync()
    {
        // Waits without a token for any running command, so the session is not disposed underneath
        // it.
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            await _session.DisposeAsync().ConfigureAwait(false);
            // The handlers are removed only after disposal has completed.
            _session.StateChanged -= OnState;
            _session.StatsUpdated -= OnStats;
            _session.DtmfReceived -= OnDtmf;
        }
        finally { _commands.Release(); }
    }

    internal CallHistoryRecord CreateHistoryRecord()
    {
        // A live call uses the current time as its end, and the timeline is copied into the
        // record.
        lock (_sync)
            return new(CallId, Direction, LocalParty, RemoteParty, StartedAt, _answeredAt,
                _endedAt ?? _clock.GetUtcNow(), State, _terminationReason, _timeline.ToArray(), _stats);
    }
}
