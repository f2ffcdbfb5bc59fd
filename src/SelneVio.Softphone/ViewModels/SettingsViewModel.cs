/*
 * Backs a settings editor. Load takes the clone of a SoftphoneSettings as a private working copy,
 * wraps each account in an AccountEditor and builds the codec rows, and the bound properties then
 * write into that copy. Snapshot clones the working copy and overlays the accounts, the default
 * account id, the checked codecs in row order and the chosen device ids. Each device list keeps a
 * fixed system-default row at index 0; SetDevices refills the lists and SelectDevices maps the
 * saved ids back to row positions. Branding decides which commands and sections are enabled, and
 * the lazily built commands are refreshed whenever the state they test changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SelneVio.Sip.Sipsorcery;

namespace SelneVio.Softphone.ViewModels;

/// <summary>One codec row; the list order is the preference order.</summary>
public sealed class CodecChoice : ObservableObject
{
    private bool _isSelected;

    public CodecChoice(Codec codec, bool isSelected)
    {
        Codec = codec;
        _isSelected = isSelected;
        // Codecs without a label here are shown by their enum name.
        Name = codec switch
        {
            Codec.Pcmu => "G.711 µ-law (PCMU)",
            Codec.Pcma => "G.711 A-law (PCMA)",
            Codec.G722 => "G.722 wideband",
            Codec.Opus => "Opus",
            Codec.G729 => "G.729",
            Codec.Gsm => "GSM 06.10",
            Codec.L16 => "L16 linear PCM",
            _ => codec.ToString()
        };
    }

    public Codec Codec { get; }
    public string Name { get; }

    /// <summary>Included in the SDP offer.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>One row of a device drop-down. Id null means the system default.</summary>
public sealed record DeviceChoice(string? Id, string Name)
{
    /// <summary>
    /// Returning Name lets a list control that shows item text display the device name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Edits a copy of one account; <see cref="ToSettings"/> returns the edited values.</summary>
public sealed class AccountEditor : ObservableObject
{
    /// <summary>
    /// Holds the result of account.Clone() rather than the passed instance, so the setters below
    /// write into that clone.
    /// </summary>
    private readonly AccountSettings _value;
    private bool _isDefault;

    public AccountEditor(AccountSettings account)
    {
        ArgumentNullException.ThrowIfNull(account);
        _value = account.Clone();
    }

    public string Id => _value.Id;

    /// <summary>
    /// Also raises Title, because Title is derived from Label, Username and Domain.
    /// </summary>
    public string Label
    {
        get => _value.Label ?? "";
        set
        {
            _value.Label = value;
            Raise(nameof(Label));
            Raise(nameof(Title));
        }
    }

    public bool Enabled
    {
        get => _value.Enabled;
        set
        {
            _value.Enabled = value;
            Raise(nameof(Enabled));
        }
    }

    public string Domain
    {
        get => _value.Domain;
        set
        {
            _value.Domain = value;
            Raise(nameof(Domain));
            Raise(nameof(Title));
        }
    }

    public string Username
    {
        get => _value.Username;
        set
        {
            _value.Username = value;
            Raise(nameof(Username));
            Raise(nameof(Title));
        }
    }

    public string AuthenticationUsername
    {
        get => _value.AuthenticationUsername ?? "";
        set
        {
            _value.AuthenticationUsername = value;
            Raise(nameof(AuthenticationUsername));
        }
    }

    public string Password
    {
        get => _value.Password;
        set
        {
            _value.Password = value;
            Raise(nameof(Password));
        }
    }

    public string DisplayName
    {
        get => _value.DisplayName ?? "";
        set
        {
            _value.DisplayName = value;
            Raise(nameof(DisplayName));
        }
    }

    public string OutboundProxy
    {
        get => _value.OutboundProxy ?? "";
        set
        {
            _value.OutboundProxy = value;
            Raise(nameof(OutboundProxy));
        }
    }

    /// <summary>
    /// The index is the numeric SipTransport value, matched by position against the static
    /// Transports list. Negative values, such as the -1 a list control reports when nothing is
    /// selected, are ignored, so the stored transport is kept.
    /// </summary>
    public int TransportIndex
    {
        get => (int)_value.Transport;
        set
        {
            if (value < 0) return;
            _value.Transport = (SipTransport)value;
            Raise(nameof(TransportIndex));
        }
    }

    /// <summary>
    /// Set through MarkDefault, which clears it on every other editor.
    /// </summary>
    public bool IsDefault
    {
        get => _isDefault;
        internal set => Set(ref _isDefault, value);
    }

    /// <summary>
    /// Falls back from Label to user@domain and then to a placeholder. For example, a blank Label
    /// with Username "bob" and Domain "pbx" gives "bob@pbx"; if both Label and Username are blank,
    /// the result is "New account".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Label)
        ? (string.IsNullOrWhiteSpace(Username)
            ? "New account"
            : $"{Username}@{Domain}")
        : Label;

    /// <summary>
    /// Returns a fresh Clone, so each caller gets its own object instead of the editor's working
    /// value.
    /// </summary>
    public AccountSettings ToSettings() => _value.Clone();
}

public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Fallback order for codecs missing from the saved preference; Load appends them unchecked
    /// after the saved ones.
    /// </summary>
    private static readonly Codec[] CodecOrder =
    [
        Codec.Opus, Codec.G722, Codec.Pcmu, Codec.Pcma, Codec.Gsm, Codec.G729, Codec.L16
    ];

    /// <summary>
    /// Starts as a new instance so bindings work before Load; Load replaces it, and Snapshot reads
    /// from it.
    /// </summary>
    private SoftphoneSettings _value = new();
    private SoftphoneBranding _branding = SoftphoneBranding.Default;
    /// <summary>
    /// Positions in CaptureDevices and PlaybackDevices, not device ids; Snapshot turns them back
    /// into ids through Selected.
    /// </summary>
    private int _captureIndex;
    private int _playbackIndex;
    private AccountEditor? _selectedAccount;
    /// <summary>
    /// Command fields stay null until their property is first read, which is why every Refresh call
    /// uses ?. here.
    /// </summary>
    private RelayCommand? _moveUp;
    private RelayCommand? _moveDown;
    private RelayCommand? _addAccount;
    private RelayCommand? _removeAccount;
    private RelayCommand? _makeDefault;

    public ObservableCollection<AccountEditor> Accounts { get; } = [];
    public ObservableCollection<CodecChoice> Codecs { get; } = [];

    /// <summary>Index 0 is always "System default" (ComboBoxes can't hold a null item).</summary>
    public ObservableCollection<DeviceChoice> CaptureDevices { get; } = [new(null, "System default")];
    public ObservableCollection<DeviceChoice> PlaybackDevices { get; } = [new(null, "System default")];

    /// <summary>
    /// Positions in these lists map to the numeric values of the matching enum through the index
    /// properties below.
    /// </summary>
    public static IReadOnlyList<string> Transports { get; } = ["UDP", "TCP", "TLS"];
    public static IReadOnlyList<string> SrtpPolicies { get; } = ["Disabled (RTP)", "Optional (SDES, RTP fallback)", "Required (SRTP only)"];
    public static IReadOnlyList<string> NatModes { get; } = ["None", "SIP signalling only", "Full (signalling + media)"];
    public static IReadOnlyList<string> Themes { get; } = ["Follow system", "Light", "Dark"];

    public AccountEditor? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Set returns false when the value is unchanged; only a real change re-raises
            // HasSelectedAccount and refreshes Remove and Make default, whose availability depends
            // on the selection.
            if (!Set(ref _selectedAccount, value)) return;
            Raise(nameof(HasSelectedAccount));
            _removeAccount?.Refresh();
            _makeDefault?.Refresh();
        }
    }

    public bool HasSelectedAccount => SelectedAccount is not null;

    public SoftphoneBranding Branding
    {
        get => _branding;
        set
        {
            // A null value falls back to the default branding. Raising with an empty name signals
            // that every property changed, since Features, IsServerEditable and the other flags
            // all read the branding. AddAccount is refreshed because its CanExecute reads
            // MultipleAccounts.
            _branding = value ?? SoftphoneBranding.Default;
            Raise(string.Empty);
            _addAccount?.Refresh();
        }
    }

    public SoftphoneFeatures Features => _branding.Features;
    public bool IsServerEditable => !_branding.Defaults.LockServer;
    public string LockedServerText => "Server: " + _branding.Defaults.Domain;
    public bool CanManageAccounts => _branding.Features.MultipleAccounts;
    public bool ShowAdvanced => _branding.Features.AdvancedSettings;
    public bool HasSupportUrl => _branding.SupportUrl is not null;

    /// <summary>
    /// The new account is built from the branding's template, and the first account in an empty
    /// list becomes the default. CanExecute allows Add when the branding permits multiple accounts
    /// or no account exists yet, so single-account branding disables Add once one account exists.
    /// Add refreshes itself because Accounts.Count changed.
    /// </summary>
    public RelayCommand AddAccountCommand => _addAccount ??= new RelayCommand(
        _ =>
        {
            var account = new AccountEditor(_branding.NewAccount());
            Accounts.Add(account);
            if (Accounts.Count == 1) MarkDefault(account);
            SelectedAccount = account;
            _addAccount?.Refresh();
        }, _ => Features.MultipleAccounts || Accounts.Count == 0);

    /// <summary>
    /// When the default account is removed, the new first account becomes the default, and the
    /// selection moves to the first account, or to null if none remain. For example, removing
    /// default A from [A, B] leaves B as both default and selected. Add is refreshed because
    /// emptying the list re-enables it under single-account branding.
    /// </summary>
    public RelayCommand RemoveAccountCommand => _removeAccount ??= new RelayCommand(
        _ =>
        {
            var selected = SelectedAccount;
            if (selected is null) return;
            var wasDefault = selected.IsDefault;
            Accounts.Remove(selected);
            if (wasDefault && Accounts.FirstOrDefault() is { } next) MarkDefault(next);
            SelectedAccount = Accounts.FirstOrDefault();
            _addAccount?.Refresh();
        }, _ => SelectedAccount is not null);

    /// <summary>
    /// Enabled only when the selected account is not already the default; MarkDefault refreshes
    /// this check.
    /// </summary>
    public RelayCommand MakeDefaultCommand => _makeDefault ??= new RelayCommand(
        _ =>
        {
            if (SelectedAccount is { } account) MarkDefault(account);
        }, _ => SelectedAccount is { IsDefault: false });

    public string LocalAddress { get => _value.LocalAddress; set { _value.LocalAddress = value; Raise(nameof(LocalAddress)); } }
    /// <summary>
    /// NaN is ignored. Other values are truncated toward zero by the int cast, so 5060.9 is stored
    /// as 5060.
    /// </summary>
    public double SipPort { get => _value.SipPort; set { if (!double.IsNaN(value)) { _value.SipPort = (int)value; Raise(nameof(SipPort)); } } }

    /// <summary>
    /// Maps SrtpPolicy's numeric value to a position in SrtpPolicies; negative indexes are ignored.
    /// </summary>
    public int SrtpIndex
    {
        get => (int)_value.Srtp;
        set { if (value >= 0) { _value.Srtp = (SrtpPolicy)value; Raise(nameof(SrtpIndex)); } }
    }

    /// <summary>
    /// Also raises IsNatEnabled and IsIce, because both are derived from NatTraversal.
    /// </summary>
    public int NatIndex
    {
        get => (int)_value.NatTraversal;
        set
        {
            if (value < 0) return;
            _value.NatTraversal = (MediaNatTraversal)value;
            Raise(nameof(NatIndex));
            Raise(nameof(IsNatEnabled));
            Raise(nameof(IsIce));
        }
    }

    public bool IsNatEnabled => _value.NatTraversal != MediaNatTraversal.Disabled;
    public bool IsIce => _value.NatTraversal == MediaNatTraversal.Ice;
    public string StunServers { get => _value.StunServers ?? ""; set { _value.StunServers = value; Raise(nameof(StunServers)); } }
    public string TurnServer { get => _value.TurnServer ?? ""; set { _value.TurnServer = value; Raise(nameof(TurnServer)); } }
    public string TurnUsername { get => _value.TurnUsername ?? ""; set { _value.TurnUsername = value; Raise(nameof(TurnUsername)); } }
    public string TurnPassword { get => _value.TurnPassword ?? ""; set { _value.TurnPassword = value; Raise(nameof(TurnPassword)); } }
    public bool RelayOnly { get => _value.RelayOnly; set { _value.RelayOnly = value; Raise(nameof(RelayOnly)); } }
    public bool AutoConnect { get => _value.AutoConnect; set { _value.AutoConnect = value; Raise(nameof(AutoConnect)); } }
    public bool PlayRingtone { get => _value.PlayRingtone; set { _value.PlayRingtone = value; Raise(nameof(PlayRingtone)); } }
    public bool ShowNotifications { get => _value.ShowNotifications; set { _value.ShowNotifications = value; Raise(nameof(ShowNotifications)); } }
    public bool CloseToTray { get => _value.CloseToTray; set { _value.CloseToTray = value; Raise(nameof(CloseToTray)); } }
    public bool StartWithWindows { get => _value.StartWithWindows; set { _value.StartWithWindows = value; Raise(nameof(StartWithWindows)); } }
    /// <summary>
    /// Blank or whitespace input is stored as null, and the getter shows null as an empty string.
    /// </summary>
    public string RecordingsFolder { get => _value.RecordingsFolder ?? ""; set { _value.RecordingsFolder = string.IsNullOrWhiteSpace(value) ? null : value; Raise(nameof(RecordingsFolder)); } }

    /// <summary>
    /// Stores the raw position from the Themes list; negative indexes are ignored.
    /// </summary>
    public int ThemeIndex
    {
        get => _value.Theme;
        set { if (value >= 0) { _value.Theme = value; Raise(nameof(ThemeIndex)); } }
    }

    /// <summary>
    /// Negative indexes are ignored, so clearing a list during Replace does not wipe the index
    /// before SelectDevices sets it again.
    /// </summary>
    public int CaptureIndex { get => _captureIndex; set { if (value >= 0) Set(ref _captureIndex, value); } }
    public int PlaybackIndex { get => _playbackIndex; set { if (value >= 0) Set(ref _playbackIndex, value); } }

    /// <summary>Moves a codec one place; the list order is the SDP offer order.</summary>
    public RelayCommand MoveCodecUpCommand => _moveUp ??= new RelayCommand(
        p => Move(p as CodecChoice, -1),
        p => p is CodecChoice c && Codecs.IndexOf(c) > 0);

    /// <summary>
    /// The parameter is the codec row. Moving down is allowed only for a row that is in the list
    /// and is not last; with seven rows, the row at index 6 is disabled.
    /// </summary>
    public RelayCommand MoveCodecDownCommand => _moveDown ??= new RelayCommand(
        p => Move(p as CodecChoice, +1),
        p => p is CodecChoice c && Codecs.IndexOf(c) is var i && i >= 0 && i < Codecs.Count - 1);

    /// <summary>
    /// The saved default account is marked when its id matches; otherwise the first account is.
    /// Codec rows list the saved codecs first, in saved order and checked, then the remaining
    /// CodecOrder entries unchecked. For example, a saved [Pcma, Opus] gives Pcma and Opus checked,
    /// followed by G722, Pcmu, Gsm, G729 and L16 unchecked. The final raise refreshes every
    /// binding, because _value was replaced.
    /// </summary>
    public void Load(SoftphoneSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _value = settings.Clone();

        Accounts.Clear();
        foreach (var account in _value.Accounts) Accounts.Add(new AccountEditor(account));
        var defaultAccount = Accounts.FirstOrDefault(a => a.Id == _value.DefaultAccountId) ?? Accounts.FirstOrDefault();
        if (defaultAccount is not null) MarkDefault(defaultAccount);
        SelectedAccount = Accounts.FirstOrDefault();

        Codecs.Clear();
        foreach (var codec in _value.Codecs.Concat(CodecOrder.Except(_value.Codecs)))
            Codecs.Add(new CodecChoice(codec, _value.Codecs.Contains(codec)));

        SelectDevices();
        Raise(string.Empty);
    }

    /// <summary>Fills the device lists and reselects the saved devices.</summary>
    public void SetDevices(IEnumerable<AudioDeviceInfo> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Materialised once, so the input is enumerated a single time for both filters; devices of
        // any other kind are dropped.
        var all = devices.ToList();
        Replace(CaptureDevices, all.Where(d => d.Kind is AudioDeviceKind.Capture));
        Replace(PlaybackDevices, all.Where(d => d.Kind is AudioDeviceKind.Playback));
        // Reselects the saved ids against the new rows; an id that is no longer present falls back
        // to the system-default row.
        SelectDevices();
    }

    /// <summary>The edited values to persist.</summary>
    public SoftphoneSettings Snapshot()
    {
        var snapshot = _value.Clone();
        snapshot.Accounts = Accounts.Select(a => a.ToSettings()).ToList();
        snapshot.DefaultAccountId = Accounts.FirstOrDefault(a => a.IsDefault)?.Id;
        snapshot.Codecs = Codecs.Where(c => c.IsSelected).Select(c => c.Codec).ToList();
        snapshot.CaptureDeviceId = Selected(CaptureDevices, CaptureIndex, _value.CaptureDeviceId);
        snapshot.PlaybackDeviceId = Selected(PlaybackDevices, PlaybackIndex, _value.PlaybackDeviceId);
        return snapshot;
    }

    /// <summary>
    /// Leaves at most one editor flagged, then refreshes Make default, whose CanExecute reads
    /// IsDefault.
    /// </summary>
    private void MarkDefault(AccountEditor account)
    {
        foreach (var item in Accounts)
            item.IsDefault = ReferenceEquals(item, account);
        _makeDefault?.Refresh();
    }

    /// <summary>
    /// Does nothing for a null row, a row not in the list, or a move past either end. Both commands
    /// are refreshed because the row's position decides whether each one is enabled.
    /// </summary>
    private void Move(CodecChoice? codec, int delta)
    {
        var index = codec is null ? -1 : Codecs.IndexOf(codec);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Codecs.Count) return;
        Codecs.Move(index, target);
        _moveUp?.Refresh();
        _moveDown?.Refresh();
    }

    /// <summary>
    /// Uses a real row's Id when the index points past row 0. If the list holds only the default
    /// row, as before any devices are loaded, the saved id is kept so it is not lost; otherwise the
    /// result is null, meaning system default. For example, with [default, A, B], index 2 gives B's
    /// Id, and index 0 gives null.
    /// </summary>
    private static string? Selected(IList<DeviceChoice> list, int index, string? saved)
        => index > 0 && index < list.Count ? list[index].Id : list.Count <= 1 ? saved : null;

    /// <summary>Sets the device ids and reselects them in the lists.</summary>
    internal void UseDevices(string? captureDeviceId, string? playbackDeviceId)
    {
        _value.CaptureDeviceId = captureDeviceId;
        _value.PlaybackDeviceId = playbackDeviceId;
        SelectDevices();
    }

    private void SelectDevices()
    {
        CaptureIndex = IndexOf(CaptureDevices, _value.CaptureDeviceId);
        PlaybackIndex = IndexOf(PlaybackDevices, _value.PlaybackDeviceId);
    }

    /// <summary>
    /// Starts at 1 to skip the system-default row. A null or unknown id returns 0, which is the
    /// system default.
    /// </summary>
    private static int IndexOf(IList<DeviceChoice> list, string? id)
    {
        for (var i = 1; i < list.Count; i++)
            if (list[i].Id == id) return i;
        return 0;
    }

    /// <summary>Keeps the system-default row at index 0 and replaces the rows after it.</summary>
    private static void Replace(ObservableCollection<DeviceChoice> target, IEnumerable<AudioDeviceInfo> devices)
    {
        while (target.Count > 1) target.RemoveAt(target.Count - 1);
        // Devices flagged IsDefault get a " (default)" suffix so they can be told apart from the
        // fixed system-default row; the Id is kept unchanged.
        foreach (var device in devices)
            target.Add(new DeviceChoice(device.Id, device.IsDefault ? device.Name + " (default)" : device.Name));
    }
}
