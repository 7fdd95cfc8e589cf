/*
 * Records that describe a planned organization run. An OrganizationPlan ties one file to a rule,
 * an action and a destination; a PlanConflict keeps the clashing destination and the one it was
 * resolved to; the match-explanation records keep per-condition and per-group outcomes along with
 * the overall result.
 */
using System.Text.Json.Serialization;
using Ixnotor.Core.Files;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

public enum ConflictKind { ReservedByEarlierPlan, DestinationExistsOnDisk }

/// <summary>目标已存在时的冲突策略。</summary>
[JsonConverter(typeof(RawValueEnumConverter<ConflictStrategy>))]
public enum ConflictStrategy
{
    [RawValue("自动改名")] AutoRename,
    [RawValue("跳过")] Skip
}

/// <summary>整理计划来源。</summary>
public enum OrganizationPlanOrigin { Manual, ForegroundOnly }

/// <summary>一条待执行的整理计划：哪个文件、按哪条规则、做什么、落到哪里。</summary>
public sealed record OrganizationPlan
{
    /// <summary>
    /// Each plan gets a fresh Guid unless one is supplied, which gives PlanConflict.PlanId a stable
    /// value to refer to.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required FileRecord File { get; init; }
    public OrganizationRule? Rule { get; init; }
    public required string SourcePath { get; init; }
    public required string DestinationPath { get; init; }
    public RuleActionKind ActionKind { get; init; }
    public string ActionValue { get; init; } = "";
    public string Note { get; init; } = "";
    public OrganizationPlanOrigin Origin { get; init; } = OrganizationPlanOrigin.Manual;
    public string? ExecutionBlockReason { get; init; }
    /// <summary>
    /// A plan counts as blocked whenever a reason is set, even an empty string; only null leaves it
    /// executable.
    /// </summary>
    public bool IsExecutionBlocked => ExecutionBlockReason is not null;
    public RuleMatchExplanation? MatchExplanation { get; init; }
}

/// <summary>目标冲突：原目标与解决后的目标。</summary>
public sealed record PlanConflict(Guid PlanId, string FileName, string OriginalDestination, string ResolvedDestination, ConflictKind Kind)
{
    /// <summary>跳过或改名时写进日志的一句话。</summary>
    public string LocalizedDetail(ConflictStrategy strategy, IxnotorLanguage language) => strategy == ConflictStrategy.Skip
        ? IxnotorLocalizer.Format("目标已存在，已跳过：%@", language, OriginalDestination)
        : IxnotorLocalizer.Format("目标已存在，已改名为：%@", language, ResolvedDestination);
}

/// <summary>规则匹配说明：每个条件与条件组的结果。</summary>
public sealed record RuleMatchExplanation(RuleMatchMode MatchMode, IReadOnlyList<RuleConditionMatchResult> Conditions, IReadOnlyList<RuleConditionGroupMatchResult> Groups, bool IsMatch);

/// <summary>
/// IsMatch is the outcome of this one condition; Index gives its position in the list it belongs
/// to.
/// </summary>
public sealed record RuleConditionMatchResult(int Index, RuleCondition Condition, bool IsMatch);

/// <summary>
/// The group's own IsMatch is stored beside its condition results, so explanations keep both the
/// parts and the combined answer.
/// </summary>
public sealed record RuleConditionGroupMatchResult(int Index, RuleMatchMode MatchMode, IReadOnlyList<RuleConditionMatchResult> Conditions, bool IsMatch);
