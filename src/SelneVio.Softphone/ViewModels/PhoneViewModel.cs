/*
 * Wraps a SoftphoneEngine for a UI window. It turns the engine's property changes, collection
 * changes and events into change notifications, command refreshes and status-line text. The main
 * button's action is worked out each time from the selected or ringing call, the connection, the
 * dialer mode and the typed number. The dialer mode is either one the user asked for (add call or
 * transfer) or is derived from the live calls. After construction, InitializeAsync must run to
 * load saved state, fill device lists and optionally auto-connect. Phone links wait in a field
 * until registration arrives, and provisioning links are redeemed and applied as the account.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Http.Json;

namespace SelneVio.Softphone.ViewModels;

/// <summary>What the main call button does right now.</summary>
public enum PrimaryAction { None, Answer, Call, HangUp, Redial, Transfer, Resume }

/// <summary>The view-model for the whole softphone window.</summary>
public sealed class PhoneViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// ShowError sends its status update through this delegate instead of setting the status
    /// directly.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// True only when the second constructor built the engine, so DisposeAsync disposes an engine
    /// it created and leaves a caller-supplied engine alone.
    /// </summary>
    private readonly bool _ownsEngine;
    /// <summary>
    /// Unfiltered rows from the last RefreshHistoryAsync. History is rebuilt from this list by
    /// FilterHistory, so changing the search never fetches history again.
    /// </summary>
    private readonly List<HistoryItem> _allHistory = [];
    private string _dialText = "";
    private string _statusText = "";
    private bool _isError;
    private string _historySearch = "";
    private string _contactSearch = "";
    private PhoneCall? _selectedCall;
    private AccountStatus? _outboundAccount;
    /// <summary>
    /// Backing values for the level meters. RefreshLevels decays them, so they are peak-hold
    /// values, not raw readings.
    /// </summary>
    private double _speakerLevel;
    private double _microphoneLevel;
    /// <summary>
    /// Null means Mode is derived from the calls. AddCallCommand and StartTransferCommand set it. A
    /// dial, a cancel, an accepted transfer from the main button, or RaiseDialer finding no current
    /// call clears it again.
    /// </summary>
    private DialerMode? _requestedMode;
    /// <summary>
    /// Only matters in InCall mode. RaiseDialer forces it back to false whenever the mode is
    /// anything else.
    /// </summary>
    private bool _showKeypad;
    /// <summary>
    /// Backing fields for the device dropdowns. SyncActiveDevices writes them directly, so the
    /// property setters (and their device switch) do not run.
    /// </summary>
    private DeviceChoice? _activeCapture, _activePlayback;
    /// <summary>
    /// Number from a phone link that is waiting for registration. DialPendingLink takes and clears
    /// it atomically.
    /// </summary>
    private string? _pendingLink;

    /// <summary>All editable settings, shared with the settings page.</summary>
    public SettingsViewModel Settings { get; } = new();

    /// <summary>
    /// Filtered view of _allHistory, rebuilt in place by FilterHistory.
    /// </summary>
    public ObservableCollection<HistoryItem> History { get; } = [];
    /// <summary>
    /// Filtered view of Engine.Contacts, rebuilt in place by FilterContacts.
    /// </summary>
    public ObservableCollection<Contact> Contacts { get; } = [];

    /// <summary>Creates the view-model on an engine that already exists.</summary>
    public PhoneViewModel(SoftphoneEngine engine, Action<Action> dispatch)
    {
        // A null engine or dispatcher fails at once, so later code can dereference both without
        // checks.
        Engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _post = dispatch ?? throw new ArgumentNullException(nameof(dispatch));

        // Where the second argument is null, the command has no enable predicate. Every
        // AsyncCommand here is handed ShowError as its third argument.
        ConnectCommand = new AsyncCommand(ToggleConnectionAsync, null, ShowError);
        PrimaryCommand = new AsyncCommand(PrimaryAsync, () => PrimaryAction != PrimaryAction.None, ShowError);
        // Enabled with a blank box too, as long as there is something to redial. DialAsync falls
        // back to Engine.LastDialed when DialText is blank.
        DialCommand = new AsyncCommand(DialAsync,
            () => Engine.IsConnected && (!string.IsNullOrWhiteSpace(DialText) || Engine.LastDialed is not null),
            ShowError);
        // A non-string parameter becomes an empty string, which appends nothing when the digit
        // goes to the dial box.
        DigitCommand = new AsyncCommand(p => PressDigitAsync(p as string ?? ""), null, ShowError);
        BackspaceCommand = new RelayCommand(_ =>
        {
            // The guard prevents the ^1 range from throwing on an empty box.
            if (DialText.Length > 0)
            {
                DialText = DialText[..^1];
            }
        });
        // A blind transfer needs the feature, a connected current call and a non-blank target in
        // the dial box.
        TransferCommand = new AsyncCommand(TransferAsync, () => Features.Transfer && FindCurrentCall() is { IsConnected: true } && !string.IsNullOrWhiteSpace(DialText), ShowError);
        // Enabled only when ConsultTarget finds exactly one other connected call.
        ConsultTransferCommand = new AsyncCommand(ConsultTransferAsync, () => Features.Transfer && ConsultTarget() is not null, ShowError);
        SaveSettingsCommand = new AsyncCommand(SaveSettingsAsync, null, ShowError);
        RefreshDevicesCommand = new AsyncCommand(RefreshDevicesAsync, null, ShowError);
        RefreshHistoryCommand = new AsyncCommand(RefreshHistoryAsync, () => Engine.IsConnected, ShowError);
        // Only fills the box; the user still has to press Call. CallNumberCommand, by contrast,
        // dials at once.
        RedialCommand = new RelayCommand(p => { if (p is string number) DialText = number; });
        // Blank or non-string parameters are ignored. Otherwise the number goes into DialText and
        // DialAsync dials it.
        CallNumberCommand = new AsyncCommand(async p => { if (p is string number && !string.IsNullOrWhiteSpace(number)) { DialText = number; await DialAsync(); } }, _ => Engine.IsConnected, ShowError);

        Settings.Branding = Engine.Branding;
        // Builds the dialer commands before any engine handler is attached, so handlers that call
        // RaiseDialer find them assigned.
        InitDialer();

        Engine.PropertyChanged += OnEnginePropertyChanged;
        Engine.Calls.CollectionChanged += OnCallsChanged;
        Engine.Accounts.CollectionChanged += (_, _) => OnAccountsChanged();
        Engine.Error += (_, error) => ShowError(error);
        // The refresh goes through the command, so its connected check applies. The returned task
        // is not awaited.
        Engine.HistoryChanged += (_, _) => RefreshHistoryCommand.ExecuteAsync(null);
        Engine.IncomingCall += (_, call) =>
        {
            // A new ringing call is selected only when nothing is selected, so an existing call
            // keeps the focus.
            SelectedCall ??= call;
            IncomingCall?.Invoke(this, call);
        };
        Engine.RingingStopped += (_, call) => RingingEnded?.Invoke(this, call);
        Engine.CallEnded += (_, call) =>
        {
            // Only failed calls leave a message on the status line; normal hang-ups do not change
            // it.
            if (call.State == CallState.Failed)
            {
                ShowStatus($"Call to {call.DisplayParty}: {call.StateText}", error: true);
            }
        };
    }

    /// <summary>Creates the view-model together with an engine of its own.</summary>
    public PhoneViewModel(IClientHostFactory factory, SettingsStore store, Action<Action> dispatch,
                          SoftphoneBranding? branding = null)
        : this(new SoftphoneEngine(new SoftphoneEngineOptions
        {
            Dispatch = dispatch,
            Store = store,
            HostFactory = factory,
            Branding = branding ?? SoftphoneBranding.Default
        }), dispatch)
    {
        // The engine was created in the chained constructor call above, so this object is
        // responsible for disposing it.
        _ownsEngine = true;
    }

    /// <summary>The engine behind the phone.</summary>
    public SoftphoneEngine Engine { get; }
    /// <summary>
    /// Pass-through properties, so bindings can reach engine data through the view-model.
    /// </summary>
    public SoftphoneBranding Branding => Engine.Branding;
    public SoftphoneFeatures Features => Engine.Features;
    public ObservableCollection<PhoneCall> Calls => Engine.Calls;
    public ObservableCollection<AccountStatus> Accounts => Engine.Accounts;

    // --- Commands -------------------------------------------------------------

    public AsyncCommand ConnectCommand { get; }

    public AsyncCommand PrimaryCommand { get; }
    public AsyncCommand DialCommand { get; }
    public AsyncCommand DigitCommand { get; }
    public RelayCommand BackspaceCommand { get; }
    public AsyncCommand TransferCommand { get; }
    public AsyncCommand ConsultTransferCommand { get; }
    public AsyncCommand SaveSettingsCommand { get; }
    public AsyncCommand RefreshDevicesCommand { get; }
    public AsyncCommand RefreshHistoryCommand { get; }
    public RelayCommand RedialCommand { get; }
    public AsyncCommand CallNumberCommand { get; }

    /// <summary>Raised when a call starts ringing.</summary>
    public event EventHandler<PhoneCall>? IncomingCall;
    public event EventHandler<PhoneCall>? RingingEnded;

    // --- Dialer ---------------------------------------------------------------

    /// <summary>The number being dialled.</summary>
    public string DialText { get => _dialText; set { if (Set(ref _dialText, value ?? "")) { DialCommand.Refresh(); TransferCommand.Refresh(); RaisePrimary(); } } }

    /// <summary>Caption of the dial button.</summary>
    public string DialLabel => string.IsNullOrWhiteSpace(DialText) && Engine.LastDialed is { } last ? $"Redial {PhoneCall.FriendlyParty(last)}" : "Call";

    /// <summary>
    /// Checked in priority order. A ringing call wins, even when disconnected, unless a mode was
    /// requested. In Transfer mode, typed text gives Transfer. Outside InCall, typed text gives
    /// Call. AddCall with a blank box gives None. Otherwise the current call decides. Example:
    /// connected, one active call, box blank, mode InCall gives HangUp, or Resume if that call is
    /// held.
    /// </summary>
    public PrimaryAction PrimaryAction
    {
        get
        {
            // The _requestedMode check keeps Answer from taking over while the user is typing an
            // add-call or transfer number.
            if (SelectedOrRinging() is { IsRinging: true } && _requestedMode is null)
            {
                return PrimaryAction.Answer;
            }
            if (!Engine.IsConnected)
            {
                return PrimaryAction.None;
            }
            if (Mode == DialerMode.Transfer)
            {
                return string.IsNullOrWhiteSpace(DialText) ? PrimaryAction.None : PrimaryAction.Transfer;
            }
            // In InCall mode typed text is ignored here, so the button keeps acting on the current
            // call.
            if (Mode != DialerMode.InCall && !string.IsNullOrWhiteSpace(DialText))
            {
                return PrimaryAction.Call;
            }
            if (Mode == DialerMode.AddCall)
            {
                return PrimaryAction.None;
            }
            // With no current call: Redial if something was dialled before, otherwise None.
            return FindCurrentCall() is not { } current
                ? Engine.LastDialed is null ? PrimaryAction.None : PrimaryAction.Redial
                : current.IsHeld ? PrimaryAction.Resume : PrimaryAction.HangUp;
        }
    }

    /// <summary>Caption of the main call button.</summary>
    public string PrimaryLabel => PrimaryAction switch
    {
        PrimaryAction.Answer => "Answer",
        PrimaryAction.HangUp => "Hang up",
        PrimaryAction.Transfer => "Transfer",
        PrimaryAction.Resume => "Resume",
        PrimaryAction.Redial => DialLabel,
        _ => "Call"
    };

    /// <summary>
    /// Separate flag for styling the button in its hang-up state.
    /// </summary>
    public bool IsPrimaryHangUp => PrimaryAction == PrimaryAction.HangUp;

    // --- Registration ----------------------------------------------------------

    public bool IsConnected => Engine.IsConnected;
    /// <summary>
    /// Derived from IsConnected. OnEnginePropertyChanged raises it together with IsConnected.
    /// </summary>
    public string ConnectLabel => IsConnected ? "Disconnect" : "Connect";

    public RegistrationState Registration => Engine.Registration;

    public bool IsRegistered => Engine.IsRegistered;

    public string RegistrationText => Engine.RegistrationText;

    /// <summary>
    /// Falls back from the chosen account's URI to the saved default account's label, then to an
    /// empty string.
    /// </summary>
    public string AccountText => OutboundAccount?.Uri ?? Engine.Settings.DefaultAccount?.DisplayLabel ?? "";

    /// <summary>Account used for outbound calls.</summary>
    public AccountStatus? OutboundAccount
    {
        get => _outboundAccount;
        // AccountText depends on this value, so it is raised with it.
        set { if (Set(ref _outboundAccount, value)) Raise(nameof(AccountText)); }
    }

    /// <summary>More than one account - show the chooser.</summary>
    public bool HasMultipleAccounts => Engine.Accounts.Count > 1;

    // --- Status -------------------------------------------------------------

    /// <summary>Text of the status line.</summary>
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    /// <summary>Whether the status line shows an error.</summary>
    public bool IsError { get => _isError; private set => Set(ref _isError, value); }

    /// <summary>
    /// Raised from OnCallsChanged. HasContacts is raised from FilterContacts.
    /// </summary>
    public bool HasCalls => Calls.Count > 0;
    public bool HasContacts => Contacts.Count > 0;
    /// <summary>Missed calls not yet seen.</summary>
    public int MissedCount => Engine.MissedCount;
    /// <summary>
    /// Raised together with MissedCount when the engine reports a change.
    /// </summary>
    public bool HasMissed => MissedCount > 0;

    /// <summary>Speaker level meter.</summary>
    public double SpeakerLevel { get => _speakerLevel; private set => Set(ref _speakerLevel, value); }
    /// <summary>Microphone level meter.</summary>
    public double MicrophoneLevel { get => _microphoneLevel; private set => Set(ref _microphoneLevel, value); }

    /// <summary>
    /// NaN values from a slider are dropped. Values are rounded with Math.Round's default to-even
    /// rule, so 50.5 becomes 50 and 51.5 becomes 52. The microphone gain is passed through
    /// unchanged. MicrophoneGain below mirrors this.
    /// </summary>
    public double SpeakerVolume { get => Engine.Settings.SpeakerVolume; set { if (!double.IsNaN(value)) { Engine.SetGains((int)Math.Round(value), Engine.Settings.MicrophoneGain); Raise(nameof(SpeakerVolume)); } } }
    public double MicrophoneGain { get => Engine.Settings.MicrophoneGain; set { if (!double.IsNaN(value)) { Engine.SetGains(Engine.Settings.SpeakerVolume, (int)Math.Round(value)); Raise(nameof(MicrophoneGain)); } } }

    /// <summary>
    /// Writes go to the engine; the change notification comes back through OnEnginePropertyChanged.
    /// </summary>
    public bool DoNotDisturb { get => Engine.DoNotDisturb; set => Engine.DoNotDisturb = value; }
    /// <summary>Auto answer.</summary>
    public bool AutoAnswer { get => Engine.AutoAnswer; set => Engine.AutoAnswer = value; }

    /// <summary>The history filter.</summary>
    public string HistorySearch { get => _historySearch; set { if (Set(ref _historySearch, value ?? "")) FilterHistory(); } }
    /// <summary>The contact filter.</summary>
    public string ContactSearch { get => _contactSearch; set { if (Set(ref _contactSearch, value ?? "")) FilterContacts(); } }

    /// <summary>The call the call sheet acts on.</summary>
    public PhoneCall? SelectedCall { get => _selectedCall; set { if (Set(ref _selectedCall, value)) { TransferCommand.Refresh(); ConsultTransferCommand.Refresh(); RaisePrimary(); } } }

    // --- Lifecycle ------------------------------------------------------------

    /// <summary>Loads saved state and fills the UI.</summary>
    public async Task InitializeAsync()
    {
        // Order matters: the engine's saved settings must be loaded before the settings page
        // copies them. Devices are filled before Raise(string.Empty) refreshes every binding.
        await Engine.LoadAsync();
        Settings.Load(Engine.Settings);
        FilterContacts();
        await RefreshDevicesCommand.ExecuteAsync(null);
        // An empty property name tells bindings that all properties changed.
        Raise(string.Empty);
        var s = Engine.Settings;
        // Auto-connect happens only with complete settings. Complete settings with AutoConnect off
        // do nothing, and incomplete settings show a setup hint.
        if (s.AutoConnect && s.IsComplete)
        {
            await ConnectCommand.ExecuteAsync(null);
        }
        else if (!s.IsComplete)
        {
            ShowStatus("Open Settings and add your SIP account to get started.", error: false);
        }
    }

    /// <summary>Forwards a timer tick to the engine.</summary>
    public void Tick()
    {
        Engine.Tick();
    }

    /// <summary>Updates the level meters from the audio meters (call a few times per second).</summary>
    public void RefreshLevels()
    {
        // Peak-hold with decay: the meter keeps the larger of the fresh peak and 70% of its last
        // value. Example: 0.5 then a fresh peak of 0.1 gives 0.35; a next peak of 0 gives 0.245.
        SpeakerLevel = Math.Max(Engine.Levels.TakeSpeakerPeak(), SpeakerLevel * 0.7);
        MicrophoneLevel = Math.Max(Engine.Levels.TakeMicrophonePeak(), MicrophoneLevel * 0.7);
    }

    /// <summary>Clears the missed-call indicator.</summary>
    public void AcknowledgeMissed() => Engine.AcknowledgeMissed();

    /// <summary>Sends a typed key as a tone on the connected call.</summary>
    public bool TrySendKeyboardDigit(char digit)
    {
        // Only tone keys on a connected call in InCall mode are taken. Returning false lets the
        // caller handle the key some other way.
        if (Mode != DialerMode.InCall || CurrentCall is not { IsConnected: true } || !"0123456789*#".Contains(digit))
        {
            return false;
        }
        // Fire and forget; the returned task is not awaited.
        _ = DigitCommand.ExecuteAsync(digit.ToString());
        return true;
    }

    /// <summary>Saves the contact: new if original is null, else edits.</summary>
    public async Task SaveContactAsync(Contact? original, Contact updated)
    {
        // The filtered list is rebuilt afterwards so the saved contact shows up under the current
        // search.
        await Engine.SaveContactAsync(original, updated);
        FilterContacts();
    }

    /// <summary>Deletes a contact.</summary>
    public async Task DeleteContactAsync(Contact contact)
    {
        await Engine.DeleteContactAsync(contact);
        FilterContacts();
    }

    /// <summary>Looks up the contact name for a party.</summary>
    public string? ContactName(string party) => Engine.ContactName(party);

    /// <summary>Shows a status message.</summary>
    public void ReportStatus(string text) => ShowStatus(text);
    /// <summary>Shows an error.</summary>
    public void ReportError(Exception error) => ShowError(error);

    /// <summary>
    /// Prefers the selected call if it is still ringing, otherwise the engine's ringing call. Both
    /// PrimaryAction and the ringing UI use it.
    /// </summary>
    private PhoneCall? SelectedOrRinging() => SelectedCall is { IsEnded: false, IsRinging: true } c ? c : Engine.RingingCall;

    // --- Commands ----------------------------------------------------------------

    private PhoneCall? FindCurrentCall() => SelectedCall is { IsEnded: false, IsRinging: false } c
            ? c
            : Calls.FirstOrDefault(c => c.IsActive || c.IsDialling) ?? Calls.FirstOrDefault(c => c.IsConnected);

    private async Task PrimaryAsync()
    {
        // The action is evaluated again at run time. The null-forgiving lookups rely on the same
        // conditions that produced that action.
        switch (PrimaryAction)
        {
            case PrimaryAction.Answer:
                await SelectedOrRinging()!.AnswerAsync();
                break;
            case PrimaryAction.HangUp:
                await FindCurrentCall()!.HangupAsync();
                break;
            case PrimaryAction.Resume:
                await FindCurrentCall()!.ToggleHoldAsync();
                break;
            case PrimaryAction.Transfer:
                await TransferAsync();
                // The mode is cleared only once the transfer is accepted, which is when TransferAsync
                // clears the box. After a refusal or a throw, the user stays in transfer mode with
                // the number still typed and can try again.
                if (DialText.Length == 0)
                {
                    _requestedMode = null;
                    RaiseDialer();
                }
                break;
            case PrimaryAction.Call:
            case PrimaryAction.Redial:
                await DialAsync();
                break;
        }
    }

    /// <summary>
    /// Acts as a toggle, so one command serves both Connect and Disconnect.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (Engine.IsConnected)
        {
            await Engine.DisconnectAsync();
            return;
        }

        // Clears any earlier error before a new connection attempt.
        ShowStatus("");
        await Engine.ConnectAsync();
    }

    private async Task DialAsync()
    {
        // Typed numbers are trimmed. A blank box redials Engine.LastDialed, and with nothing to
        // redial it returns quietly.
        var target = string.IsNullOrWhiteSpace(DialText) ? Engine.LastDialed : DialText.Trim();
        if (target is null)
        {
            return;
        }

        // A null OutboundAccount passes a null account id to the engine.
        var call = await Engine.DialAsync(target, OutboundAccount?.Id);
        // Selects the new call, empties the box and ends any add-call mode, so the window returns
        // to the in-call view.
        SelectedCall = call;
        DialText = "";
        _requestedMode = null;
        Raise(nameof(DialLabel));
        RaisePrimary();
    }

    private async Task PressDigitAsync(string digit)
    {
        // During a connected call the key is sent as a tone. Otherwise it is appended to the box:
        // "55" then "1" gives "551".
        if (Mode == DialerMode.InCall && CurrentCall is { IsConnected: true } c)
        {
            await c.SendDtmfAsync(digit);
            return;
        }
        DialText += digit;
    }

    private async Task TransferAsync()
    {
        // Transfers the current call to DialText as typed. Only the status message trims it.
        var call = FindCurrentCall() ?? throw new InvalidOperationException("Select a call to transfer.");
        var result = await Engine.TransferAsync(call, DialText);
        if (result.Accepted)
        {
            // Built before DialText is cleared, so the message still contains the target. The
            // empty box is what PrimaryAsync checks to leave transfer mode.
            ShowStatus($"Transferred {call.DisplayParty} to {DialText.Trim()}.");
            DialText = "";
        }
        else
        {
            // A refusal becomes an error. With status 486 and reason R it reads "Transfer was
            // refused (486): R"; without a code the brackets are omitted.
            ShowError(new InvalidOperationException(
                $"Transfer was refused{(result.SipStatusCode is { } code ? $" ({code})" : "")}: {result.Reason}"));
        }
    }

    /// <summary>The one other connected call an attended transfer would join with.</summary>
    private PhoneCall? ConsultTarget()
    {
        // Uses SelectedCall, not FindCurrentCall, so the selected call must itself be connected.
        if (SelectedCall is not { IsConnected: true } current)
        {
            return null;
        }

        var others = Calls.Where(c => !ReferenceEquals(c, current) && c.IsConnected).ToList();
        // Zero or two or more other connected calls give null, so the choice is never ambiguous.
        return others is [var one] ? one : null;
    }

    private async Task ConsultTransferAsync()
    {
        var call = SelectedCall ?? throw new InvalidOperationException("Select the call to transfer.");
        // Both checks run again here because the calls may have changed since the command was
        // enabled.
        var target = ConsultTarget() ?? throw new InvalidOperationException("Attended transfer needs exactly two connected calls.");
        var result = await Engine.AttendedTransferAsync(call, target);
        if (result.Accepted)
        {
            ShowStatus($"Connected {call.DisplayParty} to {target.DisplayParty}.");
        }
        else
        {
            ShowError(new InvalidOperationException(
                $"Transfer was refused{(result.SipStatusCode is { } code ? $" ({code})" : "")}: {result.Reason}"));
        }
    }

    private async Task SaveSettingsAsync()
    {
        // The snapshot holds the settings page's edits. The four live controls are copied from the
        // engine so that stale page values cannot undo toggles or sliders changed in the main
        // window.
        var draft = Settings.Snapshot();
        var current = Engine.Settings;
        draft.DoNotDisturb = current.DoNotDisturb;
        draft.AutoAnswer = current.AutoAnswer;
        draft.SpeakerVolume = current.SpeakerVolume;
        draft.MicrophoneGain = current.MicrophoneGain;
        await Engine.SaveSettingsAsync(draft);
        // Reloads the page from what the engine actually saved, then lets listeners, devices and
        // the account text catch up.
        Settings.Load(Engine.Settings);
        SettingsSaved?.Invoke(this, Engine.Settings);
        await RefreshDevicesAsync();
        Raise(nameof(AccountText));
        // Settings are stored immediately, but a live connection keeps its old account, network
        // and codec setup until it reconnects.
        ShowStatus(IsConnected
            ? "Settings saved. Disconnect and connect again to apply account, network and codec changes."
            : "Settings saved.");
    }

    private async Task RefreshDevicesAsync()
    {
        // Only SelneVioException is shown here; other exceptions propagate to the caller.
        try
        {
            Settings.SetDevices(await Engine.GetAudioDevicesAsync());
            SyncActiveDevices();
        }
        catch (SelneVioException ex)
        {
            ShowError(ex);
        }
    }

    private async Task RefreshHistoryAsync()
    {
        // Requests at most 500 entries and replaces the whole cache each time.
        var entries = await Engine.GetHistoryAsync(500);
        _allHistory.Clear();
        foreach (var entry in entries)
        {
            // Converts entries to display strings: local time in the culture's short "g" format,
            // and talk time as minutes:seconds. For example, 75 seconds becomes "1:15". The hours
            // component is not part of the format, so 1h02m03s reads "2:03".
            _allHistory.Add(new HistoryItem(
                entry.DisplayParty,
                entry.Direction == CallDirection.Incoming ? "In" : "Out",
                entry.StartedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                entry.Outcome,
                entry.TalkTime is { } t ? t.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture) : "",
                entry.DialTarget,
                entry.IsMissed));
        }
        FilterHistory();
    }

    private void FilterHistory()
    {
        // A blank search shows everything. Otherwise a row matches on party or outcome, ignoring
        // case with the current culture.
        var search = HistorySearch.Trim();
        History.Clear();
        foreach (var item in _allHistory)
        {
            if (search.Length == 0
                || item.Party.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.Outcome.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            {
                History.Add(item);
            }
        }
    }

    private void FilterContacts()
    {
        // Names compare with the current culture, numbers ordinally, both ignoring case.
        var search = ContactSearch.Trim();
        Contacts.Clear();
        foreach (var contact in Engine.Contacts)
        {
            if (search.Length == 0
                || contact.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || contact.Number.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                Contacts.Add(contact);
            }
        }
        // HasContacts depends on the rebuilt list, so it is raised after every rebuild.
        Raise(nameof(HasContacts));
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps each engine property to the view-model properties and commands that depend on it.
        // Unlisted names are ignored.
        switch (e.PropertyName)
        {
            case nameof(SoftphoneEngine.IsConnected):
                Raise(nameof(IsConnected));
                Raise(nameof(ConnectLabel));
                DialCommand.Refresh();
                RefreshHistoryCommand.Refresh();
                CallNumberCommand.Refresh();
                RaisePrimary();
                break;
            case nameof(SoftphoneEngine.Registration):
            case nameof(SoftphoneEngine.IsRegistered):
            case nameof(SoftphoneEngine.RegistrationText):
                Raise(nameof(Registration));
                Raise(nameof(RegistrationText));
                Raise(nameof(IsRegistered));
                DialPendingLink(); // a link is waiting on registration
                break;
            case nameof(SoftphoneEngine.MissedCount):
                Raise(nameof(MissedCount));
                Raise(nameof(HasMissed));
                break;
            case nameof(SoftphoneEngine.DoNotDisturb):
                Raise(nameof(DoNotDisturb));
                break;
            case nameof(SoftphoneEngine.AutoAnswer):
                Raise(nameof(AutoAnswer));
                break;
            case nameof(SoftphoneEngine.LastDialed):
                Raise(nameof(DialLabel));
                DialCommand.Refresh();
                RaisePrimary();
                break;
            case nameof(SoftphoneEngine.Contacts):
                FilterContacts();
                break;
            case nameof(SoftphoneEngine.RingingCall):
            case nameof(SoftphoneEngine.ActiveCall):
                RaisePrimary();
                break;
            // An empty name means everything on the engine changed, so it is forwarded as a full
            // refresh.
            case "":
                Raise(string.Empty);
                break;
        }
    }

    private void OnCallsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Moves the per-call handler from removed calls to added calls, so state changes on each
        // call update the buttons.
        if (e.OldItems is not null)
        {
            foreach (PhoneCall old in e.OldItems)
            {
                old.PropertyChanged -= OnCallPropertyChanged;
            }
        }
        if (e.NewItems is not null)
        {
            foreach (PhoneCall call in e.NewItems)
            {
                call.PropertyChanged += OnCallPropertyChanged;
            }
        }
        // When the selected call leaves the list, selection falls back to the first remaining
        // call, or null when none are left.
        if (SelectedCall is not null && !Calls.Contains(SelectedCall))
        {
            SelectedCall = Calls.FirstOrDefault();
        }
        // A newly added non-ringing call, such as an outgoing one, is selected when nothing is.
        // Ringing calls are selected by the IncomingCall handler instead.
        if (SelectedCall is null && e.NewItems?.Count > 0 && e.NewItems[0] is PhoneCall next && !next.IsRinging)
        {
            SelectedCall = next;
        }
        Raise(nameof(HasCalls));
        ConsultTransferCommand.Refresh();
        TransferCommand.Refresh();
        RaisePrimary();
    }

    private void OnCallPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These three properties only change the dialer's look, so the primary button and transfer
        // commands are left alone.
        if (e.PropertyName is nameof(PhoneCall.IsInConference) or nameof(PhoneCall.IsRecording) or nameof(PhoneCall.IsMuted))
        {
            RaiseDialer(); // the state bubbles and buttons follow the state
            return;
        }
        if (e.PropertyName != nameof(PhoneCall.State))
        {
            return;
        }
        // A call that becomes Active takes the selection unless the selected call is already
        // active.
        if (sender is PhoneCall call && call.State == CallState.Active && SelectedCall?.State != CallState.Active)
        {
            SelectedCall = call; // answering an extra call brings it to the foreground
        }
        ConsultTransferCommand.Refresh();
        TransferCommand.Refresh();
        RaisePrimary();
    }

    private void OnAccountsChanged()
    {
        // The chosen account is kept while it still exists. Otherwise the saved default account is
        // used, then the first account, then null.
        if (OutboundAccount is null || !Accounts.Contains(OutboundAccount))
        {
            OutboundAccount = Accounts.FirstOrDefault(a => a.Id == Engine.Settings.DefaultAccount?.Id) ?? Accounts.FirstOrDefault();
        }
        Raise(nameof(HasMultipleAccounts));
    }

    private void RaisePrimary()
    {
        // Every binding that depends on PrimaryAction is raised together, and RaiseDialer then
        // updates the mode-dependent parts.
        Raise(nameof(PrimaryAction));
        Raise(nameof(PrimaryLabel));
        Raise(nameof(IsPrimaryHangUp));
        PrimaryCommand.Refresh();
        RaiseDialer();
    }

    private void ShowStatus(string text, bool error = false)
    {
        StatusText = text;
        IsError = error;
    }

    /// <summary>
    /// Known exception types show their own message. Any other type gets an "Unexpected error: "
    /// prefix. The status is always marked as an error.
    /// </summary>
    private void ShowError(Exception error) => _post(() =>
        ShowStatus(error is SelneVioException v ? v.Message
            : error is InvalidOperationException or InvalidDataException or ArgumentException or IOException
                ? error.Message
                : "Unexpected error: " + error.Message,
            error: true));

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only an engine this object created is disposed.
        if (_ownsEngine)
        {
            await Engine.DisposeAsync();
        }
    }

    // --- Dialer ---------------------------------------------------------------

    /// <summary>What is shown in the middle of the window.</summary>
    public DialerMode Mode => _requestedMode ?? (Calls.Any(c => !c.IsEnded && !c.IsRinging) ? DialerMode.InCall : DialerMode.Idle);

    /// <summary>Whether the number box is shown.</summary>
    public bool IsDialBoxVisible => Mode != DialerMode.InCall;

    /// <summary>Whether the keypad is shown.</summary>
    public bool IsKeypadVisible => Mode != DialerMode.InCall || _showKeypad;

    /// <summary>Shows the in-call buttons.</summary>
    public bool IsInCallVisible => Mode == DialerMode.InCall;

    /// <summary>Shows the cancel button.</summary>
    public bool IsCancelVisible => Mode is DialerMode.AddCall or DialerMode.Transfer;

    /// <summary>Whether answer/decline are shown.</summary>
    public bool IsRingingVisible => SelectedOrRinging() is { IsRinging: true } && _requestedMode is null;

    /// <summary>The hint above the keypad.</summary>
    public string ModeHint => Mode switch
    {
        DialerMode.AddCall => $"Add a call ({CurrentCall?.DisplayParty} will be held)",
        DialerMode.Transfer => $"Transfer {CurrentCall?.DisplayParty} to…",
        _ => ""
    };

    /// <summary>Current active call.</summary>
    public PhoneCall? CurrentCall => FindCurrentCall();
    /// <summary>Incoming ringing call.</summary>
    public PhoneCall? IncomingRingingCall => SelectedOrRinging() is { IsRinging: true } c ? c : null;
    /// <summary>Keypad label.</summary>
    public string KeypadLabel => _showKeypad ? "Hide keypad" : "Keypad";

    /// <summary>Keypad toggle action.</summary>
    public RelayCommand ToggleKeypadCommand { get; private set; } = null!;
    /// <summary>Add call action.</summary>
    public RelayCommand AddCallCommand { get; private set; } = null!;
    /// <summary>Start transfer action.</summary>
    public RelayCommand StartTransferCommand { get; private set; } = null!;
    /// <summary>Cancel transfer/add call action.</summary>
    public RelayCommand CancelModeCommand { get; private set; } = null!;
    /// <summary>Mute current call action.</summary>
    public AsyncCommand MuteCommand { get; private set; } = null!;
    /// <summary>Hold current call action.</summary>
    public AsyncCommand HoldCommand { get; private set; } = null!;
    /// <summary>Swap held call action.</summary>
    public AsyncCommand SwapCommand { get; private set; } = null!;
    /// <summary>Merge connected calls action.</summary>
    public AsyncCommand MergeCommand { get; private set; } = null!;
    /// <summary>Split current call back to normal.</summary>
    public AsyncCommand SplitCommand { get; private set; } = null!;
    /// <summary>Record current call action.</summary>
    public AsyncCommand RecordCommand { get; private set; } = null!;
    /// <summary>Decline incoming ringing call.</summary>
    public AsyncCommand DeclineCommand { get; private set; } = null!;

    /// <summary>Microphone in use; choosing another switches the running engine.</summary>
    public DeviceChoice? ActiveCaptureDevice { get => _activeCapture; set { if (value is not null && !value.Equals(_activeCapture)) { _activeCapture = value; Raise(nameof(ActiveCaptureDevice)); _ = SwitchDevicesAsync(); } } }
    /// <summary>Speaker in use; choosing another switches the running engine.</summary>
    public DeviceChoice? ActivePlaybackDevice { get => _activePlayback; set { if (value is not null && !value.Equals(_activePlayback)) { _activePlayback = value; Raise(nameof(ActivePlaybackDevice)); _ = SwitchDevicesAsync(); } } }

    private void InitDialer()
    {
        // The keypad toggle is only enabled during a call. Outside InCall mode the keypad is
        // always visible.
        ToggleKeypadCommand = new RelayCommand(_ => { _showKeypad = !_showKeypad; RaiseDialer(); }, _ => Mode == DialerMode.InCall);
        // Clearing the box and entering AddCall mode makes PrimaryAction wait for a typed number.
        // The next successful dial clears the mode again.
        AddCallCommand = new RelayCommand(_ => { _requestedMode = DialerMode.AddCall; DialText = ""; RaisePrimary(); },
            _ => Engine.IsConnected && CurrentCall is { IsConnected: true });
        StartTransferCommand = new RelayCommand(_ => { _requestedMode = DialerMode.Transfer; DialText = ""; RaisePrimary(); },
            _ => Features.Transfer && CurrentCall is { IsConnected: true });
        // Leaves add-call or transfer mode and throws away what was typed.
        CancelModeCommand = new RelayCommand(_ => { _requestedMode = null; DialText = ""; RaisePrimary(); });

        // The null-forgiving uses rely on each predicate having found a suitable CurrentCall.
        MuteCommand = new AsyncCommand(() => CurrentCall!.ToggleMuteAsync(), () => CurrentCall is { IsConnected: true }, ShowError);
        // Hold is allowed while active or held from either side, because the same command both
        // holds and resumes.
        HoldCommand = new AsyncCommand(() => CurrentCall!.ToggleHoldAsync(),
            () => CurrentCall is { State: CallState.Active or CallState.LocalHeld or CallState.RemoteHeld }, ShowError);
        SwapCommand = new AsyncCommand(SwapAsync, () => SwapTarget() is not null, ShowError);
        // Needs the conference feature and exactly one eligible call to merge with.
        MergeCommand = new AsyncCommand(() => Engine.MergeAsync(CurrentCall!, MergeTarget()!), () => Features.Conference && MergeTarget() is not null, ShowError);
        SplitCommand = new AsyncCommand(() => Engine.SplitAsync(CurrentCall!), () => CurrentCall is { IsInConference: true }, ShowError);
        RecordCommand = new AsyncCommand(ToggleRecordingAsync, () => Features.Recording && CurrentCall is { IsConnected: true }, ShowError);
        DeclineCommand = new AsyncCommand(() => IncomingRingingCall!.Call.DeclineAsync(), () => IncomingRingingCall is not null, ShowError);

        // Reports the file name the engine supplies once a recording is saved.
        Engine.RecordingSaved += (_, file) => ShowStatus($"Recording saved: {file}");
    }

    /// <summary>The single held call to swap to.</summary>
    private PhoneCall? SwapTarget()
    {
        // Swapping needs a connected current call outside a conference and exactly one other held
        // call.
        if (CurrentCall is not { IsConnected: true, IsInConference: false } current)
        {
            return null;
        }
        var others = Calls.Where(c => !ReferenceEquals(c, current) && c.IsHeld).ToList();
        return others is [var one] ? one : null;
    }

    /// <summary>The single connected call to merge with.</summary>
    private PhoneCall? MergeTarget()
    {
        if (CurrentCall is not { IsConnected: true } current)
        {
            return null;
        }
        // Excludes a call only when both it and the current call are in a conference. Example:
        // current in a conference with A, and B on its own: A is excluded, B is the single target.
        var others = Calls.Where(c => !ReferenceEquals(c, current) && c.IsConnected && (!c.IsInConference || !current.IsInConference)).ToList();
        return others is [var one] ? one : null;
    }

    /// <summary>Toggles hold on the other call and selects it.</summary>
    private async Task SwapAsync()
    {
        var target = SwapTarget()!;
        // Toggles hold on the held call, which resumes it, then selects it so it becomes the
        // current call.
        await target.ToggleHoldAsync();
        SelectedCall = target;
    }

    private async Task ToggleRecordingAsync()
    {
        var call = CurrentCall!;
        // Stop or start based on the call's own flag. A start reports where the engine records to.
        if (call.IsRecording)
        {
            await Engine.StopRecordingAsync(call);
        }
        else
        {
            ShowStatus("Recording to " + await Engine.StartRecordingAsync(call));
        }
        // Raised here because the recording state changes the dialer buttons.
        RaiseDialer();
    }

    /// <summary>Applies the chosen devices to the running engine.</summary>
    private async Task SwitchDevicesAsync()
    {
        try
        {
            // The running engine is switched first. The settings page records the choice only if
            // that succeeded.
            await Engine.SwitchAudioDevicesAsync(_activeCapture?.Id, _activePlayback?.Id);
            Settings.UseDevices(_activeCapture?.Id, _activePlayback?.Id);
        }
        catch (Exception ex) when (ex is SelneVioException or IOException or InvalidOperationException)
        {
            ShowError(ex);
            // Puts the dropdowns back on the saved devices after a failed switch.
            SyncActiveDevices();
        }
    }

    /// <summary>Keeps the dropdowns on what is actually in use.</summary>
    private void SyncActiveDevices()
    {
        var saved = Engine.Settings;
        // Uses the saved device id if it is listed, otherwise the first device, otherwise null
        // when the list is empty.
        _activeCapture = Settings.CaptureDevices.FirstOrDefault(d => d.Id == saved.CaptureDeviceId)
            ?? Settings.CaptureDevices.FirstOrDefault();
        _activePlayback = Settings.PlaybackDevices.FirstOrDefault(d => d.Id == saved.PlaybackDeviceId)
            ?? Settings.PlaybackDevices.FirstOrDefault();
        Raise(nameof(ActiveCaptureDevice));
        Raise(nameof(ActivePlaybackDevice));
    }

    /// <summary>Re-evaluates everything the dialer surface binds (mode transitions).</summary>
    private void RaiseDialer()
    {
        // Drops a requested mode once no current call is left, for example when the call being
        // transferred ends.
        if (_requestedMode is not null && CurrentCall is null)
        {
            _requestedMode = null;
        }
        // Leaving InCall mode hides the optional keypad, so it starts hidden on the next call.
        if (Mode != DialerMode.InCall)
        {
            _showKeypad = false;
        }

        // Each of these properties is computed, so each is raised by name every time.
        foreach (var name in new[] { nameof(Mode), nameof(IsDialBoxVisible), nameof(IsKeypadVisible), nameof(IsInCallVisible),
            nameof(IsCancelVisible), nameof(IsRingingVisible), nameof(ModeHint), nameof(CurrentCall), nameof(IncomingRingingCall),
            nameof(KeypadLabel) })
        {
            Raise(name);
        }

        foreach (var command in new[] { ToggleKeypadCommand, AddCallCommand, StartTransferCommand, CancelModeCommand })
        {
            // The null-conditional skips any command that is not assigned yet.
            command?.Refresh();
        }
        foreach (var command in new[] { MuteCommand, HoldCommand, SwapCommand, MergeCommand, SplitCommand, RecordCommand, DeclineCommand })
        {
            command?.Refresh();
        }
    }

    /// <summary>Raised after settings are saved.</summary>
    public event EventHandler<SoftphoneSettings>? SettingsSaved;

    /// <summary>A phone link waiting for registration before it is placed.</summary>
    public string? PendingLink => _pendingLink;

    /// <summary>Handles an OS link click.</summary>
    /// <returns>true when the link was taken up.</returns>
    public async Task<bool> OpenLinkAsync(string? link)
    {
        // Refused links return false with an error. Otherwise the link is always taken up:
        // prefilled during a call, dialled at once when registered, or held until registration.
        if (!Features.ClickToDial)
        {
            ShowStatus("Phone links are turned off in this phone.", error: true);
            return false;
        }
        if (!DialLink.TryParse(link, out var number))
        {
            ShowStatus($"Not a phone link: {link}", error: true);
            return false;
        }
        // With a call in progress the number is only prefilled in add-call mode, and the user
        // decides whether to dial.
        if (FindCurrentCall() is not null)
        {
            // an existing call is on - set the number, let them decide
            if (AddCallCommand.CanExecute(null))
            {
                // Runs before DialText is set because AddCallCommand empties the box.
                AddCallCommand.Execute(null);
            }
            DialText = number;
            ShowStatus($"Press Call to dial {PhoneCall.FriendlyParty(number)}.");
            return true;
        }
        if (Engine.IsRegistered)
        {
            // Discards any older waiting link so it cannot be dialled later as well.
            _pendingLink = null;
            DialText = number;
            await DialAsync();
            return true;
        }
        // DialPendingLink picks this up on the next registration change.
        _pendingLink = number; // remembered until registration comes (click to dial)
        DialText = number;
        ShowStatus(Engine.IsConnected
            ? $"Calling {PhoneCall.FriendlyParty(number)} once registered…"
            : $"Connect to call {PhoneCall.FriendlyParty(number)}.");
        return true;
    }

    /// <summary>Makes the call once the server reports registered.</summary>
    private void DialPendingLink()
    {
        // Runs on every registration-related change. It waits until the account is registered and
        // no call is in progress.
        if (_pendingLink is null || !Engine.IsRegistered || FindCurrentCall() is not null)
        {
            return;
        }
        // Takes and clears the link in one step, so the link is dialled only once even if two
        // notifications arrive together.
        var number = Interlocked.Exchange(ref _pendingLink, null);
        if (number is null)
        {
            return;
        }
        // Clears the "once registered" message before dialling.
        ShowStatus("");
        DialText = number;
        _ = DialCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Reads a provisioning link and redeems it for the account it describes.
    /// </summary>
    public async Task<ProvisionedSetup> RedeemSetupAsync(string link, HttpClient http, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        // A link that does not parse throws with the parser's message.
        if (!SetupLink.TryParse(link, Engine.Branding, out var redeemUrl, out var token, out var error))
        {
            throw new InvalidOperationException(error);
        }
        return await ProvisionedSetup.RedeemAsync(http, redeemUrl, token, cancellationToken);
    }

    /// <summary>
    /// Applies a redeemed setup: saves the account it describes and connects.
    /// Returns what was applied.
    /// </summary>
    public async Task<AccountSettings> ApplySetupAsync(ProvisionedSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // Refuses while any call is still live, because applying a setup disconnects.
        if (Calls.Any(c => !c.IsEnded))
        {
            throw new InvalidOperationException("Finish your calls before setting up the phone.");
        }
        var settings = Engine.Settings; // keep the phone's preferences (devices, etc.)
        // The setup is written onto the existing settings object, so other stored preferences stay
        // as they are.
        var account = setup.ApplyTo(settings, Engine.Branding);
        if (Engine.IsConnected)
        {
            // Disconnecting first matters: ConnectCommand toggles, so it must find the engine
            // disconnected for the later call to connect with the new account.
            await Engine.DisconnectAsync();
        }
        await Engine.SaveSettingsAsync(settings);
        Settings.Load(Engine.Settings);
        SettingsSaved?.Invoke(this, Engine.Settings);
        Raise(nameof(AccountText));
        await ConnectCommand.ExecuteAsync(null);
        // The status names the account the setup applied.
        ShowStatus($"Set up as {account.DisplayLabel}.");
        return account;
    }
}
