/*
 * Keeps shipped preset rules in step with their starter templates. Restored lays a starter over a
 * rule but keeps the rule's local identity, and IsModified compares the two through Comparable,
 * which serializes a rule with its nested Ids blanked. ShippedLanguage uses that test to find the
 * language a rule still matches, and Relocalized and WithDocumentKindFolder build on it, returning
 * an edited copy of the list or null when nothing changes.
 */
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using System.Text.Json;

namespace Ixnotor.Core.Rules;

// 预设「恢复默认」与换语言重铸共用：本机身份（Id/启用/菜单栏/名称/预设 Id）保持不变。
// 「已改过」按忽略条件、动作与排除项 Id 后的序列化结果判定。
public static class PresetRestore
{
    /// <summary>
    /// Every field not listed here comes from the starter, so conditions, actions and exclusions
    /// carry the starter's Ids until Comparable blanks them.
    /// </summary>
    public static OrganizationRule Restored(OrganizationRule rule, OrganizationRule starter) =>
        starter with
        {
            Id = rule.Id,
            IsEnabled = rule.IsEnabled,
            IsPinnedToMenuBar = rule.IsPinnedToMenuBar,
            Name = rule.Name,
            PresetId = rule.PresetId,
        };

    /// <summary>
    /// The rule's own Id survives the comparison, but Restored copies it, so only content counts.
    /// Blanked nested Ids let a copy with fresh condition Ids still count as unmodified.
    /// </summary>
    public static bool IsModified(OrganizationRule rule, OrganizationRule starter) =>
        Comparable(Restored(rule, starter)) != Comparable(rule);

    public static IxnotorLanguage? ShippedLanguage(
        OrganizationRule rule,
        IReadOnlyDictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>> shipped)
    {
        // The first language in dictionary order whose same-preset starter matches wins. Null
        // means the rule has been edited against every language, or that no starter shares its
        // PresetId.
        foreach (var (language, starters) in shipped)
        {
            var starter = starters.FirstOrDefault(starter => starter.PresetId == rule.PresetId);
            if (starter is not null && !IsModified(rule, starter))
            {
                return language;
            }
        }

        return null;
    }

    // 按目标语言把每个没改过的预设规则换成它的新形态；名称仍是某个已发布名称时才跟随，
    // 动作目标变了且原目标已在用时只改名称。没有任何变化时返回 null。
    public static IReadOnlyList<OrganizationRule>? Relocalized(
        IReadOnlyList<OrganizationRule> rules,
        IReadOnlyDictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>> shipped,
        IxnotorLanguage language,
        Func<string, bool> destinationInUse)
    {
        // An unknown target language changes nothing.
        if (!shipped.TryGetValue(language, out var targets))
        {
            return null;
        }

        var restored = rules.ToList();
        var changed = false;
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            if (rule.PresetId is null)
            {
                continue;
            }

            // Rules edited by the user are skipped and keep all their content.
            var current = ShippedLanguage(rule, shipped);
            if (current is null)
            {
                continue;
            }

            var candidate = targets.FirstOrDefault(starter => starter.PresetId == rule.PresetId);
            if (candidate is null)
            {
                continue;
            }

            // First cannot throw here, because ShippedLanguage matched a starter with this
            // PresetId in that language.
            var source = shipped[current.Value].First(starter => starter.PresetId == rule.PresetId);
            // The name follows the target only while it equals some shipped name for this preset
            // in any language. A name the user typed stays.
            var name = shipped.Values
                .SelectMany(starters => starters
                    .Where(starter => starter.PresetId == rule.PresetId)
                    .Select(starter => starter.Name))
                .ToHashSet()
                .Contains(rule.Name)
                ? candidate.Name
                : rule.Name;
            // Moving is true when the languages' action targets differ and the caller reports the
            // rule's current target as in use. The whole rule is then kept and only renamed, so it
            // still points at the occupied folder.
            var moving = source.ActionValue != candidate.ActionValue
                && destinationInUse(rule.ActionValue);
            var target = (moving ? rule : Restored(rule, candidate)) with { Name = name };
            // Only a real difference counts, so a rule that is already in the target form leaves
            // changed false.
            if (Comparable(target) != Comparable(rule))
            {
                restored[index] = target;
                changed = true;
            }
        }

        return changed ? restored : null;
    }

    // 只有 desktopByDate 预设的动作值仍等于某个已发布版本去掉 /{kind} 后的原样时，
    // 才为它补上 /{kind}；否则返回 null。
    public static IReadOnlyList<OrganizationRule>? WithDocumentKindFolder(
        IReadOnlyList<OrganizationRule> rules,
        IReadOnlyDictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>> shipped)
    {
        // Builds the forms of every shipped desktopByDate target with the suffix removed; for
        // example "Files/{year}/{kind}" gives "Files/{year}". Values without the suffix are
        // ignored.
        var unsuffixed = shipped.Values
            .SelectMany(starters => starters.Where(starter => starter.PresetId == PresetCatalog.DesktopByDateId))
            .Select(starter => starter.ActionValue)
            .Where(value => value.EndsWith("/{kind}", StringComparison.Ordinal))
            .Select(value => value[..^"/{kind}".Length])
            .ToHashSet(StringComparer.Ordinal);
        var index = rules.ToList().FindIndex(rule => rule.PresetId == PresetCatalog.DesktopByDateId);
        // Only the first desktopByDate rule is checked, and only an exact ordinal match is
        // extended, so any edited path is left alone.
        if (index < 0 || !unsuffixed.Contains(rules[index].ActionValue))
        {
            return null;
        }

        var restored = rules.ToList();
        restored[index] = rules[index] with { ActionValue = rules[index].ActionValue + "/{kind}" };
        return restored;
    }

    // 目标路径中第一个含占位符的段之前的固定部分。
    public static string FixedFolder(string destination) => string.Join('/', destination
        .Replace('\\', '/')
        .Split('/', StringSplitOptions.RemoveEmptyEntries)
        .TakeWhile(part => !part.Contains('{')));

    /// <summary>
    /// Serializes with the shared options after setting each condition, group, group condition,
    /// step and exclusion Id to Guid.Empty, so string equality compares content only.
    /// </summary>
    private static string Comparable(OrganizationRule rule) => JsonSerializer.Serialize(
        rule with
        {
            AdditionalConditions = rule.AdditionalConditions.Select(condition =>
                condition with { Id = Guid.Empty }).ToList(),
            ConditionGroups = rule.ConditionGroups.Select(group => group with
            {
                Id = Guid.Empty,
                Conditions = group.Conditions.Select(condition =>
                    condition with { Id = Guid.Empty }).ToList(),
            }).ToList(),
            ActionSteps = rule.ActionSteps.Select(step => step with { Id = Guid.Empty }).ToList(),
            Exclusions = rule.Exclusions.Select(exclusion =>
                exclusion with { Id = Guid.Empty }).ToList(),
        },
        IxnotorJson.Options);
}
