/*
 * Exercises the pure helpers behind rule editing. Each takes a rule or an immutable rule list and
 * returns a new one, so every test assigns the result back before the next step. Rules come from
 * the shared Given builders, and a rule counts as a preset when it carries a PresetId.
 */
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Xunit;
using static Ixnotor.Core.Models.RuleActionKind;
using static Ixnotor.Core.Models.RuleConditionKind;
using static Ixnotor.Core.Rules.RuleHealthCode;
using static Ixnotor.Tests.Core.Given;

namespace Ixnotor.Tests.Core;

// Presets, the rule editor, rule health and the rule package, called as IxnotorSession and the rules page call them.
public class RuleEditingTests
{
    /// <summary>
    /// Builds a preset-style rule by copying a PDF rule through CopyForImport with an empty suffix,
    /// so the name stays as given, and then stamping the preset id on it.
    /// </summary>
    private static OrganizationRule Starter(string presetId, string name, string folder) =>
        RulePackageCodec.CopyForImport(Rule(FileExtension, "pdf", MoveToFolder, folder, name), name, "", false) with { PresetId = presetId };

    [Fact]
    public void A_preset_switched_on_is_inserted_in_catalog_order_and_then_only_toggled()
    {
        var custom = Rule(FileExtension, "txt", MoveToFolder, "Text");
        IReadOnlyList<OrganizationRule> rules = [custom, Starter("archives", "Archives", "Archives")];

        // "pdfs" goes in ahead of the already installed "archives", because insertion follows
        // catalog order instead of appending. The custom rule keeps first place.
        rules = PresetCatalog.SetPreset(rules, "pdfs", true, () => Starter("pdfs", "PDFs", "Documents/PDF"));
        Assert.Equal([null, "pdfs", "archives"], rules.Select(rule => rule.PresetId));
        // CustomRules keeps only the rules without a PresetId.
        Assert.Equal([custom], PresetCatalog.CustomRules(rules));

        // The factory throws if it is called. This proves that switching an installed preset off
        // flips IsEnabled and never rebuilds the rule.
        rules = PresetCatalog.SetPreset(rules, "pdfs", false, () => throw new InvalidOperationException("already installed"));
        Assert.False(rules[PresetCatalog.IndexOfRule(rules, "pdfs")].IsEnabled);
        // Toggling off neither adds nor removes a rule.
        Assert.Equal(3, rules.Count);
    }

    [Fact]
    public void An_untouched_preset_follows_the_language_and_an_edited_one_is_restored_on_request()
    {
        var english = Starter("pdfs", "PDFs to Documents", "Documents/PDF");
        var chinese = Starter("pdfs", "PDF 归入文档", "文档/PDF");
        var shipped = new Dictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>>
        {
            [IxnotorLanguage.English] = [english],
            [IxnotorLanguage.SimplifiedChinese] = [chinese],
        };
        // Only the Id differs from the shipped English starter, so this rule counts as unedited.
        var installed = english with { Id = Guid.NewGuid() };

        // The last argument answers whether a rule's folder is in use. With false, the name and
        // the destination both switch to the Chinese wording, and the installed Id is kept.
        var moved = Assert.Single(PresetRestore.Relocalized([installed], shipped, IxnotorLanguage.SimplifiedChinese, _ => false)!);
        Assert.Equal((installed.Id, "PDF 归入文档", "文档/PDF"), (moved.Id, moved.Name, moved.ActionValue));
        // With the folder reported in use, only the name is translated and the destination stays
        // put.
        var kept = Assert.Single(PresetRestore.Relocalized([installed], shipped, IxnotorLanguage.SimplifiedChinese, _ => true)!);
        Assert.Equal(("PDF 归入文档", "Documents/PDF"), (kept.Name, kept.ActionValue)); // a folder in use keeps its files

        var edited = installed with { ConditionValue = "pdf, djvu", IsEnabled = false };
        // An edited preset is not relocalized: Relocalized returns null rather than a list.
        Assert.Null(PresetRestore.Relocalized([edited], shipped, IxnotorLanguage.SimplifiedChinese, _ => false));
        Assert.True(PresetRestore.IsModified(edited, english));
        // Restored takes the shipped condition back from the English starter but keeps the
        // installed Id.
        var restored = PresetRestore.Restored(edited, english);
        Assert.Equal(("pdf", false, installed.Id), (restored.ConditionValue, restored.IsEnabled, restored.Id));
        Assert.False(PresetRestore.IsModified(restored, english));
    }

