using System.Globalization;
using SelneVio.Sip.Sipsorcery;

namespace SelneVio.Softphone;

/// <summary>
/// A <see cref="IVoipCall"/> shaped for binding: every property the call screen
/// shows raises change notifications, and the action commands exist already and
/// track state on their own.
/// </summary>
public sealed class PhoneCall : ObservableObject
{
    private readonly ICallPolicy _policy;
    private CallState _state;
    private bool _isMuted;
    private bool _isRecording;
    private bool _isInConference;
    private MediaStats? _stats;
    private string _duration = "";
    private string _statsText = "";
    private string _reason = "";
    private string _quality = "";
    private int _qualityBars = -1;

    internal PhoneCall(IVoipCall call, string accountId, string accountLabel,
        string? contactName, Action<Exception> onError, ICallPolicy policy)
    {
        Call = call;
        AccountId = accountId;
        AccountLabel = accountLabel;
        _policy = policy;
        // Seeded from the call directly, not via the setters, so no notifications fire before
        // anything can be bound.
        _state = call.State;
        _isMuted = call.IsMuted;
        ContactName = contactName;
        DisplayParty = contactName is null
            ? FriendlyParty(call.RemoteParty)
            : $"{contactName} ({FriendlyParty(call.RemoteParty)})";

        AnswerCommand = new AsyncCommand(AnswerAsync, () => IsRinging, onError);
        DeclineCommand = new AsyncCommand(() => Call.DeclineAsync(cancellationToken: default),
            () => IsRinging, onError);
        HangupCommand = new AsyncCommand(HangupAsync, () => !IsEnded, onError);
        HoldCommand = new AsyncCommand(ToggleHoldAsync,
            () => State is CallState.Active or CallState.LocalHeld
                          or CallState.RemoteHeld, onError);
        MuteCommand = new AsyncCommand(ToggleMuteAsync, () => IsConnected, onError);
        RecordCommand = new AsyncCommand(() => _policy.ToggleRecordingAsync(this),
            () => IsConnected, onError);
        // Fills Duration at once, so a call that was answered before this wrapper existed shows
        // its talk time straight away.
        Tick();
    }

    public IVoipCall Call { get; }

    public string CallId => Call.CallId;

    /// <summary>Which of the user's accounts this call belongs to.</summary>
    public string AccountId { get; }

    /// <summary>The account's label, for a user with more than one.</summary>
    public string AccountLabel { get; }

    public string RemoteParty => Call.RemoteParty;

    /// <summary>The contact's name, when the other party is a known contact.</summary>
    public string? ContactName { get; }

    public string DisplayParty { get; }

    public CallDirection Direction => Call.Direction;

    // --- Actions -----------------------------------------------------------

    public AsyncCommand AnswerCommand { get; }

    public AsyncCommand DeclineCommand { get; }

    public AsyncCommand HangupCommand { get; }

    public AsyncCommand HoldCommand { get; }

    public AsyncCommand MuteCommand { get; }

    public AsyncCommand RecordCommand { get; }

    public bool IsRecording
    {
        get => _isRecording;
        private set { if (Set(ref _isRecording, value)) Raise(nameof(RecordLabel)); }
    }

    public string RecordLabel => IsRecording ? "Stop recording" : "Record";

    /// <summary>The file being written while recording, for the call screen.</summary>
    public string? RecordingFile { get; internal set; }

    public bool IsInConference
    {
        get => _isInConference;
        private set => Set(ref _isInConference, value);
    }

    // --- State -------------------------------------------------------------

    public CallState State
    {
        get => _state;
        private set
        {
            // Set returns false when the value is unchanged; the derived properties and commands
            // are then left alone.
            if (!Set(ref _state, value)) return;
            Raise(nameof(StateText));
            Raise(nameof(IsRinging));
            Raise(nameof(IsConnected));
            Raise(nameof(IsEnded));
            Raise(nameof(IsHeld));
            Raise(nameof(HoldLabel));
            Raise(nameof(IsActive));
            Raise(nameof(IsDialling));
            // buttons re-evaluate on every state change
            foreach (var command in new[] { AnswerCommand, DeclineCommand, HangupCommand,
                                             HoldCommand, MuteCommand,
                                             RecordCommand })
            {
                command.Refresh();
            }
        }
    }

