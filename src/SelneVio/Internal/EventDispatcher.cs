/*
 * Runs callbacks one at a time, in posting order, on one background task fed by a channel bounded
 * at 4096 entries. Work is kept off the thread that raised the event. An exception from a callback
 * is logged and does not stop the loop, and disposal completes the writer and waits for the queue
 * to drain.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace SelneVio.Internal;

/// <summary>Serializes user callbacks outside SIP/media locks and isolates exceptions in one consumer handler.</summary>
internal sealed class EventDispatcher : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly Task _worker;
    private readonly Channel<Action> _queue = Channel.CreateBounded<Action>(new BoundedChannelOptions(4096)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });

    internal EventDispatcher(ILogger logger)
    {
        _logger = logger;
        _worker = Task.Run(RunAsync);
    }

    internal void Post(Action callback)
    {
        // TryWrite does not wait despite the Wait full mode, so once 4096 callbacks are pending,
        // further ones are discarded with a warning.
        if (!_queue.Writer.TryWrite(callback))
            _logger.LogWarning("SDK event backlog is full; an event was discarded. Keep event handlers short.");
    }

    private async Task RunAsync()
    {
        await foreach (var callback in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { callback(); }
            catch (Exception ex) { _logger.LogError(ex, "A consumer SDK event handler failed."); }
        }
    }

    internal void Raise<T>(EventHandler<T>? handlers, object? sender, T args)
    {
        if (handlers is null) return;
        Post(() =>
        {
            // The invocation list is taken from the delegate captured at Raise time, so handlers
            // added later miss this event. Each handler has its own try, so one that throws does
            // not stop the others.
            foreach (var handler in handlers.GetInvocationList())
            {
                try { ((EventHandler<T>)handler).Invoke(sender, args); }
                catch (Exception ex) { _logger.LogError(ex, "A consumer SDK event handler failed."); }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        // Returns once every callback already queued has run.
        await _worker.ConfigureAwait(false);
    }
}