    [Fact]
    public void Editor_adds_and_reorders_conditions_and_the_engine_applies_them()
    {
        var rule = RuleEditing.NewRule("Invoices", "Documents/PDF");
        // The new condition lands in AdditionalConditions and is given a fresh, non-empty Id.
        rule = RuleEditing.WithConditions(rule, [.. RuleEditing.Conditions(rule), new RuleCondition { Kind = NameContains, Value = "invoice" }]);
        Assert.NotEqual(Guid.Empty, Assert.Single(rule.AdditionalConditions).Id);

        // Move(conditions, 1, -1) shifts the second condition up one place. NameContains becomes
        // the primary ConditionKind, and FileExtension drops into AdditionalConditions.
        rule = RuleEditing.WithConditions(rule, RuleEditing.Move(RuleEditing.Conditions(rule), 1, -1));
        Assert.Equal((NameContains, FileExtension), (rule.ConditionKind, rule.AdditionalConditions[0].Kind));

        var engine = new RuleEngine();
        // All conditions must hold: menu.pdf passes the extension test but fails the name test.
        Assert.True(engine.Matches(File("invoice-3.pdf"), rule));
        Assert.False(engine.Matches(File("menu.pdf"), rule));
    }

    [Fact]
    public void Health_flags_what_the_editor_must_not_save()
    {
        // A blank name, an empty destination and a condition group with nothing in it.
        var draft = RuleEditing.NewRule(" ", "") with { ConditionGroups = [new RuleConditionGroup()] };

        // Issues come back in this order: the name, then the empty group, then the empty
        // destination, which is reported as UnsafeAction.
        Assert.Equal([EmptyName, EmptyGroup, UnsafeAction], RuleHealth.Structural(draft).Select(issue => issue.Code));
        Assert.Empty(RuleHealth.Structural(RuleEditing.NewRule("PDFs", "Documents/PDF")));
    }

    [Fact]
    public void Health_flags_an_empty_script_and_a_size_that_is_not_a_number()
    {
        // "500 MB" carries a unit, so it is not a bare number, and the extra script step is blank.
        var rule = Rule(LargerThanMB, "500 MB", MoveToFolder, "Big") with { ActionSteps = [new() { Kind = RunShellScript, Value = " " }] };

        // Number points at the part at fault: 0 for the size condition and 2 for the blank script
        // step.
        Assert.Equal([(NeedsNumber, 0), (EmptyAction, 2)], RuleHealth.Structural(rule).Select(issue => (issue.Code, issue.Number)));
        Assert.True(RuleHealth.RequiresNumber(LargerThanMB));
        Assert.False(RuleHealth.RequiresNumber(NameContains));
    }

    [Fact]
    public void Exported_rules_import_as_fresh_copies_with_risky_parts_switched_off()
    {
        var plain = Rule(FileExtension, "pdf", MoveToFolder, "PDF", "Papers") with { AdditionalConditions = [new() { Kind = NameContains, Value = "tax" }] };
        var risky = Rule(FileExtension, "log", RunShellScript, "del %1", "Cleanup") with
        {
            AllowsBackgroundExecution = true,
            BackgroundExecutionPolicy = RuleBackgroundExecutionPolicy.AllowRiskyActions,
            AllowsProjectFiles = true,
        };
        var macOnly = Rule(FinderTag, "Red", MoveToFolder, "Red", "Red tags");
        // The script rule with background permission is flagged before it is exported.
        Assert.Contains(RuleHealth.Structural(risky), issue => issue.Code == RiskyBackground);

        // Rules and exclusions travel together in one JSON package.
        var json = RulePackageCodec.Encode([plain, risky, macOnly], [new ExclusionRule { Kind = ExclusionKind.FolderPath, Value = @"C:\Keep" }]);
        var package = RulePackageCodec.Decode(json);
        // Every decoded rule here has a name, so the "Imported rule" fallback is never used and
        // each name gets the " (imported)" suffix.
        var imported = package.Rules.Select(rule => RulePackageCodec.CopyForImport(rule, "Imported rule", "(imported)")).ToList();

        Assert.Contains("\"扩展名\"", json);
        Assert.Equal(@"C:\Keep", Assert.Single(package.Exclusions).Value);
        Assert.Equal(["Papers (imported)", "Cleanup (imported)", "Red tags (imported)"], imported.Select(rule => rule.Name));
        // Imported rules get new Ids, so importing next to the originals cannot collide with them.
        Assert.DoesNotContain(imported, rule => rule.Id == plain.Id || rule.Id == risky.Id || rule.Id == macOnly.Id);
        Assert.Equal("tax", imported[0].AdditionalConditions[0].Value);
        // Nested conditions get new Ids as well; their values are kept.
        Assert.NotEqual(plain.AdditionalConditions[0].Id, imported[0].AdditionalConditions[0].Id);
        // The plain rule stays on, while the script rule and the FinderTag rule come in switched
        // off.
        Assert.Equal([true, false, false], imported.Select(rule => rule.IsEnabled));
        // Background execution and project-file permission are cleared on import.
        Assert.Equal((false, false), (imported[1].AllowsBackgroundExecution, imported[1].AllowsProjectFiles));
    }
}
