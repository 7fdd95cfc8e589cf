using Ixnotor.App.Controls;
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Robot;
using Ixnotor.Core.Rules;
using Ixnotor.Platform;
using Ixnotor.Platform.Desktop;
using Ixnotor.Platform.Session;

namespace Ixnotor.App.Robot;

/// <summary>放机器人整理桌面：从停靠处出发，按 RobotRoutePlanner 排好的行程把桌面上要整理的文件一趟趟吸走
/// （每吸一件就把这个文件的各步整理做完，整趟算一批，可一次撤销），回到停靠处把这一趟的货抛向去处；
/// 之后（或只排列时）按 DesktopGrid 把桌面剩下的图标一个个摆进格子。</summary>
public static class DesktopRobot
{
    /// <summary>一趟最多带几件回停靠处。</summary>
    private const int Capacity = 4;

    private static CancellationTokenSource? _callBack;

    /// <summary>机器人正在桌面上干活。</summary>
    public static bool IsOut => _callBack is not null;

    /// <summary>上一趟的结果，一句话。</summary>
    public static string? LastResult { get; private set; }

    /// <summary>叫机器人收工：手上这件放下就回停靠处。</summary>
    public static void CallBack() => _callBack?.Cancel();

    /// <param name="extraPass">走完一遍再看一眼桌面，途中新落到桌面上的文件也收走（同一批）。</param>
    /// <param name="arrangeOnly">只把图标摆整齐，不整理文件。</param>
    public static async Task LaunchAsync(bool extraPass, bool arrangeOnly)
    {
        // 许可由入口把关（未授权时 App 打开许可页）；这里再挡一次，哪条路都绕不过去。
        if (IsOut || App.Session is not { HasEntitlement: true } session) return;
        // Setting the field makes IsOut true and blocks a second launch until the finally clears
        // it.
        var callBack = _callBack = new CancellationTokenSource();
        var settings = session.Settings;
        RobotStage? stage = null;
        TidyResult? tidied = null;
        var arranged = 0;
        try
        {
            var layout = StageLayout.Current();
            RobotDock.Refresh();
            stage = new RobotStage(layout, settings.RobotSkin);
            RobotStage.Cue(RobotSound.Start);
            if (!arrangeOnly) tidied = await TidyAsync(session, stage, layout, extraPass, callBack.Token);
            // Arranging is skipped once the robot has been called back.
            if ((arrangeOnly || settings.RobotArrangesIcons) && !callBack.IsCancellationRequested)
                arranged = await ArrangeAsync(stage, settings.RobotArrangeKey, callBack.Token);
            // The robot drives back to the dock even after a callback, because the token is not
            // passed here.
            await stage.DriveAsync(layout.Dock);
            RobotStage.Cue(RobotSound.Dock);
        }
        finally
        {
            // This runs even when tidying throws, so a failed run still closes the stage and does
            // not leave IsOut stuck true.
            stage?.Close();
            _callBack = null;
            RobotDock.Refresh();
        }

        var moved = tidied?.Counts.Completed ?? 0;
        LastResult = (moved, arranged) switch
        {
            (> 0, > 0) => L.F("机器人整理了 %d 个文件，排好了 %d 个图标", moved, arranged),
            (> 0, _) => L.F("机器人整理了 %d 个文件", moved),
            (_, > 0) => L.F("机器人排好了 %d 个图标", arranged),
            _ => L.P(arrangeOnly ? "桌面图标已经排整齐了" : "桌面上没有要整理的文件"),
        };
        RobotStage.Cue(moved + arranged > 0 ? RobotSound.Done : RobotSound.Empty);
        // The undo bubble appears only when something moved; the whole run, extra pass included,
        // is one snapshot.
        if (tidied is { } result && moved > 0)
            App.Tray?.ShowBubble(LastResult, L.P("撤销"), () => { _ = session.UndoAsync(result.SnapshotId); },
                subtitle: NoteText.DestinationSummary(result.Logs, L.Language), lead: NoteLead.Robot);
    }

    /// <summary>整理桌面的文件；没有可整理的返回 null。</summary>
    private static async Task<TidyResult?> TidyAsync(IxnotorSession session, RobotStage stage, StageLayout.Layout layout,
        bool extraPass, CancellationToken token)
    {
        var plans = await PlanAsync(session);
        if (plans.Count == 0) return null;
        var run = session.BeginSteppedTidy(plans.Count);
        TidyResult result;
        try
        {
            await CollectAsync(session, run, plans, stage, layout, token);
            if (extraPass && !token.IsCancellationRequested)
                await CollectAsync(session, run, await PlanAsync(session), stage, layout, token);
        }
        finally
        {
            // The batch is finished even after a cancel or exception, so every step already
            // applied stays undoable.
            result = session.FinishSteppedTidy(run);
        }
        return result;
    }

    private static Task<List<OrganizationPlan>> PlanAsync(IxnotorSession session) =>
        Task.Run(() => session.PlanSelection([KnownFolders.Desktop]).Where(plan => !plan.IsExecutionBlocked).ToList());

