/*
 * Immutable query record with optional From/To bounds and Limit/Offset paging that default to 100
 * and 0.
 */
namespace SelneVio;

public sealed record CallHistoryQuery(DateTimeOffset? From = null, DateTimeOffset? To = null, int Limit = 100, int Offset = 0);
