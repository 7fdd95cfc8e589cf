/*
 * Builds a plain-text diagnostics report from an Input record that the caller fills in. Text
 * writes its sections in a fixed order (header, license, settings, folders, rules, exclusions,
 * recent operations, crash logs) into one StringBuilder. Folder paths, operation errors and crash
 * entries go through a local redaction that swaps the home directory for "~"; all other fields are
 * written as given. Operations are capped at OperationLimit, keeping the first entries in the
 * order the caller supplied.
 */
namespace Ixnotor.Core.Support;

using System.Text;

public static class DiagnosticsReport
{
    public sealed record Folder(string Path, bool IsEnabled, bool TidiesInBackground);

    public sealed record Rule(
        string Name,
        bool IsEnabled,
        IReadOnlyList<string> Conditions,
        IReadOnlyList<string> Actions,
        bool AllowsBackgroundExecution,
        bool IncludesSubfolders,
        string? PresetId);

    public sealed record Operation(
        DateTimeOffset At,
        string Outcome,
        string Origin,
        string Action,
        string? RuleName,
        string Extension,
        string? Error);

    public sealed record Input(
        DateTimeOffset GeneratedAt,
        string AppVersion,
        string System,
        string Language,
        bool PreviousSessionEndedUncleanly,
        string License,
        string Trial,
        IReadOnlyList<(string Setting, string Value)> Settings,
        IReadOnlyList<Folder> Folders,
        IReadOnlyList<Rule> Rules,
        IReadOnlyList<(string Area, int Count)> Exclusions,
        IReadOnlyList<Operation> Operations,
        IReadOnlyList<string> RecentCrashes,
        string HomeDirectory);

    /// <summary>
    /// With 120 operations supplied, only the first 50 are printed and the heading reads "last 50";
    /// with 10 it reads "last 10".
    /// </summary>
    public const int OperationLimit = 50;

    public static string Text(Input input)
    {
        var text = new StringBuilder();
        // Always ends lines with '\n', so the report's line endings don't depend on
        // Environment.NewLine.
        void line(string value = "") => text.Append(value).Append('\n');
        // The "zzz" specifier adds the UTC offset, such as +02:00; a null date prints "never".
        string Stamp(DateTimeOffset? date) => date?.ToString("yyyy-MM-ddTHH:mm:sszzz") ?? "never";

        // The length check matters because string.Replace throws on an empty search value.
        // Matching ignores case, so with home "C:\Home" the value "c:\home\docs" becomes "~\docs".
        string Redact(string value) =>
            input.HomeDirectory.Length > 0 &&
            value.Contains(input.HomeDirectory, StringComparison.OrdinalIgnoreCase)
                ? value.Replace(input.HomeDirectory, "~", StringComparison.OrdinalIgnoreCase)
                : value;

        line("Ixnotor diagnostics");
        line("Generated: " + Stamp(input.GeneratedAt));
        line("App: " + input.AppVersion);
        line("Windows: " + input.System);
        line("Language: " + input.Language);
        line("Previous session ended uncleanly: " + (input.PreviousSessionEndedUncleanly ? "yes" : "no"));
        line();
        line("License: " + input.License);
        line("Trial: " + input.Trial);
        line();

        line("Settings");
        foreach (var (setting, value) in input.Settings) line("  " + setting + ": " + value);
        line();

        line($"Folders ({input.Folders.Count})");
        foreach (var folder in input.Folders)
            line($"  {Redact(folder.Path)}  enabled {(folder.IsEnabled ? "yes" : "no")}, " +
                 $"background {(folder.TidiesInBackground ? "yes" : "no")}");
        line();

        var enabledRules = input.Rules.Count(rule => rule.IsEnabled);
        line($"Rules ({input.Rules.Count}, {enabledRules} enabled)");
        foreach (var rule in input.Rules)
        {
            var tags = new List<string>();
            // Tags appear only for states other than the defaults, so an enabled rule that allows
            // background runs, skips subfolders and has no preset prints as its bare name.
            if (!rule.IsEnabled) tags.Add("off");
            if (!rule.AllowsBackgroundExecution) tags.Add("manual only");
            if (rule.IncludesSubfolders) tags.Add("subfolders");
            if (rule.PresetId is { } preset) tags.Add("preset " + preset);
            line("  " + rule.Name + (tags.Count > 0 ? " [" + string.Join(", ", tags) + "]" : ""));
            // Conditions are joined with " + " and actions with ", ".
            line("    when " + string.Join(" + ", rule.Conditions) + " → " + string.Join(", ", rule.Actions));
        }
        line();

        line("Exclusions");
        // Only this section prints "none" when empty; empty settings or folders leave just the
        // heading.
        if (input.Exclusions.Count == 0) line("  none");
        foreach (var (area, count) in input.Exclusions) line($"  {area}: {count}");
        line();

        var operations = input.Operations.Take(OperationLimit).ToList();
        line($"Recent operations (last {operations.Count})");
        if (operations.Count == 0) line("  none");
        foreach (var operation in operations)
        {
            // A null rule name drops the " · name" part.
            var rule = operation.RuleName is { } name ? " · " + name : "";
            // The extension is expected without a leading dot, since one is added here; an empty
            // one prints "(no extension)".
            var extension = operation.Extension.Length == 0 ? "(no extension)" : "." + operation.Extension;
            line($"  {Stamp(operation.At)}  {operation.Outcome}  {operation.Origin}  {operation.Action}{rule}  {extension}");
            // The error line is written only when the error is non-null and non-empty.
            if (operation.Error is { Length: > 0 } error) line("    error: " + Redact(error));
        }
        line();

        line($"Recent crash logs ({input.RecentCrashes.Count})");
        // Crash entries are not capped, unlike operations.
        foreach (var crash in input.RecentCrashes) line("  " + Redact(crash));

        return text.ToString();
    }
}
