/*
 * Keeps undo history in a SQLite file with two tables, batches and logs, each row an id, the
 * creation time in UTC ticks and the record serialized as JSON. Every save goes through Upsert, so
 * saving a record whose id already has a row overwrites that row. Each public method locks on the
 * connection, so calls from different threads run one at a time. Reads deserialize every row of a
 * table; LoadRecent orders logs newest first and leaves the trimming to
 * UndoTransactions.TrimToCapacity.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ixnotor.Core;
using Ixnotor.Core.History;

namespace Ixnotor.Platform.Storage;

/// <summary>
/// The undo history on disk: every batch and every move as one JSON row in SQLite, keyed by id, so a
/// later save of the same batch or move (its final status, an undo) replaces the row.
/// </summary>
public sealed class OperationLedger : IDisposable
{
    private readonly SqliteConnection _connection;

    public OperationLedger(string path)
    {
        // SQLite can create the database file but not its folder, so the parent directory is made
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _connection.Open();
        using SqliteCommand create = _connection.CreateCommand();
        // IF NOT EXISTS lets an existing file be reopened with its rows kept.
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS batches (id TEXT PRIMARY KEY, created_at INTEGER NOT NULL, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS logs (id TEXT PRIMARY KEY, created_at INTEGER NOT NULL, json TEXT NOT NULL);
            """;
        create.ExecuteNonQuery();
    }

    /// <summary>A batch still running when the app last stopped was cut off: it is marked interrupted.</summary>
    public void RecoverInterruptedBatches(DateTimeOffset now)
    {
        lock (_connection)
        {
            // Every batch is read and filtered in memory; Save takes the same lock again, which
            // works because C# locks are reentrant on the same thread.
            List<OperationBatchRecord> running = Read<OperationBatchRecord>("batches", "")
                .Where(batch => batch.Status == OperationBatchStatus.Running)
                .ToList();
            // The with-copy changes only status and UpdatedAt, so CreatedAt and therefore the
            // row's created_at stay as they were.
            foreach (OperationBatchRecord batch in running)
                Save(batch with { Status = OperationBatchStatus.Interrupted, UpdatedAt = now });
        }
    }

    public void Save(OperationBatchRecord batch)
    {
        lock (_connection)
        {
            Upsert("batches", batch.Id, batch.CreatedAt, JsonSerializer.Serialize(batch, IxnotorJson.Options), null);
        }
    }

    public void Save(IEnumerable<OperationLog> logs)
    {
        lock (_connection)
        {
            using SqliteTransaction transaction = _connection.BeginTransaction();
            foreach (OperationLog log in logs)
                Upsert("logs", log.Id, log.CreatedAt, JsonSerializer.Serialize(log, IxnotorJson.Options), transaction);
            // If an Upsert throws before this, disposing the uncommitted transaction rolls back
            // every log of the call, so a set of logs is stored whole or not at all.
            transaction.Commit();
        }
    }

    /// <summary>Newest first, trimmed to the most recent completed moves and the most recent others.</summary>
    public List<OperationLog> LoadRecent(int completedLimit, int otherLimit)
    {
        lock (_connection)
        {
            // rowid DESC breaks ties between logs with the same created_at, larger rowid first.
            return UndoTransactions.TrimToCapacity(
                Read<OperationLog>("logs", "ORDER BY created_at DESC, rowid DESC"), completedLimit, otherLimit);
        }
    }

    private void Upsert(string table, Guid id, DateTimeOffset createdAt, string json, SqliteTransaction? transaction)
    {
        using SqliteCommand command = _connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command run on a connection with an open transaction
        // unless the command is given that transaction; batches pass null since they run outside
        // one.
        command.Transaction = transaction;
        // The table name is interpolated because SQL parameters cannot name a table; the callers
        // pass only the fixed names batches and logs.
        command.CommandText = $"INSERT INTO {table} (id, created_at, json) VALUES ($id, $created, $json) " +
                              "ON CONFLICT(id) DO UPDATE SET created_at = excluded.created_at, json = excluded.json";
        command.Parameters.AddWithValue("$id", id.ToString());
        // UtcTicks makes created_at sort in real time order whatever the offset: 10:00+02:00 is
        // stored as 08:00 UTC and sorts before 09:00+00:00.
        command.Parameters.AddWithValue("$created", createdAt.UtcTicks);
        command.Parameters.AddWithValue("$json", json);
        command.ExecuteNonQuery();
    }

    private List<T> Read<T>(string table, string order)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = $"SELECT json FROM {table} {order}";
        using SqliteDataReader reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), IxnotorJson.Options)!);
        return rows;
    }

    public void Dispose() => _connection.Dispose();
}
