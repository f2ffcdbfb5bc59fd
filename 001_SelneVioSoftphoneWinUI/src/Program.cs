using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SelneVio.Softphone;

namespace SelneVio.WinUISoftphone;

/// <summary>
/// The entry point: reads what the process was started for, then runs the application with the
/// launch, the branding and the settings store that <see cref="App"/> reads.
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
