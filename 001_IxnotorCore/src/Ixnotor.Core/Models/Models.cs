/*
 * Enums that make up custom classification rules: what a condition tests, what an action does,
 * what an exclusion matches, how conditions combine, file categories, which actions may run in the
 * background, and whether matching goes on after a hit. Each one is serialized through
 * RawValueEnumConverter with its RawValue text as the JSON literal, so that text, and not the
 * member name, is what saved rules contain.
 */
using System.Text.Json.Serialization;

namespace Ixnotor.Core.Models;

/// <summary>自定义分类规则的条件种类（key 稳定，name 是展示字符串）。</summary>
[JsonConverter(typeof(RawValueEnumConverter<RuleConditionKind>))]
public enum RuleConditionKind
{
    [RawValue("扩展名")] FileExtension,
    [RawValue("名称等于")] NameEquals,
    [RawValue("名称包含")] NameContains,
    [RawValue("名称开头")] NameBeginsWith,
    [RawValue("名称结尾")] NameEndsWith,
    [RawValue("名称匹配正则")] NameMatchesRegex,
    [RawValue("大于 MB")] LargerThanMB,
    [RawValue("小于 MB")] SmallerThanMB,
    [RawValue("文件类别")] Category,
    [RawValue("来源应用")] SourceApplication,
    [RawValue("本地标签")] LocalTag,
    [RawValue("Finder 标签")] FinderTag,
    [RawValue("最近修改天数")] ModifiedWithinDays,
    [RawValue("超过未修改天数")] ModifiedBeforeDays,
    [RawValue("最近创建天数")] CreatedWithinDays,
    [RawValue("超过创建天数")] CreatedBeforeDays,
    [RawValue("所在路径包含")] FolderPathContains,
    [RawValue("内容包含")] ContentContains,
    [RawValue("重复文件")] IsDuplicateFile
}

/// <summary>自定义分类规则的动作种类（key 稳定，name 是展示字符串）。</summary>
[JsonConverter(typeof(RawValueEnumConverter<RuleActionKind>))]
public enum RuleActionKind
{
    [RawValue("移动到文件夹")] MoveToFolder,
    [RawValue("复制到文件夹")] CopyToFolder,
    [RawValue("归档到文件夹")] ArchiveToFolder,
    [RawValue("按日期重命名")] RenameWithDate,
    [RawValue("按模板重命名")] RenameWithTemplate,
    /// <summary>
    /// The display text names ZIP, while the member name speaks only of an archive.
    /// </summary>
    [RawValue("压缩为 ZIP")] CompressToArchive,
    [RawValue("放入废纸篓")] MoveToTrash,
    [RawValue("永久删除")] DeletePermanently,
    [RawValue("添加本地标签")] AssignLocalTag,
    [RawValue("添加 Finder 标签")] AssignFinderTag,
    [RawValue("运行 Shell 脚本")] RunShellScript,
    [RawValue("运行 AppleScript")] RunAppleScript,
    [RawValue("运行 JXA 脚本")] RunJavaScriptAutomation,
    [RawValue("运行快捷指令")] RunShortcut
}

/// <summary>规则条目排除项的种类（key 稳定，name 是展示字符串）。</summary>
[JsonConverter(typeof(RawValueEnumConverter<ExclusionKind>))]
public enum ExclusionKind
{
    /// <summary>
    /// This uses the same literal as RuleConditionKind.FileExtension; the two belong to different
    /// enums with separate converters, so they do not clash.
    /// </summary>
    [RawValue("扩展名")] FileExtension,
    [RawValue("文件名")] NameContains,
    [RawValue("目录")] FolderPath
}

/// <summary>规则如何组合条件：All 全部满足 / Any 任一满足。</summary>
[JsonConverter(typeof(RawValueEnumConverter<RuleMatchMode>))]
public enum RuleMatchMode
{
    /// <summary>
    /// The same mode type is also recorded per group in RuleConditionGroupMatchResult, so a group
    /// can combine its conditions differently from the rule's top level.
    /// </summary>
    [RawValue("全部满足")] All,
    [RawValue("任一满足")] Any
}

/// <summary>文件类别。</summary>
[JsonConverter(typeof(RawValueEnumConverter<FileCategory>))]
public enum FileCategory
{
    [RawValue("文档")] Documents,
    [RawValue("图片")] Images,
    [RawValue("视频")] Videos,
    [RawValue("音频")] Audio,
    [RawValue("压缩包")] Archives,
    [RawValue("代码")] Code,
    [RawValue("其他")] Other
}

/// <summary>规则在后台执行时允许的动作范围。</summary>
[JsonConverter(typeof(RawValueEnumConverter<RuleBackgroundExecutionPolicy>))]
public enum RuleBackgroundExecutionPolicy
{
    [RawValue("仅安全动作")] SafeActionsOnly,
    [RawValue("允许高风险动作")] AllowRiskyActions
}

/// <summary>规则命中后是否继续匹配后续规则。</summary>
[JsonConverter(typeof(RawValueEnumConverter<RuleConflictStrategy>))]
public enum RuleConflictStrategy
{
    [RawValue("命中后停止")] StopAfterMatch,
    [RawValue("继续匹配后续规则")] ContinueMatching
}
