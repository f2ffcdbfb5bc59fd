using System.Threading.Channels;

namespace SelneVio.Audio;

/// <summary>
/// Shares one session of the audio device among all calls. Each call opens its own view of it: what the device
/// captures goes to every view, what the calls play is mixed and played on the device, and the calls joined in
/// the local conference also hear what the other members receive. One mixing tick per frame, timed by the
/// client's TimeProvider, paces all of it.
/// </summary>
internal sealed class SharedAudioRouter : IAudioDeviceBackend, IAsyncDisposable
{
    /// <summary>
    /// Frames a call's queues hold (200 ms at 20 ms frames); beyond that the oldest frame goes, as in the
    /// device's own playback queue, so a reader that stops reading never costs more than this delay.
    /// </summary>
    private const int QueueFrames = 10;
    /// <summary>Device frames waiting for the next tick; the device and the tick run on different clocks.</summary>
    private const int CaptureBacklogFrames = 3;
    /// <summary>
    /// Frames one late tick makes up for; after a longer stall the missed frames are skipped rather than
    /// played out in a burst.
    /// </summary>
    private const int MaxCatchUpFrames = 5;

    private readonly IAudioDeviceBackend _backend;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    // Serializes opening, switching and closing the device, which all await the backend.
    private readonly SemaphoreSlim _deviceGate = new(1, 1);
    private readonly List<CallSession> _sessions = new();
    private readonly HashSet<string> _conference = new(StringComparer.Ordinal);
    private readonly Channel<ReadOnlyMemory<short>> _captured = Channel.CreateBounded<ReadOnlyMemory<short>>(
        new BoundedChannelOptions(CaptureBacklogFrames) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private Device? _device;
    // The IDs of the last switch, which later opens use in place of the IDs the calls' options carry.
    private (string? Capture, string? Playback)? _switchedIds;
    private CancellationTokenSource? _mixerStop;
    private Task _mixer = Task.CompletedTask;
    private long _retiredDrops;
    private bool _disposed;

    public SharedAudioRouter(IAudioDeviceBackend backend, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(clock);
        _backend = backend;
        _clock = clock;
    }

    /// <summary>One open session of the underlying device, with the loop that reads its capture.</summary>
    private sealed record Device(IAudioSession Session, AudioSessionOptions Options, CancellationTokenSource Stop, Task Pump);

    /// <summary>The call IDs in the local conference; empty when no conference is running.</summary>
    public IReadOnlyCollection<string> ConferenceMembers { get { lock (_gate) return _conference.ToArray(); } }

    public bool IsInConference(string callId) { lock (_gate) return _conference.Contains(callId); }

    /// <summary>Adds both calls to the conference; a call already in it stays in it.</summary>
    public void Join(string callId, string otherCallId)
    {
        lock (_gate)
        {
            _conference.Add(callId);
            _conference.Add(otherCallId);
        }
    }

    /// <summary>Takes the call out of the conference; the rest keep hearing each other.</summary>
    public void Leave(string callId) { lock (_gate) LeaveLocked(callId); }

    private void LeaveLocked(string callId)
    {
        // A single call left has no one to be mixed with, so the conference ends with it.
        if (_conference.Remove(callId) && _conference.Count < 2) _conference.Clear();
    }

    public Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default)
        => _backend.GetDevicesAsync(cancellationToken);

