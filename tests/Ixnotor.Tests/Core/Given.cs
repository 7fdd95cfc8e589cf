using Ixnotor.Core.Files;
using Ixnotor.Core.Models;

namespace Ixnotor.Tests.Core;

/// <summary>Short builders for the files and rules the Core tests feed in.</summary>
internal static class Given
{
    public const string Downloads = @"C:\Users\me\Downloads";

    /// <summary>A scanned file in a watched folder; a name may carry a subfolder (<c>sub\a.pdf</c>).</summary>
    public static FileRecord File(string name, string folder = Downloads, DateTimeOffset? modified = null) =>
        FileRecord.At(folder + "\\" + name, folder, FileClassifier.Category(WindowsPath.GetExtension(name)), 1024, modified);

    /// <summary>
    /// Sets only the primary condition and action; every other field keeps its default.
    /// </summary>
    public static OrganizationRule Rule(RuleConditionKind when, string value, RuleActionKind action, string target, string name = "rule") => new()
    {
        Name = name,
        ConditionKind = when,
        ConditionValue = value,
        ActionKind = action,
        ActionValue = target,
    };
}
