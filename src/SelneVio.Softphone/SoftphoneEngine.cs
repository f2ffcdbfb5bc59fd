using System.Collections.ObjectModel;
using System.Text.Json;
using SelneVio.Sip;
using SelneVio.Storage;

namespace SelneVio.Softphone;

/// <summary>
/// The ViewModel of a softphone: everything a UI binds to, and everything it should not have to
/// implement itself.
/// </summary>
/// <remarks>
/// <para>
/// Two kinds of types live here, with different rules.
/// </para>
/// <para>
/// <see cref="SoftphoneEngine"/>, the <see cref="Accounts"/>, and the <see cref="Calls"/> are
/// single-threaded: mutate them from the UI thread, the same
/// <see cref="SelneVio.IVoipClient"/> rule everyone is held to. Their events fire there too.
/// </para>
/// <para>
/// <see cref="AudioLevels"/> is the exception: the media engine reads it on every audio
/// frame, so it is a plain lock-protected object anyone may touch.
/// </para>
/// </remarks>
public sealed class SoftphoneEngine : ObservableObject, IAsyncDisposable, ICallPolicy
{
    private readonly SoftphoneEngineOptions _options;
    private readonly Action<Action> _post;
    private readonly ContactsStore _contacts;
    private readonly List<Contact> _allContacts = new();

    private IClientHost? _host;
    private SoftphoneSettings _settings = new();

    private bool _isConnected;
    private int _missedCount;
    private string? _lastDialed;

    /// <param name="options">How events are dispatched, and what to use for settings, client and branding.</param>
    public SoftphoneEngine(SoftphoneEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Dispatch);

        _options = options;
        _post = options.Dispatch;

