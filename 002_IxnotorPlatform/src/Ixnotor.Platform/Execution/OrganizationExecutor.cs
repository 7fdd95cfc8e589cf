using System.IO.Compression;
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Files;

namespace Ixnotor.Platform.Execution;

public sealed class OrganizationExecutor
{
    private readonly IxnotorLanguage _language;
    private readonly TimeProvider _clock;

    public OrganizationExecutor(IxnotorLanguage language = IxnotorLanguage.SimplifiedChinese, TimeProvider? clock = null)
    {
        _language = language;
        _clock = clock ?? TimeProvider.System;
    }

    public static bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Executes a batch of plans one at a time and reports each result as soon as it lands.
    /// Streaming lets the caller record and persist every action while it happens: a batch that is
    /// cancelled halfway through, or one that dies with the process, then still leaves a history of
    /// exactly what was already moved — and the partial batch can be undone like any other one.
    /// </summary>
    public IReadOnlyList<OperationLog> Execute(
        IReadOnlyList<OrganizationPlan> plans, ConflictStrategy strategy,
        OperationExecutionOrigin origin, Guid batchId, Guid snapshotId,
        Action<OperationLog>? onItem = null, CancellationToken cancellationToken = default)
    {
        var logs = new List<OperationLog>();
        Exception? blockingError = null;
        // Conflicts between plans are settled up front against the disk as it is now. Apply still
        // re-checks each destination, because files can appear while the batch runs.
        foreach (var outcome in PlanConflictDetector.Resolve(plans, strategy, PathExists))
        {
            var plan = outcome.Plan;
            OperationLog log;
            // Once cancelled, every remaining plan is still logged as Interrupted rather than
            // dropped, so the history accounts for the whole batch.
            if (cancellationToken.IsCancellationRequested)
            {
                log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Interrupted, plan.DestinationPath);
            }
            else if (outcome.IsSkipped)
            {
                log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Skipped, plan.DestinationPath, outcome.Conflict?.LocalizedDetail(strategy, _language));
            }
            else if (plan.IsExecutionBlocked)
            {
                log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Skipped, plan.DestinationPath, plan.ExecutionBlockReason);
            }
            else if (blockingError is not null)
            {
                // A later action in a stop-on-error batch must not run once one already failed.
                log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Skipped, plan.DestinationPath, IxnotorLocalizer.Phrase("前序动作失败，未继续执行", _language));
            }
            else
            {
                try
                {
                    var landedAt = Apply(plan);
                    log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Completed, landedAt);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
                {
                    // Only the exception types listed above are recorded here. Any other exception
                    // ends the batch, with the earlier items already delivered through onItem.
                    blockingError = exception;
                    log = Log(plan, origin, batchId, snapshotId, OperationLogOutcome.Failed, plan.DestinationPath, exception.Message);
                }
            }

            logs.Add(log);
            // Called right after each item so the caller can persist it before the next action
            // touches the disk.
            onItem?.Invoke(log);
        }

        return logs;
    }

    private static string Apply(OrganizationPlan plan)
    {
        var source = plan.SourcePath;
        switch (plan.ActionKind)
        {
            case RuleActionKind.MoveToFolder:
            case RuleActionKind.RenameWithDate:
            case RuleActionKind.ArchiveToFolder:
            case RuleActionKind.RenameWithTemplate:
                RequireFile(source);
                // The landed path can differ from the planned one, so the log records the return
                // value, not plan.DestinationPath.
                var movedDestination = FreePath(plan.DestinationPath);
                Directory.CreateDirectory(WindowsPath.GetDirectoryName(movedDestination));
                // overwrite stays false: if something takes the free path after FreePath checked
                // it, this throws an IOException instead of replacing it.
                File.Move(source, movedDestination, overwrite: false);
                return movedDestination;
            case RuleActionKind.CopyToFolder:
                RequireFile(source);
                var copiedDestination = FreePath(plan.DestinationPath);
                Directory.CreateDirectory(WindowsPath.GetDirectoryName(copiedDestination));
                File.Copy(source, copiedDestination, overwrite: false);
                return copiedDestination;
            case RuleActionKind.CompressToArchive:
                RequireFile(source);
                var compressedDestination = FreePath(plan.DestinationPath);
                Directory.CreateDirectory(WindowsPath.GetDirectoryName(compressedDestination));
                // Create mode starts a new archive that holds only the source, stored under its
                // bare file name.
                using (var archive = ZipFile.Open(compressedDestination, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(source, WindowsPath.GetFileName(source), CompressionLevel.Optimal);
                }

                return compressedDestination;
            case RuleActionKind.MoveToTrash:
                // This checks PathExists rather than RequireFile, so a folder can be sent to the
                // recycle bin too.
                if (!PathExists(source)) throw new FileNotFoundException("The file is no longer there.", source);
                // The path inside the recycle bin is what gets logged, so an undo can find the
                // item there.
                return RecycleBin.Recycle(source).DataPath;
            case RuleActionKind.DeletePermanently:
                RequireFile(source);
                File.Delete(source);
                return source;
            // Tags are written by the session's tag book once the run is logged; the file itself stays.
            case RuleActionKind.AssignLocalTag:
                return source;
            case RuleActionKind.RunShellScript:
                // A NotSupportedException is caught in Execute, so this counts as a failure and
                // stops the rest of the batch.
                throw new NotSupportedException("PowerShell actions are not available in this version yet.");
            case RuleActionKind.RunAppleScript:
            case RuleActionKind.RunJavaScriptAutomation:
            case RuleActionKind.RunShortcut:
            default:
                throw new NotSupportedException("This action only exists on the Mac.");
        }
    }

    /// <summary>
    /// Reverses every completed action of a transaction in the order given. The outcome carries what
    /// was reversed <i>before</i> a failure as well as the failure itself: an undo that dies halfway
    /// still has to leave the history of what it did pointing at the right places.
    /// </summary>
    public static UndoOutcome Undo(IReadOnlyList<OperationLog> transaction)
    {
        var reversed = new List<(Guid OperationId, string LandedAt)>();
        foreach (var log in transaction)
        {
            try
            {
                reversed.Add((log.Id, UndoOne(log)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Stops at the first failure and leaves the later entries untouched. Other
                // exception types propagate, and the list of what was already reversed is lost
                // with them.
                return new UndoOutcome(reversed, exception);
            }
        }

        return new UndoOutcome(reversed, null);
    }

    private static string UndoOne(OperationLog log)
    {
        var step = UndoPlanner.StepFor(log);
        switch (step.Kind)
        {
            case UndoStepKind.MoveBack:
                RequireFile(step.From);
                // If the original spot has been taken since, the file comes back under a new free
                // name, and that name is returned.
                var restoredPath = FreePath(step.To);
                Directory.CreateDirectory(WindowsPath.GetDirectoryName(restoredPath));
                File.Move(step.From, restoredPath, overwrite: false);
                return restoredPath;
            case UndoStepKind.RestoreFromRecycleBin:
                return RecycleBin.Restore(step.From, step.To);
            case UndoStepKind.RecycleCopy:
                RequireFile(step.From);
                RecycleBin.Recycle(step.From);
                // The copy goes to the recycle bin, but the logged location is step.To.
                return step.To;
            default:
                // Other step kinds change nothing on disk.
                return step.To;
        }
    }

    /// <summary>
    /// The history entry for one executed plan: the batch it belongs to, what was the subject,
    /// and where it ended up.
    /// </summary>
    private OperationLog Log(OrganizationPlan plan, OperationExecutionOrigin origin, Guid batchId, Guid snapshotId, OperationLogOutcome outcome, string destination, string? error = null) => new()
    {
        CreatedAt = _clock.GetUtcNow(),
        SourcePath = plan.SourcePath,
        DestinationPath = destination,
        Summary = plan.Note,
        CanUndo = outcome == OperationLogOutcome.Completed && UndoPlanner.IsReversible(plan.ActionKind),
        SnapshotId = outcome == OperationLogOutcome.Completed ? snapshotId : null,
        ExecutionBatchId = batchId,
        RuleId = plan.Rule?.Id,
        RuleName = plan.Rule?.Name,
        ActionKind = plan.ActionKind,
        ActionValue = plan.ActionValue,
        ExecutionOrigin = origin,
        ByteSize = plan.File.ByteSize,
        Outcome = outcome,
        ErrorMessage = error,
    };

    private static void RequireFile(string path)
    {
        // FileNotFoundException is an IOException, so a missing source is caught by both Execute
        // and Undo rather than escaping.
        if (!File.Exists(path)) throw new FileNotFoundException("The file is no longer there.", path);
    }

    /// <summary>
    /// The path an action may place its product at. A product never replaces something already
    /// there; <see cref="PlanConflictDetector.UniqueDestination"/> picks a free one the same way a
    /// pair of colliding rule targets would be separated.
    /// </summary>
    private static string FreePath(string path)
        => PathExists(path) ? PlanConflictDetector.UniqueDestination(path, new HashSet<string>(), PathExists) : path;
}
