using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using SelneVio.Softphone;

namespace SelneVio.WinUISoftphone;

/// <summary>
/// The entry point: hands the activation to the phone already running, if one is; otherwise reads
/// what the process was started for, then runs the application with the launch, the branding and
/// the settings store that <see cref="App"/> reads.
/// </summary>
public static class Program
{
    /// <summary>What this phone is called, looks like and offers.</summary>
    internal static SoftphoneBranding Branding { get; private set; } = SoftphoneBranding.Default;

    /// <summary>Where the settings, contacts and history are kept.</summary>
    internal static SettingsStore Store { get; private set; } = null!;

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Branding = SoftphoneBranding.Default;
        // One phone runs at a time. A copy started while it runs (Windows starts one for every link
        // clicked) hands its activation to it, which MainWindow takes up, and ends without a window.
        var instance = AppInstance.FindOrRegisterForKey(Branding.ProductName);
        if (!instance.IsCurrent)
        {
            // The redirect must not be awaited on this STA thread, so it runs on the thread pool.
            Task.Run(() => instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask()).Wait();
            return;
        }
        var launch = SoftphoneLaunch.Parse(args, Branding.Provisioning.Scheme);
        Store = new SettingsStore(Branding.DataDirectory);
        Application.Start(_ =>
        {
            // Awaited work in the app resumes on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(launch);
        });
    }
}