    public string StateText => State switch
    {
        CallState.OutgoingTrying => "Calling…",
        CallState.OutgoingRinging => "Ringing…",
        CallState.IncomingRinging => "Incoming call",
        CallState.Active => "Connected",
        CallState.LocalHeld => "On hold",
        CallState.RemoteHeld => "Held by other party",
        CallState.Transferring => "Transferring…",
        CallState.Terminated => string.IsNullOrEmpty(_reason) ? "Ended" : $"Ended: {_reason}",
        CallState.Failed => string.IsNullOrEmpty(_reason) ? "Failed" : $"Failed: {_reason}",
        _ => State.ToString(),
    };

    public bool IsRinging => State == CallState.IncomingRinging;

    /// <summary>
    /// Relies on the enum order: every state from the default value up to OutgoingRinging counts as
    /// dialling, so a state added in that range will count too.
    /// </summary>
    public bool IsDialling => State >= default(CallState) && State <= CallState.OutgoingRinging;

    public bool IsConnected => State is CallState.Active or CallState.LocalHeld
        or CallState.RemoteHeld or CallState.Transferring;

    public bool IsActive => State is CallState.Active or CallState.RemoteHeld;

    public bool IsEnded => State is CallState.Terminated or CallState.Failed;

    public bool IsHeld => State == CallState.LocalHeld;

    public string HoldLabel => IsHeld ? "Resume" : "Hold";

    public bool IsMuted
    {
        get => _isMuted;
        private set { if (Set(ref _isMuted, value)) Raise(nameof(MuteLabel)); }
    }

    public string MuteLabel => IsMuted ? "Unmute" : "Mute";

    /// <summary>Elapsed talk time, ticking while connected.</summary>
    public string Duration
    {
        get => _duration;
        private set => Set(ref _duration, value);
    }

    /// <summary>One-line media health, for the call screen.</summary>
    public string StatsText
    {
        get => _statsText;
        private set => Set(ref _statsText, value);
    }

    public MediaStats? Stats => _stats;

    /// <summary>"Excellent" … "No audio" — a reading of <see cref="Stats"/> for
    /// someone who shouldn't have to know what jitter is.</summary>
    public string QualityText
    {
        get => _quality;
        private set => Set(ref _quality, value);
    }

    /// <summary>0 (silence) to 4 (excellent), for a signal-bars indicator.
    /// -1 until there is anything to show.</summary>
    public int QualityBars => _qualityBars;

    // --- Actions -----------------------------------------------------------

    public async Task AnswerAsync()
    {
        await _policy.BeforeConnectAsync(this);
        await Call.AcceptAsync();
    }

    public Task HangupAsync() => Call.HangupAsync();

    public Task ToggleHoldAsync() => _policy.ToggleHoldAsync(this);

    public async Task ToggleMuteAsync()
    {
        if (IsMuted) await Call.UnmuteAsync(); else await Call.MuteAsync();
        IsMuted = Call.IsMuted;
    }

    /// <summary>
    /// Sends <paramref name="digits"/> — for the keypad on a live call.
    /// </summary>
    public Task SendDtmfAsync(string digits) => Call.SendDtmfAsync(digits);

    // --- Feed --------------------------------------------------------------

    internal void Update(CallStateEventArgs e)
    {
        // Only an ending that carries a reason overwrites _reason; other updates leave the last
        // reason in place for StateText.
        if (!string.IsNullOrEmpty(e.Reason) && e.State is CallState.Terminated or CallState.Failed)
        {
            // With a SIP code this reads, say, "Busy (486)"; with no termination reason it falls
            // back to the raw reason text.
            _reason = e.SipStatusCode is { } code ? $"{e.TerminationReason} ({code})"
                : e.TerminationReason?.ToString() ?? e.Reason;
        }
        // The state is set before the mute, media and duration refresh, so handlers reacting to it
        // see the commands already refreshed.
        State = e.State;
        IsMuted = Call.IsMuted;
        RefreshMedia();
        Tick();
    }

    internal void RefreshMedia()
    {
        IsRecording = Call.IsRecording;
        IsInConference = Call.IsInConference;
    }

