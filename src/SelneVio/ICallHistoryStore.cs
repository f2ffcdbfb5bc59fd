using SelneVio.Internal;

namespace SelneVio;

/// <summary>Storage for finished calls - durable backends implement this.</summary>
public interface ICallHistoryStore : IAsyncDisposable
{
    /// <summary>
    /// Called once for each finished call.
    /// </summary>
    Task SaveAsync(CallHistoryRecord record, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null query returns the store's default selection.
    /// </summary>
    Task<IReadOnlyList<CallHistoryRecord>> QueryAsync(CallHistoryQuery? query = null, CancellationToken cancellationToken = default);
}
