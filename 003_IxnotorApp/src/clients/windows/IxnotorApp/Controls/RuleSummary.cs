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
    public static string Raw(RuleConditionKind kind) => RawValueEnumConverter<RuleConditionKind>.Raw(kind);
    public static string Raw(RuleActionKind kind) => RawValueEnumConverter<RuleActionKind>.Raw(kind);
    public static string Raw(ExclusionKind kind) => RawValueEnumConverter<ExclusionKind>.Raw(kind);
    public static string Raw(RuleConflictStrategy strategy) => RawValueEnumConverter<RuleConflictStrategy>.Raw(strategy);

    public static string Natural(OrganizationRule rule)
    {
        var conditionCount = rule.AdditionalConditions.Count
            + rule.ConditionGroups.Sum(group => group.Conditions.Count);

        var subject = PrimaryCondition(rule);
        if (conditionCount > 0) subject = L.F("%@，另有 %d 个条件", subject, conditionCount);

        var verb = PrimaryAction(rule);
        if (rule.ActionSteps.Count > 0) verb = L.F("%@，再执行 %d 个动作", verb, rule.ActionSteps.Count);

        return L.F("当%@时，%@；%@", subject, verb, L.P(Raw(rule.ConflictStrategy)));
    }

    private static string PrimaryCondition(OrganizationRule rule)
    {
        var raw = rule.ConditionValue.Trim();
        if (rule.ConditionKind == RuleConditionKind.FileTypeIs)
        {
            raw = string.Join(", ", raw.Split(new[] { ',', '，', ';', '；', '|' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(item => L.P(item)));
        }

        var value = raw.Length == 0 ? L.P("未填写") : raw;
        var name = L.P(Raw(rule.ConditionKind));
        var desc = rule.ConditionKind switch
        {
            RuleConditionKind.ExtensionIs or RuleConditionKind.FilenameExact
                or RuleConditionKind.FileTypeIs or RuleConditionKind.FileFormIs
                or RuleConditionKind.FileHasTag or RuleConditionKind.FileHasFinderTag
                => L.F("%@是“%@”", name, value),
            RuleConditionKind.FilenameContains or RuleConditionKind.FilePathContains
                or RuleConditionKind.FileContentContains => L.F("%@包含“%@”", name, value),
            RuleConditionKind.FilenameBeginsWith => L.F("文件名以“%@”开头", value),
            RuleConditionKind.FilenameEndsWith => L.F("文件名以“%@”结尾", value),
            RuleConditionKind.FilenameMatchesRegex => L.F("文件名匹配“%@”", value),
            RuleConditionKind.FileSizeMBGreaterThan => L.F("大小超过 %@ MB", value),
            RuleConditionKind.FileSizeMBLessThan => L.F("大小小于 %@ MB", value),
            RuleConditionKind.FileModifiedWithinDays => L.F("最近 %@ 天内修改", value),
            RuleConditionKind.FileNotModifiedWithinDays => L.F("超过 %@ 天未修改", value),
            RuleConditionKind.FileCreatedWithinDays => L.F("最近 %@ 天内创建", value),
            RuleConditionKind.FileCreatedOlderThanDays => L.F("%@ 天前创建", value),
            _ => L.P("重复文件"),
        };
        return rule.IsConditionNegated ? L.F("不满足：%@", desc) : desc;
    }

    private static string PrimaryAction(OrganizationRule rule)
    {
        var value = rule.ActionValue.Trim();
        var name = L.P(Raw(rule.ActionKind));
        return TakesValue(rule.ActionKind) && value.Length > 0
            ? L.F("%@“%@”", name, value)
            : name;
    }

    public static bool TakesValue(RuleActionKind kind) => kind switch
    {
        RuleActionKind.RenameWithDate or RuleActionKind.MoveToTrash or RuleActionKind.PermanentlyDelete => false,
        _ => true,
    };

    // Actions whose value is a folder: NFolderField's 选择 button and its
    // inline existence check.
    public static bool PicksFolder(RuleActionKind kind) => kind switch
    {
        RuleActionKind.MoveToFolder or RuleActionKind.CopyToFolder or RuleActionKind.ArchiveFiles
            or RuleActionKind.CompressZip => true,
        _ => false,
    };

    // What the Windows editor offers: kinds the engine supports on Windows,
    // minus shell scripts, which the editor does not offer. Kinds Windows
    // cannot run at all are listed through Unsupported.
    public static bool Offered(RuleConditionKind kind) => RuleKindSupport.IsSupportedOnWindows(kind);
    public static bool Offered(RuleActionKind kind) =>
        RuleKindSupport.IsSupportedOnWindows(kind) && kind != RuleActionKind.RunShellScript;

    public static IReadOnlyList<string> Unsupported(OrganizationRule rule) =>
        rule.AllConditionKinds.Where(kind => !RuleKindSupport.IsSupportedOnWindows(kind)).Select(kind => L.P(Raw(kind)))
            .Concat(rule.AllActionKinds.Where(kind => !RuleKindSupport.IsSupportedOnWindows(kind)).Select(kind => L.P(Raw(kind))))
            .Distinct().ToList();

    // Parameter-field prompts, matching the macOS editor's placeholder
    // examples.
    public static string Placeholder(ExclusionKind kind) => L.P(kind switch
    {
        ExclusionKind.AnyFile => "例如 dmg, zip, tmp",
        ExclusionKind.FilenameExact => "例如 .DS_Store, cache, temp",
        _ => "完整目录路径，例如 /Users/me/Archive",
    });

    public static string Placeholder(RuleActionKind kind) => L.P(kind switch
    {
        RuleActionKind.MoveToFolder => "目标文件夹，例如 文档/PDF",
        RuleActionKind.CopyToFolder => "复制到文件夹，例如 备份/图片",
        RuleActionKind.ArchiveFiles => "归档文件夹，留空使用“归档”",
        RuleActionKind.RenameWithDate => "按日期重命名，无需额外参数",
        RuleActionKind.RenameFile => "模板，例如 {date}-{name}.{ext}",
        RuleActionKind.CompressZip => "压缩包保存文件夹，留空使用 归档/压缩包",
        RuleActionKind.MoveToTrash => "无需参数，执行时放入系统废纸篓",
        RuleActionKind.PermanentlyDelete => "无需参数，执行时永久删除",
        RuleActionKind.TagWith => "标签名称，例如 待复查",
        RuleActionKind.SetFinderTagV2 => "Finder 标签名称，例如 截图",
        RuleActionKind.RunShellScript => "Shell 命令，可使用 $IXNOTOR_FILE_PATH",
        RuleActionKind.RunAppleScript => "AppleScript，可使用 on run argv",
        RuleActionKind.RunJavaScript => "JXA 脚本，可使用 function run(argv)",
        _ => "快捷指令名称或标识符",
    });

    public static string Placeholder(RuleConditionKind kind) => L.P(kind switch
    {
        RuleConditionKind.ExtensionIs => "例如 pdf, docx, md",
        RuleConditionKind.FilenameExact => "例如 Ixnotor 整理报告.pdf",
        RuleConditionKind.FilenameContains => "例如 截图, 发票, 合同",
        RuleConditionKind.FilenameBeginsWith => "例如 Screenshot, IMG_, 屏幕录制",
        RuleConditionKind.FilenameEndsWith => "例如 final.pdf, @2x.png, backup",
        RuleConditionKind.FilenameMatchesRegex => "每行或逗号分隔一个正则，例如 ^IMG_.*",
        RuleConditionKind.FileSizeMBGreaterThan or RuleConditionKind.FileSizeMBLessThan => "文件大小（MB）",
        RuleConditionKind.FileTypeIs => "例如 图片, 文档",
        RuleConditionKind.FileFormIs => "例如 CleanShot X, Shottr, 系统截图",
        RuleConditionKind.FileHasTag => "例如 待复查, 重要, 已归档",
        RuleConditionKind.FileHasFinderTag => "例如 Red, Work, 客户",
        RuleConditionKind.FileModifiedWithinDays => "最近多少天",
        RuleConditionKind.FileNotModifiedWithinDays => "超过多少天未修改",
        RuleConditionKind.FileCreatedWithinDays => "最近多少天创建",
        RuleConditionKind.FileCreatedOlderThanDays => "创建超过多少天",
        RuleConditionKind.FilePathContains => "例如 Downloads, Desktop, 客户资料",
        RuleConditionKind.FileContentContains => "例如 合同编号, invoice, TODO",
        _ => "无需填写，命中重复文件检测结果",
    });

    public static string Positive(RuleConditionKind kind) => kind switch
    {
        RuleConditionKind.ExtensionIs or RuleConditionKind.FilenameExact or RuleConditionKind.FileTypeIs
            or RuleConditionKind.FileFormIs or RuleConditionKind.FileHasTag or RuleConditionKind.FileHasFinderTag => "IS",
        RuleConditionKind.FilenameContains or RuleConditionKind.FilePathContains
            or RuleConditionKind.FileContentContains => "CONTAINS",
        RuleConditionKind.FilenameBeginsWith => "BEGINS WITH",
        RuleConditionKind.FilenameEndsWith => "ENDS WITH",
        RuleConditionKind.FilenameMatchesRegex => "MATCHES",
        RuleConditionKind.FileSizeMBGreaterThan => "IS GREATER THAN",
        RuleConditionKind.FileSizeMBLessThan => "IS LESS THAN",
        RuleConditionKind.FileModifiedWithinDays or RuleConditionKind.FileCreatedWithinDays => "IS WITHIN",
        RuleConditionKind.FileNotModifiedWithinDays or RuleConditionKind.FileCreatedOlderThanDays => "IS MORE THAN",
        _ => "IS",
    };

    public static string Negative(RuleConditionKind kind) => kind switch
    {
        RuleConditionKind.ExtensionIs or RuleConditionKind.FilenameExact or RuleConditionKind.FileTypeIs
            or RuleConditionKind.FileFormIs or RuleConditionKind.FileHasTag or RuleConditionKind.FileHasFinderTag => "IS NOT",
        RuleConditionKind.FilenameContains or RuleConditionKind.FilePathContains
            or RuleConditionKind.FileContentContains => "DOES NOT CONTAIN",
        RuleConditionKind.FilenameBeginsWith => "DOES NOT BEGIN WITH",
        RuleConditionKind.FilenameEndsWith => "DOES NOT END WITH",
        RuleConditionKind.FilenameMatchesRegex => "DOES NOT MATCH",
        RuleConditionKind.FileSizeMBGreaterThan => "IS NOT GREATER THAN",
        RuleConditionKind.FileSizeMBLessThan => "IS NOT LESS THAN",
        RuleConditionKind.FileModifiedWithinDays or RuleConditionKind.FileCreatedWithinDays => "IS NOT WITHIN",
        RuleConditionKind.FileNotModifiedWithinDays or RuleConditionKind.FileCreatedOlderThanDays => "IS NOT MORE THAN",
        _ => "IS NOT",
    };
}
