using System.ComponentModel;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using SelneVio.Softphone;
using SelneVio.Softphone.ViewModels;
using SelneVio.Softphone.WinUI;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace SelneVio.WinUISoftphone;

/// <summary>
/// The phone's window: the dialer, contacts, history and settings on one view-model, the tray
/// icon, and the saved settings that act outside the view-model (ringtone, notifications, closing
/// to the tray, starting with Windows, theme).
/// </summary>
public sealed partial class MainWindow : Window
{
    // Captured on the UI thread: the engine, the tray icon and the notifications call in from
    // other threads, where the window's own properties must not be touched.
    private readonly DispatcherQueue _ui;
    private readonly System.Drawing.Icon _trayImage;
    private readonly TrayIconWithContextMenu _tray;
    private readonly MediaPlayer _ringtone = new()
    {
        IsLoopingEnabled = true,
        Source = MediaSource.CreateFromUri(new Uri(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Ring01.wav"))),
    };
    private readonly Dictionary<PhoneCall, uint> _toasts = [];
    private DispatcherQueueTimer? _tickTimer;
    private DispatcherQueueTimer? _levelTimer;
    private bool _quitting;

    public MainWindow(SettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _ui = DispatcherQueue;
        ViewModel = new PhoneViewModel(new ClientHostFactory(store.HistoryPath), store, Post, Program.Branding);
        InitializeComponent();
        Title = Program.Branding.ProductName;

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.IncomingCall += OnIncomingCall;
        ViewModel.RingingEnded += OnRingingEnded;
        ViewModel.SettingsSaved += OnSettingsSaved;
        App.NotificationInvoked += arguments => _ui.TryEnqueue(() => OnNotificationInvoked(arguments));
        AppWindow.Closing += OnClosing;
        // Raised on a thread-pool thread with the command line of a copy started while this runs.
        AppInstance.GetCurrent().Activated += (_, e) => _ui.TryEnqueue(() => OnRedirected(e));
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated) AcknowledgeMissedIfSeen();
        };

        _trayImage = Program.Branding.IconPath is { } path && path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
            ? new System.Drawing.Icon(path)
            : System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        _tray = new TrayIconWithContextMenu(TrayIcon.CreateUniqueGuidFromString(Environment.ProcessPath!))
        {
            Icon = _trayImage.Handle,
            ToolTip = Program.Branding.ProductName,
            ContextMenu = new PopupMenu(),
        };
        _tray.MessageWindow.MouseEventReceived += OnTrayMouse;
        _tray.Create();
    }

    /// <summary>The view-model all four panels share.</summary>
    public PhoneViewModel ViewModel { get; }

    /// <summary>The status line is an error bar while the view-model reports an error.</summary>
    public InfoBarSeverity StatusSeverity(bool isError) => isError ? InfoBarSeverity.Error : InfoBarSeverity.Informational;

    /// <summary>
    /// Shows the window unless the process was started in the background, loads the saved state,
    /// starts the timers, and takes up the link the process was started with.
    /// </summary>
    public async Task StartAsync(SoftphoneLaunch launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        // Shown before loading, so a failure to load is seen in the window.
        if (!launch.Background) Activate();
        await ViewModel.InitializeAsync();
        ApplyTheme(ViewModel.Engine.Settings);
        UpdateVideoCall();
        _tickTimer = StartTimer(TimeSpan.FromSeconds(1), ViewModel.Tick);
        _levelTimer = StartTimer(TimeSpan.FromMilliseconds(100), ViewModel.RefreshLevels);
        await OpenLinksAsync(launch);
    }

    /// <summary>Shows an error that nothing else handled on the status line.</summary>
    public void ShowFatal(Exception error) => ViewModel.ReportError(error);

    // The engine reports from network threads; its work runs on the window's thread.
    private void Post(Action action)
    {
        if (_ui.HasThreadAccess) action();
        else _ui.TryEnqueue(() => action());
    }

    private DispatcherQueueTimer StartTimer(TimeSpan interval, Action tick)
    {
        var timer = _ui.CreateTimer();
        timer.Interval = interval;
        timer.Tick += (_, _) => tick();
        timer.Start();
        return timer;
    }

