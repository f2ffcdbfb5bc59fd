/*
 * An immutable record holding one call-history row, with its display text, talk time and outcome.
 */
namespace SelneVio.Softphone;

public sealed record HistoryEntry(
    string CallId,
    CallDirection Direction,
    string? RemoteParty,
    string ? DisplayParty,
    DateTimeOffset StartedAt,
    TimeSpan? TalkTime,
    bool IsMissed,
    string Outcome,
    string? DialTarget);
