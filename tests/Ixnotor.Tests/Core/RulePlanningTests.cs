/*
 * Runs the rule engine over in-memory FileRecords from Given and checks the plans it returns. It
 * then checks what consumes those plans: conflict resolution, the filter for background runs, the
 * preview tiles and the list of uncovered extensions. A relative destination in these tests
 * resolves under the file's own folder, Downloads.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Preview;
using Ixnotor.Core.Rules;
using Xunit;
using static Ixnotor.Core.Models.RuleActionKind;
using static Ixnotor.Core.Models.RuleConditionKind;
using static Ixnotor.Tests.Core.Given;

namespace Ixnotor.Tests.Core;

// The engine is called as IxnotorSession.BuildPlans calls it: smart suggestions on, explanations off.
public class RulePlanningTests
{
    /// <summary>
    /// One English engine for all tests. English sets the wording of notes and the category names
    /// that Category conditions match.
    /// </summary>
    private static readonly RuleEngine Engine = new(language: IxnotorLanguage.English);

    /// <summary>
    /// The two flags match the class comment: smart suggestions on, explanations off.
    /// </summary>
    private static IReadOnlyList<OrganizationPlan> Plans(IEnumerable<FileRecord> files, IEnumerable<OrganizationRule> rules, IEnumerable<ExclusionRule>? exclusions = null) =>
        Engine.BuildPlans(files, rules, exclusions ?? [], true, false);

    [Fact]
    public void Rules_become_plans_without_excluded_files_and_a_taken_destination_is_renamed()
    {
        var pdfs = Rule(FileExtension, "pdf", MoveToFolder, "PDF");
        ExclusionRule[] exclusions = [new() { Kind = ExclusionKind.NameContains, Value = "secret" }];

        var plans = Plans([File("a.pdf"), File("b.pdf"), File("secret.pdf"), File("notes.txt")], [pdfs], exclusions);

        // The relative "PDF" resolves under each file's folder. secret.pdf is dropped by the
        // exclusion before any rule can claim it.
        Assert.Equal([@"C:\Users\me\Downloads\PDF\a.pdf", @"C:\Users\me\Downloads\PDF\b.pdf"],
            plans.Where(plan => plan.Rule?.Id == pdfs.Id).Select(plan => plan.DestinationPath));
        Assert.DoesNotContain(plans, plan => plan.File.Name == "secret.pdf");
        Assert.Contains(plans, plan => plan.File.Name == "notes.txt" && plan.Rule is null); // smart suggestion

        // The predicate plays the part of the disk: only a.pdf's target exists, so AutoRename adds
        // "-1" and records why.
        var outcomes = PlanConflictDetector.Resolve(plans, ConflictStrategy.AutoRename,
            path => WindowsPath.AreEqual(path, @"C:\Users\me\Downloads\PDF\a.pdf"));
        var a = outcomes.Single(outcome => outcome.Plan.File.Name == "a.pdf");
        Assert.Equal(@"C:\Users\me\Downloads\PDF\a-1.pdf", a.Plan.DestinationPath);
        Assert.Equal(ConflictKind.DestinationExistsOnDisk, a.Conflict?.Kind);
    }

    [Fact]
    public void Two_files_bound_for_one_name_are_kept_apart_or_the_second_is_skipped()
    {
        var pdfs = Rule(FileExtension, "pdf", MoveToFolder, "PDF") with { IncludesSubfolders = true };
        // IncludesSubfolders lets the rule take both files, and both map to PDF\a.pdf.
        var plans = Plans([File(@"x\a.pdf"), File(@"y\a.pdf")], [pdfs]);

        // Nothing exists on disk, so the clash comes only from the first plan reserving the name.
        var renamed = PlanConflictDetector.Resolve(plans, ConflictStrategy.AutoRename, _ => false);
        Assert.Equal([@"C:\Users\me\Downloads\PDF\a.pdf", @"C:\Users\me\Downloads\PDF\a-1.pdf"],
            renamed.Select(outcome => outcome.Plan.DestinationPath));
        Assert.Equal(ConflictKind.ReservedByEarlierPlan, renamed[1].Conflict?.Kind);
        // With Skip, the second plan is skipped instead of renamed, and the first is untouched.
        Assert.Equal([false, true], PlanConflictDetector.Resolve(plans, ConflictStrategy.Skip, _ => false).Select(outcome => outcome.IsSkipped));
    }

    [Fact]
    public void Date_rename_leaves_an_already_dated_file_alone_and_renames_an_undated_one()
    {
        var day = new DateTimeOffset(2024, 5, 6, 12, 0, 0, TimeSpan.Zero);
        // Both files were modified on 2024-05-06, and the first name already starts with that
        // date.
        var plans = Plans([File("2024-05-06-a.pdf", modified: day), File("b.pdf", modified: day)], [Rule(FileExtension, "pdf", RenameWithDate, "")]);

        // Only b.pdf gets a plan, and the rename keeps the file in its folder.
        Assert.Equal(@"C:\Users\me\Downloads\2024-05-06-b.pdf", Assert.Single(plans).DestinationPath);
    }

    [Fact]
    public void A_category_condition_matches_the_category_named_in_the_engine_language()
    {
        // "images" is matched against the category in the engine's language, so report.pdf is not
        // taken by this rule.
        var plans = Plans([File("holiday.jpg"), File("report.pdf")], [Rule(Category, "images", MoveToFolder, "Pictures")]);

        Assert.Equal(["holiday.jpg"], plans.Where(plan => plan.Rule is not null).Select(plan => plan.File.Name));
    }

    [Fact]
    public void A_tag_plan_is_kept_although_the_file_stays_put()
    {
        // A tag does not move the file, yet the plan is still returned.
        var plan = Assert.Single(Plans([File("invoice-7.pdf")], [Rule(NameContains, "invoice", AssignLocalTag, "Finance")]));

        // For a tag, DestinationPath equals SourcePath.
        Assert.Equal((AssignLocalTag, plan.SourcePath, "Finance"), (plan.ActionKind, plan.DestinationPath, plan.ActionValue));
    }

    [Theory]
    [InlineData(RuleConflictStrategy.StopAfterMatch, 1)]
    [InlineData(RuleConflictStrategy.ContinueMatching, 2)]
    public void A_stopping_rule_keeps_later_rules_off_its_file(RuleConflictStrategy strategy, int planCount)
    {
        // Both rules match a.pdf. StopAfterMatch yields one plan, and ContinueMatching lets the
        // move rule add a second.
        var tag = Rule(FileExtension, "pdf", AssignLocalTag, "Paper") with { ConflictStrategy = strategy };
        var move = Rule(FileExtension, "pdf", MoveToFolder, "PDF");

        Assert.Equal(planCount, Plans([File("a.pdf")], [tag, move]).Count);
    }

    [Fact]
    public void Project_files_may_be_tagged_but_not_moved()
    {
        var tag = Rule(FileExtension, "pdf", AssignLocalTag, "Spec") with { ConflictStrategy = RuleConflictStrategy.ContinueMatching };
        // The ProjectContext marks spec.pdf as a project file.
        var plans = Plans([File("spec.pdf") with { ProjectContext = new(true, Downloads, false) }], [tag, Rule(FileExtension, "pdf", MoveToFolder, "PDF")]);

        // Both plans exist, but only the move is blocked from running.
        Assert.Equal([(AssignLocalTag, false), (MoveToFolder, true)], plans.Select(plan => (plan.ActionKind, plan.IsExecutionBlocked)));
    }

    [Fact]
    public void Background_runs_only_safe_plans_of_rules_that_allow_it()
    {
        OrganizationRule[] rules =
        [
            Rule(FileExtension, "pdf", MoveToFolder, "PDF"),
            Rule(FileExtension, "tmp", DeletePermanently, ""),
            Rule(FileExtension, "log", MoveToTrash, "") with { AllowsBackgroundExecution = true },
            Rule(FileExtension, "txt", MoveToFolder, @"D:\Texts"),
        ];
        // Suggestions are off here, so the four plans are exactly one per rule.
        var plans = Engine.BuildPlans([File("a.pdf"), File("b.tmp"), File("c.log"), File("d.txt")], rules, [], false, false);

        Assert.Equal(4, plans.Count);
        // Only the PDF move qualifies. The permanent delete, the trash move (even though its rule
        // allows background runs) and the move to an absolute path on another drive are held back.
        Assert.Equal(["a.pdf"], PlanProjection.ExecutableBackgroundPlans(plans).Select(plan => plan.File.Name));
    }

    [Fact]
    public void Preview_groups_a_folders_plans_on_four_tiles_and_leaves_out_project_files()
    {
        // Eight files sit in Downloads, plus one project file and one file in another folder.
        var files = new[] { "a.pdf", "b.pdf", "c.pdf", "d.png", "e.png", "f.mp4", "g.zip", "h.mp3" }.Select(name => File(name))
            .Append(File("p.pdf") with { ProjectContext = new(true, Downloads, false) })
            .Append(File("o.pdf", @"D:\Elsewhere"));
        var rules = new[] { ("pdf", "Docs"), ("png", "Pictures"), ("mp4", "Videos"), ("zip", "Zips"), ("mp3", "Music") }
            .Select(pair => Rule(FileExtension, pair.Item1, MoveToFolder, pair.Item2));

        // Only Downloads is passed, so one preview comes back and o.pdf is not in it. The
        // callbacks supply the overflow tile's name and the kind labels.
        var preview = Assert.Single(TidyPreview.Build(Plans(files, rules), [Downloads], count => $"{count} more", kind => kind.ToString()));

        // The eight plans are counted, and the project file is counted apart as protected.
        Assert.Equal((8, 1), (preview.Count, preview.ProtectedCount));
        Assert.Equal([Downloads], preview.ProtectedProjects);
        // The last tile merges the two remaining one-file groups, and its name comes from the
        // count callback.
        Assert.Equal([("Docs", 3, 1), ("Pictures", 2, 1), ("Music", 1, 1), ("2 more", 2, 2)],
            preview.Tiles.Select(tile => (tile.Name, tile.Count, tile.MergedGroupCount)));
        // Every one of the eight plans gets its own chip.
        Assert.Equal(8, preview.Chips.Select(chip => chip.Path).Distinct().Count());
    }

    [Fact]
    public void Uncovered_lists_unplanned_extensions_until_a_rule_made_for_one_takes_them()
    {
        var files = new[] { File("a.pdf"), File("data.json"), File("more.JSON"), File("tool.py"), File(@"sub\deep.json") };
        var pdfs = Rule(FileExtension, "pdf", MoveToFolder, "PDF");

        Assert.Equal([new UncoveredGroup("json", 2)], Uncovered.Build(files, Plans(files, [pdfs]), [Downloads], ["py"]));

        var json = Uncovered.RuleFor("json", "JSON files");
        // ExistingRule returns the same rule instance that RuleFor made.
        Assert.Same(json, Uncovered.ExistingRule("json", [pdfs, json], Engine));
        // Once the json rule plans those files, nothing is left uncovered.
        Assert.Empty(Uncovered.Build(files, Plans(files, [pdfs, json]), [Downloads], ["py"]));
    }
}
