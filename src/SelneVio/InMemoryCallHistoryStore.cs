using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelneVio;

/// <summary>
/// Bounded, thread-safe in-memory history store with deterministic evict-oldest behaviour.
/// </summary>
/// <remarks>
/// Evicts the record with the earliest <see cref="CallHistoryRecord.EndedAt"/> when the cap is hit. Ties are
/// evicted in arbitrary order. Not persisted; not shared.
/// </remarks>
public sealed class InMemoryCallHistoryStore : ICallHistoryStore, IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, CallHistoryRecord> _records = new(StringComparer.Ordinal);
    private readonly int _maxRecords;

    /// <summary>Create a store that holds at most <paramref name="maxRecords"/> records.</summary>
    public InMemoryCallHistoryStore(int maxRecords = 1000)
    {
        if (maxRecords <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRecords));
        }

        _maxRecords = maxRecords;
    }

    /// <inheritdoc />
    public Task SaveAsync(CallHistoryRecord record, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(record);

        // Storing a copy of the timeline means that later changes to the caller's list do not
        // alter the stored record. Saving an existing CallId replaces that record in place and
        // does not add to the count.
        _records[record.CallId] = record with { Timeline = record.Timeline.ToArray() };
        // A loop is used rather than a single removal because other threads may insert records at
        // the same time. With a cap of 2 and three records present, this removes the one that
        // ended earliest.
        while (_records.Count > _maxRecords)
        {
            // Evict the record with the earliest EndedAt. ConcurrentDictionary content can also
            // be mutated externally between iterations, so guard against an empty MinBy result instead of relying on a bang.
            CallHistoryRecord? oldest = _records.Values.MinBy(static r => r.EndedAt);
            if (oldest is null)
            {
                break;
            }
            _records.TryRemove(oldest.CallId, out _);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<CallHistoryRecord>> QueryAsync(
        CallHistoryQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When no query is given, the first 100 records are returned with no date filter.
        query ??= new CallHistoryQuery(null, null, 100, 0);
        if (query.Limit < 1 || query.Limit > 10_000 || query.Offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(query));
        }

        IReadOnlyList<CallHistoryRecord> result = _records.Values
            .Where(r => (query.From is null || r.StartedAt >= query.From)
                && (query.To is null || r.StartedAt <= query.To))
            .OrderByDescending(static r => r.StartedAt)
            .ThenBy(static r => r.CallId, StringComparer.Ordinal)
            .Skip(query.Offset)
            .Take(query.Limit)
            .Select(static r => r with { Timeline = r.Timeline.ToArray() })
            .ToArray();

        return Task.FromResult(result);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