    /// <summary>按行程一趟趟去收：到图标旁吸起来（同时执行这一件的整理），收满一趟回停靠处，把货抛向去处——
    /// 去处在桌面的某个文件夹里就抛到那个文件夹的图标上，否则抛进控制台。
    /// 规则里追加的动作是同一个文件的后几步：跟着第一步在同一处接着做，货抛向最后一步的去处。</summary>
    private static async Task CollectAsync(IxnotorSession session, IxnotorSession.SteppedTidy run, List<OrganizationPlan> plans,
        RobotStage stage, StageLayout.Layout layout, CancellationToken token)
    {
        var snapshot = DesktopIcons.Read();
        var icons = Icons(snapshot);
        var iconSize = snapshot?.IconSize ?? 48;
        var frame = layout.Frame;
        var glass = layout.Art.Screen;
        // The inbox is the centre of the console's screen in desktop pixels. With frame.X 1000,
        // glass.X 20, width 40 and scale 1.5, x = 1000 + 40 × 1.5 = 1060.
        var inbox = new Point2(frame.X + (glass.X + glass.Width / 2) * layout.Art.Scale, frame.Y + (glass.Y + glass.Height / 2) * layout.Art.Scale);
        var desktop = KnownFolders.Desktop;
        // A rule's appended steps share one file id; steps[0] is the first step, and its
        // SourcePath is the icon on the desktop.
        var files = plans.GroupBy(plan => plan.File.Id).Select(steps => steps.ToList()).ToList();
        // A file with no icon in the snapshot is fetched from the dock.
        var targets = files.Select(steps => icons.TryGetValue(steps[0].SourcePath, out var icon) ? Center(snapshot!, icon) : layout.Dock).ToList();

        foreach (var trip in RobotRoutePlanner.Plan(layout.Dock, targets, Capacity).Trips)
        {
            List<(string Path, Point2 From, Point2 To)> load = [];
            foreach (var index in trip)
            {
                // Cancellation is checked only between files, so the current pickup finishes, and
                // whatever is already loaded is still delivered below.
                if (token.IsCancellationRequested) break;
                var steps = files[index];
                string? landed = null;
                var taken = await stage.PickUpAsync(steps[0].SourcePath, targets[index], iconSize, async () =>
                {
                    // 每一步从上一步真正落下的地方做起（撞名改过名的也是）；哪一步没成就停在那里。
                    var at = steps[0].SourcePath;
                    foreach (var step in steps)
                    {
                        var plan = PlanProjection.Rebased(step, at);
                        if (await session.ApplyStepAsync(run, plan) is not { Outcome: OperationLogOutcome.Completed } log) break;
                        landed = log.DestinationPath;
                        at = PlanProjection.OutputPath(plan with { DestinationPath = landed });
                    }
                    // The pickup counts as taken when at least the first step completed, even if a
                    // later one stopped the chain.
                    return landed is not null;
                });
                RobotStage.Cue(taken ? RobotSound.Pickup : RobotSound.Confused);
                if (!taken) continue;
                RobotDock.ShowScreen();
                var holder = RobotDelivery.HoldingFolder(landed!, desktop);
                load.Add((steps[0].SourcePath, layout.Dock,
                    holder is not null && icons.TryGetValue(holder, out var folder) ? Center(snapshot!, folder) : inbox));
            }
            if (load.Count == 0) continue;
            await stage.DriveAsync(layout.Dock);
            RobotStage.Cue(RobotSound.Land);
            await stage.DeliverAsync(load, iconSize);
            // Checked after delivery, so a trip's load is never left undelivered.
            if (token.IsCancellationRequested) break;
        }
    }