        Branding = options.Branding ?? SoftphoneBranding.Default;
        Store = options.Store ?? new SettingsStore(Branding.DataDirectory);
        HostFactory = options.HostFactory ?? new ClientHostFactory(Store.HistoryPath);
        _contacts = new ContactsStore(Store.ContactsPath);
    }

    /// <summary>Every active account with its registration state, filled at <see cref="ConnectAsync"/>.</summary>
    public ObservableCollection<AccountStatus> Accounts { get; } = new();

    /// <summary>Every call in progress, plus ended calls for a short while.</summary>
    public ObservableCollection<PhoneCall> Calls { get; } = new();

    /// <summary>
    /// What this phone is called, looks like, and which capabilities it exposes; and where its
    /// files live. The shared library's default is used when the options give none.
    /// </summary>
    public SoftphoneBranding Branding { get; }

    /// <summary>Which capabilities this phone actually has.</summary>
    public SoftphoneFeatures Features => Branding.Features;

    /// <summary>Persistence for everything the user chose. Usable without a connection.</summary>
    public SettingsStore Store { get; }

    /// <summary>The seam that turns settings into a client, and that tests replace.</summary>
    public IClientHostFactory HostFactory { get; }

    /// <summary>Speaker and microphone gains; safe to bind directly to sliders.</summary>
    public AudioLevels Levels => HostFactory.Levels;

    /// <summary>The current settings; change them with <see cref="SaveSettingsAsync"/>.</summary>
    public SoftphoneSettings Settings => _settings.Clone();

    /// <summary>Saved contacts, alphabetical. A read-only view; subscribe to <see cref="ObservableObject.PropertyChanged"/>'s "Contacts".</summary>
    public ReadOnlyCollection<Contact> Contacts => _allContacts.AsReadOnly();

    /// <summary>
    /// The running client, or <see langword="null"/> while not <see cref="IsConnected"/>. Used
    /// for what the user cares about more than the library does: listing audio devices fills a
    /// settings view, while a call surface dials through its own inputs.
    /// </summary>
    public IVoipClient? Client => _host?.Client;

    /// <summary>Whether the client is started.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // Set returns true only on a real change, so RegistrationText is raised only then.
            if (Set(ref _isConnected, value))
            {
                // "Registration" ("Registered", "Not connected") comes from SIP, not from this
                // flag, and so will not notice on its own.
                Raise(nameof(RegistrationText));
            }
        }
    }

    /// <summary>Set when at least one <see cref="Accounts"/> entry is registered.</summary>
    public bool IsRegistered => Accounts.Any(a => a.IsRegistered);

    /// <summary>
    /// The combined state of every enabled account: registered when any is, registering while any
    /// is registering or cooling down, failed when any has failed.
    /// </summary>
    public RegistrationState Registration => Accounts.Count == 0
        ? RegistrationState.Unregistered
        : Accounts.Any(a => a.State == RegistrationState.Registered)
            ? RegistrationState.Registered
            : Accounts.Any(a => a.State is RegistrationState.Registering or RegistrationState.Expired)
                ? RegistrationState.Registering
                : Accounts.Any(a => a.State == RegistrationState.Failed)
                    ? RegistrationState.Failed
                    : RegistrationState.Unregistered;

    /// <summary>"Registered", "Not connected", a single account's state, or a count when several are registered.</summary>
    public string RegistrationText
    {
        get
        {
            if (!IsConnected)
            {
                return "Not connected";
            }

            // With exactly one account, that account's own text is shown instead of a count.
            var registered = Accounts.Count(a => a.IsRegistered);
            if (Accounts.Count == 1)
            {
                return Accounts[0].StateText;
            }

            // For example, with two of three accounts registered this gives "2 of 3 accounts
            // registered".
            return registered == Accounts.Count ? "Registered" : $"{registered} of {Accounts.Count} accounts registered";
        }
    }

    /// <summary>Calls rung and not answered since <see cref="AcknowledgeMissed"/>.</summary>
    public int MissedCount
    {
        get => _missedCount;
        private set => Set(ref _missedCount, value);
    }

    /// <summary>Whatever was last dialled; for a keypad or pre-filled text box.</summary>
    public string? LastDialed
    {
        get => _lastDialed;
        private set => Set(ref _lastDialed, value);
    }

    /// <summary>The call the user is talking on, if any.</summary>
    public PhoneCall? ActiveCall => Calls.FirstOrDefault(c => c.IsActive);

    /// <summary>The call waiting for an answer, if any.</summary>
    public PhoneCall? RingingCall => Calls.FirstOrDefault(c => c.IsRinging);

    /// <summary>
    /// While on, incoming calls are rejected with 486 Busy Here and counted as missed instead of
    /// ringing. Persisted.
    /// </summary>
    public bool DoNotDisturb
    {
        get => _settings.DoNotDisturb;
        set
        {
            // Setting the same value is a no-op, so binding round-trips neither raise nor write to
            // disk.
            if (_settings.DoNotDisturb == value)
            {
                return;
            }

            _settings.DoNotDisturb = value;
            Raise(nameof(DoNotDisturb));
            // The write is fire-and-forget; PersistAsync reports failures through Error instead of
            // throwing.
            _ = PersistAsync(s => s.DoNotDisturb = value);
        }
    }

    /// <summary>
    /// While on, an incoming call is answered on its own after a short delay unless another call
    /// is in progress. For desks that are always picked up. Persisted.
    /// </summary>
    public bool AutoAnswer
    {
        get => _settings.AutoAnswer;
        set
        {
            if (_settings.AutoAnswer == value)
            {
                return;
            }

            _settings.AutoAnswer = value;
            Raise(nameof(AutoAnswer));
            _ = PersistAsync(s => s.AutoAnswer = value);
        }
    }

    /// <summary>Raised for every call that starts ringing here, after its <see cref="PhoneCall"/> exists.</summary>
    public event EventHandler<PhoneCall>? IncomingCall;

    /// <summary>Raised when a ringing call stops ringing: answered, declined, or cancelled. The audio layer stops its tone here.</summary>
    public event EventHandler<PhoneCall>? RingingStopped;

    /// <summary>Raised when a call has ended. <see cref="ActiveCall"/> has already moved on.</summary>
    public event EventHandler<PhoneCall>? CallEnded;

    /// <summary>Raised when the call history may have changed: after connecting, and when an ended call is removed.</summary>
    public event EventHandler? HistoryChanged;

    /// <summary>An operation the user did not ask for failed in the background: persisting settings, or an operation of a call. The toolkit's status bar belongs here.</summary>
    public event EventHandler<Exception>? Error;

    /// <summary>Loads the saved settings and contacts; call once at launch.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, as the single-threaded
            // engine requires.
            _settings = await Store.LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // An unreadable settings file is reported and replaced with defaults in memory; the
            // bad file stays on disk until the next save.
            ReportError(new InvalidDataException($"Saved settings could not be read and were reset ({ex.Message})."));
            _settings = new SoftphoneSettings();
        }

        // A build that replaced the engine's phone (a branded executable) also replaces what the
        // user chose there, whatever was saved before. The shared library's default leaves
        // settings alone.
        Branding.Apply(_settings);

        try
        {
            _allContacts.Clear();
            // Contacts are kept sorted by name with the current culture ignoring case;
            // SaveContactAsync re-sorts with the same comparer so the order stays consistent.
            _allContacts.AddRange((await _contacts.LoadAsync().ConfigureAwait(true)).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // If contacts fail to load, the list stays empty after Clear rather than keeping
            // whatever was loaded before.
            ReportError(new InvalidDataException($"Contacts could not be read ({ex.Message})."));
        }

        ApplyGains();
        // An empty property name tells bindings that every property may have changed.
        Raise(string.Empty);
    }

    /// <summary>
    /// Saves <paramref name="settings"/> and remembers them, for the next launch. Takes effect
    /// immediately for what it can: gains, and most time limits. Connection details need a
    /// reconnect.
    /// </summary>
    public async Task SaveSettingsAsync(SoftphoneSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The caller's object is cloned so that Branding.Apply and later edits by the caller never
        // reach the engine's own copy.
        settings = settings.Clone();

        // The branding's choices override whatever the settings passed in say.
        Branding.Apply(settings);

        // Incomplete settings are saved as they are, so a half-filled form can be stored; only
        // complete ones are checked.
        if (settings.IsComplete)
        {
            // Refuse to save settings that could never connect, before overwriting good ones.
            settings.ToOptions();
        }

        await Store.SaveAsync(settings).ConfigureAwait(true);

        // The stored settings are cloned once more, so the object that was saved and _settings
        // never share state.
        _settings = settings.Clone();
        ApplyGains();
        Raise(nameof(Settings));
        Raise(nameof(DoNotDisturb));
        Raise(nameof(AutoAnswer));
    }

    /// <summary>Speaker and microphone volume in percent, remembered; the next <see cref="ConnectAsync"/> starts at them.</summary>
    public void SetGains(int speakerPercent, int microphonePercent)
    {
        // Gains are clamped to 0–200 percent; for example 250 becomes 200 and -5 becomes 0.
        _settings.SpeakerVolume = Math.Clamp(speakerPercent, 0, 200);
        _settings.MicrophoneGain = Math.Clamp(microphonePercent, 0, 200);
        // SetGains does not persist; the values are written at DisposeAsync or with the next full
        // save.
        ApplyGains();
    }

    /// <summary>Starts the client and registers every active account: until this, calls can neither be made nor received.</summary>
    public async Task ConnectAsync()
    {
        // A second ConnectAsync while a host exists is a no-op; to apply new connection details,
        // disconnect first.
        if (_host is not null)
        {
            return;
        }

        var host = HostFactory.Create(_settings);
        var client = host.Client;
        // Handlers are attached before StartAsync, so registration and incoming-call events raised
        // during startup are not lost.
        client.RegistrationStateChanged += OnRegistration;
        client.IncomingCall += OnIncoming;
        client.CallStateChanged += OnCallState;
        client.MediaStatsUpdated += OnStats;
        // _host is set only after wiring, so Client and DialAsync see the host as soon as it can
        // raise events.
        _host = host;

        // Each active account starts as Registering, so the UI shows progress before the first SIP
        // registration event arrives.
        Accounts.Clear();
        foreach (var account in _settings.ActiveAccounts)
        {
            Accounts.Add(new AccountStatus(account) { State = RegistrationState.Registering, StateText = "Registering…" });
        }

        RaiseRegistration();

        try
        {
            await client.StartAsync().ConfigureAwait(true);
            IsConnected = true;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // _host is cleared before disposing, so nothing can reach a half-started client, and a
            // later ConnectAsync starts afresh.
            _host = null;
            Detach(client);
            await host.DisposeAsync().ConfigureAwait(true);

            foreach (var account in Accounts)
            {
                account.State = RegistrationState.Failed;
                account.StateText = "Not connected";
            }

            RaiseRegistration();
            // The original exception is rethrown after cleanup, and every account is marked failed
            // so the UI does not stay at Registering.
            throw;
        }
    }

    /// <summary>
    /// Stops the client, which unregisters and ends whatever is still ringing or being
    /// worked on.
    /// </summary>
    public async Task DisconnectAsync()
    {
        var host = _host;
        if (host is null)
        {
            return;
        }

        // _host is cleared before stopping, so a reentrant DisconnectAsync or DialAsync sees the
        // engine as disconnected at once.
        _host = null;

        try
        {
            // StopAsync also fails whatever is still ringing or being worked on with
            // TerminationReason.Shutdown, which is what unwires each call below.
            await host.Client.StopAsync().ConfigureAwait(true);
        }
        finally
        {
            // Cleanup runs in finally, so a failing StopAsync still detaches, disposes, and
            // empties Calls and Accounts before the exception propagates.
            Detach(host.Client);
            await host.DisposeAsync().ConfigureAwait(true);

            // Forget the calls now rather than on a timer: a great many of these fail with
            // the transport that killed them, and their views should not wait it out.
            Calls.Clear();
            Accounts.Clear();
            IsConnected = false;
            RaiseRegistration();
            Raise(nameof(ActiveCall));
            Raise(nameof(RingingCall));
        }
    }

    /// <summary>
    /// Dials <paramref name="target"/> and returns the call at once; watch it ring, answer,
    /// hold, and end through <see cref="Calls"/> and <see cref="PhoneCall"/> events.
    /// </summary>
    public async Task<PhoneCall> DialAsync(string target, string? accountId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        var client = _host?.Client ?? throw new VoipInvalidStateException("Connect before dialling.");

        var account = accountId is null
            ? null
            : _settings.ActiveAccounts.FirstOrDefault(a => a.Id == accountId);
        // An unknown or missing accountId falls back to the default account without complaint;
        // only when there is no default does dialling fail.
        account ??= _settings.DefaultAccount
            ?? throw new VoipConfigurationException("No account is available for outgoing calls.");
        target = target.Trim();
        // Other calls are held before dialling, so the new call never shares live audio with an
        // existing one.
        await HoldOthersAsync(except: null).ConfigureAwait(true);

        var call = await client.DialAsync(target, new CallOptions { AccountId = account.Id }).ConfigureAwait(true);
        // LastDialed is set only after the client accepted the dial, so a failed dial leaves the
        // previous value in place.
        LastDialed = target;
        return Track(call, account);
    }

    /// <summary>
    /// Holds every call except <paramref name="except"/> and, with it, the conference it is
    /// part of; see <see cref="ICallPolicy.BeforeConnectAsync"/> for why the newcomer's whole
    /// conference survives.
    /// </summary>
    public async Task HoldOthersAsync(PhoneCall? except)
    {
        var keepConference = except is not null && except.IsInConference;
        // The list is copied with ToList first because holding a call can raise state changes that
        // touch Calls while it is being walked.
        foreach (var other in Calls.Where(c => c != except && c.State is CallState.Active or CallState.RemoteHeld)
            .ToList())
        {
            // When the call being kept is in a conference, every other conference member stays
            // live too, so the merged parties keep hearing each other.
            if (keepConference && other.Call.IsInConference)
            {
                continue;
            }

            await other.Call.HoldAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Blind transfer: asks <paramref name="call"/>'s remote party to go to <paramref name="target"/>.</summary>
    public Task<TransferResult> TransferAsync(PhoneCall call, string target)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        RequireFeature(Features.Transfer, "Transfer");
        return call.Call.BlindTransferAsync(target.Trim());
    }

    /// <summary>
    /// Attended transfer: connects <paramref name="call"/>'s remote party to
    /// <paramref name="consultation"/>'s. Put <paramref name="call"/> on
    /// hold yourself first if you want it held while you consult.
    /// </summary>
    public Task<TransferResult> AttendedTransferAsync(PhoneCall call, PhoneCall consultation)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(consultation);
        RequireFeature(Features.Transfer, "Transfer");
        return call.Call.ConsultativeTransferAsync(consultation.Call);
    }

    /// <summary>
    /// Raised after a recording is finished: when <see cref="StopRecordingAsync"/> returns a file,
    /// or when a call ends while recording.
    /// </summary>
    public event EventHandler<string>? RecordingSaved;

    /// <summary>Where <see cref="StartRecordingAsync"/> saves by default.</summary>
    public string RecordingsFolder =>
        string.IsNullOrEmpty(_settings.RecordingsFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Call recordings")
            : _settings.RecordingsFolder;

    /// <summary>
    /// Starts recording <paramref name="call"/>'s audio to
    /// <see cref="RecordingsFolder"/>/yyyy-MM-dd HH.mm.ss from|to <paramref name="call"/>.wav.
    /// Returns the file being written.
    /// </summary>
    public async Task<string> StartRecordingAsync(PhoneCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        RequireFeature(Features.Recording, "Call recording");

        // Characters that are invalid in file names become underscores, so a party such as
        // "sip:a/b" still yields a usable name.
        var label = string.Concat(call.DisplayParty.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // Labels are cut to 64 characters and trailing spaces trimmed, keeping the whole path
        // short for long SIP addresses.
        if (label.Length > 64)
        {
            label = label[..64].TrimEnd();
        }

        // The invariant culture keeps the timestamp in the same digits and separators on every
        // locale, e.g. "2024-01-31 09.05.07".
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(RecordingsFolder, $"{stamp} {(call.Direction == CallDirection.Incoming ? "from" : "to")} {label}.wav");
        // Only the first candidate names the direction; later ones drop "from"/"to" and add "
        // (2)", " (3)" and so on until a free name turns up.
        for (var suffix = 2; File.Exists(path); suffix++)
        {
            // Same caller twice in a second: keep both.
            path = Path.Combine(RecordingsFolder, $"{stamp} {label} ({suffix}).wav");
        }

        await call.Call.StartRecordingAsync(path).ConfigureAwait(true);
        call.RecordingFile = path;
        call.RefreshMedia();
        return path;
    }

    /// <summary>Stops a recording in progress and returns its finished file, or <see langword="null"/> if there was none.</summary>
    public async Task<string?> StopRecordingAsync(PhoneCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The feature is not checked here, so a recording can always be stopped even if branding
        // disables recording.
        var path = await call.Call.StopRecordingAsync().ConfigureAwait(true);
        call.RecordingFile = null;
        call.RefreshMedia();
        if (path is not null)
        {
            // RecordingSaved fires only when a file came back; stopping a call that was not
            // recording raises nothing.
            RecordingSaved?.Invoke(this, path);
        }

        return path;
    }

    private static void RequireFeature(bool enabled, string feature)
    {
        if (!enabled)
        {
            throw new InvalidOperationException(feature + " is not available in this phone.");
        }
    }

    /// <summary>Every call that is currently part of a conference mix; empty when there is none.</summary>
    public IReadOnlyList<PhoneCall> ConferenceCalls => Calls.Where(c => c.IsInConference).ToList();

    /// <summary>
    /// Mixes <paramref name="first"/>'s and <paramref name="second"/>'s media into each other:
    /// a local mix, not a server conference. <see cref="SplitAsync"/> or hanging up a
    /// merged call ends the mix, after which a line can be merged again.
    /// </summary>
    public async Task MergeAsync(PhoneCall first, PhoneCall second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        RequireFeature(Features.Conference, "Conference");
        var client = _host?.Client ?? throw new VoipInvalidStateException("Connect before merging calls.");
        await client.MergeAsync(first.Call, second.Call).ConfigureAwait(true);
        RefreshConference();
    }

    /// <summary>
    /// Removes <paramref name="call"/> from its conference, which continues among the rest. A
    /// split call that is still talking while another call is active is put on hold.
    /// </summary>
    public async Task SplitAsync(PhoneCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        var client = _host?.Client ?? throw new VoipInvalidStateException("Connect before splitting calls.");
        await client.SplitAsync(call.Call).ConfigureAwait(true);
        // The split call is held only while it is still confirmed and another call is active; a
        // split call left alone keeps talking.
        if (call.State == CallState.Active && Calls.Any(c => c != call && c.IsActive))
        {
            await call.Call.HoldAsync().ConfigureAwait(true);
        }

        RefreshConference();
    }

    /// <summary>
    /// Switches the audio pipeline's input and output devices in place (null for a default);
    /// see IVoipClient.SwitchAudioDevicesAsync. The new choice is remembered for the next
    /// connection.
    /// </summary>
    public async Task SwitchAudioDevicesAsync(string? captureDeviceId, string? playbackDeviceId)
    {
        // Without a connection, the choice is only remembered and persisted; it applies at the
        // next ConnectAsync.
        if (_host is { Client: { } client })
        {
            await client.SwitchAudioDevicesAsync(captureDeviceId, playbackDeviceId).ConfigureAwait(true);
        }

        _settings.CaptureDeviceId = captureDeviceId;
        _settings.PlaybackDeviceId = playbackDeviceId;
        Raise(nameof(Settings));
        await PersistAsync(s =>
        {
            s.CaptureDeviceId = captureDeviceId;
            s.PlaybackDeviceId = playbackDeviceId;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Re-raises every call's view of membership, and the engine's conference collection: one
    /// merge or split changes the state on every line involved.
    /// </summary>
    private void RefreshConference()
    {
        foreach (var call in Calls)
        {
            call.RefreshMedia();
        }

        Raise(nameof(ConferenceCalls));
    }

    Task ICallPolicy.BeforeConnectAsync(PhoneCall call) => HoldOthersAsync(call);

    async Task ICallPolicy.ToggleHoldAsync(PhoneCall call)
    {
        // A call in a conference holds or resumes with its whole group: a lone resume would
        // leave the other parties in silence.
        var group = call.IsInConference ? Calls.Where(c => c.IsInConference).ToList() : [call];
        if (call.State == CallState.LocalHeld)
        {
            // Resuming first holds everything outside the call's conference, so only one group is
            // ever talking at a time.
            await HoldOthersAsync(except: call).ConfigureAwait(true);
            foreach (var c in group.Where(c => c.State == CallState.LocalHeld))
            {
                await c.Call.UnholdAsync().ConfigureAwait(true);
            }
        }
        else
        {
            // Calls already on hold are skipped, so a group whose members are in mixed states ends
            // up held without repeating hold on any of them.
            foreach (var c in group.Where(c => c.State is CallState.Active or CallState.RemoteHeld))
            {
                await c.Call.HoldAsync().ConfigureAwait(true);
            }
        }
    }

    async Task ICallPolicy.ToggleRecordingAsync(PhoneCall call)
    {
        if (call.IsRecording)
        {
            await StopRecordingAsync(call).ConfigureAwait(true);
        }
        else
        {
            await StartRecordingAsync(call).ConfigureAwait(true);
        }
    }

    /// <summary>Recent calls, newest first; empty while not connected.</summary>
    public async Task<IReadOnlyList<HistoryEntry>> GetHistoryAsync(int limit = 500)
    {
        if (_host is null)
        {
            return [];
        }

        var records = await _host.Client.History.QueryAsync(new CallHistoryQuery(Limit: limit)).ConfigureAwait(true);
        return records.OrderByDescending(r => r.StartedAt)
            .Select(r =>
            {
                // An entry counts as missed only when it was inbound and never answered;
                // unanswered outbound calls show their termination reason instead.
                var missed = r.AnsweredAt is null && r.Direction == CallDirection.Incoming;
                var name = ContactName(r.RemoteParty);
                var number = PhoneCall.FriendlyParty(r.RemoteParty);
                return new HistoryEntry(
                    r.CallId,
                    r.Direction,
                    r.RemoteParty,
                    name is null ? number : name + " (" + number + ")",
                    r.StartedAt,
                    r.AnsweredAt is { } answered ? r.EndedAt - answered : null,
                    missed,
                    r.AnsweredAt is not null ? "Answered" : missed ? "Missed" : r.TerminationReason?.ToString() ?? r.FinalState.ToString(),
                    PhoneCall.DialTarget(r.RemoteParty));
            })
            .ToList();
    }

    /// <summary>The machine's capture and playback devices, for a settings screen.</summary>
    public Task<IReadOnlyList<AudioDeviceInfo>> GetAudioDevicesAsync() =>
        HostFactory.GetAudioDevicesAsync(CancellationToken.None);

    /// <summary>Clears <see cref="MissedCount"/>; call when the user has seen it.</summary>
    public void AcknowledgeMissed() => MissedCount = 0;

    /// <summary>
    /// Advances every call's clock; call about once a second from a UI timer. Idle when
    /// nothing is on the line.
    /// </summary>
    public void Tick()
    {
        foreach (var call in Calls)
        {
            call.Tick();
        }
    }

    /// <summary>Saves a contact; pass the <paramref name="original"/> you edited to replace it, or <see langword="null"/> to add.</summary>
    public async Task SaveContactAsync(Contact? original, Contact updated)
    {
        ArgumentNullException.ThrowIfNull(updated);
        // A contact needs a non-blank name and number; both are trimmed before they are stored.
        if (string.IsNullOrWhiteSpace(updated.Name) || string.IsNullOrWhiteSpace(updated.Number))
        {
            throw new ArgumentException("A contact needs a name and a number.");
        }

        updated = updated with { Name = updated.Name.Trim(), Number = updated.Number.Trim() };
        if (original is not null)
        {
            // The original is removed by equality, so if it is no longer in the list the updated
            // contact is simply added.
            _allContacts.Remove(original);
        }

        _allContacts.Add(updated);
        _allContacts.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
        await _contacts.SaveAsync(_allContacts).ConfigureAwait(true);
        Raise(nameof(Contacts));
    }

    /// <summary>Deletes <paramref name="contact"/>.</summary>
    public async Task DeleteContactAsync(Contact contact)
    {
        // Deleting a contact that is not in the list is a no-op and writes nothing.
        if (!_allContacts.Remove(contact))
        {
            return;
        }

        await _contacts.SaveAsync(_allContacts).ConfigureAwait(true);
        Raise(nameof(Contacts));
    }

    /// <summary>The saved name for <paramref name="party"/>'s number, or <see langword="null"/>.</summary>
    public string? ContactName(string party)
    {
        var key = ContactsStore.Key(party);
        // Numbers are compared through ContactsStore.Key on both sides, and the first contact in
        // name order whose key matches wins.
        return _allContacts.FirstOrDefault(c => ContactsStore.Key(c.Number) == key)?.Name;
    }

    private PhoneCall Track(IVoipCall call, AccountSettings? account)
    {
        // Tracking is idempotent by CallId: a call that is already listed returns its existing
        // view rather than a duplicate.
        var existing = Calls.FirstOrDefault(c => c.CallId == call.CallId);
        if (existing is not null)
        {
            return existing;
        }

        // Inbound calls name the account they ring on; treat them as that account rather than
        // the default, even when several accounts are registered.
        account ??= _settings.ActiveAccounts.FirstOrDefault(a => call.LocalParty.Contains($"{a.Username}@{a.Domain}", StringComparison.OrdinalIgnoreCase));

        var view = new PhoneCall(call, account?.Id, account?.DisplayLabel, ContactName(call.RemoteParty), ReportError, this);
        Calls.Add(view);
        Raise(nameof(ActiveCall));
        Raise(nameof(RingingCall));
        return view;
    }

    private void OnRegistration(object? sender, RegistrationStateEventArgs e) => _post(() =>
    {
        // Events for accounts not in Accounts, such as ones raised after a disconnect cleared the
        // list, are ignored.
        var account = Accounts.FirstOrDefault(a => a.Id == e.AccountId);
        if (account is null)
        {
            return;
        }

        account.State = e.State;
        account.StateText = e.State switch
        {
            RegistrationState.Registered => "Registered",
            RegistrationState.Registering => "Registering…",
            RegistrationState.Failed => e.SipStatusCode is { } code ? $"Registration failed ({code})" : "Registration failed",
            RegistrationState.Expired => "Registration expired, retrying…",
            _ => "Not registered"
        };
        RaiseRegistration();
    });

    private void OnIncoming(object? sender, IncomingCallEventArgs e) => _post(() =>
    {
        // With DoNotDisturb on, the call is rejected with 486 Busy Here; the UI sees a call
        // that never rang.
        if (_settings.DoNotDisturb)
        {
            // The rejection is not awaited, so the UI thread does not wait on the network; the
            // continuation reads the task's exception so a failed 486 does not go unobserved.
            e.Call.BusyAsync().ContinueWith(t => t.Exception, TaskScheduler.Default);
            MissedCount++;
            return;
        }

        var view = Track(e.Call, account: null);
        IncomingCall?.Invoke(this, view);

        // Auto-answer only fires when no other call is connected, so a second caller never cuts
        // into a conversation already under way.
        if (_settings.AutoAnswer && !Calls.Any(c => c != view && c.IsConnected))
        {
            _ = AutoAnswerAsync(view);
        }
    });

    // Across the delay, but on the UI thread after it. The call might have been answered,
    // declined, or ended in the meantime, so it is only answered while still ringing.
    private async Task AutoAnswerAsync(PhoneCall view)
    {
        // ConfigureAwait(false) is enough because the answer itself is posted back through the
        // dispatcher.
        await Task.Delay(_options.AutoAnswerDelay).ConfigureAwait(false);

        _post(() =>
        {
            if (view.IsRinging)
            {
                _ = view.AnswerCommand.ExecuteAsync(null);
            }
        });
    }

    private void OnCallState(object? sender, CallStateEventArgs e) => _post(() =>
    {
        // A state change for a call that was never tracked, or that was already removed after
        // lingering, is dropped.
        var view = Calls.FirstOrDefault(c => c.CallId == e.CallId);
        if (view is null)
        {
            return;
        }

        // Ringing is captured before Update so RingingStopped fires exactly once, on the
        // transition away from ringing.
        var wasRinging = view.IsRinging;
        view.Update(e);
        Raise(nameof(ActiveCall));
        Raise(nameof(RingingCall));

        if (wasRinging && !view.IsRinging)
        {
            RingingStopped?.Invoke(this, view);
        }

        if (view.IsEnded)
        {
            // An inbound call that ended without ever being answered counts as missed, whether it
            // was declined, cancelled or timed out.
            if (view.Direction == CallDirection.Incoming && view.Call.AnsweredAt is null)
            {
                MissedCount++;
            }

            // Catch recordings the user forgot: they stop writing the wav file on hang-up.
            if (view.RecordingFile is { } recording)
            {
                // RecordingFile is cleared before raising, so a later state event for the same
                // ended call cannot report the recording twice.
                view.RecordingFile = null;
                RecordingSaved?.Invoke(this, recording);
            }

            CallEnded?.Invoke(this, view);
            _ = RemoveLaterAsync(view);
        }
    });

    private void OnStats(object? sender, MediaStatsEventArgs e) => _post(() =>
    {
        Calls.FirstOrDefault(c => c.CallId == e.CallId)?.UpdateStats(e.Stats);
    });

    private async Task RemoveLaterAsync(PhoneCall view)
    {
        // ConfigureAwait(false) is enough here because the removal itself is posted back through
        // the dispatcher.
        await Task.Delay(_options.EndedCallLinger).ConfigureAwait(false);

        _post(() =>
        {
            // The call leaves Calls only after the linger delay, so a view can show the ended
            // state briefly; with a zero linger it still goes through the dispatcher rather than
            // inline.
            Calls.Remove(view);
            Raise(nameof(ActiveCall));
            Raise(nameof(RingingCall));
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    // Detach before disposing, so the disposed client no longer reaches this engine.
    private void Detach(IVoipClient client)
    {
        client.RegistrationStateChanged -= OnRegistration;
        client.IncomingCall -= OnIncoming;
        client.CallStateChanged -= OnCallState;
        client.MediaStatsUpdated -= OnStats;
    }

    private void RaiseRegistration()
    {
        Raise(nameof(Registration));
        Raise(nameof(IsRegistered));
        Raise(nameof(RegistrationText));
    }

    private void ApplyGains()
    {
        Levels.SpeakerGainPercent = _settings.SpeakerVolume;
        Levels.MicrophoneGainPercent = _settings.MicrophoneGain;
    }

    // Persisting a setting must not throw into a UI event.
    private async Task PersistAsync(Action<SoftphoneSettings> change)
    {
        try
        {
            await Store.UpdateAsync(change).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            ReportError(ex);
        }
    }

    /// <summary>
    /// Errors always go through the dispatcher, so Error fires on the UI thread even when the
    /// failure happened on another one.
    /// </summary>
    internal void ReportError(Exception error) => _post(() => Error?.Invoke(this, error));

    /// <summary>Saves the gains, then disconnects; nothing is left holding the library once disposed.</summary>
    public async ValueTask DisposeAsync()
    {
        // Remember the gains as left: they are adjusted in-call, without the save that
        // connection settings make.
        var speaker = _settings.SpeakerVolume;
        var microphone = _settings.MicrophoneGain;
        await PersistAsync(s =>
        {
            s.SpeakerVolume = speaker;
            s.MicrophoneGain = microphone;
        }).ConfigureAwait(true);

        try
        {
            // Disconnect comes after persisting, so a failing shutdown cannot lose the gains.
            await DisconnectAsync().ConfigureAwait(true);
        }
        catch (SelneVioException)
        {
            // A shutdown that still left something behind is a shutdown all the same here.
        }
    }
}
