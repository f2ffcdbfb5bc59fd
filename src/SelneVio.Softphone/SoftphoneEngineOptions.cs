namespace SelneVio.Softphone;

/// <summary>Constructor options for <see cref="SoftphoneEngine"/>; everything defaults to the shipped app.</summary>
public sealed class SoftphoneEngineOptions
{
    /// <summary>
    /// How the engine's events reach your event loop. Required, because every event fires here
    /// and this engine state is single-threaded: a UI caller must MARSHAL, not merely supply
    /// whatever the events happen to arrive on.
    /// </summary>
    /// <remarks>
    /// Pass your framework's Post or Dispatcher.InvokeAsync, e.g.
    /// <c>work =&gt; dispatcherQueue.TryEnqueue(() =&gt; work())</c> for .NET MAUI/WinUI,
    /// <c>work =&gt; synchronizationContext.Post(_ =&gt; work(), null)</c> where one was captured
    /// at startup, or <c>new VoipSynchronizationDispatcher()</c> where one is current.
    /// </remarks>
    public required Action<Action> Dispatch { get; init; }

    /// <summary>Where what the user chooses is remembered; defaults to <see langword="null"/>, which is a store in <see cref="SoftphoneBranding.DataDirectory"/>, or in the per-user data directory when the branding names none. Tests pass a temporary directory.</summary>
    public SettingsStore? Store { get; init; }

    /// <summary>Builds the client at <see cref="SoftphoneEngine.ConnectAsync"/>; see IClientHostFactory for what a replacement must preserve. Defaults to <see langword="null"/>: ClientHostFactory with the default agent string and this engine's history store.</summary>
    public IClientHostFactory? HostFactory { get; init; }

    /// <summary>How long an answered-nothing incoming call rings under AutoAnswer before being accepted on its own; default two seconds. Tests force the path.</summary>
    public TimeSpan AutoAnswerDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a call stays in <see cref="SoftphoneEngine.Calls"/> after ending, before being removed; default two seconds. Tests use zero.</summary>
    public TimeSpan EndedCallLinger { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// What the client built from these settings is called, looks like, and may offer. Null
    /// means the shared library's own softphone; a branded executable reads its own swapped
    /// phone here.
    /// </summary>
    public SoftphoneBranding? Branding { get; init; }
}
