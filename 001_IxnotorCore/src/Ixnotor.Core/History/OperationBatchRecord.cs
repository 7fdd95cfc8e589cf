/*
 * Holds an init-only record of one operation batch's status and per-outcome counts, and derives
 * its closing status from completed and failed counts and interrupt or abort flags.
 */
namespace Ixnotor.Core.History;

public sealed record OperationBatchRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public Guid? SnapshotId { get; init; }

    public OperationExecutionOrigin Origin { get; init; }

    public OperationBatchStatus Status { get; init; }

    public required int TotalCount { get; init; }

    public int CompletedCount { get; init; }

    public int FailedCount { get; init; }

    public int SkippedCount { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Skipped items are not subtracted, and the result is clamped at zero: total 10, completed 6,
    /// failed 2 gives 2.
    /// </summary>
    public int UnexecutedCount => Math.Max(0, TotalCount - CompletedCount - FailedCount);

    public static OperationBatchStatus FinalStatus(
        int completed, int failed, bool interrupted = false, bool aborted = false)
    {
        // Interruption outranks everything; an abort with no failures still falls through, so
        // completed 3 gives PartialFailed and completed 0 gives Failed.
        if (interrupted) return OperationBatchStatus.Interrupted;
        if (!aborted && failed <= 0) return OperationBatchStatus.Completed;
        return completed > 0 ? OperationBatchStatus.PartialFailed : OperationBatchStatus.Failed;
    }
}
