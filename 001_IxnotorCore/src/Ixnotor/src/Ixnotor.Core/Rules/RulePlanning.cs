namespace Ixnotor.Core.Rules;

public enum ConflictKind { ReservedByEarlierPlan, DestinationExistsOnDisk }

/// <summary>目标已存在时的冲突策略。</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(Ixnotor.Core.Models.RawValueEnumConverter<ConflictStrategy>))]
public enum ConflictStrategy
{
    [Ixnotor.Core.Models.RawValue("自动改名")] AutoRename,
    [Ixnotor.Core.Models.RawValue("跳过")] Skip
}

/// <summary>整理计划来源。</summary>
public enum OrganizationPlanOrigin { Manual, ForegroundOnly }
