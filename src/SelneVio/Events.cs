/*
 * Immutable EventArgs carriers for incoming calls, call state, registration, media stats, DTMF,
 * SIP trace text and lost audio devices. Each one copies its constructor arguments into get-only
 * properties and does no validation, so empty strings or out-of-range values reach handlers
 * unchanged.
 */
namespace SelneVio;

public sealed class IncomingCallEventArgs(IVoipCall call) : EventArgs
{
    public IVoipCall Call { get; } = call;
}

/// <summary>
/// Carries both the previous and the new state, so handlers can react to a transition.
/// TerminationReason and SipStatusCode stay null unless the raiser passes them.
/// </summary>
public sealed class CallStateEventArgs(
    string callId,
    CallState previousState,
    CallState state,
    string reason,
    TerminationReason? terminationReason = null,
    int? sipStatusCode = null) : EventArgs
{
    public string CallId { get; } = callId;

    public CallState PreviousState { get; } = previousState;

    public CallState State { get; } = state;

    public string Reason { get; } = reason;

    public TerminationReason? TerminationReason { get; } = terminationReason;

    public int? SipStatusCode { get; } = sipStatusCode;
}

/// <summary>
/// SipStatusCode stays null when no SIP response code is supplied, as with a local failure.
/// </summary>
public sealed class RegistrationStateEventArgs(
    string accountId,
    RegistrationState state,
    string reason,
    int? sipStatusCode = null) : EventArgs
{
    public string AccountId { get; } = accountId;

    public RegistrationState State { get; } = state;

    public string Reason { get; } = reason;

    public int? SipStatusCode { get; } = sipStatusCode;
}

public sealed class MediaStatsEventArgs(string callId, MediaStats stats) : EventArgs
{
    public string CallId { get; } = callId;

    public MediaStats Stats { get; } = stats;
}

/// <summary>
/// When no duration is given, the digit is reported with a duration of 120 ms.
/// </summary>
public sealed class DtmfEventArgs(char digit, int durationMilliseconds = 120) : EventArgs
{
    public char Digit { get; } = digit;

    public int DurationMilliseconds { get; } = durationMilliseconds;
}

public sealed class SipTraceEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>
/// Raised by an audio session whose device disappeared; DeviceId names the lost device.
/// </summary>
public sealed class AudioDeviceLostEventArgs(string? deviceId, string reason) : EventArgs
{
    public string? DeviceId { get; } = deviceId;

    public string Reason { get; } = reason;
}
