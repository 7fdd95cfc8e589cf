using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Xunit;
using static Ixnotor.Core.Models.RuleActionKind;

namespace Ixnotor.Tests.Core;

// Logs are shaped the way OrganizationExecutor records them; history is newest first, as the ledger loads it.
public class HistoryTests
{
    private static readonly DateTimeOffset Noon = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// SnapshotId mirrors the batch id, so every batch has a snapshot unless a test clears it.
    /// </summary>
    private static OperationLog Done(string from, string to, Guid? batch = null, RuleActionKind kind = MoveToFolder, DateTimeOffset? at = null) => new()
    {
        SourcePath = from,
        DestinationPath = to,
        ActionKind = kind,
        ExecutionBatchId = batch,
        SnapshotId = batch,
        CreatedAt = at ?? Noon,
        Outcome = OperationLogOutcome.Completed,
    };

    [Fact]
    public void The_latest_batch_is_undone_as_one_and_the_history_shows_it()
    {
        Guid older = Guid.NewGuid(), newer = Guid.NewGuid();
        // Newest first. The newer batch holds one completed and one failed log; the failed one
        // cannot be undone and has no snapshot.
        List<OperationLog> history =
        [
            Done(@"C:\D\c.png", @"C:\D\Pictures\c.png", newer),
            Done(@"C:\D\d.pdf", @"C:\D\Docs\d.pdf", newer) with { Outcome = OperationLogOutcome.Failed, CanUndo = false, SnapshotId = null },
            Done(@"C:\D\a.pdf", @"C:\D\Docs\a.pdf", older, at: Noon.AddDays(-1)),
            Done(@"C:\D\b.pdf", @"C:\D\Docs\b.pdf", older, at: Noon.AddDays(-1)),
        ];

        var undo = UndoTransactions.LatestUndo(history);
        // Only the completed log of the newest batch is undone; the failed log and the older batch
        // are left out.
        Assert.Equal([history[0].Id], undo.Select(log => log.Id));
        var batches = HistoryBatch.Build(history, undo);
        // Tuples are (completed, failed, canUndo, isUndone). Only the latest batch is offered for
        // undo.
        Assert.Equal([(1, 1, true, false), (2, 0, false, false)],
            batches.Select(batch => (batch.CompletedCount, batch.FailedCount, batch.CanUndo, batch.IsUndone)));
        // Destinations lists folder names once each: two files into Docs give just "Docs".
        Assert.Equal(["Docs"], batches[1].Destinations);
        // Two batches a day apart under UTC fall into two day groups.
        Assert.Equal(2, HistoryBatch.GroupedByDay(batches, TimeZoneInfo.Utc).Count);

        var step = UndoPlanner.StepFor(undo[0]);
        // The log is marked undone at step.To, the path the file went back to.
        history[0] = UndoTransactions.AfterUndo(history[0], step.To);
        var after = HistoryBatch.Build(history, UndoTransactions.LatestUndo(history));
        // After the undo, the newer batch shows as undone, and the older batch becomes the one to
        // undo.
        Assert.Equal([(false, true), (true, false)], after.Select(batch => (batch.CanUndo, batch.IsUndone)));

        // A batch without a snapshot is undone as one, and redone as one.
        Guid unsnapped = Guid.NewGuid();
        List<OperationLog> undone =
        [
            UndoTransactions.AfterUndo(Done(@"C:\D\e.pdf", @"C:\D\Docs\e.pdf", unsnapped) with { SnapshotId = null }, @"C:\D\e.pdf"),
            UndoTransactions.AfterUndo(Done(@"C:\D\f.pdf", @"C:\D\Docs\f.pdf", unsnapped) with { SnapshotId = null }, @"C:\D\f.pdf"),
        ];
        // Without a snapshot, redo still returns both logs of the batch together.
        Assert.Equal(undone.Select(log => log.Id), UndoTransactions.LatestRedo(undone).Select(log => log.Id));
    }

