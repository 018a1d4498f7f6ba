/*
 * Keeps a durable SQLite record of each request by id, so its outcome can be looked up after it
 * finishes. A caller starts a row with BeginOnce or Begin, which leaves it in_progress, then
 * closes it with Succeed or Fail. Only the first completion changes the row, and Prune deletes
 * finished rows older than a cutoff. Every public call opens its own connection. Writes retry a
 * few times when SQLite reports the database busy or locked.
 */
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Synapse.Core.Runtime;

/// <summary>
/// Status is in_progress, succeeded or failed as written by this class. CompletedAt stays null
/// until the row is completed, and both timestamps use whatever unit callers pass as now.
/// </summary>
public sealed record JournalEntry(
    string RequestId,
    string Method,
    string TypeName,
    string Status,
    string? ResultJson,
    string? ErrorJson,
    long CreatedAt,
    long? CompletedAt);

public sealed class RequestJournal : IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Held as an int so Interlocked.Exchange lets Dispose run its body only once, even across
    /// threads.
    /// </summary>
    private int _disposed;

    public RequestJournal(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // Relative paths resolve against the current directory, and the parent folder is created
        // first so SQLite can create the file inside it.
        var fullPath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ReadWriteCreate creates the database file if it is missing, and DefaultTimeout is the
        // command timeout in seconds. With pooling off, every Open makes a new physical
        // connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 5,
            Pooling = false,
        };
        _connectionString = builder.ToString();

        // The schema must exist before any other method runs, so construction creates it and
        // throws if the database cannot be opened.
        Initialize();
    }

    public JournalEntry Begin(string requestId, string method, string typeName, long now)
    {
        // Drops the inserted flag, so the caller cannot tell a new row from an existing one with
        // the same id.
        return BeginOnce(requestId, method, typeName, now).Entry;
    }

    public (JournalEntry Entry, bool Inserted) BeginOnce(string requestId, string method, string typeName, long now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(typeName);

        // Busy or locked errors are retried up to ten times, sleeping 10, 20, up to 100 ms (550 ms
        // in all). The eleventh failure propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var connection = Open();
                bool inserted;
                using (var command = connection.CreateCommand())
                {
                    // INSERT OR IGNORE turns a repeated request id into a no-op. The existing row,
                    // possibly already completed, is then returned with inserted false.
                    command.CommandText =
                        """
                        INSERT OR IGNORE INTO request_journal
                          (request_id, method, type_name, status, created_at)
                        VALUES ($requestId, $method, $typeName, $status, $createdAt);
                        """;
                    command.Parameters.AddWithValue("$requestId", requestId);
                    command.Parameters.AddWithValue("$method", method);
                    command.Parameters.AddWithValue("$typeName", typeName);
                    command.Parameters.AddWithValue("$status", "in_progress");
                    command.Parameters.AddWithValue("$createdAt", now);
                    inserted = command.ExecuteNonQuery() > 0;
                }

                // Reads back on the same connection, so the returned entry reflects the stored row
                // rather than the arguments.
                return (Get(connection, requestId)
                        ?? throw new InvalidOperationException($"Request journal entry '{requestId}' disappeared after insert."),
                    inserted);
            }
            catch (SqliteException error) when (IsBusy(error) && attempt < 10)
            {
                Thread.Sleep(10 * (attempt + 1));
            }
        }
    }

    public JournalEntry Succeed(string requestId, string resultJson, long now)
    {
        return Succeed(requestId, resultJson, null, now);
    }

    public JournalEntry Succeed(string requestId, string resultJson, string? errorJson, long now)
    {
        return Complete(requestId, "succeeded", resultJson, errorJson, now);
    }

    public JournalEntry Fail(string requestId, string errorJson, long now)
    {
        return Complete(requestId, "failed", null, errorJson, now);
    }

    public JournalEntry? Get(string requestId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);

        using var connection = Open();
        return Get(connection, requestId);
    }

    /// <summary>
    /// Removes only succeeded or failed rows whose completed_at is strictly earlier than the
    /// cutoff, so in_progress rows are kept however old they are. Returns the number of deleted
    /// rows and uses the same busy retry as BeginOnce.
    /// </summary>
    public int Prune(long olderThanUnixMs)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var connection = Open();
                using var command = connection.CreateCommand();
                command.CommandText =
                    """
                    DELETE FROM request_journal
                    WHERE status IN ($succeeded, $failed)
                      AND completed_at IS NOT NULL
                      AND completed_at < $cutoff;
                    """;
                command.Parameters.AddWithValue("$succeeded", "succeeded");
                command.Parameters.AddWithValue("$failed", "failed");
                command.Parameters.AddWithValue("$cutoff", olderThanUnixMs);
                return command.ExecuteNonQuery();
            }
            catch (SqliteException error) when (IsBusy(error) && attempt < 10)
            {
                Thread.Sleep(10 * (attempt + 1));
            }
        }
    }

    private JournalEntry Complete(
        string requestId,
        string status,
        string? resultJson,
        string? errorJson,
        long now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var connection = Open();
                using (var command = connection.CreateCommand())
                {
                    // The status guard makes completion first-wins: once the row is no longer
                    // in_progress, nothing changes and the earlier outcome is returned.
                    command.CommandText =
                        """
                        UPDATE request_journal
                        SET status = $status,
                            result_json = $resultJson,
                            error_json = $errorJson,
                            completed_at = $completedAt
                        WHERE request_id = $requestId
                          AND status = $inProgress;
                        """;
                    command.Parameters.AddWithValue("$status", status);
                    // A null JSON value is sent as DBNull so the column stores SQL NULL.
                    command.Parameters.AddWithValue("$resultJson", resultJson ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$errorJson", errorJson ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("$completedAt", now);
                    command.Parameters.AddWithValue("$requestId", requestId);
                    command.Parameters.AddWithValue("$inProgress", "in_progress");
                    command.ExecuteNonQuery();
                }

                return Get(connection, requestId)!;
            }
            catch (SqliteException error) when (IsBusy(error) && attempt < 10)
            {
                Thread.Sleep(10 * (attempt + 1));
            }
        }
    }

    private void Initialize()
    {
        using var connection = Open();
        using (var journalMode = connection.CreateCommand())
        {
            // WAL mode is stored in the database file, so setting it once lets readers and a
            // writer work at the same time on later connections.
            journalMode.CommandText = "PRAGMA journal_mode = WAL;";
            journalMode.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.CommandText = TableSql;
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Connection pragmas must be applied each time a connection is opened.
        using var pragma = connection.CreateCommand();
        // Each connection waits up to 5000 ms for a lock before SQLite reports busy, and this wait
        // comes before the retry loops in the write methods.
        pragma.CommandText = "PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();

        return connection;
    }

    /// <summary>
    /// Column order in the SELECT matches the record's positional parameters. result_json,
    /// error_json and completed_at are the nullable columns checked for NULL.
    /// </summary>
    private static JournalEntry? Get(SqliteConnection connection, string requestId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT request_id, method, type_name, status, result_json, error_json,
                   created_at, completed_at
            FROM request_journal
            WHERE request_id = $requestId;
            """;
        command.Parameters.AddWithValue("$requestId", requestId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new JournalEntry(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.GetInt64(6),
            reader.IsDBNull(7) ? null : reader.GetInt64(7));
    }

    private static bool IsBusy(SqliteException error)
    {
        // SQLite result codes 5 and 6 are SQLITE_BUSY and SQLITE_LOCKED, the only errors treated
        // as transient here.
        return error.SqliteErrorCode is 5 or 6;
    }

    /// <summary>
    /// The request_id primary key is what makes INSERT OR IGNORE in BeginOnce skip duplicates.
    /// </summary>
    private const string TableSql =
        """
        CREATE TABLE IF NOT EXISTS request_journal (
          request_id TEXT PRIMARY KEY,
          method TEXT NOT NULL,
          type_name TEXT NOT NULL,
          status TEXT NOT NULL,
          result_json TEXT,
          error_json TEXT,
          created_at INTEGER NOT NULL,
          completed_at INTEGER
        );
        """;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Close all pooled connections so SQLite releases its file handles deterministically.
        SqliteConnection.ClearAllPools();
    }
}
