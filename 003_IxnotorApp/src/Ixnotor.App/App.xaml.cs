using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Ixnotor.Core.History;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Ixnotor.Core.Support;
using Ixnotor.App.Controls;
using Ixnotor.App.Pages;
using Ixnotor.App.Support;
using Ixnotor.App.Tray;
using Ixnotor.App.Updates;
using Ixnotor.App.Robot;
using Ixnotor.Platform;
using Ixnotor.Platform.Execution;
using Ixnotor.Platform.Licensing;
using Ixnotor.Platform.Session;
using Ixnotor.Platform.Shell;

namespace Ixnotor.App;

/// <summary>The application object — the single owner of the session for as long as the app runs.</summary>
public partial class App : Application {
    private void StyleResources() {
        Glass.UsePearlAccent(Resources);
        Glass.StyleSwitches(Resources);
    }

    public static IxnotorSession Session { get; private set; } = null!;
    public static MainWindow? Window { get; private set; }
    public static TrayController? Tray { get; private set; }
    public static bool LastLaunchWasUnclean { get; set; }
    public static bool IsQuitting { get; private set; }
    public static DispatcherQueue? UiQueue { get; private set; }

    public App() {
        RequestedTheme = ApplicationTheme.Dark;
        InitializeComponent();

        // Unhandled XAML exceptions go to the crash log; during a screenshot tour also to error.txt.
        UnhandledException += (_, args) => {
            CrashLog.Write("xaml", args.Exception, args.Message);
            var folder = ScreenshotTour.OutputFolder;
            if (folder is not null) {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "error.txt"), $"{args.Message}\n{args.Exception}");
            }
        };
    }

    public static bool LaunchesAtLogin => WritesLaunchAtLogin
        ? LaunchAtLogin.IsEnabled("Ixnotor")
        : Session?.Settings.LaunchAtLogin == true;

    public static void SetLaunchAtLogin(bool enabled) {
        Session?.UpdateSettings(s => s with { LaunchAtLogin = enabled });
        if (!WritesLaunchAtLogin) return;   // a screenshot tour leaves the login item alone
        if (Environment.ProcessPath is { } path) LaunchAtLogin.Set(enabled, path, "Ixnotor");
    }

    /// False while a screenshot tour runs, so the tour never writes the login item.
    private static bool WritesLaunchAtLogin => ScreenshotTour.OutputFolder is null;

    protected override void OnLaunched(LaunchActivatedEventArgs args) {
        UiQueue = DispatcherQueue.GetForCurrentThread();
        var presets = Path.Combine(AppContext.BaseDirectory, "Presets");

        // A screenshot tour builds its own session and skips everything else.
        if (ScreenshotTour.OutputFolder is { } tourFolder) {
            Session = ScreenshotTour.CreateSession(presets);
            Theme.UseLanguage(Session.Language);
            Window = new MainWindow();
            StyleResources();
            Window.Activate();
            Tray = new TrayController();
            _ = ScreenshotTour.RunAsync(Window, tourFolder);
            return;
        }

        Session = new IxnotorSession(SessionPaths.Default(presets));
        Session.StartWatching();
        LastLaunchWasUnclean = LaunchMarker.Begin();
        Theme.UseLanguage(Session.Language);
        Window = new MainWindow();
        StyleResources();

        // Launches with --background or --keep stay hidden; anything else shows the window.
        var boot = Program.Arguments;
        if (!boot.Contains("--background") && !boot.Contains("--keep"))
            Window.Activate();

        Tray = new TrayController();
        RegisterExplorerMenu();
        if (Program.Instance is { } instance) {
            instance.Received += received => OnUi(() => HandleArguments(received));
            instance.Listen();
        }
        HandleArguments(boot);

        Telemetry.Record("first_launch");
        Telemetry.Record("daily_active");
        UpdateService.Shared.Changed += NotifyUpdateReady;
        StartLicenseChecks();
        if (UiQueue is { } ui) {
            RobotScheduler.Start(ui);
            DiskImageWatcher.Start(ui);
        }
        RobotDock.Show();

        // Keep the jump list's start/stop entry in step with background automation.
        Session.Changed += () => OnUi(() => {
            if (_jumpListRunning is { } before && before != Session?.Settings.BackgroundAutomationEnabled)
                UpdateJumpList();
        });

        UpdateService.Shared.Start(UiQueue!);
    }

    /// After a background tidy: the undo toast while the window is showing, otherwise a tray
    /// bubble when the settings ask for one.
    public static void NotifyBackgroundTidy(TidyResult result) {
        if (result.Counts.Completed == 0) return;
        if (Window is { AppWindow: { IsVisible: true } } window) {
            window.ShowUndoToast(result, true);
            return;
        }
        if (Session?.Settings.NotifyAfterBackgroundTidy != true) return;
        Tray?.ShowBubble(L.F("通知：后台整理了 %d 个文件", result.Counts.Completed),
            L.P("撤销"), () => { _ = Session.UndoAsync(result.SnapshotId); },
            subtitle: NoteText.DestinationSummary(result.Logs, L.Language),
            lead: NoteLead.FolderFull);
    }

    // The update-ready bubble is shown once per run, however often the update service reports a change.
    private static bool _updateBubbleShown;

    // The background state the jump list was last written with; null until it has been written.
    private static bool? _jumpListRunning;

    private static void NotifyUpdateReady() {
        var update = UpdateService.Shared;
        if (!update.IsReady || _updateBubbleShown) return;
        _updateBubbleShown = true;
        Tray?.ShowBubble(L.F("通知：Ixnotor %@ 已发布", update.AvailableVersion ?? ""),
            L.P("重启更新"), update.ApplyAndRestart,
            subtitle: NoteText.ReleaseHeadline(update.ReleaseNotes, L.Language),
            lead: NoteLead.AppIcon);
    }

    /// Registers the Explorer context menu, the ixnotor:// protocol and Send To (installed builds only).
    public static void RegisterExplorerMenu() {
        if (!UpdateService.Shared.IsInstalled || Environment.ProcessPath is not { } path) return;
        try {
            ExplorerMenu.Register(path, L.P("用 Ixnotor 整理"), L.P("Ixnotor：以后不整理"));
            ExplorerMenu.RegisterProtocol(path);
            ExplorerMenu.RegisterSendTo(path, L.P("用 Ixnotor 整理"));
        } catch (Exception e) {
            CrashLog.Write("explorer-menu", e, null);
        }
        UpdateJumpList();
    }

    /// Writes the taskbar jump list (installed builds only).
    public static void UpdateJumpList() {
        if (!UpdateService.Shared.IsInstalled || Environment.ProcessPath is not { } path || Session is null) return;
        var running = Session.Settings.BackgroundAutomationEnabled;
        try {
            JumpList.Set(path, [
                new JumpList.Task(L.K("openIxnotor"), "--show", null),
                new JumpList.Task(L.K("viewLogs"), "--history", null),
                new JumpList.Task(L.K("undoLast"), "--undo", null),
                new JumpList.Task(L.P("放机器人整理桌面"), "--robot", null),
                new JumpList.Task(L.P("只排列桌面"), "--robot --arrange", null),
                new JumpList.Task(L.K(running ? "stopIxnotor" : "startIxnotor"), "--toggle-background", null),
            ]);
            _jumpListRunning = running;
        } catch (Exception e) {
            CrashLog.Write("jump-list", e, null);
        }
    }

    // --tidy and --keep words arriving in quick succession are collected and handled together
    // after a short pause.
    private static readonly List<string> PendingTidy = [];
    private static readonly List<string> PendingKeep = [];
    private static DispatcherQueueTimer? _argumentsTimer;

    /// Handles the command-line words of this launch or of a forwarded one. --tidy and --keep
    /// paths accumulate into one batch.
    public static void HandleArguments(IReadOnlyList<string> arguments) {
        var url = arguments.ToList().IndexOf("--url");
        if (url >= 0 && url + 1 < arguments.Count) { HandleUrl(arguments[url + 1]); return; }
        var sendTo = arguments.ToList().IndexOf("--send-to");
        if (sendTo >= 0) {
            var dropped = arguments.Skip(sendTo + 1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
            if (dropped.Count == 0) { Window?.ShowFromTray(); return; }
            HandleArguments(dropped.SelectMany(item => new[] { "--tidy", item }).ToList());
            return;
        }
        for (var i = 0; i < arguments.Count - 1; i++) {
            if (arguments[i] == "--tidy") PendingTidy.Add(arguments[i + 1]);
            if (arguments[i] == "--keep") PendingKeep.Add(arguments[i + 1]);
        }
        if (PendingTidy.Count == 0 && PendingKeep.Count == 0) {
            if (arguments.Contains("--show")) Window?.ShowFromTray();
            if (arguments.Contains("--history")) Window?.ShowFromTray(2);
            if (arguments.Contains("--undo") && Session is { } undoSession) _ = UndoFromShellAsync(undoSession);
            if (arguments.Contains("--robot") && Session is { } robotSession) {
                if (DesktopRobot.IsOut) DesktopRobot.CallBack();
                else if (!robotSession.HasEntitlement) { Window?.ShowFromTray(); Window?.ShowLicense(); }
                else _ = DesktopRobot.LaunchAsync(false, arguments.Contains("--arrange"));
            }
            if (arguments.Contains("--toggle-background") && Session is { HasEntitlement: false }) {
                Window?.ShowFromTray(); Window?.ShowLicense();   // unlicensed tidying is greyed out
            } else if (arguments.Contains("--toggle-background") && Session is { } s) {
                var running = !s.Settings.BackgroundAutomationEnabled;
                s.UpdateSettings(settings => settings with { BackgroundAutomationEnabled = running });
                Tray?.ShowBubble(L.K(running ? "running" : "stopped"),
                    lead: NoteLead.Icon(running ? "player-play" : "player-pause"));
            }
            return;
        }
        if (UiQueue is null) return;
        _argumentsTimer ??= UiQueue.CreateTimer();
        _argumentsTimer.Stop();
        _argumentsTimer.Interval = TimeSpan.FromMilliseconds(600);
        _argumentsTimer.IsRepeating = false;
        _argumentsTimer.Tick -= FlushArguments;
        _argumentsTimer.Tick += FlushArguments;
        _argumentsTimer.Start();
    }

    /// ixnotor:// links map onto the same command-line words; unparseable links just open the window.
    private static void HandleUrl(string text) {
        if (IxnotorUrl.Parse(text) is not { } url || Session is not { } session)
            { Window?.ShowFromTray(); return; }
        switch (url.Command) {
            case IxnotorUrl.Action.Organize:
            case IxnotorUrl.Action.Scan:
                if (url.Paths.Count > 0) {
                    HandleArguments(url.Paths.SelectMany(path => new[] { "--tidy", path }).ToList());
                    return;
                }
                break;
            case IxnotorUrl.Action.Monitor:
                if (url.Paths.Count > 0) {
                    foreach (var folder in url.Paths.Where(Directory.Exists)) session.AddFolder(folder);
                    Window?.ShowFromTray(1);
                    return;
                }
                break;
            case IxnotorUrl.Action.Robot:
                HandleArguments(["--robot"]);
                return;
            case IxnotorUrl.Action.Undo:
                HandleArguments(["--undo"]);
                return;
        }
        Window?.ShowFromTray(IxnotorUrl.SectionIndex(url.Section) ?? 0);
    }

    /// Undoes the last tidy without the window, reporting the outcome in a tray bubble.
    private static async Task UndoFromShellAsync(IxnotorSession session) {
        var outcome = await session.UndoAsync();
        var count = outcome.Results.Count;
        if (count == 0)
            Tray?.ShowBubble(L.P("Ixnotor 当前没有可撤销的整理。"), lead: NoteLead.Icon("arrow-back-up"));
        else
            Tray?.ShowBubble(L.F("已撤销 %d 个文件", count), subtitle: L.P("都回到了原来的位置"),
                lead: NoteLead.FolderEmpty);
    }

    private static void FlushArguments(DispatcherQueueTimer sender, object args) {
        var session = Session;
        if (PendingKeep.Count > 0) {
            var words = PendingKeep.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            PendingKeep.Clear();
            var before = session.KeptPlaces.Select(kept => kept.Id).ToHashSet();
            foreach (var word in words) session.Keep(word);
            var added = session.KeptPlaces.Where(kept => !before.Contains(kept.Id)).ToList();
            if (added.Count > 0)
                Tray?.ShowBubble(added.Count == 1 ? L.F("通知：以后不整理「%@」", Path.GetFileName(added[0].Value.TrimEnd('\\')))
                        : L.F("通知：以后不整理这 %d 项", added.Count),
                    L.P("撤销"), () => { foreach (var rule in added) session.StopKeeping(rule.Id); },
                    subtitle: L.P(added.Count == 1 ? "任何整理方式都不会再动它" : "任何整理方式都不会再动它们"),
                    lead: NoteLead.Icon("lock"));
        }
        if (PendingTidy.Count > 0) {
            var paths = PendingTidy.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            PendingTidy.Clear();
            Window?.ShowFromTray();
            Window?.ShowOverlay(new DryRunPanel(L.P("用 Ixnotor 整理"),
                s => s.PlanSelection(paths), L.P("所选项目没有可整理的文件"),
                L.P("没有整理方式适用于这些文件，或它们已经整理好了。")));
        }
    }

    /// License validation on launch and hourly.
    private static DispatcherQueueTimer? _licenseTimer;

    private static void StartLicenseChecks() {
        if (UiQueue is null || Session is null) return;
        _ = ValidateLicenseAsync(force: false);
        _licenseTimer = UiQueue.CreateTimer();
        _licenseTimer.Interval = TimeSpan.FromHours(1);
        _licenseTimer.IsRepeating = true;
        _licenseTimer.Tick += (_, _) => { _ = ValidateLicenseAsync(force: false); Window?.RefreshTrialChrome(); };
        _licenseTimer.Start();
    }

    /// Validates the license; the callback turns the result into the sentence shown for it.
    private static Task ValidateLicenseAsync(bool force) => Session!.ValidateAsync(force,
        (valid, error) => valid is { } result ? (result ? L.P("许可证校验通过。") : L.P("许可证校验未通过。"))
            : L.F("许可证校验失败：%@", (error?.InnerException ?? error)?.Message.Split('\n')[0] ?? ""));

    /// Quits the app: ends the launch marker, releases the single-instance lock, the tray and the session.
    public static void Quit() {
        IsQuitting = true;
        LaunchMarker.End();
        Program.Instance?.Dispose();
        Tray?.Dispose();
        Tray = null;
        Session?.Dispose();
        Application.Current.Exit();
    }

    /// Runs the action on the UI thread, at once when already there.
    public static void OnUi(Action action) {
        if (UiQueue is null || UiQueue.HasThreadAccess) {
            action();
            return;
        }
        UiQueue.TryEnqueue(() => action());
    }
}
