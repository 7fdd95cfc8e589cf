/*
 * Converts between a rule's stored shape and the flat lists an editor works on. The stored shape
 * keeps a head condition and action in the rule's own fields plus extra lists. Conditions and
 * Actions flatten a rule, and the generic helpers return edited copies. WithConditions and
 * WithActions fold a list back, splitting off the head and giving a fresh id to any later entry
 * that still has an empty one.
 */
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

public static class RuleEditing
{
    /// <summary>
    /// The rule's conditions as the editor edits them: the first one is the stored pair of fields, the rest stay in their own list. The first one carries an empty id, since only its fields are stored.
    /// </summary>
    public static List<RuleCondition> Conditions(OrganizationRule rule) =>
        [new RuleCondition { Id = Guid.Empty, Kind = rule.ConditionKind, Value = rule.ConditionValue, IsNegated = rule.IsConditionNegated }, .. rule.AdditionalConditions];

    /// <summary>
    /// The head entry's id is discarded. If editing moved the former head further down, its empty
    /// id is replaced here so that stored entries keep distinct ids.
    /// </summary>
    public static OrganizationRule WithConditions(OrganizationRule rule, IReadOnlyList<RuleCondition> conditions)
    {
        if (conditions.Count == 0)
        {
            throw new ArgumentException("a rule keeps at least one condition", nameof(conditions));
        }

        var first = conditions[0];
        return rule with
        {
            ConditionKind = first.Kind,
            ConditionValue = first.Value,
            IsConditionNegated = first.IsNegated,
            AdditionalConditions = [.. conditions.Skip(1).Select(condition => condition.Id == Guid.Empty ? condition with { Id = Guid.NewGuid() } : condition)],
        };
    }

    public static List<RuleActionStep> Actions(OrganizationRule rule) =>
        [new RuleActionStep { Id = Guid.Empty, Kind = rule.ActionKind, Value = rule.ActionValue }, .. rule.ActionSteps];

    /// <summary>
    /// Same folding as WithConditions, applied to action steps.
    /// </summary>
    public static OrganizationRule WithActions(OrganizationRule rule, IReadOnlyList<RuleActionStep> actions)
    {
        if (actions.Count == 0)
        {
            throw new ArgumentException("a rule keeps at least one action", nameof(actions));
        }

        var first = actions[0];
        return rule with { ActionKind = first.Kind, ActionValue = first.Value, ActionSteps = [.. actions.Skip(1).Select(step => step.Id == Guid.Empty ? step with { Id = Guid.NewGuid() } : step)] };
    }

    public static List<T> Move<T>(IReadOnlyList<T> items, int index, int offset)
    {
        var list = items.ToList();
        // The target is clamped into range, so moving the last item down or the first item up does
        // nothing. Example: with three items, index 2 and offset +1 clamp to 2 and the copy comes
        // back unchanged; an out-of-range index is ignored the same way.
        var target = list.Count == 0 ? index : Math.Clamp(index + offset, 0, list.Count - 1);
        if (index < 0 || index >= list.Count || target == index)
        {
            return list;
        }

        var item = list[index];
        list.RemoveAt(index);
        list.Insert(target, item);
        return list;
    }

    /// <summary>
    /// Unlike Move, Replace, RemoveAt and Duplicate do not check the index and let List throw on
    /// one out of range.
    /// </summary>
    public static List<T> Replace<T>(IReadOnlyList<T> items, int index, T item)
    {
        var list = items.ToList();
        list[index] = item;
        return list;
    }

    public static List<T> RemoveAt<T>(IReadOnlyList<T> items, int index)
    {
        var list = items.ToList();
        list.RemoveAt(index);
        return list;
    }

    public static List<T> Duplicate<T>(IReadOnlyList<T> items, int index, Func<T, T> copy)
    {
        var list = items.ToList();
        // The copy lands directly after its source; passing one of the Copy overloads gives it a
        // new id.
        list.Insert(index + 1, copy(list[index]));
        return list;
    }

    public static RuleCondition Copy(RuleCondition condition) => condition with { Id = Guid.NewGuid() };

    public static RuleActionStep Copy(RuleActionStep step) => step with { Id = Guid.NewGuid() };

    /// <summary>
    /// A copy of the group with fresh ids, made by the codec.
    /// </summary>
    public static RuleConditionGroup Copy(RuleConditionGroup group) => RulePackageCodec.CopyConditionGroups([group])[0];

    /// <summary>
    /// Starter rule with a single condition on the pdf extension and a move into the given folder.
    /// </summary>
    public static OrganizationRule NewRule(string name, string pdfFolder) => new()
    {
        Name = name,
        ConditionKind = RuleConditionKind.FileExtension,
        ConditionValue = "pdf",
        ActionKind = RuleActionKind.MoveToFolder,
        ActionValue = pdfFolder,
    };
}
