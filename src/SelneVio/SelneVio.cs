using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelneVio.Audio;
using SelneVio.Internal;

namespace SelneVio
{
    /// <summary>Direction of a call.</summary>
    public enum CallDirection
    {
        Incoming,
        Outgoing
    }

    /// <summary>Media codecs a call may carry.</summary>
    public enum Codec
    {
        Pcma,
        Pcmu,
        G722,
        Opus,
        G729,
        Gsm,
        L16
    }

    /// <summary>
    /// Enumerates and opens audio devices.
    /// </summary>
    public interface IAudioDeviceBackend
    {
        /// <summary>
        /// Lists the devices whose ids SwitchAudioDevicesAsync and OpenAsync accept.
        /// </summary>
        Task<IReadOnlyList<AudioDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default);
        Task<IAudioSession> OpenAsync(AudioSessionOptions options, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// An open audio device session.
    /// </summary>
    public interface IAudioSession : IAsyncDisposable
    {
        /// <summary>Frames the playback queue dropped because it was full (bounded queue, the oldest frame goes first).</summary>
        long DroppedFrames { get; }

        /// <summary>
        /// Yields frames of mono 16-bit PCM captured from the device until it is cancelled or the
        /// device is lost.
        /// </summary>
        IAsyncEnumerable<ReadOnlyMemory<short>> CaptureFramesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Queues the samples for the device; a full queue drops its oldest frame instead of
        /// blocking, and DroppedFrames counts the drops.
        /// </summary>
        ValueTask PlayAsync(ReadOnlyMemory<short> samples, CancellationToken cancellationToken = default);
        /// <summary>
        /// Raised when the device disappears; the session is expected to be reopened on another
        /// device.
        /// </summary>
        event EventHandler<AudioDeviceLostEventArgs>? DeviceLost;
    }
}
namespace SelneVio
{
    /// <summary>
    /// A call and its controls.
    /// </summary>
    public interface IVoipCall
    {
        string CallId { get; }
        CallDirection Direction { get; }
        CallState State { get; }
        string RemoteParty { get; }
        string LocalParty { get; }
        DateTimeOffset StartedAt { get; }
        DateTimeOffset? AnsweredAt { get; }
        /// <summary>
        /// Measured from AnsweredAt while the call is answered; zero before that.
        /// </summary>
        TimeSpan Duration { get; }
        bool IsMuted { get; }
        /// <summary>
        /// True when the remote side put the call on hold, as opposed to a local HoldAsync.
        /// </summary>
        bool IsRemoteHeld { get; }
        MediaStats Stats { get; }
        /// <summary>
        /// SIP headers of the call's initial request.
        /// </summary>
        IReadOnlyDictionary<string, string> Headers { get; }
        /// <summary>
        /// The codecs listed in the remote offer.
        /// </summary>
        IReadOnlyList<Codec> OfferedCodecs { get; }
        /// <summary>
        /// The call's state transitions so far.
        /// </summary>
        IReadOnlyList<CallStateTransition> Timeline { get; }

        Task AcceptAsync(CancellationToken cancellationToken = default);
        Task DeclineAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Rejects the call with 486 Busy Here.
        /// </summary>
        Task BusyAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// 480 Temporarily Unavailable.
        /// </summary>
        Task NoAnswerAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Ends the call from this side; the call then ends with TerminationReason.Local.
        /// </summary>
        Task HangupAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Place this call on hold.
        /// </summary>
        Task HoldAsync(CancellationToken cancellationToken = default);
        Task UnholdAsync(CancellationToken cancellationToken = default);
        Task MuteAsync(CancellationToken cancellationToken = default);
        Task UnmuteAsync(CancellationToken cancellationToken = default);
        /// <summary>Send a string of DTMF digits.</summary>
        Task SendDtmfAsync(string digits, DtmfMode mode = DtmfMode.RtpEvent, CancellationToken cancellationToken = default);
        /// <summary>
        /// Sends a REFER to the destination without consulting it first.
        /// </summary>
        Task<TransferResult> BlindTransferAsync(string destination, CancellationToken cancellationToken = default);
        /// <summary>
        /// Complete an attended transfer to the party of another call.
        /// </summary>
        Task<TransferResult> ConsultativeTransferAsync(IVoipCall consultationCall, CancellationToken cancellationToken = default);
        event EventHandler<CallStateEventArgs>? CallStateChanged;
        /// <summary>
        /// Live media statistics for the call.
        /// </summary>
        event EventHandler<MediaStatsEventArgs>? MediaStatsUpdated;
        event EventHandler<DtmfEventArgs>? DtmfReceived;
        /// <summary>
        /// Play a prompt into the call.
        /// </summary>
        Task<PlaybackResult> PlayAsync(AudioPrompt prompt, PlaybackOptions? options = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Play a prompt file into the call.
        /// </summary>
        Task<PlaybackResult> PlayAsync(string path, PlaybackOptions? options = null, CancellationToken cancellationToken = default);
        bool IsPlaying { get; }
        Task StopPlaybackAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Record the call to a file.
        /// </summary>
        Task StartRecordingAsync(string path, CancellationToken cancellationToken = default);
        /// <summary>
        /// Ends the recording and returns the path of the file it wrote.
        /// </summary>
        Task<string> StopRecordingAsync(CancellationToken cancellationToken = default);
        bool IsRecording { get; }
        /// <summary>Recording file path while active, else null.</summary>
        string? RecordingPath { get; }
        /// <summary>
        /// True while this call is in the conference.
        /// </summary>
        bool IsInConference { get; }
    }
}
namespace SelneVio.Internal
{
    /// <summary>
    /// The SIP side of one call.
    /// </summary>
    internal interface ISipCallSession : IAsyncDisposable
    {
        string CallId { get; }

