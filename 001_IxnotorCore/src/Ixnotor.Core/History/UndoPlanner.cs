/*
 * Maps a logged rule action to the step that reverses it, moving from the path where the result
 * sits back to the source, and flags which action kinds are reversible.
 */
using Ixnotor.Core.Models;

namespace Ixnotor.Core.History;

public sealed record UndoStep(UndoStepKind Kind, string From, string To);

public static class UndoPlanner
{
    public static UndoStep StepFor(OperationLog log)
    {
        // Copies are recycled at the destination rather than moved back; tag assignment happens in
        // place, so both paths are the source.
        return log.ActionKind switch
        {
            RuleActionKind.CompressToArchive or RuleActionKind.CopyToFolder =>
                new UndoStep(UndoStepKind.RecycleCopy, log.DestinationPath, log.SourcePath),
            RuleActionKind.MoveToTrash =>
                new UndoStep(UndoStepKind.RestoreFromRecycleBin, log.DestinationPath, log.SourcePath),
            RuleActionKind.MoveToFolder or RuleActionKind.ArchiveToFolder or RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate =>
                new UndoStep(UndoStepKind.MoveBack, log.DestinationPath, log.SourcePath),
            RuleActionKind.AssignLocalTag =>
                new UndoStep(UndoStepKind.RemoveLocalTag, log.SourcePath, log.SourcePath),
            _ => new UndoStep(UndoStepKind.None, log.SourcePath, log.SourcePath)
        };
    }

    public static bool IsReversible(RuleActionKind kind)
    {
        // Only these two kinds return false, whatever StepFor maps them to.
        return kind is not (RuleActionKind.DeletePermanently or RuleActionKind.AssignFinderTag);
    }
}
