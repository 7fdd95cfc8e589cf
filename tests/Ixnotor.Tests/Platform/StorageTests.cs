/*
 * Checks that OperationLedger keeps operation logs and batch records in a SQLite file that
 * outlives the ledger object, so each test writes through one instance and reads through a second
 * instance on the same path. The first test saves five logs, then saves an undone copy of one of
 * them, and reads back a limited newest-first list. The second leaves a batch Running when the
 * ledger closes and expects the next start to mark it Interrupted, checking the stored JSON
 * directly.
 */
using System.Text.Json;
using Ixnotor.Core;
using Ixnotor.Core.History;
using Ixnotor.Core.Models;
using Ixnotor.Platform.Storage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Ixnotor.Tests.Platform;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder and
    /// ledger file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixnotor-ledger-").FullName;

    private string LedgerPath => Path.Combine(_folder, "OperationLedger", "ledger.sqlite");

    public void Dispose()
    {
        // Pooled SQLite connections can keep ledger.sqlite open, which would make the recursive
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The minute sets both the timestamp and the file names, so assertions can tell logs apart by
    /// CreatedAt.Minute alone.
    /// </summary>
    private static OperationLog Log(int minute, OperationLogOutcome outcome = OperationLogOutcome.Completed) => new()
    {
        CreatedAt = new DateTimeOffset(2026, 3, 1, 9, minute, 0, TimeSpan.Zero),
        SourcePath = $@"C:\Users\me\Downloads\{minute}.pdf",
        DestinationPath = $@"C:\Users\me\Downloads\Documents\{minute}.pdf",
        ActionKind = RuleActionKind.MoveToFolder,
        Outcome = outcome
    };

    [Fact]
    public void The_ledger_loads_newest_first_within_its_limits_and_replaces_saved_rows()
    {
        OperationLog undone;
        using (var ledger = new OperationLedger(LedgerPath))
        {
            var logs = new[] { Log(2), Log(5), Log(1), Log(4, OperationLogOutcome.Failed), Log(3, OperationLogOutcome.Failed) };
            ledger.Save(logs);
            // The undone copy is made from the minute-5 log and saved on its own; the test expects
            // it to replace that row rather than add a sixth.
            undone = UndoTransactions.AfterUndo(logs[1], logs[1].SourcePath);
            ledger.Save([undone]);
        }

        using var reopened = new OperationLedger(LedgerPath);
        // With limits 2 and 1, the expected minutes 5, 4, 2 leave out the failed log at 3 and the
        // completed log at 1.
        List<OperationLog> recent = reopened.LoadRecent(2, 1);

        Assert.Equal([5, 4, 2], recent.Select(log => log.CreatedAt.Minute));
        Assert.Equal(undone, recent[0]);
    }

    [Fact]
    public void A_batch_left_running_is_marked_interrupted_on_the_next_start()
    {
        var running = new OperationBatchRecord { TotalCount = 3, Status = OperationBatchStatus.Running };
        var finished = new OperationBatchRecord { TotalCount = 1, Status = OperationBatchStatus.Completed };
        using (var ledger = new OperationLedger(LedgerPath))
        {
            ledger.Save(running);
            ledger.Save(finished);
        }

        var now = new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);
        using (var reopened = new OperationLedger(LedgerPath))
            reopened.RecoverInterruptedBatches(now);

        Dictionary<Guid, OperationBatchRecord> batches = Batches();
        // The record `with` copy expects only Status and UpdatedAt to change; the Completed batch
        // must stay exactly as saved.
        Assert.Equal(running with { Status = OperationBatchStatus.Interrupted, UpdatedAt = now }, batches[running.Id]);
        Assert.Equal(finished, batches[finished.Id]);
    }

    /// <summary>
    /// Opens its own connection and deserializes each json column with the shared options, keyed by
    /// Id, so the check does not depend on the ledger's own reading code.
    /// </summary>
    private Dictionary<Guid, OperationBatchRecord> Batches()
    {
        using var connection = new SqliteConnection("Data Source=" + LedgerPath);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM batches";
        using SqliteDataReader reader = command.ExecuteReader();
        var batches = new Dictionary<Guid, OperationBatchRecord>();
        while (reader.Read())
        {
            var batch = JsonSerializer.Deserialize<OperationBatchRecord>(reader.GetString(0), IxnotorJson.Options)!;
            batches[batch.Id] = batch;
        }
        return batches;
    }
}
