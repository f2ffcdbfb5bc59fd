/*
 * Holds one decoded 48 kHz sample buffer plus lazily built encodings of it, and reports encoding
 * memory growth to whichever cache attached a callback. Leases count the current holders so that
 * the cache skips the prompt during eviction.
 */
using System.Collections.Concurrent;

namespace SelneVio;

/// <summary>Immutable decoded prompt.</summary>
public sealed class AudioPrompt
{
    public const int SampleRate = 48_000;
    private readonly short[] _samples;
    private Action<long>? _memoryChanged;
    private int _leases;
    private long _encodedBytes;
    private readonly ConcurrentDictionary<string, Lazy<object>> _encodings = new(StringComparer.Ordinal);

    internal AudioPrompt(string key, short[] samples, string source, int sourceSampleRate, int sourceChannels)
    { Key = key; _samples = samples; Source = source; SourceSampleRate = sourceSampleRate; SourceChannels = sourceChannels; }

    public string Key { get; }
    public ReadOnlyMemory<short> Samples => _samples;
    public TimeSpan Duration => TimeSpan.FromSeconds(_samples.Length / (double)SampleRate);
    public string Source { get; }
    public int SourceSampleRate { get; }
    public int SourceChannels { get; }
    /// <summary>
    /// Counts two bytes per 16-bit sample plus reported encoding bytes; one second is 48000
    /// samples, or 96000 bytes.
    /// </summary>
    public long MemoryBytes => _samples.Length * 2L + Interlocked.Read(ref _encodedBytes);
    public int ActiveLeases => Volatile.Read(ref _leases);
    public int EncodingCount => _encodings.Count;

    /// <summary>Protects this prompt from cache eviction while the caller holds the lease.</summary>
    public IDisposable Lease() { Interlocked.Increment(ref _leases); return new PromptLease(this); }

    /// <summary>Gets an encoding for this prompt, invoking <paramref name="factory"/> only if absent.</summary>
    public TEncoding GetOrAddEncoding<TEncoding>(string encodingKey, Func<AudioPrompt, Action<long>, TEncoding> factory) where TEncoding : class
    {
        ArgumentException.ThrowIfNullOrEmpty(encodingKey); ArgumentNullException.ThrowIfNull(factory);
        // The Lazy runs the factory at most once per key even when calls race, and passes it
        // ReportEncodedMemory so the encoding can report its size changes.
        var value = _encodings.GetOrAdd(encodingKey, _ => new Lazy<object>(() => factory(this, ReportEncodedMemory), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        // A key first created with another type throws here instead of returning null.
        return value as TEncoding ?? throw new InvalidOperationException($"Encoding '{encodingKey}' was created as a different type.");
    }

    internal void Attach(Action<long> memoryChanged) => _memoryChanged = memoryChanged;
    internal void Detach() => _memoryChanged = null;
    /// <summary>
    /// Zero deltas are ignored; after Detach, the bytes still count in MemoryBytes but no cache is
    /// told.
    /// </summary>
    private void ReportEncodedMemory(long bytes) { if (bytes != 0) { Interlocked.Add(ref _encodedBytes, bytes); _memoryChanged?.Invoke(bytes); } }
    private void Release() => Interlocked.Decrement(ref _leases);
    public override string ToString() => $"{Key} ({Duration:g}, {Source} {SourceSampleRate} Hz x{SourceChannels})";

    private sealed class PromptLease(AudioPrompt prompt) : IDisposable
    {
        private int _disposed;
        /// <summary>
        /// The exchange makes repeated Dispose calls release the lease only once.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) prompt.Release(); }
    }
}