        CallDirection Direction { get; }

        string LocalParty { get; }

        string RemoteParty { get; }

        IReadOnlyDictionary<string, string> Headers { get; }

        IReadOnlyList<Codec> OfferedCodecs { get; }

        /// <summary>
        /// The state and reason the session ended in; read only after it has ended.
        /// </summary>
        SipCallStateEventArgs TerminalState { get; }

        event EventHandler<SipCallStateEventArgs>? StateChanged;
        event EventHandler<DtmfEventArgs>? DtmfReceived;
        event EventHandler<MediaStats>? StatsUpdated;

        /// <summary>
        /// Sends the initial INVITE; the call's progress is reported through StateChanged.
        /// </summary>
        Task BeginDialAsync(CancellationToken cancellationToken);
        Task AcceptAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Answers an incoming call with a final SIP status code and reason phrase, for example 486
        /// Busy Here.
        /// </summary>
        Task RejectAsync(int statusCode, string reason, CancellationToken cancellationToken);

        Task HangupAsync(CancellationToken cancellationToken);
        Task SetHoldAsync(bool hold, CancellationToken cancellationToken);
        Task SetMutedAsync(bool muted, CancellationToken cancellationToken);
        Task SendDtmfAsync(string digits, DtmfMode mode, CancellationToken cancellationToken);

        /// <summary>Transfers the call to a destination.</summary>
        Task<TransferResult> BlindTransferAsync(string destination, CancellationToken cancellationToken);

        /// <summary>Transfers the call to the party of the consultation call.</summary>
        Task<TransferResult> AttendedTransferAsync(ISipCallSession consultation, CancellationToken cancellationToken);
        /// <summary>
        /// When loop is true, the prompt repeats until playback is stopped.
        /// </summary>
        Task<PlaybackResult> PlayAsync(AudioPrompt prompt, bool loop, CancellationToken cancellationToken);
        /// <summary>
        /// Ends the current playback with this outcome; digit carries the key pressed when the
        /// outcome is Dtmf.
        /// </summary>
        void StopPlayback(PlaybackOutcome outcome, char? digit = null);
        void StartRecording(string path);
        string StopRecording();
        string? RecordingPath { get; }
    }
}
namespace SelneVio.Internal
{
    /// <summary>
    /// The SIP stack underneath the client: its transport, registrations and the creation of call
    /// sessions.
    /// </summary>
    internal interface ISipTransportPort : IAsyncDisposable
    {
        event EventHandler<ISipCallSession>? IncomingCall;
        event EventHandler<RegistrationStateEventArgs>? RegistrationStateChanged;
        event EventHandler<SipTraceEventArgs>? Trace;

        /// <summary>
        /// The audio backend is handed in so that the stack can open device sessions for calls.
        /// </summary>
        Task StartAsync(VoipClientOptions options, IAudioDeviceBackend audioBackend, CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);

        Task RegisterAsync(SipAccountOptions account, CancellationToken cancellationToken);
        Task UnregisterAsync(string accountId, CancellationToken cancellationToken);

        /// <summary>
        /// Builds a session for an outgoing call; no INVITE goes out until BeginDialAsync.
        /// </summary>
        Task<ISipCallSession> CreateOutgoingAsync(SipAccountOptions account, string destination, CallOptions options, CancellationToken cancellationToken);
    }
}
