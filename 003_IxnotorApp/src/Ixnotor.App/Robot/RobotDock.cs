/*
 * Keeps one shared dock window that shows the console art, the station and, while the robot is
 * parked, a draggable body. While the robot is out, the body is left off and the dock shows the
 * desktop picture on the glass and a three-step speed slider instead. The static _window, _layout
 * and _screen carry state between Show, ShowScreen, Refresh and the pointer handlers. Show refills
 * the stage on every call and reuses the window unless the layout frame changed. ShowScreen only
 * draws after Show has created the screen image while the robot was out.
 */
using System.Runtime.InteropServices;
using Ixnotor.Core.Robot;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;

namespace Ixnotor.App.Robot;

/// <summary>桌面上的停靠处：控制台，和常驻时停在收件格里待命的机器人（设置里的 RobotResident、RobotSkin）。
/// 点一下机器人就出动（同跳转列表的“放机器人整理桌面”）；按住拖开就换个地方停，位置按工作区比例记进
/// RobotDockAtX/Y。出动时控制台也摆出来，收件格空着，玻璃上显示桌面（RobotLiveDesktop），玻璃下的滑块调速度；
/// 不常驻的，整理完就收起。</summary>
public static class RobotDock
{
    /// <summary>机身在收件格里的边长（逻辑像素）。</summary>
    private const double BodySize = 64;

    private static RobotWindow? _window;
    /// <summary>
    /// Last layout used by Show; ShowScreen and Describe read it, so the glass picture and the log
    /// match what is on screen.
    /// </summary>
    private static DesktopRobot.StageLayout.Layout? _layout;
    private static Image? _screen;

    /// <summary>
    /// The dock exists while the robot is out or the resident setting is on; Show and Refresh both
    /// gate on this.
    /// </summary>
    private static bool Wanted => DesktopRobot.IsOut || App.Session?.Settings.RobotResident == true;

    public static bool IsShown => _window?.AppWindow.IsVisible == true;

    /// <summary>按设置摆出停靠处（换了皮肤或位置也从这里重画）；不常驻又没出动时什么也不做。</summary>
    public static void Show()
    {
        if (!Wanted) return;
        var skin = App.Session.Settings.RobotSkin;
        var layout = _layout = DesktopRobot.StageLayout.Current();
        var frame = layout.Frame;
        // A new window is made only when the frame moved or resized, because RobotWindow fixes its
        // bounds in its constructor.
        if (_window?.Frame != frame)
        {
            _window?.Close();
            _window = new RobotWindow(frame, clickThrough: false);
        }
        var window = _window;
        // Each call starts from an empty stage, so repeated calls don't stack duplicate layers.
        window.Stage.Children.Clear();

        // 控制台的图按收件格在右画；收件格在左时左右翻过来。
        var console = RobotWindow.Picture(skin, "RobotConsole", frame.Width / window.Scale, frame.Height / window.Scale);
        if (!layout.BayOnRight)
            console.RenderTransform = new ScaleTransform { ScaleX = -1, CenterX = console.Width / 2 };
        window.Stage.Children.Add(console);
        var station = RobotWindow.Picture(skin, "RobotStation", BodySize, BodySize);
        window.Stage.Children.Add(station);
        window.Put(station, layout.Dock);
        // Cleared before the branch, so a parked dock leaves ShowScreen nothing to draw.
        _screen = null;
        if (DesktopRobot.IsOut)
        {
            _screen = Place(window, layout, new Image { Stretch = Stretch.Fill }, layout.Art.Screen);
            ShowScreen();
            // 三档对着三个键；拨一下就记进设置，机器人下一段路就按新速度走。
            var track = layout.Art.SpeedSwitch(layout.BayOnRight);
            // The slider box spans the track's width with a fixed height of 32, centred on the
            // track's middle line; Place scales these console-art units.
            var speed = Place(window, layout, new Slider
            {
                Minimum = 0, Maximum = 2, StepFrequency = 1, TickFrequency = 1, SnapsTo = SliderSnapsTo.Ticks,
                IsThumbToolTipEnabled = false, Value = (int)App.Session.Settings.RobotSpeed,
            }, track with { Y = track.Y + track.Height / 2 - 16, Height = 32 });
            AutomationProperties.SetName(speed, L.P("机器人速度"));
            // The slider's 0..2 value casts straight to RobotSpeed, matching the slow, standard,
            // fast order of the labels.
            speed.ValueChanged += (_, args) => App.Session.UpdateSettings(settings => settings with { RobotSpeed = (RobotSpeed)(int)args.NewValue });
            string[] labels = [L.P("慢速"), L.P("标准"), L.P("快速")];
            var keys = layout.Art.KeyCenters(layout.BayOnRight);
            // Each label sits under its key centre, one key wide and 12 units tall, starting at
            // the bottom of the track.
            for (var i = 0; i < labels.Length; i++)
                Place(window, layout, new TextBlock { Text = labels[i], FontSize = 9, TextAlignment = TextAlignment.Center },
                    new Box(keys[i] - ConsoleArt.KeyWidth / 2, track.Bottom, ConsoleArt.KeyWidth, 12));
        }
        else
        {
            var body = RobotWindow.Picture(skin, "RobotBody", BodySize, BodySize);
            window.Stage.Children.Add(body);
            window.Put(body, layout.Dock);
            // Only the parked body takes pointer input; while the robot is out, it is on the
            // stage, not in the bay.
            Handle(body, window, layout);
        }
    }

