using System;
using System.Collections.Generic;

namespace SelneVio;

/// <summary>
/// Denormalised snapshot of a finished (or in-flight) call persisted by <see cref="ICallHistoryStore"/>.
/// </summary>
/// <param name="CallId">The driver's call identifier; matches the <c>CallEventArgs.CallId</c> of the lifecycle events.</param>
/// <param name="Direction">Inbound or outbound, fixed for the lifetime of a call.</param>
/// <param name="LocalParty">Local SIP identity (URI) used on this call.</param>
/// <param name="RemoteParty">Remote SIP identity (URI) of the other party.</param>
/// <param name="StartedAt">Wall-clock when the call first reported its <see cref="CallState.IncomingRinging"/>/<see cref="CallState.OutgoingTrying"/> state.</param>
/// <param name="AnsweredAt">Wall-clock when the call first reported <see cref="CallState.Active"/>; <c>null</c> if never answered.</param>
/// <param name="EndedAt">Wall-clock when the call reached <see cref="CallState.Terminated"/>.</param>
/// <param name="FinalState">Terminal state, always <see cref="CallState.Terminated"/> for a completed call.</param>
/// <param name="TerminationReason">Reason the call ended; <c>null</c> if the driver did not provide one.</param>
/// <param name="Timeline">Full lifecycle timeline; first entry is the initial <see cref="CallState.IncomingRinging"/>/<see cref="CallState.OutgoingTrying"/> transition.</param>
/// <param name="Stats">Aggregated media statistics — the last rolled-up snapshot at end-of-call.</param>
public sealed record CallHistoryRecord(
    string CallId,
    CallDirection Direction,
    string LocalParty,
    string RemoteParty,
    DateTimeOffset StartedAt,
    DateTimeOffset? AnsweredAt,
    DateTimeOffset EndedAt,
    CallState FinalState,
    TerminationReason? TerminationReason,
    IReadOnlyList<CallStateTransition> Timeline,
    MediaStats Stats);

/// <summary>A single state transition inside a call's lifecycle timeline.</summary>
public sealed record CallStateTransition(CallState State, DateTimeOffset Timestamp, string? Reason);
