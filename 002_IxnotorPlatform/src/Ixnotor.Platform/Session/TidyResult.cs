/*
 * Holds one tidy run's batch and snapshot ids, its operation logs and elapsed time.
 */
using System;
using System.Collections.Generic;
using Ixnotor.Core.History;

namespace Ixnotor.Platform.Session;

public sealed record TidyResult(
    Guid BatchId,
    Guid SnapshotId,
    IReadOnlyList<OperationLog> Logs,
    TimeSpan Duration)
{
    /// <summary>
    /// Recomputed from Logs on each access rather than stored.
    /// </summary>
    public OperationLogOutcomeCounts Counts => OperationLogOutcomeCounts.Of(Logs);
}
