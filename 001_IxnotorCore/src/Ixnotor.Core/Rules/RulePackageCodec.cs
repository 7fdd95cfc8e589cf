/*
 * Serializes rules and exclusions to a JSON package and reads them back. On import, each rule is
 * copied with fresh Ids on itself and all nested items, the name gets an optional suffix, and
 * untrusted-source limits are applied before the rule is disabled if Windows cannot run it.
 * NormalizedName gives an accent- and case-insensitive key for comparing names.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

// 规则/排除规则的便携包格式：编码、解码，以及导入时换发全新 ID 并收紧权限。
public static class RulePackageCodec
{
    /// <summary>
    /// The export time defaults to the current UTC time, and a fixed value can be passed in
    /// instead.
    /// </summary>
    public static string Encode(
        IEnumerable<OrganizationRule> rules,
        IEnumerable<ExclusionRule> exclusions,
        DateTimeOffset? exportedAt = null) => JsonSerializer.Serialize(
        new RuleExportPackage
        {
            ExportedAt = exportedAt ?? DateTimeOffset.UtcNow,
            Rules = rules.ToList(),
            Exclusions = exclusions.ToList(),
        },
        IxnotorJson.Options);

    /// <summary>
    /// A JSON literal null gives a null package and is turned into a JsonException.
    /// </summary>
    public static RuleExportPackage Decode(string json) =>
        JsonSerializer.Deserialize<RuleExportPackage>(json, IxnotorJson.Options)
        ?? throw new JsonException("empty rule package");

    public static string NormalizedName(OrganizationRule rule)
    {
        // The name is decomposed and its combining marks are dropped, then it is recomposed and
        // lowercased, so " Café " becomes "cafe".
        var decomposed = rule.Name.Trim().Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                stripped.Append(character);
            }
        }

        return stripped.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    public static OrganizationRule CopyForImport(
        OrganizationRule rule,
        string localizedFallbackName,
        string importedSuffix,
        bool appendingImportedSuffix = true)
    {
        // Only null or empty names fall back. A whitespace-only name is kept. For example, "Sort"
        // with the suffix "(imported)" becomes "Sort (imported)".
        var sourceName = string.IsNullOrEmpty(rule.Name) ? localizedFallbackName : rule.Name;
        // The untrusted limits come first, so a rule that is unsupported on Windows ends up
        // disabled whatever they set.
        return RestrictedForThisComputer(RestrictedForUntrustedSource(rule with
        {
            Id = Guid.NewGuid(),
            Name = appendingImportedSuffix ? $"{sourceName} {importedSuffix}" : sourceName,
            AdditionalConditions = rule.AdditionalConditions.Select(condition =>
                condition with { Id = Guid.NewGuid() }).ToList(),
            ConditionGroups = CopyConditionGroups(rule.ConditionGroups),
            ActionSteps = rule.ActionSteps.Select(step => step with { Id = Guid.NewGuid() }).ToList(),
            Exclusions = rule.Exclusions.Select(CopyForImport).ToList(),
        }));
    }

    // 来源不可信的包：关闭项目文件处理、后台只允许安全动作；含高风险后台动作的规则
    // 连同后台执行一并关闭。
    public static OrganizationRule RestrictedForUntrustedSource(OrganizationRule rule)
    {
        var restricted = rule with
        {
            AllowsProjectFiles = false,
            BackgroundExecutionPolicy = RuleBackgroundExecutionPolicy.SafeActionsOnly,
        };
        // The check runs on the already restricted copy.
        if (restricted.HasHighRiskBackgroundAction)
        {
            restricted = restricted with { AllowsBackgroundExecution = false, IsEnabled = false };
        }

        return restricted;
    }

    // 本机不支持的条件/动作判定为「永不匹配」只会静默空转，导入时直接落为关闭。
    public static OrganizationRule RestrictedForThisComputer(OrganizationRule rule) =>
        rule.IsSupportedOnWindows ? rule : rule with { IsEnabled = false };

    public static ExclusionRule CopyForImport(ExclusionRule exclusion) =>
        exclusion with { Id = Guid.NewGuid() };

    /// <summary>
    /// Groups and every condition inside them get new Ids, so imported copies never share Ids with
    /// their source.
    /// </summary>
    public static IReadOnlyList<RuleConditionGroup> CopyConditionGroups(
        IEnumerable<RuleConditionGroup> groups) =>
        groups.Select(group => group with
        {
            Id = Guid.NewGuid(),
            Conditions = group.Conditions
                .Select(condition => condition with { Id = Guid.NewGuid() }).ToList(),
        }).ToList();
}