    /// <summary>
    /// Opens a call's view of the shared device; the first view opens the device itself with the call's
    /// device IDs, or with the IDs of the last switch if there was one.
    /// </summary>
    public async Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        await _deviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_device is null)
            {
                // The device serves every call, so it carries no single call's ID. A switch made while no call
                // was up still holds, because the calls' options carry the IDs the client started with.
                var deviceOptions = options with { CallId = null };
                if (_switchedIds is { } ids)
                    deviceOptions = deviceOptions with { CaptureDeviceId = ids.Capture, PlaybackDeviceId = ids.Playback };
                await OpenDeviceAsync(deviceOptions, cancellationToken).ConfigureAwait(false);
                _mixerStop = new CancellationTokenSource();
                var stop = _mixerStop.Token;
                _mixer = Task.Run(() => MixLoopAsync(deviceOptions, stop));
            }
            var session = new CallSession(this, options.CallId);
            lock (_gate) _sessions.Add(session);
            return session;
        }
        finally { _deviceGate.Release(); }
    }

    /// <summary>Reopens the shared device on the new IDs (null for the default); the calls' views go on.</summary>
    public async Task SwitchDevicesAsync(string? captureDeviceId, string? playbackDeviceId, CancellationToken cancellationToken = default)
    {
        await _deviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_device is { } old)
            {
                // The new device opens before the old one closes, so a failed open leaves the calls on the
                // device they had.
                await OpenDeviceAsync(old.Options with { CaptureDeviceId = captureDeviceId, PlaybackDeviceId = playbackDeviceId }, cancellationToken).ConfigureAwait(false);
                await RetireAsync(old).ConfigureAwait(false);
            }
            _switchedIds = (captureDeviceId, playbackDeviceId);
        }
        finally { _deviceGate.Release(); }
    }

    private async Task OpenDeviceAsync(AudioSessionOptions options, CancellationToken cancellationToken)
    {
        var session = await _backend.OpenAsync(options, cancellationToken).ConfigureAwait(false);
        session.DeviceLost += OnDeviceLost;
        var stop = new CancellationTokenSource();
        var device = new Device(session, options, stop, Task.Run(() => PumpAsync(session, stop.Token)));
        lock (_gate) _device = device;
    }

    private async Task RetireAsync(Device device)
    {
        lock (_gate) { if (_device == device) _device = null; }
        device.Session.DeviceLost -= OnDeviceLost;
        device.Stop.Cancel();
        // The drops of a closed device are kept, so the calls' counters do not go back after a switch.
        Interlocked.Add(ref _retiredDrops, device.Session.DroppedFrames);
        await device.Session.DisposeAsync().ConfigureAwait(false);
        await device.Pump.ConfigureAwait(false);
        device.Stop.Dispose();
    }

    /// <summary>Closes the mixer and the device; runs under the device gate.</summary>
    private async Task CloseDeviceAsync()
    {
        if (_mixerStop is { } mixerStop)
        {
            mixerStop.Cancel();
            await _mixer.ConfigureAwait(false);
            mixerStop.Dispose();
            _mixerStop = null;
        }
        if (_device is { } device) await RetireAsync(device).ConfigureAwait(false);
        // Frames left from this device must not open the next call's audio.
        while (_captured.Reader.TryRead(out _)) { }
    }

    /// <summary>Copies what the device captures into the backlog the mixing tick takes from.</summary>
    private async Task PumpAsync(IAudioSession device, CancellationToken cancellationToken)
    {
        try
        {
            // Copied, because a device may reuse its frame buffer for the next frame.
            await foreach (var frame in device.CaptureFramesAsync(cancellationToken).ConfigureAwait(false))
                _captured.Writer.TryWrite(frame.ToArray());
        }
        catch (Exception)
        {
            // Capture ends when the device is closed, switched or lost. A loss reaches the calls through
            // DeviceLost, and their views stay open so that a switch can bring the audio back.
        }
    }

    private void OnDeviceLost(object? sender, AudioDeviceLostEventArgs args)
    {
        CallSession[] sessions;
        lock (_gate) sessions = _sessions.ToArray();
        foreach (var session in sessions) session.RaiseDeviceLost(args);
    }

    private async Task MixLoopAsync(AudioSessionOptions format, CancellationToken cancellationToken)
    {
        var period = TimeSpan.FromMilliseconds(format.FrameDurationMs);
        // For example, 48000 Hz for 20 ms is 960 samples.
        var frameSamples = format.SampleRate * format.FrameDurationMs / 1000;
        var silence = new short[frameSamples];
        using var timer = new PeriodicTimer(period, _clock);
        var started = _clock.GetTimestamp();
        long mixed = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ticks come late on coarse system timers (about 15.6 ms on Windows), so each tick mixes every
                // frame the clock says is due, not just one.
                var due = (long)(_clock.GetElapsedTime(started) / period);
                mixed = Math.Max(mixed, due - MaxCatchUpFrames);
                for (; mixed < due; mixed++) await MixFrameAsync(silence).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One frame: every call's received audio to the device, and to each call the device capture, plus, for a
    /// conference member, what the other members received. Every call gets a frame on every tick, silence if
    /// nothing else, because a call's media sends one packet per captured frame: the tick, not the device,
    /// keeps the calls (and their prompts) going while the device is late, switched or lost.
    /// </summary>
    private async ValueTask MixFrameAsync(ReadOnlyMemory<short> silence)
    {
        CallSession[] sessions;
        bool[] members;
        IAudioSession? device;
        lock (_gate)
        {
            sessions = _sessions.ToArray();
            members = sessions.Select(s => s.CallId is { } id && _conference.Contains(id)).ToArray();
            device = _device?.Session;
        }
        var received = sessions.Select(s => s.TakePlayed(silence.Length)).ToArray();
        // Not a conditional with null: ReadOnlyMemory's conversion from arrays would turn that null into an
        // empty frame rather than no frame.
        ReadOnlyMemory<short>? captured = null;
        if (_captured.Reader.TryRead(out var frame)) captured = frame;

        if (device is not null && Mix(received) is { } output)
        {
            try { await device.PlayAsync(output).ConfigureAwait(false); }
            // A device being switched or lost refuses the frame; the loss reaches the calls through DeviceLost.
            catch (Exception ex) when (ex is VoipDeviceException or ObjectDisposedException) { }
        }
        for (int i = 0; i < sessions.Length; i++)
        {
            var heard = received.Where((_, j) => members[i] && members[j] && j != i).Append(captured);
            sessions[i].Deliver(Mix(heard) ?? silence);
        }
    }

    /// <summary>Sums the frames that are there, clipped to 16 bits; null when there is none.</summary>
    private static ReadOnlyMemory<short>? Mix(IEnumerable<ReadOnlyMemory<short>?> frames)
    {
        var present = frames.OfType<ReadOnlyMemory<short>>().ToArray();
        if (present.Length == 0) return null;
        if (present.Length == 1) return present[0];
        // Summed in int and clipped once, so a loud frame and a quiet one in opposite phase still mix right.
        var sum = new int[present.Max(f => f.Length)];
        foreach (var part in present)
        {
            var span = part.Span;
            for (int i = 0; i < span.Length; i++) sum[i] += span[i];
        }
        var mixed = new short[sum.Length];
        for (int i = 0; i < sum.Length; i++) mixed[i] = (short)Math.Clamp(sum[i], short.MinValue, short.MaxValue);
        return mixed;
    }

    private long DeviceDroppedFrames
    {
        get
        {
            IAudioSession? device;
            lock (_gate) device = _device?.Session;
            return Interlocked.Read(ref _retiredDrops) + (device?.DroppedFrames ?? 0);
        }
    }

    /// <summary>Removes a disposed view; the conference loses it and the last one closes the device.</summary>
    private async ValueTask CloseAsync(CallSession session)
    {
        lock (_gate)
        {
            if (!_sessions.Remove(session)) return;
            // A call may have opened a new view before closing the old one; it stays in the conference then.
            if (session.CallId is { } id && !_sessions.Any(s => s.CallId == id)) LeaveLocked(id);
            if (_sessions.Count > 0) return;
        }
        await _deviceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again: a call may have opened its audio while this one waited for the gate.
            bool idle;
            lock (_gate) idle = _sessions.Count == 0;
            if (idle) await CloseDeviceAsync().ConfigureAwait(false);
        }
        finally { _deviceGate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _deviceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            CallSession[] sessions;
            lock (_gate)
            {
                sessions = _sessions.ToArray();
                _sessions.Clear();
                _conference.Clear();
            }
            // Ends the calls' capture enumerations; their own dispose later finds nothing left to close.
            foreach (var session in sessions) session.Complete();
            await CloseDeviceAsync().ConfigureAwait(false);
        }
        finally { _deviceGate.Release(); }
    }

    /// <summary>A call's view of the shared device.</summary>
    private sealed class CallSession(SharedAudioRouter router, string? callId) : IAudioSession
    {
        private readonly Channel<ReadOnlyMemory<short>> _capture = Channel.CreateBounded<ReadOnlyMemory<short>>(
            new BoundedChannelOptions(QueueFrames) { FullMode = BoundedChannelFullMode.DropOldest });
        private readonly Queue<ReadOnlyMemory<short>> _played = new();
        // The rest of a played frame longer than the mixing frame, taken first at the next tick.
        private ReadOnlyMemory<short> _partial;
        private long _dropped;
        private int _disposed;

        public string? CallId { get; } = callId;

        /// <summary>Frames this call's playback queue dropped, plus those the device dropped.</summary>
        public long DroppedFrames => Interlocked.Read(ref _dropped) + router.DeviceDroppedFrames;

        public event EventHandler<AudioDeviceLostEventArgs>? DeviceLost;

        internal void RaiseDeviceLost(AudioDeviceLostEventArgs args) => DeviceLost?.Invoke(this, args);

        /// <summary>Runs through device switches and ends when the view is disposed or the token cancelled.</summary>
        public IAsyncEnumerable<ReadOnlyMemory<short>> CaptureFramesAsync(CancellationToken cancellationToken = default)
            => _capture.Reader.ReadAllAsync(cancellationToken);

        public ValueTask PlayAsync(ReadOnlyMemory<short> samples, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            lock (_played)
            {
                // Copied, because the caller may reuse its buffer before the tick takes the frame.
                _played.Enqueue(samples.ToArray());
                if (_played.Count > QueueFrames)
                {
                    _played.Dequeue();
                    Interlocked.Increment(ref _dropped);
                }
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The next frame of exactly frameSamples samples from what the call played, whatever sizes it played
        /// them in; a short tail is padded with silence. Null when nothing is waiting.
        /// </summary>
        internal ReadOnlyMemory<short>? TakePlayed(int frameSamples)
        {
            lock (_played)
            {
                if (_partial.IsEmpty && _played.Count == 0) return null;
                var frame = new short[frameSamples];
                int filled = 0;
                while (filled < frameSamples && (!_partial.IsEmpty || _played.TryDequeue(out _partial)))
                {
                    var count = Math.Min(frameSamples - filled, _partial.Length);
                    _partial.Span[..count].CopyTo(frame.AsSpan(filled));
                    _partial = _partial[count..];
                    filled += count;
                }
                return frame;
            }
        }

        internal void Deliver(ReadOnlyMemory<short> frame) => _capture.Writer.TryWrite(frame);

        internal void Complete() => _capture.Writer.TryComplete();

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask;
            Complete();
            return router.CloseAsync(this);
        }
    }
}
