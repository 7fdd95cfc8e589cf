/*
 * Holds one immutable, JSON-mapped organization rule: a primary condition with optional extra
 * conditions and condition groups, and a primary action with optional further steps. Computed
 * members merge the primary and secondary kinds into single sequences and test them against
 * RuleKindSupport, both for Windows support and for background-execution risk. Whether background
 * execution is allowed is kept in a nullable backing field, so a value that was never set falls
 * back to a default based on the actions.
 */
namespace Ixnotor.Core.Models;

using System.Text.Json.Serialization;

public sealed record OrganizationRule
{
    public OrganizationRule() { }

    [JsonPropertyName("id")]
    public Guid Id { get; init; } = Guid.NewGuid();

    [JsonRequired]
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; init; } = true;

    [JsonPropertyName("isPinnedToMenuBar")]
    public bool IsPinnedToMenuBar { get; init; }

    [JsonRequired]
    [JsonPropertyName("conditionKind")]
    public RuleConditionKind ConditionKind { get; init; }

    [JsonRequired]
    [JsonPropertyName("conditionValue")]
    public string ConditionValue { get; init; } = "";

    [JsonPropertyName("isConditionNegated")]
    public bool IsConditionNegated { get; init; }

    [JsonPropertyName("matchMode")]
    public RuleMatchMode MatchMode { get; init; }

    [JsonPropertyName("additionalConditions")]
    public IReadOnlyList<RuleCondition> AdditionalConditions { get; init; } = Array.Empty<RuleCondition>();

    [JsonPropertyName("conditionGroups")]
    public IReadOnlyList<RuleConditionGroup> ConditionGroups { get; init; } = Array.Empty<RuleConditionGroup>();

    [JsonRequired]
    [JsonPropertyName("actionKind")]
    public RuleActionKind ActionKind { get; init; }

    [JsonRequired]
    [JsonPropertyName("actionValue")]
    public string ActionValue { get; init; } = "";

    [JsonPropertyName("actionSteps")]
    public IReadOnlyList<RuleActionStep> ActionSteps { get; init; } = Array.Empty<RuleActionStep>();

    [JsonPropertyName("exclusions")]
    public IReadOnlyList<ExclusionRule> Exclusions { get; init; } = Array.Empty<ExclusionRule>();

    [JsonPropertyName("conflictStrategy")]
    public RuleConflictStrategy ConflictStrategy { get; init; }

    [JsonIgnore]
    public bool AllowsBackgroundExecution
    {
        // A null backing value, whether never set in code or absent from the JSON, resolves to
        // false when any action kind is high-risk and to true otherwise; an explicit value always
        // wins.
        get => this._allowsBackgroundExecution ?? !this.HasHighRiskBackgroundAction;
        init => this._allowsBackgroundExecution = value;
    }

    /// <summary>
    /// This private property lets JSON read a missing key as null, while writing always emits the
    /// resolved boolean: a rule with no stored value and no high-risk action is written as true.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("allowsBackgroundExecution")]
    private bool? AllowsBackgroundExecutionJson
    {
        get => this.AllowsBackgroundExecution;
        init => this._allowsBackgroundExecution = value;
    }

    [JsonPropertyName("backgroundExecutionPolicy")]
    public RuleBackgroundExecutionPolicy BackgroundExecutionPolicy { get; init; }

    [JsonPropertyName("allowsProjectFiles")]
    public bool AllowsProjectFiles { get; init; }

    [JsonPropertyName("includesSubfolders")]
    public bool IncludesSubfolders { get; init; }

    [JsonPropertyName("presetID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PresetId { get; init; }

    private bool? _allowsBackgroundExecution;

    /// <summary>
    /// The primary action comes first, then the steps in order, so the sequence always has at least
    /// one item.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<RuleActionKind> AllActionKinds
        => this.ActionSteps.Select(step => step.Kind).Prepend(this.ActionKind);

    [JsonIgnore]
    public bool HasHighRiskBackgroundAction
        => this.AllActionKinds.Any(kind => RuleKindSupport.IsHighRiskForBackgroundExecution(kind));

    /// <summary>
    /// The primary condition comes first, then the additional conditions, then the conditions of
    /// every group flattened in group order.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<RuleConditionKind> AllConditionKinds
        => this.AdditionalConditions.Select(condition => condition.Kind)
            .Concat(this.ConditionGroups.SelectMany(group => group.Conditions)
                .Select(condition => condition.Kind))
            .Prepend(this.ConditionKind);

    /// <summary>
    /// A single unsupported condition or action kind anywhere makes the whole rule unsupported.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedOnWindows
        => this.AllConditionKinds.All(kind => RuleKindSupport.IsSupportedOnWindows(kind))
        && this.AllActionKinds.All(kind => RuleKindSupport.IsSupportedOnWindows(kind));
}