    /// <summary>把桌面上的图标按所选顺序摆进格子，机器人挨个过去把它拨到自己的格子上；返回挪动了几个。
    /// 桌面开着“自动排列”时不动。</summary>
    private static async Task<int> ArrangeAsync(RobotStage stage, DesktopArrangeKey key, CancellationToken token)
    {
        // Nothing is moved with auto-arrange on, with no snapshot, or with a zero cell size.
        if (DesktopIcons.Read() is not { AutoArrange: false, CellWidth: > 0, CellHeight: > 0 } snapshot) return 0;
        var icons = Icons(snapshot);
        // 刚收走的文件，桌面可能还没来得及把图标撤掉：只排还在的。
        var ordered = DesktopGrid.Sorted(icons.Values.Where(Present).Select(Describe), key)
            .Select(item => new GridIcon(item.Id, icons[item.Id].X, icons[item.Id].Y))
            .ToList();
        var area = stage.Area;
        var moves = DesktopGrid.PackInOrder(ordered, snapshot.CellWidth, snapshot.CellHeight,
            new DesktopGrid.Rect((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height));
        var from = moves.Select(move => Center(snapshot, icons[move.Id])).ToList();

        var arranged = 0;
        foreach (var index in RobotRoutePlanner.Tour(stage.Position, from))
        {
            if (token.IsCancellationRequested) break;
            var move = moves[index];
            // The target is the cell's top-left plus half the icon size. For a cell at x 100 with
            // 48-pixel icons, the centre x is 124.
            var to = new Point2(move.X + snapshot.IconSize / 2.0, move.Y + snapshot.IconSize / 2.0);
            await stage.DriveAsync(RobotMotion.Standoff(stage.Position, from[index], snapshot.IconSize, _ => true));
            await stage.DeliverAsync([(move.Id, from[index], to)], snapshot.IconSize);
            // Counts what DesktopIcons.Move reports as moved, not how many deliveries were made.
            arranged += DesktopIcons.Move([(icons[move.Id].Path, move.X, move.Y)]);
            RobotDock.ShowScreen();
        }
        return arranged;
    }

    /// <summary>图标按完整路径查（大小写不敏感）。</summary>
    private static Dictionary<string, DesktopIcon> Icons(DesktopIcons.Snapshot? snapshot)
    {
        var icons = new Dictionary<string, DesktopIcon>(WindowsPath.Comparer);
        // After normalization the first icon for a path wins; later duplicates are dropped.
        foreach (var icon in snapshot?.Icons ?? []) icons.TryAdd(WindowsPath.Normalize(icon.Path), icon);
        return icons;
    }

    private static Point2 Center(DesktopIcons.Snapshot snapshot, DesktopIcon icon)
    {
        var (x, y) = snapshot.Center(icon);
        return new Point2(x, y);
    }

    /// <summary>
    /// A path that is not fully qualified cannot be checked on disk, so it counts as present.
    /// </summary>
    private static bool Present(DesktopIcon icon) =>
        !Path.IsPathFullyQualified(icon.Path) || File.Exists(icon.Path) || Directory.Exists(icon.Path);

    /// <summary>排序用的描述：文件夹、应用（快捷方式和程序）、其他文件；修改日期，添加日期取建立时间（放上桌面的时候）。</summary>
    private static ArrangeItem Describe(DesktopIcon icon)
    {
        var folder = Directory.Exists(icon.Path);
        FileSystemInfo info = folder ? new DirectoryInfo(icon.Path) : new FileInfo(icon.Path);
        var application = Path.GetExtension(icon.Path).ToLowerInvariant() is ".lnk" or ".exe" or ".url" or ".appref-ms";
        return new ArrangeItem(WindowsPath.Normalize(icon.Path), Path.GetFileName(icon.Path), folder, application,
            info.Exists ? info.LastWriteTime : null, info.Exists ? info.CreationTime : null);
    }

    /// <summary>机器人的舞台布局：工作区、控制台的画幅和停靠点。</summary>
    public static class StageLayout
    {
        /// <param name="Dock">停靠点（桌面像素）：控制台立足、机器人停进收件格的那一点。</param>
        public sealed record Layout(Point2 Dock, bool BayOnRight, Box Area, ConsoleArt Art)
        {
            /// <summary>控制台整幅图在桌面上占的矩形。</summary>
            public Box Frame => Art.Frame(Dock, BayOnRight);
        }

        private static Layout? _placed;

        /// <summary>挪过机器人就用记下的位置（工作区里的比例）；否则放在右下角，控制台压不到图标的最近处，
        /// 选定后本次运行不再变（除非工作区变了）。</summary>
        public static Layout Current()
        {
            var (x, y, width, height) = DesktopIcons.PrimaryWorkArea();
            var area = new Box(x, y, width, height);
            var art = new ConsoleArt(width, height, RobotWindow.SystemScale);
            var settings = App.Session.Settings;
            // The saved dock is a fraction of the work area. With atX 0.9 and a width of 1920
            // starting at 0, it sits at x 1728, and the bay faces right because that is past the
            // middle.
            if (settings.RobotDockAtX is { } atX && settings.RobotDockAtY is { } atY)
            {
                var dock = new Point2(x + atX * width, y + atY * height);
                return new Layout(dock, dock.X > x + width / 2.0, area, art);
            }
            // A cached placement is reused only while the work area and the console art are
            // unchanged; a saved position always bypasses it.
            if (_placed is { } placed && placed.Area == area && placed.Art == art) return placed;

            var anchor = art.Dock(true);
            var margin = 16 * art.Scale;
            // The console's far corner sits 16 logical pixels, scaled, in from the work area's
            // bottom-right corner.
            var home = new Point2(area.Right - (ConsoleArt.LogicalWidth - anchor.X) * art.Scale - margin,
                area.Bottom - (art.ImageHeight - anchor.Y) * art.Scale - margin);
            List<Box> icons = DesktopIcons.Read() is { } snapshot
                ? snapshot.Icons.Select(icon => new Box(icon.X, icon.Y, snapshot.IconSize, snapshot.IconSize)).ToList()
                : [];
            var place = ConsolePlacement.Place(home, icons, [area], art);
            return _placed = new Layout(place.Dock, place.BayOnRight, area, art);
        }
    }
}
