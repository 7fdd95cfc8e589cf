/*
 * Checks a rule's structure without touching disk and returns a list of findings, each holding a
 * code, a severity and optional detail. It scans conditions, both top-level and grouped, for
 * missing values, bad regexes and non-numbers, then empty groups and blank action targets or
 * scripts, and finally a risky background setting. An empty list means no finding.
 */
using System.Globalization;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

/// <summary>规则健康检查发现的严重程度。</summary>
public enum RuleHealthSeverity
{
    Warning,
    Danger
}

public enum RuleHealthCode
{
    EmptyName,
    ConditionMissingValue,
    InvalidRegex,
    NeedsNumber,
    EmptyGroup,
    UnsafeAction,
    EmptyAction,
    RiskyBackground
}

/// <summary>
/// Number is a 1-based group or step position. StepCount is the total number of steps, and Values
/// holds up to three invalid patterns joined with "、".
/// </summary>
public sealed record RuleHealthIssue(
    RuleHealthCode Code,
    RuleHealthSeverity Severity,
    RuleConditionKind? Kind = null,
    int Number = 0,
    int StepCount = 0,
    string? Values = null);

// 纯结构校验，不访问磁盘。
public static class RuleHealth
{
    /// <summary>
    /// Findings are returned in scan order, and one condition can add more than one.
    /// </summary>
    public static IReadOnlyList<RuleHealthIssue> Structural(OrganizationRule rule)
    {
        var issues = new List<RuleHealthIssue>();
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            issues.Add(new(RuleHealthCode.EmptyName, RuleHealthSeverity.Warning));
        }

        // Top-level and grouped conditions are checked the same way, so a finding does not say
        // which group it came from.
        foreach (var condition in RuleEditing.Conditions(rule)
            .Concat(rule.ConditionGroups.SelectMany(group => group.Conditions)))
        {
            var value = condition.Value.Trim();
            if (RuleKindSupport.RequiresValue(condition.Kind) && value.Length == 0)
            {
                issues.Add(new(
                    RuleHealthCode.ConditionMissingValue,
                    RuleHealthSeverity.Warning,
                    Kind: condition.Kind));
            }

            // Only the invalid values that RuleEngine reports are listed, and the list is cut to
            // the first three.
            if (condition.Kind == RuleConditionKind.NameMatchesRegex && value.Length > 0)
            {
                var invalid = RuleEngine.InvalidRegexValues(value);
                if (invalid.Count > 0)
                {
                    issues.Add(new(
                        RuleHealthCode.InvalidRegex,
                        RuleHealthSeverity.Warning,
                        Kind: condition.Kind,
                        Values: string.Join("、", invalid.Take(3))));
                }
            }

            // Parsing is culture-invariant with Float style, so "1.5" and "2e3" pass but "1,5" and
            // "1,000" fail. An empty value is left to the missing-value check.
            if (RequiresNumber(condition.Kind) && value.Length > 0
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                issues.Add(new(
                    RuleHealthCode.NeedsNumber,
                    RuleHealthSeverity.Warning,
                    Kind: condition.Kind));
            }
        }

        for (var groupIndex = 0; groupIndex < rule.ConditionGroups.Count; groupIndex++)
        {
            if (rule.ConditionGroups[groupIndex].Conditions.Count == 0)
            {
                issues.Add(new(
                    RuleHealthCode.EmptyGroup,
                    RuleHealthSeverity.Danger,
                    Number: groupIndex + 1));
            }
        }

        var steps = RuleEditing.Actions(rule);
        for (var stepIndex = 0; stepIndex < steps.Count; stepIndex++)
        {
            var value = steps[stepIndex].Value.Trim();
            switch (steps[stepIndex].Kind)
            {
                case RuleActionKind.MoveToFolder or RuleActionKind.CopyToFolder:
                    // A target of only slashes, backslashes and spaces, such as "/" or "", has no
                    // folder left and is marked Danger.
                    if (value.Trim(['/', '\\', ' ']).Length == 0)
                    {
                        issues.Add(new(
                            RuleHealthCode.UnsafeAction,
                            RuleHealthSeverity.Danger,
                            Number: stepIndex + 1,
                            StepCount: steps.Count));
                    }
                    break;
                // Script and shortcut steps need non-blank text. Other action kinds are not
                // checked.
                case RuleActionKind.RunShellScript or RuleActionKind.RunAppleScript or RuleActionKind.RunJavaScriptAutomation
                    or RuleActionKind.RunShortcut:
                    if (value.Length == 0)
                    {
                        issues.Add(new(
                            RuleHealthCode.EmptyAction,
                            RuleHealthSeverity.Danger,
                            Number: stepIndex + 1,
                            StepCount: steps.Count));
                    }
                    break;
            }
        }

        // All three settings must hold together: background execution on, a high-risk background
        // action, and a policy that allows risky actions.
        if (rule.AllowsBackgroundExecution
            && rule.HasHighRiskBackgroundAction
            && rule.BackgroundExecutionPolicy == RuleBackgroundExecutionPolicy.AllowRiskyActions)
        {
            issues.Add(new(RuleHealthCode.RiskyBackground, RuleHealthSeverity.Danger));
        }

        return issues;
    }

    /// <summary>
    /// Number checks apply to kinds that need a value but accept only one.
    /// </summary>
    public static bool RequiresNumber(RuleConditionKind kind) => kind.RequiresValue() && !kind.SupportsMultipleValues();
}
