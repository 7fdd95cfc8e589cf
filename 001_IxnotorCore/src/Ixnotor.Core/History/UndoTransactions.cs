/*
 * Selects the operation logs an undo or redo acts on, grouping by execution batch, then snapshot,
 * and always filtering on CanUndo or CanRedo; flips those flags after either runs; and trims
 * stored history per outcome.
 */
using Ixnotor.Core.Models;

namespace Ixnotor.Core.History;

public static class UndoTransactions
{
    /// <summary>
    /// Default caps for TrimToCapacity: this one counts only Completed logs, the next counts every
    /// other outcome.
    /// </summary>
    public const int MaximumLoadedLogCount = 10000;

    public const int MaximumNonCompletedLogCount = 2000;

    public static IReadOnlyList<OperationLog> LatestUndo(IReadOnlyList<OperationLog> logs)
    {
        // The first undoable log in list order fixes the group: same execution batch if it has
        // one, else same snapshot, else that log alone.
        var latest = logs.FirstOrDefault(log => log.CanUndo);
        if (latest is null) return Array.Empty<OperationLog>();

        if (latest.ExecutionBatchId is { } batchId)
        {
            var batch = logs.Where(log => log.ExecutionBatchId == batchId && log.CanUndo).ToList();
            if (batch.Count > 0) return batch;
        }

        if (latest.SnapshotId is not { } snapshotId) return [latest];
        return logs.Where(log => log.SnapshotId == snapshotId && log.CanUndo).ToList();
    }

    public static IReadOnlyList<OperationLog> UndoForSnapshot(IReadOnlyList<OperationLog> logs, Guid snapshotId)
    {
        return logs.Where(log => log.SnapshotId == snapshotId && log.CanUndo).ToList();
    }

    public static IReadOnlyList<OperationLog> UndoForBatch(IReadOnlyList<OperationLog> logs, Guid batchId)
    {
        return logs.Where(log => log.ExecutionBatchId == batchId && log.CanUndo).ToList();
    }

    public static IReadOnlyList<OperationLog> LatestRedo(IReadOnlyList<OperationLog> logs)
    {
        // Mirrors LatestUndo with CanRedo in place of CanUndo.
        var next = logs.FirstOrDefault(log => log.CanRedo);
        if (next is null) return Array.Empty<OperationLog>();

        if (next.ExecutionBatchId is { } batchId)
        {
            var batch = logs.Where(log => log.ExecutionBatchId == batchId && log.CanRedo).ToList();
            if (batch.Count > 0) return batch;
        }

        if (next.SnapshotId is not { } snapshotId) return [next];
        return logs.Where(log => log.SnapshotId == snapshotId && log.CanRedo).ToList();
    }

    public static List<OperationLog> TrimToCapacity(
        IReadOnlyList<OperationLog> newestFirst,
        int completedLimit = MaximumLoadedLogCount,
        int otherLimit = MaximumNonCompletedLogCount)
    {
        // Excess per category; zero or negative means that category already fits.
        var completedToRemove = newestFirst.Count(log => log.Outcome == OperationLogOutcome.Completed) - completedLimit;
        var otherToRemove = newestFirst.Count(log => log.Outcome != OperationLogOutcome.Completed) - otherLimit;
        if (completedToRemove <= 0 && otherToRemove <= 0) return newestFirst.ToList();

        var kept = new List<OperationLog>(newestFirst.Count);
        // Walking from the oldest end drops the oldest logs of each over-full category; with
        // completed limit 2 and other limit 1, newest-first C1, F1, C2, F2, C3 loses C3 and F2 and
        // keeps C1, F1, C2.
        for (var index = newestFirst.Count - 1; index >= 0; index--)
        {
            var log = newestFirst[index];
            if (log.Outcome == OperationLogOutcome.Completed)
            {
                if (completedToRemove > 0)
                {
                    completedToRemove--;
                    continue;
                }
            }
            else if (otherToRemove > 0)
            {
                otherToRemove--;
                continue;
            }

            kept.Add(log);
        }

        kept.Reverse();
        return kept;
    }

    public static OperationLog AfterUndo(OperationLog log, string restoredPath)
    {
        // SourcePath becomes the path the file was restored to, matching where the file now is.
        return log with { CanUndo = false, CanRedo = true, SourcePath = restoredPath };
    }

    public static OperationLog AfterRedo(OperationLog log, string restoredDestination)
    {
        // DestinationPath becomes where redo placed the file, which StepFor reads as the From path
        // of the next undo.
        return log with { CanUndo = true, CanRedo = false, DestinationPath = restoredDestination };
    }
}
