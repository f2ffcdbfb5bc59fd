/*
 * Holds the settings for the SQLite call-history store. Validate, called at registration, rejects
 * a blank path, a record cap below one, a non-positive retention age and a busy timeout outside 1
 * to 300 seconds.
 */
namespace SelneVio.Storage.Sqlite;

/// <summary>
/// Configuration for the SQLite call-history adapter.
/// </summary>
public sealed class SqliteCallHistoryOptions
{
    // 10000 records and 90 days; busy timeout is in seconds.
    public required string DatabasePath { get; init; }
    public int MaximumRecords { get; init; } = 10_000;
    public TimeSpan RetentionAge { get; init; } = TimeSpan.FromDays(90);
    public int BusyTimeoutSeconds { get; init; } = 5;

    internal void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(DatabasePath);
        // One record is the smallest cap allowed.
        if (MaximumRecords < 1) throw new ArgumentOutOfRangeException(nameof(MaximumRecords), "Must retain at least one record.");
        if (RetentionAge <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(RetentionAge), "Retention age must be positive.");
        // Both bounds are inclusive: 1 and 300 pass, while 0 or 301 throw.
        if (BusyTimeoutSeconds is < 1 or > 300) throw new ArgumentOutOfRangeException(nameof(BusyTimeoutSeconds), "Must be between 1 and 300 seconds.");
    }
}
