/*
 * Holds the fixed catalog of preset rules and maps a user's rule list onto it by PresetId.
 * SetPreset works on a copy: it toggles an installed preset rule or inserts a starter rule so that
 * preset rules stay in catalog order. CustomRules picks out the rules the catalog does not own.
 */
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

/// <summary>
/// A ready-made rule that can be switched on or off.
/// </summary>
public sealed record RulePreset(string Id, string TitleSource, string MatchSource, string Icon);

public static class PresetCatalog
{
    /// <summary>
    /// The type presets in catalog order, followed by the desktop preset.
    /// </summary>
    public static IReadOnlyList<RulePreset> DisplayOrder
    {
        // Builds a new list on every read, moving the desktop preset from the head of All to the
        // end.
        get
        {
            var list = new List<RulePreset>();
            list.AddRange(All.Where(preset => preset.Id != DesktopByDateId));
            list.AddRange(All.Where(preset => preset.Id == DesktopByDateId));
            return list;
        }
    }

    public static IReadOnlyList<RulePreset> TypePresets
    {
        get
        {
            return All.Where(preset => preset.Id != DesktopByDateId).ToList();
        }
    }

    /// <summary>
    /// Linear scan that returns the first rule whose PresetId equals the given id, or -1 when none
    /// does.
    /// </summary>
    public static int IndexOfRule(IReadOnlyList<OrganizationRule> rules, string presetId)
    {
        for (var index = 0; index < rules.Count; index++)
        {
            if (rules[index].PresetId == presetId)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A rule counts as custom when it has no preset id or one that All does not list.
    /// </summary>
    public static IReadOnlyList<OrganizationRule> CustomRules(IReadOnlyList<OrganizationRule> rules) =>
        [.. rules.Where(rule => rule.PresetId is null || All.All(preset => preset.Id != rule.PresetId))];

    /// <summary>
    /// Switches one preset on or off: an installed rule that carries it is toggled; otherwise, when switching on, the starter rule is inserted in catalog order.
    /// </summary>
    public static IReadOnlyList<OrganizationRule> SetPreset(IReadOnlyList<OrganizationRule> rules, string presetId, bool enabled, Func<OrganizationRule> starter)
    {
        var list = rules.ToList();
        var index = IndexOfRule(list, presetId);
        if (index >= 0)
        {
            list[index] = list[index] with { IsEnabled = enabled };
            return list;
        }

        // The starter factory runs only when enabling a preset that has no rule yet; if it yields
        // null, the list comes back unchanged.
        if (!enabled || starter() is not { } starterRule)
        {
            return list;
        }

        var position = All.ToList().FindIndex(item => item.Id == presetId);
        // Inserts before the first rule whose preset sits later in All; rules without a catalog
        // preset score -1 and never qualify. Example: enabling pdfs (position 3) in [screenshots,
        // custom, archives] finds archives at 5 and inserts at index 2.
        var insertAt = list.FindIndex(other => All.ToList().FindIndex(item => item.Id == other.PresetId) > position);
        list.Insert(insertAt < 0 ? list.Count : insertAt, starterRule with { IsEnabled = true, PresetId = presetId });
        return list;
    }

    public const string DesktopByDateId = "desktopByDate";

    public static readonly IReadOnlyList<RulePreset> All =
    [
        new RulePreset(DesktopByDateId, "桌面按日期归档", "桌面上的文件，按放到桌面的日期和类型", "calendar"),
        new RulePreset("screenshots", "截图归入图片", "系统和常用工具的截图", "screenshot"),
        new RulePreset("recordings", "屏幕录制归入视频", "系统和录屏软件的屏幕录制", "player-record"),
        new RulePreset("pdfs", "PDF 归入文档", "PDF 文件", "file-type-pdf"),
        new RulePreset("installers", "安装包归档", "dmg、pkg、exe、apk 等安装包", "package"),
        new RulePreset("archives", "压缩包集中归档", "zip、rar 等压缩包", "archive"),
        new RulePreset("documents", "办公文档归入文档", "docx、xlsx、pptx、csv、txt、md 等办公文档", "file-text"),
        new RulePreset("images", "其他图片归入图片", "不是截图的图片（png、jpg、heic 等）", "photo"),
        new RulePreset("media", "音频与视频归入影音", "mp4、mov、mp3、wav 等音频和视频", "movie"),
    ];
}
