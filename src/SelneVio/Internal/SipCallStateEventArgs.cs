/*
 * Carries one call-state change from the SIP layer: the new state, a free-text reason, and
 * optionally a termination reason, SIP status code and remote-hold flag, all fixed at
 * construction.
 */
namespace SelneVio.Internal;

internal sealed class SipCallStateEventArgs : EventArgs
{
    public SipCallStateEventArgs(CallState state, string? reason, TerminationReason? terminationReason = null, int? sipStatusCode = null, bool? remoteHeld = null)
    {
        State = state;
        Reason = reason;
        TerminationReason = terminationReason;
        SipStatusCode = sipStatusCode;
        RemoteHeld = remoteHeld;
    }

    public CallState State { get; }
    public string? Reason { get; }
    public TerminationReason? TerminationReason { get; }
    public int? SipStatusCode { get; }
    public bool? RemoteHeld { get; }
}
