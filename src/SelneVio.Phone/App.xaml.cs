/*
 * Starts the WinUI softphone shell. The constructor keeps the launch data, switches to explicit
 * shutdown and sends unhandled exceptions to the window. OnLaunched writes the brand accent into
 * the application resources and tries to register toast notifications, forwarding each invoked
 * toast's arguments through the static NotificationInvoked event. It then builds MainWindow from
 * Program.Store and starts it with the saved launch data. NotificationsRegistered is shared with
 * UnregisterNotifications, which does nothing unless registration succeeded.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using SelneVio.Softphone;

namespace SelneVio.WinUISoftphone;

// Application shell.
public partial class App : Application
{
    /// <summary>
    /// Set in the constructor and used once, when OnLaunched hands it to StartAsync.
    /// </summary>
    private readonly SoftphoneLaunch _launch;
    /// <summary>
    /// Null until OnLaunched has built the window, so an exception raised earlier is marked handled
    /// but never shown.
    /// </summary>
    private MainWindow _window;

    // Whether toast registration succeeded.
    internal static bool NotificationsRegistered { get; private set; }

    // The toast foreground handoff: raised with the arguments of an invoked toast.
    internal static event Action<IDictionary<string, string>> NotificationInvoked;

    public App(SoftphoneLaunch launch)
    {
        _launch = launch;
        InitializeComponent();
        // With OnExplicitShutdown, closing the last window does not end the dispatcher; the app
        // has to call Exit itself.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        // Mark an unhandled exception handled and show it in the window.
        UnhandledException += (_, e) =>
        {
            // Setting Handled keeps the app running after an exception it can recover from.
            e.Handled = true;
            _window?.ShowFatal(e.Exception);
        };
    }

    /// <summary>
    /// Accent resources are written before the window is built, and the window is created whichever
    /// way notification registration goes.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        ApplyAccent(Program.Branding);
        // Registration is optional: the softphone keeps working with it unregistered.
        try
        {
            // Attached before Register. Only the toast's key/value arguments are passed on, and
            // when nothing is subscribed the null-conditional call drops them.
            AppNotificationManager.Default.NotificationInvoked += (_, e) => NotificationInvoked?.Invoke(e.Arguments);
            // A branded icon path registers with the product name and icon; without one, the
            // parameterless overload is used.
            var iconPath = Program.Branding.IconPath;
            if (iconPath is not null)
                AppNotificationManager.Default.Register(Program.Branding.ProductName, new Uri(iconPath));
            else
                AppNotificationManager.Default.Register();
            // Reached only if Register returned without throwing.
            NotificationsRegistered = true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                     or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught; any other escapes this async void
            // method.
            NotificationsRegistered = false;
        }
        _window = new MainWindow(Program.Store);
        await _window.StartAsync(_launch);
    }

    // Brand accent = the Fluent accent set. The control brushes are only overridden when the brand
    // colour clears the WCAG AA bar against white text; a pale colour painted under WinUI's
    // hardcoded-white text layers (toggle, slider thumb) would strand that text.
    private void ApplyAccent(SoftphoneBranding branding)
    {
        // Returns with the default system accent when AccentRgb does not deconstruct into three
        // channels.
        if (branding.AccentRgb is not var (r, g, b)) return;
        // Moves each channel linearly toward 0 or 255 by amount, and the byte cast truncates. For
        // example, r=200 toward 255 at 0.5 gives 200+55*0.5=227.5, so 227; r=200 toward 0 at 0.2
        // gives 160.
        static Windows.UI.Color Mix(byte r, byte g, byte b, byte toward, double amount) =>
            Windows.UI.Color.FromArgb(255, (byte)(r + (toward - r) * amount),
                (byte)(g + (toward - g) * amount), (byte)(b + (toward - b) * amount));
        Resources["SystemAccentColor"] = Mix(r, g, b, 0, 0.0);
        // The Light steps move 25%, 50% and 70% toward white.
        Resources["SystemAccentColorLight1"] = Mix(r, g, b, 255, 0.25);
        Resources["SystemAccentColorLight2"] = Mix(r, g, b, 255, 0.5);
        Resources["SystemAccentColorLight3"] = Mix(r, g, b, 255, 0.7);
        // The Dark steps move 20%, 40% and 60% toward black.
        Resources["SystemAccentColorDark1"] = Mix(r, g, b, 0, 0.2);
        Resources["SystemAccentColorDark2"] = Mix(r, g, b, 0, 0.4);
        Resources["SystemAccentColorDark3"] = Mix(r, g, b, 0, 0.6);
        // The accent colours are set above either way; only the brush overrides depend on the
        // contrast check. Black scores 21 and white scores 1, so white is stopped here.
        if (ContrastWithWhite(r, g, b) < 4.5) return;
        // Controls paint their own accent brushes (button fill, toggle fill, slider thumb),
        // so override the brushes themselves.
        var fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Mix(r, g, b, 0, 0.0));
        // Hover is 12% toward white and press 15% toward black, used for the pointer-over and
        // pressed variants of each key.
        var hover = new Microsoft.UI.Xaml.Media.SolidColorBrush(Mix(r, g, b, 255, 0.12));
        var press = new Microsoft.UI.Xaml.Media.SolidColorBrush(Mix(r, g, b, 0, 0.15));
        // White for knobs and foregrounds, the text colour that the contrast check measured.
        var onAccent = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        foreach (var (key, brush) in new (string, Microsoft.UI.Xaml.Media.Brush)[]
        {
            ("ToggleSwitchFillOn", fill), ("ToggleSwitchFillOnPointerOver", hover), ("ToggleSwitchFillOnPressed", press),
            ("ToggleSwitchStrokeOn", fill), ("ToggleSwitchStrokeOnPointerOver", hover), ("ToggleSwitchStrokeOnPressed", press),
            ("ToggleSwitchKnobFillOn", onAccent), ("ToggleSwitchKnobFillOnPointerOver", onAccent), ("ToggleSwitchKnobFillOnPressed", onAccent),
            ("ToggleButtonBackgroundChecked", fill), ("ToggleButtonBackgroundCheckedPointerOver", hover), ("ToggleButtonBackgroundCheckedPressed", press),
            ("ToggleButtonForegroundChecked", onAccent), ("ToggleButtonForegroundCheckedPointerOver", onAccent), ("ToggleButtonForegroundCheckedPressed", onAccent),
            ("ToggleButtonBorderBrushChecked", fill), ("ToggleButtonBorderBrushCheckedPointerOver", hover), ("ToggleButtonBorderBrushCheckedPressed", press),
            ("AccentButtonBackground", fill), ("AccentButtonBackgroundPointerOver", hover), ("AccentButtonBackgroundPressed", press),
            ("AccentButtonForeground", onAccent), ("AccentButtonForegroundPointerOver", onAccent), ("AccentButtonForegroundPressed", onAccent),
            ("SliderTrackValueFill", fill), ("SliderTrackValueFillPointerOver", hover), ("SliderTrackValueFillPressed", press),
            ("SliderThumbBackground", fill), ("SliderThumbBackgroundPointerOver", hover), ("SliderThumbBackgroundPressed", press),
        }) Resources[key] = brush;
    }

    /// <summary>
    /// Computes the WCAG contrast ratio (lighter+0.05)/(darker+0.05), taking white's relative
    /// luminance as 1.
    /// </summary>
    private static double ContrastWithWhite(byte r, byte g, byte b)
    {
        // sRGB linearisation: values at or below 0.03928 are scaled down linearly, and brighter
        // ones go through the 2.4 power curve.
        static double Linear(byte c) { var v = c / 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        var luminance = 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        return 1.05 / (luminance + 0.05);
    }

    /// <summary>
    /// Safe to call whether or not registration succeeded; a COMException during Unregister is
    /// ignored.
    /// </summary>
    internal static void UnregisterNotifications()
    {
        if (!NotificationsRegistered) return;
        try { AppNotificationManager.Default.Unregister(); }
        catch (System.Runtime.InteropServices.COMException) { }
    }
}
