using System.Text.Json;
using Ixnotor.Core.Files;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.History;

/// <summary>
/// The named local tags the app applies and remembers per file, keyed by path: every later
/// operation logged on a file moves its tags along, and an undo follows the move.
/// </summary>
public sealed class LocalTagBook
{
    // Insertion order preserved: tags list in the order they were applied.
    private readonly Dictionary<string, List<string>> _tagsByPath = new(WindowsPath.Comparer);

    public IReadOnlyDictionary<string, IReadOnlyList<string>> Snapshot()
        => _tagsByPath.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)[.. pair.Value],
            WindowsPath.Comparer);

    public IReadOnlyList<string> TagsOf(string path)
        => _tagsByPath.TryGetValue(WindowsPath.Normalize(path), out var tags)
            ? [.. tags]
            : [];

    public void Assign(string path, string tag)
    {
        tag = tag.Trim();
        if (tag.Length == 0) return;
        var key = WindowsPath.Normalize(path);
        if (!_tagsByPath.TryGetValue(key, out var tags))
            _tagsByPath[key] = tags = [];
        // Case-insensitive, so assigning "urgent" after "Urgent" keeps the first spelling and its
        // position.
        if (!tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            tags.Add(tag);
    }

    public void Remove(string path, string tag)
    {
        var key = WindowsPath.Normalize(path);
        if (!_tagsByPath.TryGetValue(key, out var tags)) return;
        // A path whose last tag comes off loses its entry entirely, so Snapshot and ToJson never
        // show empty lists.
        tags.RemoveAll(existing => string.Equals(existing, tag.Trim(), StringComparison.OrdinalIgnoreCase));
        if (tags.Count == 0)
            _tagsByPath.Remove(key);
    }

    public void Move(string from, string to)
    {
        var oldKey = WindowsPath.Normalize(from);
        var newKey = WindowsPath.Normalize(to);
        // Tags go through Assign, so they merge after any tags already at the destination and
        // case-insensitive duplicates drop out.
        if (WindowsPath.AreEqual(oldKey, newKey) || !_tagsByPath.Remove(oldKey, out var tags))
            return;
        foreach (var tag in tags) Assign(newKey, tag);
    }

    public void Forget(string path) => _tagsByPath.Remove(WindowsPath.Normalize(path));

    /// <summary>
    /// Settle a run's finished logs into the book: an assigned tag rides along (ActionValue
    /// carries the tag name the doer applied), a move or rename re-keys, a permanent delete
    /// forgets, and anything else leaves it as is.
    /// </summary>
    public void ApplyRun(IEnumerable<OperationLog> logs)
    {
        // Only completed logs move tags here; ApplyUndo does no such filtering and trusts its
        // caller's list.
        foreach (var log in logs.Where(log => log.Outcome == OperationLogOutcome.Completed))
        {
            if (log.ActionKind == RuleActionKind.AssignLocalTag)
                Assign(log.SourcePath, TagOf(log));
            else if (MovesTheFile(log.ActionKind))
                Move(log.SourcePath, log.DestinationPath);
            else if (log.ActionKind == RuleActionKind.DeletePermanently)
                Forget(log.SourcePath);
        }
    }

    /// <summary>The undo's mirror: assigned tags come off, pulled-back moves re-key.</summary>
    public void ApplyUndo(IEnumerable<(OperationLog Log, string ResultingPath)> undone)
    {
        foreach (var (log, resultingPath) in undone)
        {
            if (log.ActionKind == RuleActionKind.AssignLocalTag)
                Remove(log.SourcePath, TagOf(log));
            else if (MovesTheFile(log.ActionKind))
                Move(log.DestinationPath, resultingPath);
        }
    }

    private static string TagOf(OperationLog log)
        => string.IsNullOrWhiteSpace(log.ActionValue) ? log.RuleName ?? "" : log.ActionValue!;

    private static bool MovesTheFile(RuleActionKind kind) => kind is RuleActionKind.MoveToFolder
        or RuleActionKind.ArchiveToFolder
        or RuleActionKind.RenameWithDate
        or RuleActionKind.RenameWithTemplate
        or RuleActionKind.MoveToTrash;

    public string ToJson() => JsonSerializer.Serialize(
        _tagsByPath,
        new JsonSerializerOptions { WriteIndented = true });

    public static LocalTagBook FromJson(string? json)
    {
        var book = new LocalTagBook();
        if (string.IsNullOrWhiteSpace(json)) return book;
        try
        {
            // Entries are replayed through Assign so keys are normalized and tags trimmed and
            // deduplicated; keys differing only by case merge into one.
            foreach (var (path, tags) in JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json)
                     ?? [])
                foreach (var tag in tags)
                    book.Assign(path, tag);
        }
        catch (JsonException)
        {
            // An unreadable tags file should not keep the app from starting.
        }
        return book;
    }
}
