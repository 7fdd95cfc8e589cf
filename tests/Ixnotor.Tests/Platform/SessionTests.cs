/*
 * Drives real IxnotorSession instances over a temporary data folder with the shipped presets. Most
 * tests change something, dispose the session, and open a second one on the same folder to prove
 * the change was written to disk. Open takes an optional clock and data folder. The fake Clock
 * lets the trial test move time between sessions.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Preview;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Session;
using Xunit;

namespace Ixnotor.Tests.Platform;

// The session as the app creates it: a data folder of its own and the shipped presets beside the app.
public sealed class SessionTests : IDisposable
{
    private const string Downloads = @"C:\Users\me\Downloads";
    /// <summary>
    /// Each test instance gets its own data folder, which Dispose deletes.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("ixnotor-session-").FullName;

    /// <summary>
    /// The presets folder copied beside the test binaries, which LicenseTests also uses.
    /// </summary>
    internal static readonly string Presets = Path.Combine(AppContext.BaseDirectory, "Presets");

    /// <summary>
    /// A null clock is passed straight through, and a null data folder means this test's own
    /// folder.
    /// </summary>
    private IxnotorSession Open(TimeProvider? clock = null, string? data = null) =>
        new(new SessionPaths(data ?? _data, Presets), clock);

    public void Dispose() => Directory.Delete(_data, recursive: true);

    [Fact]
    public void Settings_changed_through_the_session_survive_a_restart()
    {
        using (var session = Open())
        {
            var changed = 0;
            session.Changed += () => changed++;
            session.UpdateSettings(settings => settings with
            {
                Language = IxnotorLanguage.English, ScheduledScan = ScheduledScan.Hourly, ConflictStrategy = ConflictStrategy.Skip
            });
            // One UpdateSettings call raises Changed once, even though three fields change.
            Assert.Equal(1, changed);
        }

        using var reopened = Open();
        Assert.Equal(IxnotorLanguage.English, reopened.Language);
        Assert.Equal(ScheduledScan.Hourly, reopened.Settings.ScheduledScan);
        Assert.Equal(ConflictStrategy.Skip, reopened.Settings.ConflictStrategy);
    }

    [Fact]
    public void Damaged_settings_are_set_aside_and_defaults_used()
    {
        File.WriteAllText(Path.Combine(_data, "settings.json"), "{ not json");

        using var session = Open();

        Assert.Empty(session.Settings.Folders);
        // The damaged file is moved aside under a suffixed name, and defaults are used, so there
        // are no folders.
        Assert.Single(Directory.GetFiles(_data, "settings.json.damaged-*"));
    }

    [Fact]
    public void Watched_folders_are_added_once_paused_tidied_in_background_and_removed()
    {
        using (var session = Open())
        {
            session.AddFolder(Downloads);
            // A different case and a trailing backslash name the same folder, so it is not added
            // twice.
            session.AddFolder(@"c:\users\me\downloads\");
            Assert.Single(session.Settings.Folders);
            // A newly added folder is tidied in the background.
            Assert.True(session.IsTidiedInBackground(Downloads));

            session.UpdateSettings(settings => settings with { BackgroundAutomationEnabled = false });
            // The global switch overrides the folder's own setting.
            Assert.False(session.IsTidiedInBackground(Downloads));
            session.UpdateSettings(settings => settings with { BackgroundAutomationEnabled = true });

            // With the global switch back on, this opts only this folder out.
            session.StopTidyingInBackground(Downloads);
            Assert.False(session.IsTidiedInBackground(Downloads));
            session.UpdateFolder(Downloads, folder => folder with { IsEnabled = false });
        }

        using var reopened = Open();
        WatchedFolder watched = Assert.Single(reopened.Settings.Folders);
        Assert.False(watched.IsEnabled);
        Assert.False(watched.TidiesInBackground);
        // EnabledFolders leaves out the disabled folder.
        Assert.Empty(reopened.EnabledFolders);

        reopened.RemoveFolder(Downloads);
        Assert.Empty(reopened.Settings.Folders);
    }

    [Fact]
    public void First_start_installs_the_shipped_presets_which_switch_on_and_off()
    {
        using var session = Open();
        // The first start installs one rule per catalog preset, in catalog order, and writes
        // rules.json.
        Assert.Equal(PresetCatalog.All.Select(preset => preset.Id), session.Rules.Select(rule => rule.PresetId));
        Assert.True(File.Exists(Path.Combine(_data, "rules.json")));

        session.SetPreset(PresetCatalog.DesktopByDateId, true);
        Assert.True(Preset(session, PresetCatalog.DesktopByDateId).IsEnabled);

        // A removed preset comes back from the shipped file, in catalog order.
        session.RemoveRule(Preset(session, "pdfs").Id);
        Assert.DoesNotContain(session.Rules, rule => rule.PresetId == "pdfs");
        session.SetPreset("pdfs", true);
        // "pdfs" comes back at index 3, its catalog place, not at the end of the list.
        Assert.Equal("pdfs", session.Rules[3].PresetId);
        Assert.Equal("Documents/PDF", session.PresetStarter("pdfs")?.ActionValue);

        session.SetRuleEnabled(Preset(session, "pdfs").Id, false);
        Assert.False(Preset(session, "pdfs").IsEnabled);
    }

    [Fact]
    public void Rules_are_added_edited_restored_and_removed()
    {
        using (var session = Open())
        {
            var rule = new OrganizationRule
            {
                Name = "Invoices", ConditionKind = RuleConditionKind.NameContains, ConditionValue = "invoice",
                ActionKind = RuleActionKind.MoveToFolder, ActionValue = "Invoices"
            };
            // Rules[0] below shows that an added rule goes to the front, ahead of the presets.
            session.AddRule(rule);
            session.UpdateRule(rule.Id, current => current with { ActionValue = "Paperwork" });
            Assert.Equal("Paperwork", session.Rules[0].ActionValue);

            OrganizationRule images = Preset(session, "images");
            session.UpdateRule(images.Id, current => current with { ActionValue = "Pictures" });
            // Changing a preset's destination marks it as modified.
            Assert.True(session.IsModifiedPreset(Preset(session, "images")));
            session.RestoreDefault(images.Id);
            // RestoreDefault brings back the shipped destination "Images".
            Assert.Equal("Images", Preset(session, "images").ActionValue);
        }

        using var reopened = Open();
        // The custom rule and its edit survive a restart.
        OrganizationRule kept = Assert.Single(reopened.Rules, rule => rule.Name == "Invoices");
        Assert.Equal("Paperwork", kept.ActionValue);
        reopened.RemoveRule(kept.Id);
        Assert.DoesNotContain(reopened.Rules, rule => rule.Name == "Invoices");
    }

    [Fact]
    public void An_uncovered_type_gets_one_rule_or_is_ignored()
    {
        using var session = Open();
        int before = session.Rules.Count;

        // " XYZ " is trimmed and lower-cased. The second call finds the rule the first one made,
        // so only one rule is added.
        session.CreateRuleFor(" XYZ ");
        session.CreateRuleFor("xyz");
        session.IgnoreUncovered("ABC");

        OrganizationRule created = Assert.Single(session.Rules.Skip(before));
        Assert.Equal(RuleConditionKind.FileExtension, created.ConditionKind);
        Assert.Equal("xyz", created.ConditionValue);
        // The ignored extension is stored in lower case.
        Assert.Equal(["abc"], session.Settings.IgnoredUncoveredExtensions);
    }

    [Fact]
    public async Task A_session_in_English_plans_previews_names_and_logs_in_English()
    {
        using var session = Open();
        session.UpdateSettings(settings => settings with { Language = IxnotorLanguage.English });
        session.AddFolder(Downloads);
        string[] names = ["a.pdf", "b.png", "c.zip", "d.mp3", "e.docx", "f.exe", "notes.xyz"];
        // Each record gets a size of 10 and the current time.
        IReadOnlyList<OrganizationPlan> plans = session.BuildPlans(names.Select(name => FileRecord.At(
            Downloads + @"\" + name, Downloads, FileClassifier.Category(WindowsPath.GetExtension(name)), 10, DateTimeOffset.UtcNow)).ToList());
        TidyPreview preview = Assert.Single(session.Previews(plans));
        session.CreateRuleFor("xyz");
        session.ImportRules(session.ExportRules());
        // The first plan is turned into a tag plan, so the tidy leaves the file where it is.
        await session.TidyAsync([plans[0] with { ActionKind = RuleActionKind.AssignLocalTag, DestinationPath = plans[0].SourcePath, ActionValue = "work" }]);

        // The unknown extension is sent to Other as a smart suggestion.
        Assert.Contains(plans, plan => plan.DestinationPath == Downloads + @"\Other\notes.xyz" && plan.Note == "Smart suggestion");
        Assert.Contains(preview.Tiles, tile => tile.Name.EndsWith(" other places"));
        Assert.Contains(session.Rules, rule => rule.Name == "Tidy XYZ files (imported)");
        // The tidy of one plan is summed up in the singular.
        Assert.Equal("Tidied 1 file", Assert.Single(session.HistoryBatches()).Summary(session.Language));
        string[] texts = [.. plans.Select(plan => plan.DestinationPath + plan.Note), .. preview.Tiles.Select(tile => tile.Name),
            .. preview.Groups.Select(group => group.Name), .. session.Rules.Select(rule => rule.Name)];
        // No text may contain a character from the CJK Unified Ideographs block, U+4E00 to U+9FFF.
        Assert.DoesNotContain(texts, text => text.Any(c => c is >= '\u4e00' and <= '\u9fff'));
    }

    [Fact]
    public void Built_in_rules_start_in_Chinese_and_follow_a_switch_to_English()
    {
        // Settings are written before the first open, so that start sees Chinese.
        new AppSettings { Language = IxnotorLanguage.SimplifiedChinese }.Save(Path.Combine(_data, "settings.json"));
        using var session = Open();
        // A local function, so each call reads the current rule list after the language switch.
        OrganizationRule screenshots() => session.Rules.Single(rule => rule.PresetId == "screenshots");

        Assert.Equal(("截图归入图片", "图片/截图"), (screenshots().Name, screenshots().ActionValue));
        session.UpdateSettings(settings => settings with { Language = IxnotorLanguage.English });
        // The untouched preset follows the switch in both name and destination.
        Assert.Equal(("Screenshots to Images", "Images/Screenshots"), (screenshots().Name, screenshots().ActionValue));
    }

    [Fact]
    public void Exported_rules_and_kept_places_import_as_new_copies()
    {
        string exported;
        using (var source = Open())
        {
            // A kept place is stored as an exclusion, and the export carries it along.
            source.Keep(Downloads + @"\Keep me");
            exported = source.ExportRules();
        }

        string other = Directory.CreateTempSubdirectory("ixnotor-import-").FullName;
        try
        {
            using var target = Open(data: other);
            // The target already holds its own shipped presets.
            int shipped = target.Rules.Count;

            (int rules, int exclusions) = target.ImportRules(exported);

            // Every exported rule comes in, together with the one kept place.
            Assert.Equal((shipped, 1), (rules, exclusions));
            Assert.Equal(2 * shipped, target.Rules.Count);
            // All Ids stay distinct, so the imported copies did not reuse the target's Ids.
            Assert.Equal(2 * shipped, target.Rules.Select(rule => rule.Id).Distinct().Count());
            Assert.Equal(Downloads + @"\Keep me", Assert.Single(target.KeptPlaces).Value);
        }
        finally
        {
            Directory.Delete(other, recursive: true);
        }
    }

    [Fact]
    public void Kept_places_and_project_protection_are_remembered_and_given_back()
    {
        const string project = @"C:\Users\me\Desktop\site";
        using (var session = Open())
        {
            session.Keep(Downloads + @"\Taxes");
            // A different case and a trailing separator name the same folder, so only one entry is
            // kept.
            session.Keep(Downloads + @"\taxes\");
            session.MarkNotProject(project);
            // The upper-case duplicate is also ignored.
            session.MarkNotProject(project.ToUpperInvariant());
        }

        using var reopened = Open();
        ExclusionRule kept = Assert.Single(reopened.KeptPlaces);
        Assert.Equal(ExclusionKind.FolderPath, kept.Kind);
        // The entry is kept in the spelling first given.
        Assert.Equal([project], reopened.Settings.NotProjectFolders);

        reopened.StopKeeping(kept.Id);
        // Restoring with the upper-case spelling still finds the stored entry.
        reopened.RestoreProjectProtection(project.ToUpperInvariant());
        Assert.Empty(reopened.KeptPlaces);
        Assert.Empty(reopened.Settings.NotProjectFolders);
    }

    [Fact]
    public async Task A_tidy_and_its_undo_stay_in_the_history_across_a_restart()
    {
        const string file = Downloads + @"\report.pdf";
        // A tag plan whose source and destination are the same path.
        var plan = new OrganizationPlan
        {
            File = FileRecord.At(file, Downloads, FileCategory.Documents, 10, DateTimeOffset.UtcNow),
            SourcePath = file,
            DestinationPath = file,
            ActionKind = RuleActionKind.AssignLocalTag,
            ActionValue = "work",
            Note = "tag"
        };
        using (var session = Open())
        {
            TidyResult result = await session.TidyAsync([plan]);
            Assert.Equal(1, result.Counts.Completed);
            // LocalTags maps each file path to its tags.
            Assert.Equal(["work"], session.LocalTags()[file]);
        }

        using (var reopened = Open())
        {
            // The tidy and its undo state are read back from disk.
            OperationLog logged = Assert.Single(reopened.History());
            Assert.True(logged.CanUndo);
            Assert.True(Assert.Single(reopened.HistoryBatches()).CanUndo);

            // A null FirstError means the undo went through, and the tag is removed.
            Assert.Null((await reopened.UndoAsync()).FirstError);
            Assert.Empty(reopened.LocalTags());
        }

        using var again = Open();
        OperationLog undone = Assert.Single(again.History());
        Assert.False(undone.CanUndo);
        // The undone entry stays in the history and can now be redone.
        Assert.True(undone.CanRedo);

        // Windows has no Finder tags: the plan fails instead of being logged as done.
        TidyResult refused = await again.TidyAsync([plan with { Id = Guid.NewGuid(), ActionKind = RuleActionKind.AssignFinderTag }]);
        // The refused plan is counted as failed and logged, but it cannot be undone.
        Assert.Equal((0, 1, false), (refused.Counts.Completed, refused.Counts.Failed, Assert.Single(refused.Logs).CanUndo));
    }

    [Fact]
    public void The_trial_runs_fourteen_days_from_the_first_start()
    {
        // The first open starts the trial at this instant.
        var clock = new Clock(new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero));
        using (var first = Open(clock))
        {
            Assert.Equal(14, first.TrialDaysRemaining);
            Assert.True(first.HasEntitlement);
        }

        // Twelve days later, two days remain, and TrialEndingSoonDays reports the same 2.
        clock.Now = clock.Now.AddDays(12);
        using (var later = Open(clock))
        {
            Assert.Equal(2, later.TrialDaysRemaining);
            Assert.Equal(2, later.TrialEndingSoonDays);
            Assert.True(later.IsTrialRunning);
        }

        // On day fourteen the trial has expired, no days remain, and the entitlement is gone.
        clock.Now = clock.Now.AddDays(2);
        using var expired = Open(clock);
        Assert.True(expired.IsTrialExpired);
        Assert.False(expired.HasEntitlement);
        Assert.Equal(0, expired.TrialDaysRemaining);
    }

    /// <summary>
    /// Single throws unless exactly one rule has this preset id, which also catches duplicates.
    /// </summary>
    private static OrganizationRule Preset(IxnotorSession session, string id) =>
        session.Rules.Single(rule => rule.PresetId == id);

    /// <summary>
    /// A settable clock that keeps its time across sessions, so separate opens see days pass.
    /// </summary>
    internal sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
