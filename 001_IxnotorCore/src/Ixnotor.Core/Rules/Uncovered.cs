using Ixnotor.Core.Files;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

/// <summary>Finds the files in a folder Ixnotor will leave exactly where they are, and how.</summary>
public static class Uncovered
{
    // A download in progress; moving it out from under the browser just breaks the transfer.
    public static readonly IReadOnlySet<string> TemporaryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "crdownload", "part", "download", "partial", "tmp", "icloud", "opdownload",
    };

    /// <summary>Only extensions, because several files usually share one and need only one rule.</summary>
    public static IReadOnlyList<UncoveredGroup> Build(
        IEnumerable<FileRecord> files, IEnumerable<OrganizationPlan> plans,
        IEnumerable<string> folders, IEnumerable<string>? ignored = null)
    {
        var targets = new HashSet<string>(folders.Select(WindowsPath.Normalize), WindowsPath.Comparer);
        var accounted = new HashSet<string>(
            plans.Select(plan => WindowsPath.Normalize(plan.SourcePath)), WindowsPath.Comparer);
        var skipped = new HashSet<string>(ignored ?? [], StringComparer.OrdinalIgnoreCase);

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (file.ProjectContext.IsInProject) continue;
            if (!targets.Contains(WindowsPath.GetDirectoryName(WindowsPath.Normalize(file.Path)))) continue;
            if (accounted.Contains(WindowsPath.Normalize(file.Path))) continue;

            var extension = file.Extension.ToLowerInvariant();
            if (TemporaryExtensions.Contains(extension) || skipped.Contains(extension)) continue;
            counts[extension] = counts.GetValueOrDefault(extension) + 1;
        }

        // A group without an extension can never say which rule would take it.
        return counts
            .Select(pair => new UncoveredGroup(pair.Key, pair.Value))
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Extension.Length == 0)
            .ThenBy(group => group.Extension, StringComparer.Ordinal)
            .ToList();
    }

    /// <returns>The rule that would pick this file: an enabled one first, then a disabled one.</returns>
    public static OrganizationRule? ExistingRule(string extension, IEnumerable<OrganizationRule> rules, RuleEngine engine)
    {
        var sample = Sample(extension);
        if (sample is null) return null;

        var matching = rules.Where(rule => engine.Matches(sample, rule)).ToList();
        return matching.FirstOrDefault(rule => rule.IsEnabled) ?? matching.FirstOrDefault();
    }

    public static RulePreset? PresetCovering(string extension, Func<RulePreset, OrganizationRule?> starter, RuleEngine engine)
    {
        var sample = Sample(extension);
        if (sample is null) return null;
        return PresetCatalog.TypePresets.FirstOrDefault(preset =>
        {
            var rule = starter(preset);
            return rule is not null && engine.Matches(sample, rule with { IsEnabled = true });
        });
    }

    /// <summary>The same shape the rules page's "File extension" choice creates, so the result looks hand-made.</summary>
    public static OrganizationRule RuleFor(string extension, string name) => new()
    {
        Name = name,
        ConditionKind = RuleConditionKind.FileExtension,
        ConditionValue = extension.ToLowerInvariant(),
        ActionKind = RuleActionKind.MoveToFolder,
        ActionValue = extension.ToUpperInvariant(),
        AllowsBackgroundExecution = false,
    };

    static FileRecord? Sample(string extension) => extension.Length == 0 ? null
        : FileRecord.At("C:\\sample\\sample." + extension, "C:\\sample", FileClassifier.Category(extension), 1, DateTimeOffset.UtcNow);
}
