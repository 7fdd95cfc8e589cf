using Ixnotor.Core.Models;

namespace Ixnotor.Core.History;

/// <summary>
/// Ixnotor-level audit entry for one move attempt.
/// </summary>
public sealed record OperationLog
{
    /// <summary>
    /// Stable identifier of this audit entry.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// When the entry was recorded.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Path the item was moved from.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Path the item was requested to move to when the attempt started.
    /// </summary>
    public required string DestinationPath { get; init; }

    /// <summary>
    /// Plain-text note describing the audit event.
    /// </summary>
    public string Summary { get; init; } = "";

    /// <summary>
    /// True only for operations that modified data. Diagnostic records keep this false.
    /// </summary>
    public bool CanUndo { get; init; } = true;

    /// <summary>
    /// Whether the operation can be redone.
    /// </summary>
    public bool CanRedo { get; init; }

    /// <summary>
    /// Snapshot captured before this move. Null when no snapshot was recorded.
    /// </summary>
    public Guid? SnapshotId { get; init; }

    /// <summary>
    /// Execution batch this move belongs to, which lets a run of moves be stepped backwards or forwards as a unit.
    /// </summary>
    public Guid? ExecutionBatchId { get; init; }

    /// <summary>
    /// Stable identity of the rule this move applied; null when none was recorded.
    /// </summary>
    public Guid? RuleId { get; init; }

    /// <summary>
    /// Name of the rule that produced this move, captured when it was recorded so the history keeps the attribution
    /// after the rule is edited or removed.
    /// </summary>
    public string? RuleName { get; init; }

    /// <summary>
    /// Action of the rule that produced this move.
    /// </summary>
    public RuleActionKind ActionKind { get; init; }

    /// <summary>
    /// Value of the rule action that produced this move.
    /// </summary>
    public string? ActionValue { get; init; }

    /// <summary>
    /// How the move was applied.
    /// </summary>
    public OperationExecutionOrigin ExecutionOrigin { get; init; }

    /// <summary>
    /// File size in bytes, captured when the move ran. Null when the source could not be
    /// sized — distinct from a known zero-byte file.
    /// </summary>
    public long? ByteSize { get; init; }

    /// <summary>
    /// Completed, failed, skipped, or interrupted attempt outcome.
    /// </summary>
    public OperationLogOutcome Outcome { get; init; } = OperationLogOutcome.Completed;

    /// <summary>
    /// Human-readable failure detail for diagnostic entries.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Completed, failed, skipped and interrupted counts of audited move attempts. Derived, never persisted.
/// </summary>
public sealed record OperationLogOutcomeCounts(
    int Completed = 0,
    int Failed = 0,
    int Skipped = 0,
    int Interrupted = 0)
{
    /// <summary>
    /// Every recorded attempt, whatever its outcome.
    /// </summary>
    public int Total => Completed + Failed + Skipped + Interrupted;

    /// <summary>
    /// Counts of the given move records.
    /// </summary>
    public static OperationLogOutcomeCounts Of(IEnumerable<OperationLog> logs)
    {
        // Counts start at zero, so an empty sequence yields all zeros and a Total of 0.
        var completed = 0;
        var failed = 0;
        var skipped = 0;
        var interrupted = 0;
        // The input is enumerated once, which also suits a lazy query or a one-shot stream.
        foreach (OperationLog record in logs)
        {
            // Each record adds to at most one count; any Outcome value outside these four is
            // ignored, so Total can be lower than the number of records.
            switch (record.Outcome)
            {
                // E.g. two completed records and one failed record give Completed 2, Failed 1,
                // Total 3.
                case OperationLogOutcome.Completed: completed++; break;
                case OperationLogOutcome.Failed: failed++; break;
                case OperationLogOutcome.Skipped: skipped++; break;
                case OperationLogOutcome.Interrupted: interrupted++; break;
            }
        }

        // Arguments follow the positional order Completed, Failed, Skipped, Interrupted; all are
        // int, so swapping two would still compile but mislabel the counts.
        return new OperationLogOutcomeCounts(completed, failed, skipped, interrupted);
    }
}
