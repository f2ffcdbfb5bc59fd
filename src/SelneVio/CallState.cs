/*
 * Enumerates the ten states a call can report, from Idle through Failed.
 */
namespace SelneVio;

/// <summary>State of a call.</summary>
public enum CallState
{
    Idle,
    OutgoingTrying,
    OutgoingRinging,
    IncomingRinging,
    Active,
    LocalHeld,
    RemoteHeld,
    Transferring,
    Terminated,
    Failed
}
