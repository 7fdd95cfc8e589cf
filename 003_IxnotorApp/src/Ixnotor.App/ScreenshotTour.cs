/*
 * Renders the app's pages, dialogs and tray surfaces to PNG files whenever IXNOTOR_SCREENSHOTS
 * names a folder. CreateSession first builds a throwaway session folder whose settings skip
 * onboarding, and RunAsync then drives the main window step by step, waiting a fixed delay before
 * each capture so layout and data can settle. A diagnostics text is written first. When a demo
 * folder is set, one real tidy gives history and the undo toast content and is undone at the end,
 * and on CI a desktop robot run is captured from the screen. A running.txt marker exists while the
 * tour runs, and Conclude removes it and exits the process with 0 or 1.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Ixnotor.App.Pages;
using Ixnotor.App.Tray;
using Ixnotor.Core.Localization;
using Ixnotor.Platform.Session;
using Microsoft.UI.Xaml.Controls;
using Ixnotor.App.Controls;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Execution;
using Ixnotor.App.Robot;
using Ixnotor.Platform.Desktop;
using Ixnotor.Core.Models;
using Ixnotor.Core.Robot;
using Ixnotor.Core.Files;
using Ixnotor.Core.Preview;
using Ixnotor.Platform;
using Ixnotor.Platform.Licensing;
using Windows.Graphics.Imaging;

namespace Ixnotor.App;

// 截图巡览只在环境变量 IXNOTOR_SCREENSHOTS 指向文件夹时运行。创建窗口之前就替换
// 存储位置，正常启动时会话不认识这个环境变量，普通用户也看不到这个功能。
internal static class ScreenshotTour
{
    /// <summary>
    /// Returns null when the variable is unset or empty, so a non-null value is the signal that the
    /// tour should run.
    /// </summary>
    public static string? OutputFolder =>
        Environment.GetEnvironmentVariable("IXNOTOR_SCREENSHOTS") is { Length: > 0 } folder
            ? folder
            : null;

    // 截图语言，由 IXNOTOR_LANGUAGE 指定，默认简体中文。
    private static IxnotorLanguage Language =>
        Enum.TryParse(Environment.GetEnvironmentVariable("IXNOTOR_LANGUAGE"), out IxnotorLanguage value)
            ? value
            : IxnotorLanguage.SimplifiedChinese;

    // 换成「brief」之后只拍 README 列表需要的主要页面。
    private static bool Brief => Environment.GetEnvironmentVariable("IXNOTOR_TOUR") == "brief";

    /// <summary>
    /// Uses the same empty-string rule as OutputFolder. When set, this folder becomes the only
    /// watched folder, and file and session names say "demo" instead of "empty".
    /// </summary>
    private static string? DemoFolder =>
        Environment.GetEnvironmentVariable("IXNOTOR_DEMO_FOLDER") is { Length: > 0 } folder ? folder : null;

    /// <summary>
    /// The temp folder name combines the language and the demo flag. For example, SimplifiedChinese
    /// with no demo folder gives ixnotor-screenshots-SimplifiedChinese-empty under the temp path.
    /// presetsFolder is handed to SessionPaths unchanged.
    /// </summary>
    public static IxnotorSession CreateSession(string presetsFolder)
    {
        string target = Path.Combine(Path.GetTempPath(), $"ixnotor-screenshots-{Language}-{(DemoFolder is null ? "empty" : "demo")}");
        if (Directory.Exists(target))
        {
            // Removing the previous run's folder keeps rules, history and settings from an earlier
            // tour out of the new images.
            Directory.Delete(target, recursive: true);
        }
        // The paths are computed before the directory exists, and the settings file is saved only
        // after CreateDirectory has run.
        SessionPaths paths = new(target, presetsFolder);
        Directory.CreateDirectory(target);

        // 把引导当作已经完成，启动时不会弹出引导页，免得截到的都是引导。
        new AppSettings
        {
            // Background automation is off, and the demo folder has TidiesInBackground false, so
            // the only tidy during the tour is the explicit one in RunAsync.
            Language = Language,
            BackgroundAutomationEnabled = false,
            OnboardingCompleted = true,
            Folders = DemoFolder is null
                ? []
                : [new WatchedFolder { Path = WindowsPath.Normalize(DemoFolder), TidiesInBackground = false }],
        }.Save(paths.SettingsPath);
        // The session is created after the settings file is written, so it starts from these
        // values.
        return new IxnotorSession(paths);
    }

    /// <summary>
    /// Works against App.Session, which is expected to be the session from CreateSession. exitCode
    /// stays 0 unless an exception reaches the catch. Either way Conclude ends the process, so a
    /// caller awaiting this method never resumes.
    /// </summary>
    public static async Task RunAsync(MainWindow window, string outputFolder)
    {
        int exitCode = 0;
        string running = Path.Combine(outputFolder, "running.txt");
        try
        {
            Directory.CreateDirectory(outputFolder);
            // The marker records the language code, empty or demo, and the start time. If it is
            // still present after the process ends, Conclude was never reached.
            await File.WriteAllTextAsync(
                running,
                $"{IxnotorLocalizer.Code(Language)}-{(DemoFolder is null ? "empty" : "demo")} started {DateTime.Now:O}");

            FrameworkElement root = (FrameworkElement)window.Content;
            // Every output file name starts with this prefix, for example a language code followed
            // by "-empty".
            string prefix = $"{IxnotorLocalizer.Code(Language)}-{(DemoFolder is null ? "empty" : "demo")}";

            // The first wait is the longest general pause because the window has only just opened;
            // diagnostics are then taken from the settled session.
            await Settle(2500);
            await WriteDiagnostics(outputFolder, prefix);

            // Brief mode captures its subset and then calls Conclude inside the try. Conclude
            // exits the process, so the full tour below never runs in this mode.
            if (Brief)
            {
                await BriefAsync(window, root, outputFolder, prefix);
                Conclude(exitCode, running);
                return;
            }

            // Holds the one tidy performed during the theme passes; it is read again after the
            // loop to undo it.
            TidyResult? tidy = null;
            // Each theme in the array gets a full pass. With the array as written there is a
            // single dark pass, so every name carries the suffix "dark".
            foreach (ElementTheme theme in new[] { ElementTheme.Dark })
            {
                root.RequestedTheme = theme;
                string suffix = theme == ElementTheme.Light ? "light" : "dark";
                await Settle(500);

                // The section indices match the file names used below: 0 overview, 1 organizing, 3
                // advanced, 2 history.
                window.ShowSection(0);
                await Settle(3000);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-1-overview.png");

                // 「没认领的文件」清单是空的，图就是空白的一块弹窗。放几组样例进去才看得出效果。
                window.ShowOverlay(new UncoveredPanel(UncoveredSample(), _ => { }));
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-1b-uncovered.png");
                // Closing the overlay before switching sections keeps the uncovered panel out of
                // the organizing shot.
                window.CloseOverlay();

                window.ShowSection(1);
                await Settle(1200);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-2-organizing.png");

                // The kept-places dialog is shown right after this one without a CloseOverlay in
                // between, and a single CloseOverlay follows both captures.
                window.ShowOverlay(new WatchedFoldersDialog());
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-2b-folders.png");

                window.ShowOverlay(new KeptPlacesDialog());
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-2c-kept.png");
                window.CloseOverlay();

                // 规则编辑器截「Invoices」示例规则，能滚动时再截一张底部。
                window.OpenRuleEditor(EditorSample().Id, newRule: false);
                await Settle(1200);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-2d-rule-editor.png");
                // Descendant searches depth-first from the root and returns the first ScrollViewer
                // that can scroll. If there is none, the bottom shot is skipped and no 2e file is
                // written.
                if (Descendant<ScrollViewer>(root, viewer => viewer.ScrollableHeight > 0) is { } editorScroll)
                {
                    // Scrolls to the full ScrollableHeight with animation disabled, so the 600 ms
                    // wait only has to cover layout.
                    editorScroll.ChangeView(null, editorScroll.ScrollableHeight, null, disableAnimation: true);
                    await Settle(600);
                    await Capture(root, outputFolder, $"{prefix}-{suffix}-2e-rule-editor-bottom.png");
                }

                window.ShowSection(3);
                await Settle(1000);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-2f-advanced.png");

                // 挑计划最多的规则打开预览；没有计划时用第一条规则。
                Guid? previewRuleId =
                    (await Task.Run(() => App.Session.BuildPlans(App.Session.Scan())))
                    .Where(plan => plan.Rule is not null)
                    .GroupBy(plan => plan.Rule!.Id)
                    .OrderByDescending(group => group.Count())
                    .Select<IGrouping<Guid, OrganizationPlan>, Guid?>(group => group.Key)
                    .FirstOrDefault()
                    ?? App.Session.Rules.FirstOrDefault()?.Id;
                // The scan runs on the thread pool, plans without a rule are dropped, and the
                // remaining plans are grouped by rule id with the largest group first. For plans
                // of rules A, A and B, A wins. If no plan has a rule, the first rule's id is used
                // instead; with no rules at all the dry-run shot is skipped.
                if (previewRuleId is { } ruleId)
                {
                    window.ShowOverlay(new DryRunPanel(ruleId));
                    await Settle(2500);
                    await Capture(root, outputFolder, $"{prefix}-{suffix}-2f-dry-run.png");
                    window.CloseOverlay();
                }

                // 有示例文件夹时真的整理一次，历史页和撤销提示才有内容；巡览结束后再撤销。
                if (tidy is null && DemoFolder is not null)
                {
                    // Plans are rebuilt here rather than reused from the preview query. The
                    // tidy-is-null guard means at most one tidy happens across all theme passes.
                    IReadOnlyList<OrganizationPlan> plans = await Task.Run(() =>
                        App.Session.BuildPlans(App.Session.Scan()));
                    if (plans.Count > 0)
                    {
                        // With zero plans no tidy happens, tidy stays null, and both the undo
                        // toast and the final undo are skipped.
                        tidy = await App.Session.TidyAsync(plans);
                    }
                }
                window.ShowSection(2);

                // 撤销提示用刚才这次整理做例子。
                if (tidy is not null)
                {
                    // The second argument is true exactly when the current pass is the dark one.
                    window.ShowUndoToast(tidy, suffix == "dark");
                }
                await Settle(1200);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-3-history.png");
                // Dismissing the toast keeps it out of the settings shots that follow.
                window.DismissUndoToast();

                // false and true select the general and robot settings views, as the 4 and 4a file
                // names show.
                window.ShowSettings(false);
                await Settle(1000);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-4-settings.png");

                window.ShowSettings(true);
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-4a-robot-settings.png");

                // 许可页和关于页。
                window.ShowLicense();
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-4b-license.png");

                window.ShowAbout();
                await Settle(800);
                await Capture(root, outputFolder, $"{prefix}-{suffix}-4c-about.png");
                // One CloseOverlay follows both the license and about shots.
                window.CloseOverlay();

                // 托盘弹窗和气泡按当前主题截图，气泡文案按当前语言生成。
                TrayController? tray = App.Tray;
                // App.Tray can be null, in which case both tray shots are skipped. These captures
                // render the returned popup or bubble element rather than the window root.
                if (tray is not null)
                {
                    FrameworkElement popup = tray.ShowPopupForScreenshot(theme);
                    await Settle(1000);
                    await Capture(popup, outputFolder, $"{prefix}-{suffix}-6-tray.png");
                    tray.HidePopup();
                    await Settle(300);

                    // The bubble shows a count of 3 and the fixed summary "2 → Screenshots, 1 →
                    // Documents", so the summary adds up to the same 3 files.
                    FrameworkElement bubble = tray.ShowBubbleForScreenshot(
                        theme,
                        L.F("通知：后台整理了 %d 个文件", 3),
                        L.P("撤销"),
                        "2 → Screenshots, 1 → Documents",
                        NoteLead.FolderFull);
                    await Settle(800);
                    await Capture(bubble, outputFolder, $"{prefix}-{suffix}-7-tray-bubble.png");
                    // Each tray surface is hidden with a short wait after it, so the next theme
                    // pass starts without it on screen.
                    tray.HideBubble();
                    await Settle(300);
                }
            }

            // 巡览做完之后再撤销那一次整理。
            if (tidy is not null)
            {
                // Undoing by the tidy's SnapshotId restores the demo folder only after every
                // capture that depends on it has been taken.
                await App.Session.UndoAsync(tidy.SnapshotId);
            }
            // The robot run needs a demo folder and Simplified Chinese, and RobotAsync itself also
            // returns early unless CI is "true".
            if (DemoFolder is not null && Language == IxnotorLanguage.SimplifiedChinese)
            {
                await RobotAsync(outputFolder, prefix);
            }

            // 引导页只在没有示例文件夹的干净环境里截。
            if (DemoFolder is null)
            {
                foreach (ElementTheme theme in new[] { ElementTheme.Dark })
                {
                    root.RequestedTheme = theme;
                    string suffix = theme == ElementTheme.Light ? "light" : "dark";
                    // Every Step value gets one shot. The file index is the numeric value plus
                    // one, followed by the lowercased name, so a step Background with value 1
                    // would give "5-onboarding-2-background".
                    foreach (OnboardingView.Step step in Enum.GetValues<OnboardingView.Step>())
                    {
                        window.ShowOnboarding(step);
                        await Settle(900);
                        await Capture(
                            root,
                            outputFolder,
                            $"{prefix}-{suffix}-5-onboarding-{(int)step + 1}-{step.ToString().ToLowerInvariant()}.png");
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Any exception stops the rest of the tour. The full exception text goes to error.txt
            // and the exit code becomes 1.
            await File.WriteAllTextAsync(Path.Combine(outputFolder, "error.txt"), error.ToString());
            exitCode = 1;
        }
        // Reached after both success and failure, so the marker is removed and the process ends in
        // both cases.
        Conclude(exitCode, running);
    }

    // “没认领的文件”清单的样片：几种常见的未归类扩展名，其中一组没有扩展名。
    private static IReadOnlyList<UncoveredGroup> UncoveredSample() =>
    [
        new UncoveredGroup("sketch", 12),
        new UncoveredGroup("pdf", 7),
        new UncoveredGroup("blend", 5),
        new UncoveredGroup("", 4),
        new UncoveredGroup("ipynb", 3),
        new UncoveredGroup("fig", 2),
        new UncoveredGroup("kra", 2),
        new UncoveredGroup("xcf", 1),
    ];

    // 编辑器的图要有一条真实规则，弹窗里才能填满条件、排除词、输出和文件名模板各一行。
    // 已经存在就用真实数据，不复制一条假规则进来。
    private static OrganizationRule EditorSample()
    {
        // Looks for a rule named exactly "Invoices" and adds one only if none exists.
        IxnotorSession session = App.Session;
        OrganizationRule? existing = session.Rules.FirstOrDefault(rule => rule.Name == "Invoices");
        if (existing is not null)
        {
            return existing;
        }

        // The added rule is disabled, and it fills every editor area: an extension condition, a
        // name condition, one Any group, one exclusion, a move action, plus rename and tag steps.
        OrganizationRule sample = new()
        {
            Name = "Invoices",
            IsEnabled = false,
            ConditionKind = RuleConditionKind.FileExtension,
            ConditionValue = "pdf, ofd",
            AdditionalConditions =
            [
                new RuleCondition { Kind = RuleConditionKind.NameContains, Value = "invoice, 发票" },
            ],
            ConditionGroups =
            [
                // 副组满足任一条件即可。
                new RuleConditionGroup
                {
                    // The second condition is negated, so the group matches files larger than 1 MB
                    // or files not modified within 30 days. For example, a 2 MB file matches
                    // whatever its date.
                    MatchMode = RuleMatchMode.Any,
                    Conditions =
                    [
                        new RuleCondition { Kind = RuleConditionKind.LargerThanMB, Value = "1" },
                        new RuleCondition { Kind = RuleConditionKind.ModifiedWithinDays, Value = "30", IsNegated = true },
                    ],
                },
            ],
            Exclusions = [new ExclusionRule { Kind = ExclusionKind.NameContains, Value = "draft" }],
            ActionKind = RuleActionKind.MoveToFolder,
            ActionValue = "Documents/Invoices",
            ActionSteps =
            [
                new RuleActionStep { Kind = RuleActionKind.RenameWithTemplate, Value = "{date}-{name}.{ext}" },
                new RuleActionStep { Kind = RuleActionKind.AssignLocalTag, Value = "Work" },
            ],
        };
        // Because the rule is stored in the session, later calls (including the one in BriefAsync)
        // find it by name instead of adding a second copy.
        session.AddRule(sample);
        return sample;
    }

    // 只给 README 列表用的少量主要页面，只拍暗色。
    private static async Task BriefAsync(
        MainWindow window, FrameworkElement root, string outputFolder, string prefix)
    {
        // Runs the same steps as the full tour, but the names carry no theme suffix, and the
        // uncovered panel, folder dialogs, dry run and history shots are left out; only one
        // onboarding step is captured.
        root.RequestedTheme = ElementTheme.Dark;
        window.ShowSection(0);
        await Settle(3000);
        await Capture(root, outputFolder, $"{prefix}-1-overview.png");

        window.ShowSection(1);
        await Settle(1200);
        await Capture(root, outputFolder, $"{prefix}-2-organizing.png");

        window.OpenRuleEditor(EditorSample().Id, newRule: false);
        await Settle(1200);
        await Capture(root, outputFolder, $"{prefix}-2d-rule-editor.png");

        window.ShowSection(3);
        await Settle(1000);
        await Capture(root, outputFolder, $"{prefix}-2f-advanced.png");

        // Section 2 is shown and waited on here, but no capture is taken of it in this mode.
        window.ShowSection(2);
        await Settle(800);

        window.ShowSettings(false);
        await Settle(1000);
        await Capture(root, outputFolder, $"{prefix}-4-settings.png");

        window.ShowSettings(true);
        await Settle(800);
        await Capture(root, outputFolder, $"{prefix}-4a-robot-settings.png");

        window.ShowLicense();
        await Settle(800);
        await Capture(root, outputFolder, $"{prefix}-4b-license.png");

        window.ShowAbout();
        await Settle(800);
        await Capture(root, outputFolder, $"{prefix}-4c-about.png");
        window.CloseOverlay();

        TrayController? tray = App.Tray;
        if (tray is not null)
        {
            FrameworkElement popup = tray.ShowPopupForScreenshot(ElementTheme.Dark);
            await Settle(1000);
            await Capture(popup, outputFolder, $"{prefix}-6-tray.png");
            tray.HidePopup();

            FrameworkElement bubble = tray.ShowBubbleForScreenshot(
                ElementTheme.Dark,
                L.F("通知：后台整理了 %d 个文件", 3),
                L.P("撤销"),
                "2 → Screenshots, 1 → Documents",
                NoteLead.FolderFull);
            await Settle(800);
            await Capture(bubble, outputFolder, $"{prefix}-7-tray-bubble.png");
            tray.HideBubble();
        }

        // Only the Background step is captured, saved under the index 2.
        window.ShowOnboarding(OnboardingView.Step.Background);
        await Settle(900);
        await Capture(root, outputFolder, $"{prefix}-5-onboarding-2.png");
    }

    // 每轮先写一份诊断：语言、规则、监控文件夹、扫描与计划、预览和桌面图标。
    private static async Task WriteDiagnostics(string folder, string prefix)
    {
        // Writes the first three rule names, every enabled folder, the first four scanned files
        // and plans, all previews, and up to six desktop icons.
        IxnotorSession session = App.Session;
        List<string> lines = [];
        lines.Add($"language {session.Language}; rules {session.Rules.Count} ({string.Join(", ", session.Rules.Take(3).Select(rule => rule.Name))})");
        foreach (WatchedFolder folderItem in session.EnabledFolders)
        {
            lines.Add($"folder {folderItem.Path}");
        }

        // Only Scan runs on the thread pool; BuildPlans and Previews then run on the calling
        // thread with its result.
        IReadOnlyList<FileRecord> records = await Task.Run(() => session.Scan());
        lines.Add($"scanned {records.Count}");
        foreach (FileRecord record in records.Take(4))
        {
            lines.Add($"  file {record.Path}");
        }

        IReadOnlyList<OrganizationPlan> plans = session.BuildPlans(records);
        lines.Add($"plans {plans.Count}");
        foreach (OrganizationPlan plan in plans.Take(4))
        {
            lines.Add($"  plan {plan.SourcePath}");
        }
        IReadOnlyList<TidyPreview> previews = session.Previews(plans);
        lines.Add($"previews {previews.Count}");
        foreach (TidyPreview preview in previews)
        {
            lines.Add($"  preview {preview.FolderPath} · {preview.Count}");
        }

        // Read can return null, in which case a single "unavailable" line is written and the icon
        // loop gets an empty sequence.
        DesktopIcons.Snapshot? desktop = DesktopIcons.Read();
        lines.Add(desktop is null
            ? "desktop icons: unavailable"
            : $"desktop icons: {desktop.Icons.Count}, cell {desktop.CellWidth}×{desktop.CellHeight}, auto-arrange {desktop.AutoArrange}");
        foreach (DesktopIcon icon in desktop?.Icons.Take(6) ?? [])
        {
            lines.Add($"  icon {icon.X},{icon.Y} {icon.Path}");
        }

        await File.WriteAllLinesAsync(Path.Combine(folder, $"{prefix}-diagnostics.txt"), lines);
    }

    // 只在 CI 上跑：在桌面放几个样例文件、打散图标，让机器人整理并逐帧截屏，
    // 再点一下停靠处，最后撤销整理、删掉新放的样例文件。
    private static async Task RobotAsync(string folder, string prefix)
    {
        // Any other value of CI, including unset, skips the whole robot sequence and its log file.
        if (Environment.GetEnvironmentVariable("CI") != "true")
        {
            return;
        }

        IxnotorSession session = App.Session;
        string desktop = KnownFolders.Desktop;
        List<string> lines = ["desktop " + desktop];
        List<string> made = [];
        string[] names =
        [
            "Screenshot 2026-11-05 103412.png", "Screenshot 2026-11-05 103500.png",
            "setup-tool.msi", "report.pdf", "archive-2026.zip", "notes.txt",
        ];
        // Only files that were absent get written, and made lists them, so cleanup never deletes a
        // file that was already on the desktop.
        foreach (string name in names)
        {
            string path = Path.Combine(desktop, name);
            // 已经存在的文件不重建，最后也不删。
            if (!File.Exists(path))
            {
                await File.WriteAllTextAsync(path, name);
                made.Add(path);
            }
        }
        // Marks the robot as already run, confirmed and resident, with icon arranging on, so
        // LaunchAsync below proceeds without first-run prompts from these settings.
        session.UpdateSettings(settings => settings with
        {
            RobotHasRun = true,
            RobotArrangesIcons = true,
            RobotArrangeConfirmed = true,
            RobotResident = true,
            RobotSkin = RobotSkin.Graphite,
        });

        await Settle(2000);

        // 把新放的文件和两个快捷方式打散到工作区的固定位置。
        (int left, int top, int wide, int high) work = DesktopIcons.PrimaryWorkArea();
        (double x, double y)[] spots =
        [(0.45, 0.25), (0.7, 0.6), (0.3, 0.7), (0.6, 0.15), (0.5, 0.5), (0.25, 0.4), (0.8, 0.3), (0.4, 0.85)];
        // The list holds the created files followed by up to two .lnk icon paths, so it has at
        // most eight entries, one per spot. Entry i takes spot i mod 8 scaled into the work area;
        // for a work area at 0,0 that is 1920×1040, the first spot (0.45, 0.25) lands at 864,260.
        List<(string Path, int X, int Y)> moves = made
            .Concat((DesktopIcons.Read()?.Icons.Where(icon => icon.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).Take(2) ?? [])
                .Select(icon => icon.Path))
            .Select((path, i) => (path, work.left + (int)(work.wide * spots[i % spots.Length].x), work.top + (int)(work.high * spots[i % spots.Length].y)))
            .ToList();
        // Logs whatever DesktopIcons.Move returns for the batch.
        lines.Add($"scattered {DesktopIcons.Move(moves)}");
        await Settle(800);
        Describe(lines, "before", DesktopIcons.Read());
        // Records how many plans the desktop would produce before the robot starts.
        lines.Add($"plans {session.PlanSelection([desktop]).Count}");

        // The robot task is not awaited here. Up to six screen shots are taken while it runs, the
        // first after 2200 ms and the rest 1700 ms apart, and the loop stops early once the task
        // completes.
        Task robotRun = DesktopRobot.LaunchAsync(extraPass: false, arrangeOnly: false);
        for (int i = 1; i <= 6 && !robotRun.IsCompleted; i++)
        {
            await Settle(i == 1 ? 2200 : 1700);
            CaptureScreen(Path.Combine(folder, $"{prefix}-8-robot-{i}.png"));
        }
        // Waits up to 60 seconds more; completed is false on timeout, and the run is left as it
        // is.
        Task finished = await Task.WhenAny(robotRun, Task.Delay(60000));
        bool completed = finished == robotRun;
        lines.Add($"finished {completed}: {DesktopRobot.LastResult}");
        await Settle(600);
        CaptureScreen(Path.Combine(folder, $"{prefix}-8-robot-9-done.png"));
        lines.Add($"parked {RobotDock.IsShown}");
        lines.AddRange(RobotDock.Describe());

        // 点一下停靠处，等 LastResult 换成新的结果再截图。
        string? resultBeforeClick = DesktopRobot.LastResult;
        // Moves the cursor to the current dock point and sends a left press and release there.
        Point2 dock = DesktopRobot.StageLayout.Current().Dock;
        SetCursorPos((int)dock.X, (int)dock.Y);
        mouse_event(MouseEventLeftDown, 0, 0, 0, IntPtr.Zero);
        mouse_event(MouseEventLeftUp, 0, 0, 0, IntPtr.Zero);
        // Polls every 250 ms, at most 60 times (15 seconds), until LastResult is non-null and
        // differs from the value before the click.
        for (int i = 0; i < 60 && (DesktopRobot.LastResult is null || DesktopRobot.LastResult == resultBeforeClick); i++)
        {
            await Settle(250);
        }
        await Settle(2500);
        lines.Add("clicked: " + DesktopRobot.LastResult);
        CaptureScreen(Path.Combine(folder, $"{prefix}-8-robot-10-clicked.png"));
        Describe(lines, "after", DesktopIcons.Read());
        foreach (string path in made)
        {
            lines.Add("  " + (File.Exists(path) ? "still there" : "moved") + " " + Path.GetFileName(path));
        }

        // 整理完成时撤销一次，免得下一轮把整理文件夹当文件收走。
        if (completed)
        {
            // Undo is called only when the robot run finished within the timeout; the number of
            // undone results is logged.
            UndoOutcome outcome = await session.UndoAsync(null);
            lines.Add($"undone {outcome.Results.Count}");
        }
        // Removes only the files this run created that are still at their original path.
        foreach (string path in made)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        await File.WriteAllLinesAsync(Path.Combine(folder, $"{prefix}-robot.txt"), lines);
    }

    // 把桌面图标快照写进记录。
    private static void Describe(List<string> lines, string label, DesktopIcons.Snapshot? snapshot)
    {
        // A null snapshot becomes one "unavailable" line, so the before and after entries are
        // always present.
        if (snapshot is null)
        {
            lines.Add($"{label}: icons unavailable");
            return;
        }
        lines.Add($"{label}: {snapshot.Icons.Count} icons, cell {snapshot.CellWidth}×{snapshot.CellHeight}, icon {snapshot.IconSize}, visible {snapshot.Visible}, snap {snapshot.SnapToGrid}, auto {snapshot.AutoArrange}");
        foreach (DesktopIcon icon in snapshot.Icons)
        {
            lines.Add($"  {icon.X},{icon.Y} {Path.GetFileName(icon.Path)}");
        }
    }

    /// <summary>
    /// Copies the primary screen through GDI, using the GetSystemMetrics screen size and falling
    /// back to the work area when a metric is 0. Failures are written next to the target as path
    /// plus ".txt" and not rethrown, so the robot sequence continues.
    /// </summary>
    private static void CaptureScreen(string path)
    {
        // 只在屏幕截图，不走 RenderTargetBitmap——那一份不含图标。
        try
        {
            (int left, int top, int wide, int high) work = DesktopIcons.PrimaryWorkArea();
            int width = GetSystemMetrics(SmCxScreen);
            int height = GetSystemMetrics(SmCyScreen);
            using Bitmap bitmap = new(width > 0 ? width : work.wide, height > 0 ? height : work.high);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                IntPtr target = graphics.GetHdc();
                IntPtr source = GetDC(IntPtr.Zero);
                BitBlt(target, 0, 0, bitmap.Width, bitmap.Height, source, 0, 0, SrcCopyCaptureBlt);
                // The screen DC and the Graphics HDC are both released before the bitmap is saved.
                ReleaseDC(IntPtr.Zero, source);
                graphics.ReleaseHdc(target);
            }
            bitmap.Save(path, ImageFormat.Png);
        }
        catch (Exception error)
        {
            File.WriteAllText(path + ".txt", error.ToString());
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, IntPtr extra);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint operation);

    // ── 通用小工具 ──

    private static T? Descendant<T>(DependencyObject parent, Func<T, bool> match) where T : DependencyObject
    {
        // Pre-order depth-first: each child is tested, then its whole subtree, before the next
        // sibling; the first match wins.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T candidate && match(candidate))
            {
                return candidate;
            }
            T? deeper = Descendant<T>(child, match);
            if (deeper is not null)
            {
                return deeper;
            }
        }
        return null;
    }

    /// <summary>
    /// A plain delay; nothing here checks that rendering or loading has actually finished.
    /// </summary>
    private static Task Settle(int milliseconds) => Task.Delay(milliseconds);

    // PNG 的 DPI 按窗口的缩放比例写，查看时才和屏幕上显示的一样大。
    private static async Task Capture(FrameworkElement root, string folder, string file)
    {
        // RenderTargetBitmap captures only the XAML tree of the given element, and the pixels come
        // back as BGRA8 bytes.
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(root);
        byte[] pixels = (await bitmap.GetPixelsAsync()).ToArray();
        // For example, a rasterization scale of 1.5 gives 144 DPI; without a XamlRoot it stays 96.
        double dpi = 96.0 * (root.XamlRoot?.RasterizationScale ?? 1);
        await using FileStream output = File.Create(Path.Combine(folder, file));
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output.AsRandomAccessStream());
        // The pixel bytes are written as premultiplied BGRA8 at the bitmap's own pixel size.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            dpi,
            dpi,
            pixels);
        await encoder.FlushAsync();
    }

    /// <summary>
    /// Indices and flags passed to GetSystemMetrics, BitBlt and mouse_event above.
    /// </summary>
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    private const uint SrcCopyCaptureBlt = 0x40CC0020;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;

    private static void Conclude(int exitCode, string running)
    {
        // The marker is deleted first, because Environment.Exit ends the process and nothing after
        // it runs.
        File.Delete(running);
        Environment.Exit(exitCode);
    }
}
