using System.Text.RegularExpressions;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Rules;

namespace Ixnotor.Core.History;

/// <summary>
/// Builders for the short prose notes shown in UI language: destination and file-name fragments for audit
/// notes, and changelog headlines.
/// </summary>
public static partial class NoteText
{
    /// <summary>
    /// Strips bold markers and backticks; the enclosed words stay.
    /// </summary>
    [GeneratedRegex(@"\*\*|__|`")]
    private static partial Regex Markup();

    /// <summary>
    /// Countable destination phrase for an audit note, e.g. <c>"2 → Photos, 1 → Docs"</c>. Only files that were
    /// moved into a real destination count; recycled and unclassified moves are left out, and <c>null</c> is
    /// returned when nothing qualifies. Groups are the moved files' parent folder names, ordered by how many
    /// files each received.
    /// </summary>
    public static string? DestinationSummary(IEnumerable<OperationLog> logs, IxnotorLanguage language)
    {
        // Parent folder names of the real destinations, in the order they were first seen.
        List<string> order = [];
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (OperationLog log in logs)
        {
            // Diagnostic records (CanUndo false), unsuccessful attempts and recycle-bin moves
            // never count.
            if (log.Outcome != OperationLogOutcome.Completed || !log.CanUndo || IsInRecycleBin(log.DestinationPath))
            {
                continue;
            }

            string parent = ParentName(log.DestinationPath);
            if (parent.Length == 0)
            {
                continue;
            }

            // Must come before the increment, which adds the key and would hide the first
            // sighting.
            if (!counts.ContainsKey(parent))
            {
                order.Add(parent);
            }

            counts[parent] = counts.GetValueOrDefault(parent) + 1;
        }

        if (order.Count == 0)
        {
            return null;
        }

        // Busiest folders first; ties keep the order the files were moved in.
        List<string> folders = order
            .Select((folder, index) => (folder, index))
            .OrderByDescending(entry => counts[entry.folder])
            .ThenBy(entry => entry.index)
            .Select(entry => entry.folder)
            .ToList();
        string joiner = IxnotorLocalizer.Resolve(language) switch
        {
            IxnotorLanguage.SimplifiedChinese => "，",
            IxnotorLanguage.Japanese => "、",
            _ => ", ",
        };
        // E.g. Photos 3, Docs 1, Music 1 gives "3 → Photos, 1 → Docs, …"; the ellipsis is joined
        // like any other part.
        List<string> parts = folders.Take(2).Select(folder => $"{counts[folder]} → {folder}").ToList();
        if (folders.Count > 2)
        {
            parts.Add("…");
        }

        return string.Join(joiner, parts);
    }

    /// <summary>
    /// Human list of completed source file names for history notes and revert confirmations. Nothing count
    /// dependent: at most two quoted names, then an ellipsis. <c>null</c> when nothing completed.
    /// </summary>
    public static string? NameSummary(IEnumerable<OperationLog> logs, IxnotorLanguage language)
    {
        // Trailing separators are trimmed first, so "C:\a\Old\" yields "Old". Unlike
        // DestinationSummary, non-undoable and recycle-bin moves are kept.
        List<string> names = logs.Where(log => log.Outcome == OperationLogOutcome.Completed)
            .Select(log => log.SourcePath.TrimEnd('\\', '/').Split('\\', '/')[^1])
            .Where(name => name.Length > 0)
            .ToList();
        if (names.Count == 0)
        {
            return null;
        }

        // CJK fullwidth brackets instead of straight quotes for Chinese and Japanese; lists there use "、".
        bool cjk = IxnotorLocalizer.Resolve(language) is IxnotorLanguage.SimplifiedChinese or IxnotorLanguage.Japanese;
        List<string> quoted = names.Take(2).Select(name => cjk ? $"「{name}」" : $"“{name}”").ToList();
        string summary = string.Join(cjk ? "、" : ", ", quoted);
        // Three names give "“a”, “b”, …" but "「a」、「b」…", with no separator before the CJK
        // ellipsis.
        return names.Count <= 2 ? summary : summary + (cjk ? "…" : ", …");
    }

    /// <summary>
    /// True when the path is inside the recycle bin — either the virtual folder itself or anything under
    /// `$Recycle.Bin`.
    /// </summary>
    public static bool IsInRecycleBin(string path) =>
        path.StartsWith(RuleEngine.RecycleBinFolder, StringComparison.OrdinalIgnoreCase)
        || path.Replace('/', '\\').Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Headline of a rendered changelog entry at a sentence boundary — the first list item of the localized
    /// block, at its first colon.
    /// </summary>
    public static string? ReleaseHeadline(string markdown, IxnotorLanguage language)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return null;
        }

        // Only the first "\n---" splits, and it must begin a line; with no delimiter every
        // language reads the whole text.
        string[] parts = markdown.Split("\n---", 2, StringSplitOptions.None);
        // The Simplified Chinese block comes first, before the delimiter.
        string block = IxnotorLocalizer.Resolve(language) == IxnotorLanguage.SimplifiedChinese || parts.Length == 1 ? parts[0] : parts[1];
        // Lines are trimmed, so an indented bullet also counts.
        string? first = block.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("- ", StringComparison.Ordinal));
        if (first is null)
        {
            return null;
        }

        string text = Markup().Replace(first[2..], "").Trim();
        // The colon may come before or after a full stop; cut at whichever ends the headline first.
        int colon = text.IndexOfAny([':', '：', '。']);
        if (colon >= 0)
        {
            text = text[..colon];
        }

        // Requiring a space after the period keeps "v2.0" intact; "Faster scans. Also fixes X"
        // gives "Faster scans".
        int period = text.IndexOf(". ", StringComparison.Ordinal);
        if (period >= 0)
        {
            text = text[..period];
        }

        // Null when the cuts leave nothing, e.g. "- : details".
        var trimmed = text.Trim().TrimEnd('.', '。');
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Name of a path's parent folder (the second-to-last path segment).
    /// </summary>
    private static string ParentName(string path)
    {
        // "D:\Sorted\Photos\a.jpg" gives "Photos"; a single segment gives "", which
        // DestinationSummary skips.
        var segments = path.TrimEnd('\\', '/').Split('\\', '/');
        return segments.Length < 2 ? "" : segments[^2];
    }
}
