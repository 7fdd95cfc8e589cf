namespace Ixnotor.Core.Rules;

/// <summary>规则健康检查发现的严重程度。</summary>
public enum RuleHealthSeverity { Info, Warning, Danger }

public enum RuleHealthCode
{
    EmptyName,
    ConditionMissingValue,
    InvalidRegex,
    NeedsNumber,
    EmptyGroup,
    MissingFolder,
    MissingAutomation,
    RiskyBackground
}
