/*
 * Natural builds the rule list's sentence from PrimaryCondition and PrimaryAction, adding counts
 * of extra conditions and extra action steps and the conflict strategy's displayed name. Every
 * display name comes from a kind's raw string, taken through the Raw overloads and passed to L.P.
 * TakesValue and PicksFolder sort action kinds for the editor. Offered and Unsupported both
 * consult RuleKindSupport, to fill the editor's pickers and to name kinds a rule uses that Windows
 * cannot run. Positive and Negative pair each condition kind with a comparison label, and no state
 * is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using Ixnotor.Core;
using Ixnotor.Core.Models;

// Turns a rule into the single sentence the rule list shows, and holds the
// rule editor's display strings, parameter placeholders and comparison
// labels.
namespace Ixnotor.App.Controls;

public static class RuleSummary
{
    /// <summary>
    /// Each overload hands back the enum's raw string; the rest of the class passes that string to
    /// L.P rather than showing the enum name.
    /// </summary>
    public static string Raw(RuleConditionKind kind) => RawValueEnumConverter<RuleConditionKind>.Raw(kind);
    public static string Raw(RuleActionKind kind) => RawValueEnumConverter<RuleActionKind>.Raw(kind);
    public static string Raw(ExclusionKind kind) => RawValueEnumConverter<ExclusionKind>.Raw(kind);
    public static string Raw(RuleConflictStrategy strategy) => RawValueEnumConverter<RuleConflictStrategy>.Raw(strategy);

    public static string Natural(OrganizationRule rule)
    {
        // Only conditions beyond the primary one are counted, namely AdditionalConditions plus
        // every group's Conditions; for example, one additional condition and groups of 2 and 0
        // give 3.
        var conditionCount = rule.AdditionalConditions.Count
            + rule.ConditionGroups.Sum(group => group.Conditions.Count);

        var subject = PrimaryCondition(rule);
        // With no extra conditions the count is 0 and the subject stays the bare primary
        // condition, with no suffix.
        if (conditionCount > 0) subject = L.F("%@，另有 %d 个条件", subject, conditionCount);

        var verb = PrimaryAction(rule);
        // ActionSteps holds the steps beyond ActionKind, so a rule with only its primary action
        // gets no suffix.
        if (rule.ActionSteps.Count > 0) verb = L.F("%@，再执行 %d 个动作", verb, rule.ActionSteps.Count);

        // The third slot, after the semicolon, carries the conflict strategy's raw name passed
        // through L.P.
        return L.F("当%@时，%@；%@", subject, verb, L.P(Raw(rule.ConflictStrategy)));
    }

    private static string PrimaryCondition(OrganizationRule rule)
    {
        // Trimming lets a whitespace-only value count as empty in the check on value below.
        var raw = rule.ConditionValue.Trim();
        if (rule.ConditionKind == RuleConditionKind.Category)
        {
            // Category values are split on ASCII and full-width commas and semicolons and on
            // pipes, then trimmed, with empty pieces dropped; each piece goes through L.P and the
            // pieces are rejoined with ", ". For example, " a ; ;b" becomes L.P("a") + ", " +
            // L.P("b").
            raw = string.Join(", ", raw.Split(new[] { ',', '，', ';', '；', '|' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(item => L.P(item)));
        }

        // A value that is blank after trimming, or a category made only of separators, shows the
        // L.P placeholder instead of empty quotes.
        var value = raw.Length == 0 ? L.P("未填写") : raw;
        var name = L.P(Raw(rule.ConditionKind));
        // Each arm picks a phrase pattern for its kind. The first two groups embed the kind's
        // displayed name, while the name- and size-based kinds use fixed wording. The default arm
        // covers any kind without an arm and ignores the value.
        var desc = rule.ConditionKind switch
        {
            RuleConditionKind.FileExtension or RuleConditionKind.NameEquals
                or RuleConditionKind.Category or RuleConditionKind.SourceApplication
                or RuleConditionKind.LocalTag or RuleConditionKind.FinderTag
                => L.F("%@是“%@”", name, value),
            RuleConditionKind.NameContains or RuleConditionKind.FolderPathContains
                or RuleConditionKind.ContentContains => L.F("%@包含“%@”", name, value),
            RuleConditionKind.NameBeginsWith => L.F("文件名以“%@”开头", value),
            RuleConditionKind.NameEndsWith => L.F("文件名以“%@”结尾", value),
            RuleConditionKind.NameMatchesRegex => L.F("文件名匹配“%@”", value),
            RuleConditionKind.LargerThanMB => L.F("大小超过 %@ MB", value),
            RuleConditionKind.SmallerThanMB => L.F("大小小于 %@ MB", value),
            RuleConditionKind.ModifiedWithinDays => L.F("最近 %@ 天内修改", value),
            RuleConditionKind.ModifiedBeforeDays => L.F("超过 %@ 天未修改", value),
            RuleConditionKind.CreatedWithinDays => L.F("最近 %@ 天内创建", value),
            RuleConditionKind.CreatedBeforeDays => L.F("%@ 天前创建", value),
            _ => L.P("重复文件"),
        };
        // Negation wraps the whole description in a prefix instead of changing its verb, unlike
        // the paired labels in Negative.
        return rule.IsConditionNegated ? L.F("不满足：%@", desc) : desc;
    }

    private static string PrimaryAction(OrganizationRule rule)
    {
        var value = rule.ActionValue.Trim();
        var name = L.P(Raw(rule.ActionKind));
        // The value shows only when the kind takes one and is non-blank, so a leftover value on a
        // valueless kind such as MoveToTrash stays hidden.
        return TakesValue(rule.ActionKind) && value.Length > 0
            ? L.F("%@“%@”", name, value)
            : name;
    }

    /// <summary>
    /// Only these three kinds take no value; any action kind not listed here returns true.
    /// </summary>
    public static bool TakesValue(RuleActionKind kind) => kind switch
    {
        RuleActionKind.RenameWithDate or RuleActionKind.MoveToTrash or RuleActionKind.DeletePermanently => false,
        _ => true,
    };

    // Actions whose value is a folder: the rule editor's 选择 button and its
    // inline existence check.
    public static bool PicksFolder(RuleActionKind kind) => kind switch
    {
        RuleActionKind.MoveToFolder or RuleActionKind.CopyToFolder or RuleActionKind.ArchiveToFolder
            or RuleActionKind.CompressToArchive => true,
        _ => false,
    };

    // What the Windows editor offers: kinds the engine supports on Windows,
    // minus shell scripts, which the editor does not offer. Kinds Windows
    // cannot run at all are listed through Unsupported.
    public static bool Offered(RuleConditionKind kind) => RuleKindSupport.IsSupportedOnWindows(kind);
    /// <summary>
    /// RunShellScript is kept out of the picker even when RuleKindSupport reports it as supported.
    /// </summary>
    public static bool Offered(RuleActionKind kind) =>
        RuleKindSupport.IsSupportedOnWindows(kind) && kind != RuleActionKind.RunShellScript;

    /// <summary>
    /// Condition and action kinds are checked together, and the names are deduplicated as displayed
    /// strings, so a kind used twice is listed once. The result is an empty list when every kind
    /// passes the Windows check. RunShellScript is not listed here, since this uses the support
    /// check alone.
    /// </summary>
    public static IReadOnlyList<string> Unsupported(OrganizationRule rule) =>
        rule.AllConditionKinds.Where(kind => !RuleKindSupport.IsSupportedOnWindows(kind)).Select(kind => L.P(Raw(kind)))
            .Concat(rule.AllActionKinds.Where(kind => !RuleKindSupport.IsSupportedOnWindows(kind)).Select(kind => L.P(Raw(kind))))
            .Distinct().ToList();

    // Parameter-field prompts, matching the macOS editor's placeholder
    // examples.
    public static string Placeholder(ExclusionKind kind) => L.P(kind switch
    {
        ExclusionKind.FileExtension => "例如 dmg, zip, tmp",
        ExclusionKind.NameContains => "例如 .DS_Store, cache, temp",
        _ => "完整目录路径，例如 /Users/me/Archive",
    });

    /// <summary>
    /// Any action kind without its own arm falls to the default prompt.
    /// </summary>
    public static string Placeholder(RuleActionKind kind) => L.P(kind switch
    {
        RuleActionKind.MoveToFolder => "目标文件夹，例如 文档/PDF",
        RuleActionKind.CopyToFolder => "复制到文件夹，例如 备份/图片",
        RuleActionKind.ArchiveToFolder => "归档文件夹，留空使用“归档”",
        RuleActionKind.RenameWithDate => "按日期重命名，无需额外参数",
        RuleActionKind.RenameWithTemplate => "模板，例如 {date}-{name}.{ext}",
        RuleActionKind.CompressToArchive => "压缩包保存文件夹，留空使用 归档/压缩包",
        RuleActionKind.MoveToTrash => "无需参数，执行时放入系统废纸篓",
        RuleActionKind.DeletePermanently => "无需参数，执行时永久删除",
        RuleActionKind.AssignLocalTag => "标签名称，例如 待复查",
        RuleActionKind.AssignFinderTag => "Finder 标签名称，例如 截图",
        RuleActionKind.RunShellScript => "Shell 命令，可使用 $IXNOTOR_FILE_PATH",
        RuleActionKind.RunAppleScript => "AppleScript，可使用 on run argv",
        RuleActionKind.RunJavaScriptAutomation => "JXA 脚本，可使用 function run(argv)",
        _ => "快捷指令名称或标识符",
    });

    /// <summary>
    /// Both size kinds share one prompt; any condition kind without an arm gets the default prompt,
    /// which says no input is needed.
    /// </summary>
    public static string Placeholder(RuleConditionKind kind) => L.P(kind switch
    {
        RuleConditionKind.FileExtension => "例如 pdf, docx, md",
        RuleConditionKind.NameEquals => "例如 Ixnotor 整理报告.pdf",
        RuleConditionKind.NameContains => "例如 截图, 发票, 合同",
        RuleConditionKind.NameBeginsWith => "例如 Screenshot, IMG_, 屏幕录制",
        RuleConditionKind.NameEndsWith => "例如 final.pdf, @2x.png, backup",
        RuleConditionKind.NameMatchesRegex => "每行或逗号分隔一个正则，例如 ^IMG_.*",
        RuleConditionKind.LargerThanMB or RuleConditionKind.SmallerThanMB => "文件大小（MB）",
        RuleConditionKind.Category => "例如 图片, 文档",
        RuleConditionKind.SourceApplication => "例如 CleanShot X, Shottr, 系统截图",
        RuleConditionKind.LocalTag => "例如 待复查, 重要, 已归档",
        RuleConditionKind.FinderTag => "例如 Red, Work, 客户",
        RuleConditionKind.ModifiedWithinDays => "最近多少天",
        RuleConditionKind.ModifiedBeforeDays => "超过多少天未修改",
        RuleConditionKind.CreatedWithinDays => "最近多少天创建",
        RuleConditionKind.CreatedBeforeDays => "创建超过多少天",
        RuleConditionKind.FolderPathContains => "例如 Downloads, Desktop, 客户资料",
        RuleConditionKind.ContentContains => "例如 合同编号, invoice, TODO",
        _ => "无需填写，命中重复文件检测结果",
    });

    /// <summary>
    /// The labels are fixed English returned without L.P, unlike the other strings here. Any kind
    /// without an arm reads "IS".
    /// </summary>
    public static string Positive(RuleConditionKind kind) => kind switch
    {
        RuleConditionKind.FileExtension or RuleConditionKind.NameEquals or RuleConditionKind.Category
            or RuleConditionKind.SourceApplication or RuleConditionKind.LocalTag or RuleConditionKind.FinderTag => "IS",
        RuleConditionKind.NameContains or RuleConditionKind.FolderPathContains
            or RuleConditionKind.ContentContains => "CONTAINS",
        RuleConditionKind.NameBeginsWith => "BEGINS WITH",
        RuleConditionKind.NameEndsWith => "ENDS WITH",
        RuleConditionKind.NameMatchesRegex => "MATCHES",
        RuleConditionKind.LargerThanMB => "IS GREATER THAN",
        RuleConditionKind.SmallerThanMB => "IS LESS THAN",
        RuleConditionKind.ModifiedWithinDays or RuleConditionKind.CreatedWithinDays => "IS WITHIN",
        RuleConditionKind.ModifiedBeforeDays or RuleConditionKind.CreatedBeforeDays => "IS MORE THAN",
        _ => "IS",
    };

    /// <summary>
    /// Each arm mirrors the matching arm in Positive, so a new kind must be added to both to keep
    /// its pair of labels in step.
    /// </summary>
    public static string Negative(RuleConditionKind kind) => kind switch
    {
        RuleConditionKind.FileExtension or RuleConditionKind.NameEquals or RuleConditionKind.Category
            or RuleConditionKind.SourceApplication or RuleConditionKind.LocalTag or RuleConditionKind.FinderTag => "IS NOT",
        RuleConditionKind.NameContains or RuleConditionKind.FolderPathContains
            or RuleConditionKind.ContentContains => "DOES NOT CONTAIN",
        RuleConditionKind.NameBeginsWith => "DOES NOT BEGIN WITH",
        RuleConditionKind.NameEndsWith => "DOES NOT END WITH",
        RuleConditionKind.NameMatchesRegex => "DOES NOT MATCH",
        RuleConditionKind.LargerThanMB => "IS NOT GREATER THAN",
        RuleConditionKind.SmallerThanMB => "IS NOT LESS THAN",
        RuleConditionKind.ModifiedWithinDays or RuleConditionKind.CreatedWithinDays => "IS NOT WITHIN",
        RuleConditionKind.ModifiedBeforeDays or RuleConditionKind.CreatedBeforeDays => "IS NOT MORE THAN",
        _ => "IS NOT",
    };
}