    [Theory]
    [InlineData(MoveToFolder, UndoStepKind.MoveBack, true)]
    [InlineData(RenameWithTemplate, UndoStepKind.MoveBack, true)]
    [InlineData(MoveToTrash, UndoStepKind.RestoreFromRecycleBin, true)]
    [InlineData(CopyToFolder, UndoStepKind.RecycleCopy, true)]
    [InlineData(AssignLocalTag, UndoStepKind.RemoveLocalTag, false)]
    public void Undo_step_takes_the_result_back_to_the_source(RuleActionKind kind, UndoStepKind expected, bool fromDestination)
    {
        var step = UndoPlanner.StepFor(Done(@"C:\D\a.pdf", @"C:\D\Docs\a.pdf", kind: kind));

        // A move, rename, trash or copy is undone from the destination; a local tag never moved
        // the file, so both ends are the source.
        Assert.Equal((expected, fromDestination ? @"C:\D\Docs\a.pdf" : @"C:\D\a.pdf", @"C:\D\a.pdf"), (step.Kind, step.From, step.To));
    }

    [Fact]
    public void Notes_say_where_files_went_and_which_files_they_were()
    {
        List<OperationLog> logs =
        [
            Done(@"C:\D\a.pdf", @"C:\D\Docs\a.pdf"),
            Done(@"C:\D\b.pdf", @"C:\D\Docs\b.pdf"),
            Done(@"C:\D\c.png", @"C:\D\Pictures\c.png"),
            Done(@"C:\D\d.tmp", @"shell:RecycleBinFolder\d.tmp", kind: MoveToTrash),
            Done(@"C:\D\e.pdf", @"C:\D\Docs\e.pdf") with { Outcome = OperationLogOutcome.Failed },
        ];

        // The failed log and the recycle-bin move are left out; the rest are counted per folder.
        Assert.Equal("2 → Docs, 1 → Pictures", NoteText.DestinationSummary(logs, IxnotorLanguage.English));
        // Only two names are listed, then an ellipsis; Chinese uses corner brackets and 、 instead.
        Assert.Equal("“a.pdf”, “b.pdf”, …", NoteText.NameSummary(logs, IxnotorLanguage.English));
        Assert.Equal("「a.pdf」、「b.pdf」…", NoteText.NameSummary(logs, IxnotorLanguage.SimplifiedChinese));
        // For English the part after --- is read, and its first bullet gives the bold text before
        // the colon.
        Assert.Equal("Faster scans", NoteText.ReleaseHeadline("- 扫描更快：索引可复用。\n---\n- **Faster scans**: the index is reused.", IxnotorLanguage.English));
    }

    [Fact]
    public void Local_tags_follow_their_file_and_feed_the_tag_condition()
    {
        var tagged = Done(@"C:\D\invoice.pdf", @"C:\D\invoice.pdf", kind: AssignLocalTag) with { ActionValue = "Finance" };
        var moved = Done(@"C:\D\invoice.pdf", @"C:\D\Docs\invoice.pdf");
        var book = LocalTagBook.FromJson(null);
        // Tagged first, then moved: the tag must follow the file to its new path.
        book.ApplyRun([tagged, moved]);

        book = LocalTagBook.FromJson(book.ToJson());
        // Path lookup ignores case.
        Assert.Equal(["Finance"], book.TagsOf(@"c:\d\docs\INVOICE.pdf"));
        Assert.Empty(book.TagsOf(@"C:\D\invoice.pdf"));
        var byTag = new OrganizationRule { Name = "Money", ConditionKind = RuleConditionKind.LocalTag, ConditionValue = "finance", ActionKind = MoveToFolder, ActionValue = "Money" };
        // The condition "finance" matches the tag "Finance".
        Assert.True(new RuleEngine(tagNamesByPath: book.Snapshot()).Matches(FileRecord.At(@"C:\D\Docs\invoice.pdf", @"C:\D\Docs", FileCategory.Documents), byTag));

        // Undo runs in reverse order: move back first, then untag, which leaves the book empty.
        book.ApplyUndo([(moved, @"C:\D\invoice.pdf"), (tagged, @"C:\D\invoice.pdf")]);
        Assert.Empty(book.Snapshot());
    }
}