    private void ShowWindow()
    {
        AppWindow.Show();
        Activate();
    }

    // A link clicked while the phone runs reaches it here, taken up as StartAsync takes up the first.
    private async void OnRedirected(AppActivationArguments args)
    {
        if (args.Data is not Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launched) return;
        var launch = SoftphoneLaunch.Parse(launched.Arguments, Program.Branding.Provisioning.Scheme);
        if (!launch.Background) ShowWindow();
        await OpenLinksAsync(launch);
    }

    private async Task OpenLinksAsync(SoftphoneLaunch launch)
    {
        if (launch.Link is not null) await ViewModel.OpenLinkAsync(launch.Link);
        if (launch.SetupLink is not null) await SetUpAsync(launch.SetupLink);
    }

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e) => Dialer.HandleKeyDown(e);

    // A number called or chosen in the contacts or history brings the dialer forward.
    private void OnNumberPicked(object? sender, NumberEventArgs e)
    {
        Tabs.SelectedItem = DialerTab;
        // Focused once the dialer's page has been laid out.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, Dialer.FocusDialBox);
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e) => AcknowledgeMissedIfSeen();

    // The missed calls count as seen while the history is in front.
    private void AcknowledgeMissedIfSeen()
    {
        if (Tabs.SelectedItem == HistoryTab && ViewModel.HasMissed) ViewModel.AcknowledgeMissed();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PhoneViewModel.OutboundAccount) or "") UpdateVideoCall();
    }

    // The saved account the outgoing calls are placed from.
    private AccountSettings? OutboundAccount()
    {
        var settings = ViewModel.Engine.Settings;
        var id = ViewModel.OutboundAccount?.Id ?? settings.DefaultAccount?.Id;
        return settings.Accounts.FirstOrDefault(a => a.Id == id);
    }

    private void UpdateVideoCall() => Dialer.IsVideoCallAvailable = OutboundAccount()?.HasVideo == true;

    private async void OnVideoCallRequested(object? sender, EventArgs e)
    {
        if (OutboundAccount() is { HasVideo: true, VideoPageUrl: { } page })
            await Windows.System.Launcher.LaunchUriAsync(new Uri(page));
    }

    private async void OnPhoneLinksRequested(object? sender, EventArgs e)
    {
        var name = Program.Branding.ProductName;
        var scheme = Program.Branding.Provisioning.Scheme;
        var links = new LinkRegistration(
            name, string.Concat(name.Where(char.IsLetterOrDigit)) + ".Link", $@"Software\{name}\Capabilities",
            setupScheme: string.IsNullOrEmpty(scheme) ? null : scheme);
        links.Register(Environment.ProcessPath!);
        // Which application handles the links stays the user's choice, made in Settings.
        await Windows.System.Launcher.LaunchUriAsync(links.DefaultAppsUri);
    }

    private void OnSettingsSaved(object? sender, SoftphoneSettings settings)
    {
        ApplyTheme(settings);
        UpdateVideoCall();
        // Apply leaves an entry that belongs to another copy of the phone as it is.
        if (ViewModel.Features.StartWithWindows)
            new StartupRegistration(Program.Branding.ProductName).Apply(settings.StartWithWindows, Environment.ProcessPath!);
    }

    private void ApplyTheme(SoftphoneSettings settings) => Root.RequestedTheme = ((BrandTheme)settings.Theme) switch
    {
        BrandTheme.Light => ElementTheme.Light,
        BrandTheme.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    private void OnIncomingCall(object? sender, PhoneCall call)
    {
        var settings = ViewModel.Engine.Settings;
        if (settings.PlayRingtone) _ringtone.Play();
        if (!settings.ShowNotifications || !App.NotificationsRegistered) return;
        var toast = new AppNotificationBuilder()
            .AddArgument("call", call.CallId)
            .SetScenario(AppNotificationScenario.IncomingCall)
            .AddText("Incoming call")
            .AddText(call.DisplayParty)
            .AddButton(new AppNotificationButton("Answer").AddArgument("call", call.CallId).AddArgument("action", "answer"))
            .AddButton(new AppNotificationButton("Decline").AddArgument("call", call.CallId).AddArgument("action", "decline"))
            .BuildNotification();
        AppNotificationManager.Default.Show(toast);
        _toasts[call] = toast.Id;
    }

    private void OnRingingEnded(object? sender, PhoneCall call)
    {
        // The ringtone goes on while another call still rings.
        if (ViewModel.Engine.RingingCall is null)
        {
            _ringtone.Pause();
            _ringtone.PlaybackSession.Position = TimeSpan.Zero;
        }
        if (_toasts.Remove(call, out var id)) _ = AppNotificationManager.Default.RemoveByIdAsync(id);
    }

    // A click on the toast shows the window; its buttons answer or decline the call.
    private void OnNotificationInvoked(IDictionary<string, string> arguments)
    {
        arguments.TryGetValue("action", out var action);
        var call = arguments.TryGetValue("call", out var id) ? ViewModel.Calls.FirstOrDefault(c => c.CallId == id) : null;
        if (action == "decline")
        {
            call?.DeclineCommand.Execute(null);
            return;
        }
        ShowWindow();
        if (action == "answer") call?.AnswerCommand.Execute(null);
    }

    /// <summary>What the tray icon's menu offers; the default item is what a click on the icon does.</summary>
    private TrayMenuItem[] TrayMenuItems() =>
    [
        new("Show", ShowWindow, IsDefault: true),
        new("Do not disturb", () => ViewModel.DoNotDisturb = !ViewModel.DoNotDisturb, ViewModel.DoNotDisturb),
        new("Auto answer", () => ViewModel.AutoAnswer = !ViewModel.AutoAnswer, ViewModel.AutoAnswer),
        new(ViewModel.ConnectLabel, () => ViewModel.ConnectCommand.Execute(null), IsEnabled: ViewModel.ConnectCommand.CanExecute(null)),
        new("Quit", () => _ = QuitAsync()),
    ];

    // Runs on the tray icon's thread. The menu opens when the right button is released, so it is
    // rebuilt when the button goes down; what an item does runs on the window's thread.
    private void OnTrayMouse(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        if (e.MouseEvent == MouseEvent.IconRightMouseDown)
        {
            var menu = _tray.ContextMenu!;
            menu.Items.Clear();
            foreach (var item in TrayMenuItems())
                menu.Items.Add(new PopupMenuItem(item.Text, (_, _) => _ui.TryEnqueue(() => item.Invoke()))
                {
                    Checked = item.IsChecked,
                    Enabled = item.IsEnabled,
                });
        }
        else if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
        {
            _ui.TryEnqueue(() => TrayMenuItems().First(i => i.IsDefault).Invoke());
        }
    }

    // Closing hides the window to the tray, or quits; the window itself stays until Quit.
    private async void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quitting) return;
        args.Cancel = true;
        if (ViewModel.Engine.Settings.CloseToTray) sender.Hide();
        else await QuitAsync();
    }

    private async Task SetUpAsync(string link)
    {
        try
        {
            using var http = new HttpClient();
            var setup = await ViewModel.RedeemSetupAsync(link, http);
            // The setup is only applied once the user confirms it.
            ShowWindow();
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = Root.ActualTheme,
                Title = "Set up this phone?",
                Content = $"The phone will sign in as {setup.Account.Address}.",
                PrimaryButtonText = "Set up",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                await ViewModel.ApplySetupAsync(setup);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException)
        {
            ViewModel.ReportError(ex);
        }
    }

    // The dispatcher runs until it is shut down here (DispatcherShutdownMode is OnExplicitShutdown).
    private async Task QuitAsync()
    {
        if (_quitting) return;
        _quitting = true;
        _tickTimer?.Stop();
        _levelTimer?.Stop();
        _ringtone.Dispose();
        _tray.Dispose();
        _trayImage.Dispose();
        try
        {
            await ViewModel.DisposeAsync();
        }
        finally
        {
            App.UnregisterNotifications();
            Application.Current.Exit();
        }
    }
}
