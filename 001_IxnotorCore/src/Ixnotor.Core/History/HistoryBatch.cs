/*
 * Turns a flat list of operation logs into history batches, each key taken from the execution
 * batch id, else the snapshot id, else the log's own id, with batches ordered by their first log.
 * For each batch it counts completed and failed logs, picks up to three destination folder names,
 * and works out whether the batch is undone or can be undone. GroupedByDay then buckets batches by
 * calendar day in a time zone, newest first, and Summary builds the localized one-line
 * description.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
namespace Ixnotor.Core.History;

/// <summary>
/// 一批同时发生的整理动作，用于把旧日志展示成好懂的“操作历史”。
/// </summary>
public sealed record HistoryBatch(
    string Id,
    DateTimeOffset Date,
    OperationExecutionOrigin Origin,
    IReadOnlyList<OperationLog> Logs,
    int CompletedCount,
    int FailedCount,
    IReadOnlyList<string> Destinations,
    bool IsUndone,
    bool CanUndo)
{
    /// <summary>
    /// latestUndo supplies the log ids that make a batch undoable; any batch holding at least one
    /// of them gets CanUndo.
    /// </summary>
    public static IReadOnlyList<HistoryBatch> Build(
        IReadOnlyList<OperationLog> logs,
        IReadOnlyList<OperationLog> latestUndo)
    {
        var undoIds = latestUndo.Select(log => log.Id).ToHashSet();
        // Records keys in first-seen order so the result follows the input order without relying
        // on dictionary enumeration order.
        var orderedKeys = new List<string>();
        var members = new Dictionary<string, List<OperationLog>>();

        foreach (var log in logs)
        {
            // The prefixes keep ids from different sources apart, so a batch id and a snapshot id
            // with the same text form separate groups.
            var key = log.ExecutionBatchId is { } batchId ? $"batch:{batchId}"
                : log.SnapshotId is { } snapshotId ? $"snapshot:{snapshotId}"
                : $"log:{log.Id}";
            if (!members.TryGetValue(key, out var group))
            {
                members[key] = group = [];
                orderedKeys.Add(key);
            }

            group.Add(log);
        }

        return orderedKeys
            .Select(key =>
            {
                var group = members[key];
                var succeeded = group.Where(log => log.Outcome == OperationLogOutcome.Completed).ToList();
                // The batch date is its latest log time, not its first.
                var date = group.Max(log => log.CreatedAt);
                var origin = group[0].ExecutionOrigin;
                var completedCount = succeeded.Count;
                // Logs with other outcomes count as neither, which is what lets Summary hit its
                // zero-and-zero case.
                var failedCount = group.Count(log => log.Outcome == OperationLogOutcome.Failed);
                var destinations = TopDestinations(succeeded);
                // A batch counts as undone only if it has successes, none can still be undone and
                // at least one can be redone.
                var isUndone = succeeded.Count > 0
                    && succeeded.All(log => !log.CanUndo)
                    && succeeded.Any(log => log.CanRedo);
                return new HistoryBatch(
                    key,
                    date,
                    origin,
                    group,
                    completedCount,
                    failedCount,
                    destinations,
                    isUndone,
                    group.Any(log => undoIds.Contains(log.Id)));
            })
            .ToList();
    }

    public static IReadOnlyList<(DateOnly Date, IReadOnlyList<HistoryBatch> Batches)> GroupedByDay(
        IEnumerable<HistoryBatch> batches,
        TimeZoneInfo? zone = null)
    {
        var timeZone = zone ?? TimeZoneInfo.Local;
        // Sorting before GroupBy keeps both the day groups and the batches inside them newest
        // first, since GroupBy keeps first-appearance order.
        return batches
            .OrderByDescending(batch => batch.Date)
            .GroupBy(batch => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(batch.Date, timeZone).DateTime))
            .Select(group => (group.Key, (IReadOnlyList<HistoryBatch>)group.ToList()))
            .ToList();
    }

    /// <summary>
    /// False for a batch with no completions, even if all its logs target the trash.
    /// </summary>
    public bool IsTrash => CompletedCount > 0
        && Logs.Where(log => log.Outcome == OperationLogOutcome.Completed)
            .All(log => log.ActionKind == RuleActionKind.MoveToTrash);

    public string Summary(IxnotorLanguage language)
    {
        var background = Origin == OperationExecutionOrigin.Background;
        // Trash wording is used only with no failures; a trash batch with failures falls through
        // to the general messages.
        if (IsTrash && FailedCount == 0)
        {
            return IxnotorLocalizer.Format("放进废纸篓 %d 项", language, CompletedCount);
        }

        // For example 5 completed and 2 failed in the foreground picks the two-count message
        // filled with 5 and 2.
        return (CompletedCount, FailedCount) switch
        {
            (0, 0) => IxnotorLocalizer.Format("跳过了 %d 个文件", language, Logs.Count),
            (0, _) => IxnotorLocalizer.Format("%d 个文件整理失败", language, FailedCount),
            var pair when pair.FailedCount == 0 => IxnotorLocalizer.Format(
                background ? "后台整理了 %d 个文件" : "整理了 %d 个文件",
                language,
                CompletedCount),
            _ => IxnotorLocalizer.Format(
                background ? "后台整理了 %d 个文件，%d 个失败" : "整理了 %d 个文件，%d 个失败",
                language,
                CompletedCount,
                FailedCount),
        };
    }

    private static IReadOnlyList<string> TopDestinations(IReadOnlyList<OperationLog> logs)
    {
        // Folder names are compared with the WindowsPath comparer, and each keeps the index where
        // it first appeared.
        var counts = new Dictionary<string, (int Count, int FirstIndex)>(WindowsPath.Comparer);
        for (var index = 0; index < logs.Count; index += 1)
        {
            var directory = WindowsPath.GetDirectoryName(logs[index].DestinationPath);
            // Recycle-bin destinations get an empty name so the check below drops them.
            var name = NoteText.IsInRecycleBin(logs[index].DestinationPath)
                ? ""
                : WindowsPath.GetFileName(directory);
            if (name.Length == 0)
            {
                continue;
            }
            counts[name] = counts.TryGetValue(name, out var value)
                ? (value.Count + 1, value.FirstIndex)
                : (1, index);
        }

        // Destination folders A, B, A, C, D count A twice and the rest once, and ties go by first
        // index, giving A, B, C.
        return counts
            .OrderByDescending(pair => pair.Value.Count)
            .ThenBy(pair => pair.Value.FirstIndex)
            .Take(3)
            .Select(pair => pair.Key)
            .ToList();
    }
}
