using SelneVio.Audio;
using SelneVio.Internal;

namespace SelneVio;

/// <summary>A SIP user agent with its accounts, calls, conference and audio devices.</summary>
public interface IVoipClient : IAsyncDisposable
{
    /// <summary>
    /// The accounts passed to RegisterAsync, in the order they were registered.
    /// </summary>
    IReadOnlyList<SipAccountOptions> Accounts { get; }
    /// <summary>
    /// Every call this client tracks, both incoming and outgoing.
    /// </summary>
    IReadOnlyCollection<IVoipCall> Calls { get; }

    /// <summary>Call history store, or null when none was configured.</summary>
    ICallHistoryStore? History { get; }

    /// <summary>Prompt bank shared by every call.</summary>
    AudioCacheBank AudioCache { get; }

    /// <summary>The calls currently mixed in the conference; empty when the conference is not
    /// running. A call merges with <see cref="MergeAsync"/> and leaves with <see cref="SplitAsync"/>.</summary>
    IReadOnlyCollection<IVoipCall> ConferenceCalls { get; }

    /// <summary>Adds both calls to the conference mix.</summary>
    Task MergeAsync(IVoipCall first, IVoipCall second, CancellationToken cancellationToken = default);

    /// <summary>Removes a call from the conference mix. Does not hang the call up.</summary>
    Task SplitAsync(IVoipCall call, CancellationToken cancellationToken = default);

    /// <summary>Switches the capture and playback devices.</summary>
    /// <param name="captureDeviceId">The capture endpoint id from <see cref="GetAudioDevicesAsync"/>, or null
    /// for the system default.</param>
    /// <param name="playbackDeviceId">The playback endpoint id from <see cref="GetAudioDevicesAsync"/>, or null
    /// for the system default.</param>
    Task SwitchAudioDevicesAsync(string? captureDeviceId, string? playbackDeviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// True between a completed StartAsync and StopAsync; the client is expected to be started
    /// before it registers accounts or dials.
    /// </summary>
    bool IsStarted { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds or replaces the account; the result arrives through RegistrationStateChanged.
    /// </summary>
    Task RegisterAsync(SipAccountOptions account, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the account with this id.
    /// </summary>
    Task UnregisterAsync(string accountId, CancellationToken cancellationToken = default);

    /// <summary>Places an outgoing call to a SIP destination (user, extension, E.164 number, or full URI).</summary>
    Task<IVoipCall> DialAsync(string destination, CallOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Enumerates the audio endpoints.</summary>
    Task<IReadOnlyList<AudioDeviceInfo>> GetAudioDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>A call arrived and awaits <see cref="IVoipCall.AcceptAsync(CancellationToken)"/>,
    /// <see cref="IVoipCall.DeclineAsync(CancellationToken)"/>, <see cref="IVoipCall.BusyAsync(CancellationToken)"/>
    /// or <see cref="IVoipCall.NoAnswerAsync(CancellationToken)"/>.</summary>
    event EventHandler<IncomingCallEventArgs>? IncomingCall;
    /// <summary>A registrar answered (or register failed) for one account.</summary>
    event EventHandler<RegistrationStateEventArgs>? RegistrationStateChanged;
    /// <summary>Every call's state changes (Idle through Terminated/Failed).</summary>
    event EventHandler<CallStateEventArgs>? CallStateChanged;
    /// <summary>Live media figures for every call; the latest figures are <see cref="IVoipCall.Stats"/>.</summary>
    event EventHandler<MediaStatsEventArgs>? MediaStatsUpdated;
    /// <summary>Every SIP message/datagram/socket event (for ladder diagrams or field troubleshooting).</summary>
    event EventHandler<SipTraceEventArgs>? Trace;
}
