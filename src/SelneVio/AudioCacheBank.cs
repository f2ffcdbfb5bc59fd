/*
 * Keeps decoded audio prompts in memory, keyed either by a full file path or by a caller-chosen
 * key. It evicts the least recently used prompts once their counted bytes exceed the budget. A
 * miss in GetAsync starts one shared background Load per key; Load decodes the file and Store
 * publishes the entry, hooks the prompt's memory callback and runs eviction. A logical clock
 * stamps each use so eviction can order entries, and leased prompts are never picked.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using SelneVio.Audio;

namespace SelneVio;

/// <summary>Thread-safe process-local cache for decoded 48 kHz mono audio files.</summary>
public sealed class AudioCacheBank
{
    private static readonly StringComparer KeyComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(KeyComparer);
    /// <summary>
    /// Holds one Lazy per key being loaded, so concurrent misses for the same file share a single
    /// decode.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<Entry>>> _loading = new(KeyComparer);
    private readonly object _evictionLock = new();
    /// <summary>
    /// _memory is the sum of MemoryBytes over stored entries, including encoding bytes reported
    /// after storing; _clock only grows and supplies LastUse values.
    /// </summary>
    private long _memory, _clock, _hits, _misses, _loads, _failures, _evictions;

    public AudioCacheBank() : this(new AudioCacheOptions()) { }

    public AudioCacheBank(AudioCacheOptions options) { ArgumentNullException.ThrowIfNull(options); options.Validate(); Options = options; }

    public AudioCacheOptions Options { get; }

    public AudioCacheStatistics Statistics => new(_entries.Count, Interlocked.Read(ref _memory), Options.MemoryBudgetBytes, Interlocked.Read(ref _hits), Interlocked.Read(ref _misses), Interlocked.Read(ref _loads), Interlocked.Read(ref _failures), Interlocked.Read(ref _evictions));

    public IReadOnlyCollection<AudioPrompt> Prompts => _entries.Values.Select(e => e.Prompt).ToArray();

    public async ValueTask<AudioPrompt> GetAsync(string path, CancellationToken cancellationToken = default)
    {
        var key = FileKey(path);
        // A stale entry, whose file length or write time changed, counts as a miss and stays
        // cached until the reload replaces it in Store.
        if (_entries.TryGetValue(key, out var current) && IsCurrent(key, current)) { Touch(current); Interlocked.Increment(ref _hits); return current.Prompt; }
        Interlocked.Increment(ref _misses);
        var task = _loading.GetOrAdd(key, k => new Lazy<Task<Entry>>(() =>
        {
            var loading = Task.Run(() => Load(k));
            // The key is removed whether the load succeeds or fails, so a failed load is retried
            // by the next call rather than replayed.
            _ = loading.ContinueWith(_ => _loading.TryRemove(k, out var _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return loading;
        }));
        // Cancellation only ends this caller's wait; the shared load keeps running and still
        // stores its result.
        return (await task.Value.WaitAsync(cancellationToken).ConfigureAwait(false)).Prompt;
    }

    public async Task PreloadAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var errors = new ConcurrentQueue<Exception>();
        // Per-file read and format errors are collected so that one bad file does not stop the
        // others, while other exceptions and cancellation end the whole preload.
        await Parallel.ForEachAsync(paths.Distinct(KeyComparer), new ParallelOptions { MaxDegreeOfParallelism = Options.MaxParallelLoads, CancellationToken = cancellationToken },
            async (p, token) => { try { _ = await GetAsync(p, token).ConfigureAwait(false); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { errors.Enqueue(new InvalidDataException($"Could not preload '{p}': {ex.Message}", ex)); } }).ConfigureAwait(false);
        if (!errors.IsEmpty) throw new AggregateException("Some audio files could not be preloaded.", errors);
    }

    public AudioPrompt Add(string key, ReadOnlySpan<short> monoSamples, int sampleRate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // The limit counts input samples at the given rate, so 30 s at 8000 Hz allows 240000
        // samples.
        var max = Options.MaximumDuration.TotalSeconds * sampleRate;
        if (monoSamples.Length > max) throw new InvalidDataException($"The audio is longer than the {Options.MaximumDuration:g} limit.");
        var prompt = new AudioPrompt(key, WaveDecoder.ToOutputRate(monoSamples, sampleRate), "PCM 16-bit", sampleRate, 1);
        Store(key, new Entry(prompt, null));
        return prompt;
    }

    public bool TryGet(string keyOrPath, out AudioPrompt? prompt)
    {
        string? found;
        if ((found = Find(keyOrPath)) is not null && _entries.TryGetValue(found, out var e)) { Touch(e); Interlocked.Increment(ref _hits); prompt = e.Prompt; return true; }
        prompt = null; return false;
    }

    public bool Remove(string keyOrPath) => Find(keyOrPath) is { } found && Drop(found);

    public void Clear() { foreach (var key in _entries.Keys) Drop(key); }

    private string? Find(string keyOrPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyOrPath);
        // Added keys are stored as given, so an exact match is tried before normalizing the text
        // as a path.
        if (_entries.ContainsKey(keyOrPath)) return keyOrPath;
        try { var full = Path.GetFullPath(keyOrPath); return _entries.ContainsKey(full) ? full : null; } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private Entry Load(string key)
    {
        try
        {
            // The stamp is taken before reading, so a write during decode leaves a mismatching
            // stamp and a later GetAsync reloads.
            var stamp = FileStamp.Read(key);
            DecodedWave decoded;
            using (var stream = new FileStream(key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
                decoded = WaveDecoder.Decode(stream, Options.MaximumFileBytes, Options.MaximumDuration);
            var entry = new Entry(new AudioPrompt(key, decoded.Samples, decoded.SourceFormat, decoded.SourceSampleRate, decoded.SourceChannels), stamp);
            Interlocked.Increment(ref _loads); Store(key, entry); return entry;
        }
        catch { Interlocked.Increment(ref _failures); throw; }
    }

    private void Store(string key, Entry entry)
    {
        // The callback keeps _memory in step as encodings grow, and evicts with this prompt
        // protected.
        Touch(entry); entry.Prompt.Attach(delta => { Interlocked.Add(ref _memory, delta); EvictIfNeeded(entry.Prompt); });
        Interlocked.Add(ref _memory, entry.Prompt.MemoryBytes);
        Entry? replaced = null; _entries.AddOrUpdate(key, entry, (_, old) => { replaced = old; return entry; });
        // The old entry's bytes are subtracted and its callback detached, so it no longer affects
        // the total.
        if (replaced is not null && !ReferenceEquals(replaced, entry)) Forget(replaced);
        EvictIfNeeded(entry.Prompt);
    }

    private bool Drop(string key) { if (!_entries.TryRemove(key, out var e)) return false; Forget(e); return true; }

    private void Forget(Entry entry) { entry.Prompt.Detach(); Interlocked.Add(ref _memory, -entry.Prompt.MemoryBytes); }

    private void EvictIfNeeded(AudioPrompt keep)
    {
        if (Interlocked.Read(ref _memory) <= Options.MemoryBudgetBytes) return;
        // The lock stops concurrent callers from choosing the same victim, and the budget is
        // rechecked on each pass.
        lock (_evictionLock) while (Interlocked.Read(ref _memory) > Options.MemoryBudgetBytes)
        {
            // Picks the oldest LastUse, skipping the protected prompt and any leased one. For
            // example, with a budget of 100, a total of 150, A (LastUse 3, 60 bytes) and B
            // (LastUse 7), A is dropped, the total becomes 90 and the loop ends.
            var candidate = _entries.Where(e => !ReferenceEquals(e.Value.Prompt, keep) && e.Value.Prompt.ActiveLeases == 0).OrderBy(e => Volatile.Read(ref e.Value.LastUse)).Select(e => e.Key).FirstOrDefault();
            // If every remaining entry is protected, or another thread removed the candidate
            // first, the total can stay above budget.
            if (candidate is null || !Drop(candidate)) return;
            Interlocked.Increment(ref _evictions);
        }
    }

    /// <summary>
    /// True when reloading is off or the entry has no stamp; otherwise the file must still exist
    /// with the same length and UTC write time.
    /// </summary>
    private bool IsCurrent(string key, Entry entry) => !Options.ReloadChangedFiles || entry.Stamp is not { } old || FileStamp.Read(key) is { } now && old == now;

    private void Touch(Entry entry) => Volatile.Write(ref entry.LastUse, Interlocked.Increment(ref _clock));

    private static string FileKey(string path) { ArgumentException.ThrowIfNullOrWhiteSpace(path); return Path.GetFullPath(path); }

    private sealed class Entry(AudioPrompt prompt, FileStamp? stamp)
    {
        public long LastUse;
        public AudioPrompt Prompt { get; } = prompt;
        public FileStamp? Stamp { get; } = stamp;
    }

    private readonly record struct FileStamp(long Length, DateTime LastWriteUtc)
    {
        public static FileStamp? Read(string path) => new FileInfo(path) is { Exists: true } f ? new FileStamp(f.Length, f.LastWriteTimeUtc) : null;
    }
}
