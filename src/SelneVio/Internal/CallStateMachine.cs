/*
 * Holds one call's state behind a lock and passes every change through a fixed transition table.
 * TryTransition reports whether a move was allowed and what the state was before it. Terminated
 * and Failed are reachable from every state, but no state lists itself as a target, so repeating
 * the current state is always refused.
 */
namespace SelneVio.Internal;

internal sealed class CallStateMachine
{
    private readonly object _sync = new();
    private CallState _state = CallState.Idle;
    /// <summary>
    /// The state is read under the same lock as TryTransition, so a reader never sees a
    /// half-finished change.
    /// </summary>
    internal CallState State { get { lock (_sync) return _state; } }
    internal static bool IsTerminal(CallState state) => state is CallState.Terminated or CallState.Failed;

    /// <summary>
    /// Terminated and Failed have no outgoing transitions, so once a call ends every later transition is
    /// refused.
    /// </summary>
    internal static bool IsAllowed(CallState from, CallState to) => from switch
    {
        CallState.Idle => to is CallState.OutgoingTrying or CallState.IncomingRinging or CallState.Terminated or CallState.Failed,
        CallState.OutgoingTrying => to is CallState.OutgoingRinging or CallState.Active or CallState.Terminated or CallState.Failed,
        CallState.OutgoingRinging => to is CallState.Active or CallState.Terminated or CallState.Failed,
        CallState.IncomingRinging => to is CallState.Active or CallState.Terminated or CallState.Failed,
        CallState.Active => to is CallState.LocalHeld or CallState.RemoteHeld or CallState.Transferring or CallState.Terminated or CallState.Failed,
        CallState.LocalHeld => to is CallState.Active or CallState.RemoteHeld or CallState.Terminated or CallState.Failed or CallState.Transferring,
        CallState.RemoteHeld => to is CallState.Active or CallState.LocalHeld or CallState.Transferring or CallState.Terminated or CallState.Failed,
        CallState.Transferring => to is CallState.Active or CallState.LocalHeld or CallState.RemoteHeld or CallState.Terminated or CallState.Failed,
        _ => false
    };

    /// <summary>
    /// previous is set even when the move is refused, so a caller can see which state blocked it,
    /// such as Terminated blocking a late Active.
    /// </summary>
    internal bool TryTransition(CallState next, out CallState previous)
    {
        lock (_sync)
        {
            previous = _state;
            if (!IsAllowed(_state, next)) return false;
            _state = next;
            return true;
        }
    }
}