    internal void UpdateStats(MediaStats stats)
    {
        _stats = stats;
        var rtt = stats.RoundTripMilliseconds is { } r ? $" · RTT {r:0} ms" : "";
        StatsText = $"{stats.Codec?.ToString().ToUpperInvariant() ?? "—"}"
            + $"{(stats.IsEncrypted ? " · SRTP" : "")}"
            + $" · jitter {stats.JitterMilliseconds:0.0} ms"
            + $" · lost {stats.PacketsLost}"
            + rtt
            + $"{(stats.NoInboundMedia ? " · no audio received" : "")}";
        Raise(nameof(Stats));

        // Quality is rated only while the call is up; after it ends, the last reading stays on
        // screen.
        if (IsConnected)
        {
            var bars = Rate(stats);
            // QualityBars has no setter, so the change is raised by hand and only when the value
            // really moves.
            if (bars != _qualityBars)
            {
                _qualityBars = bars;
                Raise(nameof(QualityBars));
            }
            QualityText = bars switch
            {
                4 => "Excellent",
                3 => "Good",
                2 => "Fair",
                1 => "Poor",
                _ => "No audio",
            };
        }
    }

    /// <summary>
    /// A rough 0–4 reading of <paramref name="stats"/> — packet loss, jitter and
    /// round-trip time, the three things a user will feel as "the line is bad".
    /// Zero when nothing is being heard at all.
    /// </summary>
    public static int Rate(MediaStats stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        if (stats.NoInboundMedia) return 0;

        // Loss is taken over the packets received plus the packets lost; for example, 5 lost and
        // 95 received gives 5 %.
        var seen = stats.PacketsReceived + stats.PacketsLost;
        // With nothing counted yet, loss reads as 0 % rather than dividing by zero.
        var lossPercent = seen > 0 ? stats.PacketsLost * 100.0 / seen : 0.0;

        // Loss alone takes off at most three bars, and jitter and round trip one each, so the
        // count can drop below zero; the clamp keeps it within 0–4.
        var bars = 4;
        if (lossPercent > 1) bars--;
        if (lossPercent > 3) bars--;
        if (lossPercent > 8) bars--;
        if (stats.JitterMilliseconds > 40) bars--;
        // A missing round-trip time never costs a bar.
        if (stats.RoundTripMilliseconds is > 300) bars--;
        return Math.Clamp(bars, 0, 4);
    }

    internal void Tick()
    {
        // Nothing shows before the call is answered, so ringing and dialling time is never counted
        // as talk time.
        if (Call.AnsweredAt is null)
        {
            Duration = "";
            return;
        }
        var talk = Call.Duration;
        // Under an hour this shows "4:07"; from an hour on, "1:04:07".
        Duration = talk.TotalHours >= 1
            ? talk.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : talk.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "sip:101@example.com" → "101"; "\"Alice\" &lt;sip:+15551234567@example.com&gt;" →
    /// "Alice (+15551234567)". For showing a human the call screen, not for
    /// dialling — dialling wants the URI part.
    /// </summary>
    public static string FriendlyParty(string party)
    {
        if (string.IsNullOrWhiteSpace(party)) return "Unknown";
        var value = party.Trim();

        string? displayName = null;
        var angle = value.IndexOf('<');
        // Only text before the '<' becomes the name; a bare "<sip:…>" with angle at 0 gets no
        // display name.
        if (angle > 0) displayName = value[..angle].Trim().Trim('"');

        // The URI inside angle brackets, or the bare value.
        string uri;
        if (angle >= 0)
        {
            var close = value.IndexOf('>', angle);
            // An unclosed '<' keeps the whole value, so the user part is still looked for in it.
            uri = close > 0 ? value[(angle + 1)..close] : value;
        }
        else uri = value;

        // sip:/sips:, then anything after the user part (host, parameters).
        if (uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) uri = uri[4..];
        else if (uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) uri = uri[5..];
        // Split always returns at least one element, so [0] is always present.
        var user = uri.Split('@', ';')[0];

        return string.IsNullOrEmpty(displayName) ? user : $"{displayName} ({user})";
    }

    /// <summary>
    /// Reduces <paramref name="party"/> to something worth <em>dialling</em>: calling
    /// someone back must not hang on <c>tag=</c> parameters or display-name text.
    /// </summary>
    public static string DialTarget(string party)
    {
        ArgumentNullException.ThrowIfNull(party);
        var value = party.Trim();
        var lt = value.IndexOf('<');
        if (lt >= 0)
        {
            var gt = value.IndexOf('>', lt);
            // Without a closing '>', the whole trimmed value goes on to the parameter cut below.
            if (gt > 0) value = value[(lt + 1)..gt];
        }
        var semi = value.IndexOf(';');
        return semi >= 0 ? value[..semi] : value;
    }
}
