/*
 * Stores finished call records in a SQLite file, reads them back newest first in pages, and
 * deletes records by age and by count. Each public operation waits on the single-slot gate, then
 * opens a fresh unpooled connection and does its work in one transaction before committing. The
 * first successful open per instance checks the schema version, switches the file to WAL, and
 * creates the table when the file is new. Retention runs inside every save, query and explicit
 * retention call. SQLite errors are wrapped in SelneVioException, and disposal only sets a flag
 * that later calls check under the gate.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelneVio.Storage.Sqlite;

/// <summary>Durable SQLite persistence for completed call records.</summary>
/// <remarks>
/// The store uses a private serialized connection per operation, ADO.NET parameters,
/// a transaction per update, and WAL journaling. It is safe to share across the tasks
/// of one application process; configure exactly one participant per database file.
/// Call <see cref="IAsyncDisposable.DisposeAsync"/> during controlled shutdown. The
/// timeline and statistics columns are intentionally readable JSON for interoperability.
/// </remarks>
public sealed class SqliteCallHistoryStore : ICallHistoryStore, IAsyncDisposable
{
    private const int SchemaVersion = 1;

    private readonly SqliteCallHistoryOptions _options;
    private readonly string _connectionString;
    private readonly string? _parentDirectory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Only one operation runs at a time, including disposal. _initialized and _disposed are read
    /// and written only while this gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after the version check, the WAL switch and any schema creation succeed, so a
    /// failed first open is retried on the next call.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    /// <summary>Creates a durable store.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The options are invalid or <c>:memory:</c> is selected.</exception>
    public SqliteCallHistoryStore(SqliteCallHistoryOptions options, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _options = options;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Each operation opens and closes its own connection, so an in-memory database would be
        // discarded after every call.
        if (options.DatabasePath == ":memory:")
        {
            throw new ArgumentException("Use a database file for durable history; :memory: is not supported.", nameof(options));
        }

        // Resolved once here, so a later change of working directory does not move the database
        // file.
        var fullPath = Path.GetFullPath(options.DatabasePath);
        // Null for a root path, in which case OpenAsync skips creating a directory.
        _parentDirectory = Path.GetDirectoryName(fullPath);
        // With pooling off, disposing a connection really closes it. The busy timeout from the
        // options becomes the connection's default command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = options.BusyTimeoutSeconds
        }.ToString();
    }

    /// <inheritdoc />
    public async Task SaveAsync(CallHistoryRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Runs before any database work; its ArgumentException reaches the caller unwrapped.
        ValidateRecord(record);
        // Serialization happens before taking the gate, so JSON work does not hold up other
        // operations. A serialization failure is thrown as-is and is not wrapped as a
        // SelneVioException.
        var timelineJson = JsonSerializer.Serialize(record.Timeline.ToArray());
        var statsJson = JsonSerializer.Serialize(record.Stats);

        // The wait sits outside the try, so a cancelled wait never reaches the Release in finally
        // and the gate count stays correct.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the gate so it cannot race with DisposeAsync.
            ObjectDisposedException.ThrowIf(_disposed, this);
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // An upsert keyed on call_id: saving the same CallId again overwrites every other
            // column of the existing row instead of failing.
            command.CommandText = """
                INSERT INTO call_history
                    (call_id, direction, local_party, remote_party, started_at_ticks, answered_at_ticks,
                     ended_at_ticks, final_state, termination_reason, timeline_json, stats_json)
                VALUES ($id, $direction, $local, $remote, $started, $answered, $ended, $state, $reason, $timeline, $stats)
                ON CONFLICT(call_id) DO UPDATE SET
                    direction = excluded.direction, local_party = excluded.local_party,
                    remote_party = excluded.remote_party, started_at_ticks = excluded.started_at_ticks,
                    answered_at_ticks = excluded.answered_at_ticks, ended_at_ticks = excluded.ended_at_ticks,
                    final_state = excluded.final_state, termination_reason = excluded.termination_reason,
                    timeline_json = excluded.timeline_json, stats_json = excluded.stats_json;
                """;
            command.Parameters.AddWithValue("$id", record.CallId);
            command.Parameters.AddWithValue("$direction", (int)record.Direction);
            command.Parameters.AddWithValue("$local", record.LocalParty);
            command.Parameters.AddWithValue("$remote", record.RemoteParty);
            // Times are stored as UTC ticks, so the offset is lost. A start of 10:00 at +02:00 is
            // stored as 08:00 UTC and comes back as 08:00 +00:00 through Utc.
            command.Parameters.AddWithValue("$started", record.StartedAt.UtcTicks);
            // The cast to object gives both sides of ?? one type; a missing AnsweredAt is stored
            // as SQL NULL.
            command.Parameters.AddWithValue("$answered", record.AnsweredAt?.UtcTicks ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ended", record.EndedAt.UtcTicks);
            command.Parameters.AddWithValue("$state", (int)record.FinalState);
            command.Parameters.AddWithValue("$reason", record.TerminationReason is { } reason ? (int)reason : DBNull.Value);
            command.Parameters.AddWithValue("$timeline", timelineJson);
            command.Parameters.AddWithValue("$stats", statsJson);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Pruning runs in the same transaction after the upsert. The record just saved can
            // itself be deleted if its EndedAt is before the cutoff or it falls outside the newest
            // MaximumRecords.
            await PruneAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            // Only SqliteException is wrapped; cancellation and other errors pass through. The
            // uncommitted transaction is rolled back when it is disposed.
            throw new SelneVioException("Unable to save call history in the SQLite database.", innerException: exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CallHistoryRecord>> QueryAsync(CallHistoryQuery? query = null, CancellationToken cancellationToken = default)
    {
        query ??= new CallHistoryQuery();
        // Both bounds are inclusive: 1 and 10000 are accepted, 0 and 10001 are not.
        if (query.Limit is < 1 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(query), "History query limit must be between 1 and 10000.");
        }
        if (query.Offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(query), "History query offset cannot be negative.");
        }
        // From equal to To is allowed and matches records that started at exactly that tick.
        if (query.From is { } from && query.To is { } to && from > to)
        {
            throw new ArgumentException("History query From must precede To.", nameof(query));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            // Pruning first means even a read deletes rows, and expired records are gone before
            // the SELECT sees them.
            await PruneAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Null parameters switch off the matching bound. Ordering by call_id after
            // started_at_ticks gives calls that start at the same tick a fixed order, so pages by
            // offset do not overlap.
            command.CommandText = """
                SELECT call_id, direction, local_party, remote_party, started_at_ticks, answered_at_ticks,
                       ended_at_ticks, final_state, termination_reason, timeline_json, stats_json
                FROM call_history
                WHERE ($from IS NULL OR started_at_ticks >= $from) AND ($to IS NULL OR started_at_ticks <= $to)
                ORDER BY started_at_ticks DESC, call_id DESC
                LIMIT $limit OFFSET $offset;
                """;
            // The object? cast lets ?? fall back to DBNull when From is absent.
            command.Parameters.AddWithValue("$from", (object?)query.From?.UtcTicks ?? DBNull.Value);
            command.Parameters.AddWithValue("$to", (object?)query.To?.UtcTicks ?? DBNull.Value);
            command.Parameters.AddWithValue("$limit", query.Limit);
            command.Parameters.AddWithValue("$offset", query.Offset);
            var result = new List<CallHistoryRecord>();
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Column indexes follow the SELECT list. Stored JSON "null" deserializes to
                    // null and becomes InvalidDataException, which no catch below handles, so it
                    // reaches the caller as-is.
                    var timeline = JsonSerializer.Deserialize<CallStateTransition[]>(reader.GetString(9))
                        ?? throw new InvalidDataException("The call history timeline is invalid.");
                    var stats = JsonSerializer.Deserialize<MediaStats>(reader.GetString(10))
                        ?? throw new InvalidDataException("The call history statistics are invalid.");
                    result.Add(new CallHistoryRecord(
                        reader.GetString(0), (CallDirection)reader.GetInt32(1), reader.GetString(2), reader.GetString(3),
                        Utc(reader.GetInt64(4)), reader.IsDBNull(5) ? null : Utc(reader.GetInt64(5)), Utc(reader.GetInt64(6)),
                        (CallState)reader.GetInt32(7), reader.IsDBNull(8) ? null : (TerminationReason)reader.GetInt32(8),
                        Array.AsReadOnly(timeline), stats));
                }
            }
            // The commit persists the pruning done before the SELECT.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result.AsReadOnly();
        }
        catch (SqliteException exception)
        {
            throw new SelneVioException("Unable to read call history from the SQLite database.", innerException: exception);
        }
        catch (JsonException exception)
        {
            // Malformed timeline or statistics JSON is reported as a SelneVioException.
            throw new SelneVioException("The SQLite call history contains invalid metadata.", innerException: exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task ApplyRetentionAsync(CancellationToken cancellationToken = default)
    {
        // Same gate, open and transaction pattern as the other operations, but it only prunes.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await PruneAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            throw new SelneVioException("Unable to apply SQLite call history retention.", innerException: exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called only while the gate is held. The caller owns and must dispose the returned
    /// connection.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (_parentDirectory is not null)
        {
            // Creates any missing parent directories; it does nothing when they already exist.
            Directory.CreateDirectory(_parentDirectory);
        }

        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            if (!_initialized)
            {
                await using var versionCommand = connection.CreateCommand();
                versionCommand.CommandText = "PRAGMA user_version;";
                var versionObject = await versionCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // user_version comes back as an integer scalar and is narrowed to int for the
                // comparison.
                var version = Convert.ToInt32(versionObject, CultureInfo.InvariantCulture);
                if (version > SchemaVersion)
                {
                    // Thrown inside the try, so the connection is disposed. Callers catch only
                    // SqliteException and JsonException, so this passes through them unchanged.
                    throw new SelneVioException($"Call history schema {version} is newer than this SDK supports ({SchemaVersion}).");
                }

                await using var walCommand = connection.CreateCommand();
                // WAL mode is recorded in the database file; it is set once per instance on the
                // first open, whether the file is new or existing.
                walCommand.CommandText = "PRAGMA journal_mode=WAL;";
                await walCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // Only a version 0 file gets the schema. The script sets user_version to 1 inside
                // the same transaction, so a failed creation leaves version 0 and is retried, and
                // IF NOT EXISTS tolerates objects that already exist.
                if (version == 0)
                {
                    await using var transaction = connection.BeginTransaction();
                    await using var schemaCommand = connection.CreateCommand();
                    schemaCommand.Transaction = transaction;
                    schemaCommand.CommandText = """
                        CREATE TABLE IF NOT EXISTS call_history (
                            call_id TEXT NOT NULL PRIMARY KEY,
                            direction INTEGER NOT NULL,
                            local_party TEXT NOT NULL,
                            remote_party TEXT NOT NULL,
                            started_at_ticks INTEGER NOT NULL,
                            answered_at_ticks INTEGER NULL,
                            ended_at_ticks INTEGER NOT NULL,
                            final_state INTEGER NOT NULL,
                            termination_reason INTEGER NULL,
                            timeline_json TEXT NOT NULL,
                            stats_json TEXT NOT NULL
                        );
                        CREATE INDEX IF NOT EXISTS ix_call_history_started ON call_history(started_at_ticks DESC);
                        CREATE INDEX IF NOT EXISTS ix_call_history_ended ON call_history(ended_at_ticks DESC);
                        PRAGMA user_version=1;
                        """;
                    await schemaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
                // Later opens by this instance skip the version check, the WAL switch and schema
                // creation.
                _initialized = true;
            }
            return connection;
        }
        catch
        {
            // The caller never receives the connection on failure, so it must be released here
            // before rethrowing.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Deletes by age first and then by count, always inside the caller's transaction, so the
    /// deletes commit or roll back together with the caller's work.
    /// </summary>
    private async Task PruneAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT -1 OFFSET $maximum selects every row after the newest MaximumRecords by ended_at.
        // With a maximum of 3 and 5 rows, the 2 that ended earliest are deleted.
        command.CommandText = """
            DELETE FROM call_history WHERE ended_at_ticks < $cutoff;
            DELETE FROM call_history WHERE call_id IN (
                SELECT call_id FROM call_history ORDER BY ended_at_ticks DESC, call_id DESC LIMIT -1 OFFSET $maximum
            );
            """;
        var now = _timeProvider.GetUtcNow();
        // With now at 1000 ticks and a retention age of 300, the cutoff is 700: rows that ended
        // before 700 go, and a row ending at 700 stays. When the age reaches or exceeds now, the
        // cutoff is clamped to 0 and nothing is deleted by age.
        var cutoff = _options.RetentionAge.Ticks >= now.UtcTicks ? 0L : now.UtcTicks - _options.RetentionAge.Ticks;
        command.Parameters.AddWithValue("$cutoff", cutoff);
        command.Parameters.AddWithValue("$maximum", _options.MaximumRecords);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds a stored tick value as a DateTimeOffset with zero offset.
    /// </summary>
    private static DateTimeOffset Utc(long ticks) => new(ticks, TimeSpan.Zero);

    /// <summary>
    /// Only finished calls (Terminated or Failed) with defined enum values are accepted. Timestamps must
    /// satisfy StartedAt &lt;= AnsweredAt &lt;= EndedAt, with AnsweredAt optional and EndedAt &gt;=
    /// StartedAt.
    /// </summary>
    private static void ValidateRecord(CallHistoryRecord record)
    {
        // Rejects a null, empty or whitespace-only CallId, since it is the primary key.
        ArgumentException.ThrowIfNullOrWhiteSpace(record.CallId);
        ArgumentNullException.ThrowIfNull(record.LocalParty);
        ArgumentNullException.ThrowIfNull(record.RemoteParty);
        ArgumentNullException.ThrowIfNull(record.Timeline);
        ArgumentNullException.ThrowIfNull(record.Stats);
        if (!Enum.IsDefined(record.Direction) || !Enum.IsDefined(record.FinalState) ||
            (record.TerminationReason is { } reason && !Enum.IsDefined(reason)))
        {
            throw new ArgumentException("Call history contains an unknown enum value.", nameof(record));
        }
        if (record.FinalState is not (CallState.Terminated or CallState.Failed))
        {
            throw new ArgumentException("Only completed calls can be saved to history.", nameof(record));
        }
        // A start of 10:00 with an answer at 09:59 is rejected, as is an end before the start.
        if (record.EndedAt < record.StartedAt || record.AnsweredAt is { } answered && (answered < record.StartedAt || answered > record.EndedAt))
        {
            throw new ArgumentException("Call history timestamps are inconsistent.", nameof(record));
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Waits without cancellation, so an operation already in progress finishes first. Later
        // calls acquire the gate and then throw ObjectDisposedException, and calling this again
        // only sets the flag again.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
