namespace SelneVio;

/// <summary>
/// Identifies an audio input, output, or bidirectional endpoint exposed by a host audio stack.
/// </summary>
public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    AudioDeviceKind Kind,
    bool IsDefault = false);

/// <summary>
/// Selects the optional capture and playback devices for a native audio session.
/// </summary>
public sealed record AudioSessionOptions(
    string? CaptureDeviceId = null,
    string? PlaybackDeviceId = null,
    int SampleRate = 48000,
    int FrameDurationMs = 20)
{
    /// <summary>
    /// Correlates log messages and diagnostics raised by the audio session with the owning call.
    /// </summary>
    public string? CallId { get; init; }
}

/// <summary>
/// Configures the bounded decoded-audio cache shared by prompts, queues, and playback operations.
/// </summary>
public sealed class AudioCacheOptions
{
    /// <summary>
    /// Gets the maximum resident process memory, including source, transcode, decoded float, and Int16 data. The default is 512 MiB.
    /// </summary>
    public long MemoryBudgetBytes { get; init; } = 512L * 1024 * 1024;

    /// <summary>
    /// Gets the largest WAV file the cache will load. The default is 1 GiB.
    /// </summary>
    public long MaximumFileBytes { get; init; } = 1024L * 1024 * 1024;

    /// <summary>
    /// Gets the longest decoded duration accepted for one prompt. The default is one hour.
    /// </summary>
    public TimeSpan MaximumDuration { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Gets a value indicating whether a cached prompt is reloaded when its file length or last write time changes.
    /// </summary>
    public bool ReloadChangedFiles { get; init; } = true;

    /// <summary>
    /// Gets the maximum number of distinct streaming loads accepted concurrently.
    /// </summary>
    public int MaxParallelLoads { get; init; } = 4;

    /// <summary>
    /// Throws on the first rule that fails, so one exception reports only one bad setting.
    /// ReloadChangedFiles has no invalid value and is not checked.
    /// </summary>
    internal void Validate()
    {
        // 1024 * 1024 is 1,048,576 bytes, which fits in int arithmetic before it is compared with
        // the long budget.
        if (MemoryBudgetBytes < 1024 * 1024)
            throw new VoipConfigurationException("The audio cache memory budget must be at least 1 MiB.");
        // Forty-four bytes is the size of a canonical WAV header with RIFF, fmt and data chunks,
        // so any smaller limit would reject every well-formed file.
        if (MaximumFileBytes < 44)
            throw new VoipConfigurationException("The audio cache maximum file size must be at least 44 bytes.");
        // Zero or negative durations are rejected, and the cap is inclusive: exactly 12 hours
        // passes, but 12 hours and one tick fails.
        if (MaximumDuration <= TimeSpan.Zero || MaximumDuration > TimeSpan.FromHours(12))
            throw new VoipConfigurationException("The audio cache maximum duration must be greater than zero and at most 12 hours.");
        // Both ends are inclusive, so 1 and 64 are accepted and 0 or 65 throw.
        if (MaxParallelLoads is < 1 or > 64)
            throw new VoipConfigurationException("MaxParallelLoads must be 1..64.");
    }
}

/// <summary>
/// Provides a point-in-time snapshot of bounded audio cache counters and resident memory usage.
/// </summary>
public sealed record AudioCacheStatistics(
    int PromptCount,
    long MemoryBytes,
    long MemoryBudgetBytes,
    long Hits,
    long Misses,
    long Loads,
    long LoadFailures,
    long Evictions);