    /// <summary>重画控制台玻璃上的桌面（图标收走、挪过之后）：设置开着实时画面就截桌面那层窗口，
    /// 关着就用壁纸标上图标的位置。没出动时玻璃是空的，什么也不做。</summary>
    public static void ShowScreen()
    {
        if (_screen is not { } screen || _layout is not { } layout) return;
        var glass = layout.Art.Screen;
        var picture = new BitmapImage();
        // Pixel size is the glass box times the art scale, rounded up so the picture is never
        // smaller than the glass it stretches over.
        picture.SetSource(RobotArt.DesktopPicture(App.Session.Settings.RobotLiveDesktop, layout.Area,
            (int)Math.Ceiling(glass.Width * layout.Art.Scale), (int)Math.Ceiling(glass.Height * layout.Art.Scale)).AsRandomAccessStream());
        screen.Source = picture;
    }

    /// <summary>常驻开关或出动状态变了：该在就摆出来，不该在就收起。</summary>
    public static void Refresh()
    {
        if (Wanted)
        {
            Show();
            return;
        }
        _window?.Close();
        _window = null;
        _screen = null;
    }

    /// <summary>停靠处的现状，一行一项（截图流程写进记录）。</summary>
    public static IEnumerable<string> Describe()
    {
        // With no window or layout this is a single line; otherwise it is two status lines plus
        // one per layer, marked missing when even the fallback file is absent.
        if (_window is null || _layout is null) return ["dock: none"];
        var skin = App.Session.Settings.RobotSkin;
        var frame = _layout.Frame;
        return
        [
            $"dock {_layout.Dock.X:0},{_layout.Dock.Y:0} bay {(_layout.BayOnRight ? "right" : "left")} frame {frame.X:0},{frame.Y:0} {frame.Width:0}x{frame.Height:0}",
            $"skin {skin} resident {App.Session.Settings.RobotResident} out {DesktopRobot.IsOut} visible {IsShown}",
            .. new[] { "RobotConsole", "RobotStation", "RobotBody" }
                .Select(layer => $"  {layer}: {Path.GetFileName(RobotArt.Asset(skin, layer))}{(File.Exists(RobotArt.Asset(skin, layer)) ? "" : " (missing)")}"),
        ];
    }

    /// <summary>点一下出动；拖动超过几像素就是挪窗口，松手时记下新的停靠点。</summary>
    private static void Handle(FrameworkElement body, RobotWindow window, DesktopRobot.StageLayout.Layout layout)
    {
        // Shared by the three handlers: cursor and window position when the pointer went down, and
        // whether this press has become a drag.
        PointInt32 grab = default, origin = default;
        var dragged = false;
        body.PointerPressed += (_, args) =>
        {
            GetCursorPos(out grab);
            origin = window.AppWindow.Position;
            dragged = false;
            // Capture keeps move and release events coming after the cursor leaves the small body.
            body.CapturePointer(args.Pointer);
        };
        body.PointerMoved += (_, args) =>
        {
            if (!args.Pointer.IsInContact) return;
            GetCursorPos(out var now);
            // A Manhattan distance over 4 desktop pixels turns the press into a drag, and it stays
            // one until release even if the cursor comes back.
            dragged |= Math.Abs(now.X - grab.X) + Math.Abs(now.Y - grab.Y) > 4;
            // The window moves by the total travel since the press, measured from its position at
            // press time, so small per-event errors don't add up.
            if (dragged) window.AppWindow.Move(new PointInt32(origin.X + now.X - grab.X, origin.Y + now.Y - grab.Y));
        };
        body.PointerReleased += (_, args) =>
        {
            body.ReleasePointerCapture(args.Pointer);
            if (!dragged)
            {
                // A click goes through the same entry point as the jump-list command.
                App.HandleArguments(["--robot"]);
                return;
            }
            GetCursorPos(out var now);
            var area = layout.Area;
            // The new dock point is the old one shifted by the total cursor travel, stored as a
            // fraction of the work area clamped to 0..1: dock X 960 in an area at X 0 with width
            // 1920 gives 0.5.
            var dock = new Point2(layout.Dock.X + now.X - grab.X, layout.Dock.Y + now.Y - grab.Y);
            App.Session.UpdateSettings(settings => settings with
            {
                RobotDockAtX = Math.Clamp((dock.X - area.X) / area.Width, 0, 1),
                RobotDockAtY = Math.Clamp((dock.Y - area.Y) / area.Height, 0, 1),
            });
            // 窗口可能要换个大小重建，等这次事件走完再画。
            window.DispatcherQueue.TryEnqueue(Show);
        };
    }

    /// <summary>把元素摆进控制台图上的一块（ConsoleArt 的坐标），大小也随它。</summary>
    private static T Place<T>(RobotWindow window, DesktopRobot.StageLayout.Layout layout, T element, Box box) where T : FrameworkElement
    {
        // Box is in console-art units: times Art.Scale it becomes desktop pixels, and divided by
        // the window scale it becomes logical pixels. Example: box (10, 20) sized 40×30, art scale
        // 2, window scale 1.5 gives 53.3×40 logical, centred at Frame.X + 60, Frame.Y + 70.
        var scale = layout.Art.Scale;
        element.Width = box.Width * scale / window.Scale;
        element.Height = box.Height * scale / window.Scale;
        window.Stage.Children.Add(element);
        window.Put(element, new Point2(layout.Frame.X + (box.X + box.Width / 2) * scale, layout.Frame.Y + (box.Y + box.Height / 2) * scale));
        return element;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out PointInt32 point);
}
