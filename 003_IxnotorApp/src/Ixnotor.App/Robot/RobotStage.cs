/*
 * Drives the robot body across a click-through window covering the whole work area and animates
 * file sprites being pulled in and thrown out, taking positions and timings from the Core motion
 * types. Each animation runs through Run, a loop on the calling thread that waits about 15 ms
 * between frames and passes the elapsed seconds to a callback; Animate wraps it for fixed
 * durations. Position and the rotate transform are shared state: each drive or pickup starts from
 * where the last one left the body and from its current angle. Calls must be awaited one after
 * another, since each one moves the same body.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ixnotor.App.Controls;
using Ixnotor.Core.Robot;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Ixnotor.App.Robot;

/// <summary>出动时盖住整个工作区的舞台（透明、点不着、置顶）：机器人在上面开、转、吸、抛，
/// 每一步的位置和时间都由 Core 算——RobotPace/RobotMotion 管行进和转身，SuctionPull 管吸取，RobotDelivery 管起落弧。
/// 坐标一律是桌面像素。</summary>
internal sealed class RobotStage
{
    /// <summary>机身的边长与吸嘴够得着的距离（逻辑像素）。</summary>
    private const double BodySize = 64, Reach = 46;

    private readonly RobotWindow _window;
    private readonly FrameworkElement _body;
    /// <summary>
    /// Rotation is about the body's centre in logical pixels, so turning leaves it in place.
    /// </summary>
    private readonly RotateTransform _turn = new() { CenterX = BodySize / 2, CenterY = BodySize / 2 };
    /// <summary>
    /// Flips sign on each pickup, so successive suction pulls swing in from alternate sides.
    /// </summary>
    private double _side = 1;

    public RobotStage(DesktopRobot.StageLayout.Layout layout, RobotSkin skin)
    {
        _window = new RobotWindow(layout.Area, clickThrough: true);
        _body = RobotWindow.Picture(skin, "RobotBody", BodySize, BodySize);
        _body.RenderTransform = _turn;
        _window.Stage.Children.Add(_body);
        Move(layout.Dock);
    }

    /// <summary>每一段都按设置里此刻的速度走：控制台上的滑块一拨，下一段就换了。</summary>
    private static RobotPace Pace => RobotPace.Of(App.Session.Settings.RobotSpeed);

    public Point2 Position { get; private set; }
    public Box Area => _window.Frame;

    public void Close() => _window.Close();

    /// <summary>先原地转向，再沿直线开过去：两头缓、中间匀速。</summary>
    public async Task DriveAsync(Point2 to)
    {
        var distance = RobotRoutePlanner.Distance(Position, to);
        // Under one pixel it neither turns nor moves.
        if (distance < 1) return;
        await TurnAsync(RobotMotion.Bearing(Position, to));
        var from = Position;
        var pace = Pace;
        var duration = pace.Duration(distance);
        var ramp = pace.Ramp(duration);
        await Animate(duration, t => Move(RobotMotion.Lerp(from, to, RobotMotion.Progress(t, ramp))));
    }

    private Task TurnAsync(double bearing)
    {
        var start = _turn.Angle;
        var delta = RobotMotion.TurnDelta(start, bearing);
        // Turns under one degree are skipped; otherwise the angle moves linearly from start by
        // delta, whose sign TurnDelta picks.
        return Math.Abs(delta) < 1 ? Task.CompletedTask
            : Animate(Pace.TurnDuration(delta), t => _turn.Angle = start + delta * t);
    }

    /// <summary>开到图标旁、对准它，吸嘴拽住不放，同时做 step（这一步整理）；成了就吸进机身，没成就松手弹回原处。</summary>
    public async Task<bool> PickUpAsync(string path, Point2 icon, double iconSize, Func<Task<bool>> step)
    {
        var item = Sprite(path, icon, iconSize);
        var reach = Reach * _window.Scale;
        // Reach is in logical pixels, so it is scaled to desktop pixels; Inside keeps the standoff
        // point where the whole body stays in the area.
        await DriveAsync(RobotMotion.Standoff(Position, icon, reach, Inside));
        await TurnAsync(RobotMotion.Bearing(Position, icon));
        var intake = RobotMotion.Intake(Position, _turn.Angle, BodySize / 2 * _window.Scale);
        var pull = new SuctionPull(icon, intake, _side = -_side, _window.Scale);
        // The step starts here and runs alongside the pull animation, not before it.
        var stepping = step();
        double at = 0;
        await Run(t =>
        {
            Pose(item, pull.At(at = t));
            // The pull holds until the minimum strain time has passed and the step is finished, so
            // even a quick step shows a visible tug.
            return t < SuctionPull.MinimumStrain || !stepping.IsCompleted;
        });
        var taken = await stepping;
        // The outcome marks the time from which the pull resolves into suck-in or release; the
        // second loop continues the same timeline from at.
        if (taken) pull.SuckedAt = at; else pull.ReleasedAt = at;
        await Run(t =>
        {
            Pose(item, pull.At(at + t));
            return !pull.IsOver(at + t);
        });
        _window.Stage.Children.Remove(item);
        return taken;
    }

    /// <summary>把一批东西沿起落弧错峰抛出去，落地时弹一下再淡出。</summary>
    public Task DeliverAsync(IReadOnlyList<(string Path, Point2 From, Point2 To)> load, double iconSize)
    {
        if (load.Count == 0) return Task.CompletedTask;
        var stagger = RobotDelivery.Stagger(load.Count);
        var flights = load.Select((item, i) =>
        {
            var distance = RobotRoutePlanner.Distance(item.From, item.To);
            return (Sprite: Sprite(item.Path, item.From, iconSize), item.From, item.To, Start: i * stagger,
                Duration: RobotDelivery.Duration(distance), Lift: RobotDelivery.Lift(distance));
        }).ToList();
        // Hidden until the first frame places them, so staggered items don't flash at their start
        // point.
        foreach (var flight in flights) flight.Sprite.Opacity = 0;
        // Total runs until the last item lands and finishes landing: three items of 0.4 s with
        // stagger s give 2s + 0.4 plus the landing time.
        var total = flights.Max(flight => flight.Start + flight.Duration) + RobotDelivery.LandingDuration;
        return Run(elapsed =>
        {
            foreach (var (sprite, from, to, start, duration, lift) in flights)
            {
                // After its flight, each sprite stays on its target and plays the landing scale
                // and opacity by the seconds since touchdown.
                var t = (elapsed - start) / duration;
                var landed = elapsed - start - duration;
                Show(sprite, t < 1 ? RobotDelivery.Position(from, to, lift, t) : to,
                    t < 1 ? RobotDelivery.Size(t) : RobotDelivery.LandingScale(landed),
                    t < 1 ? RobotDelivery.Opacity(t) : RobotDelivery.LandingOpacity(landed));
            }
            if (elapsed < total) return true;
            foreach (var flight in flights) _window.Stage.Children.Remove(flight.Sprite);
            return false;
        });
    }

    /// <summary>机器人的声音：Assets/Robot/Sounds 下有这一声的 wav 就放，没有就不出声。</summary>
    public static void Cue(RobotSound sound) =>
        PlaySoundW(Path.Combine(AppContext.BaseDirectory, "Assets", "Robot", "Sounds", sound + ".wav"), 0,
            0x20000 | 0x2 | 0x1 /* SND_FILENAME | SND_NODEFAULT | SND_ASYNC */);

    private void Move(Point2 to)
    {
        Position = to;
        _window.Put(_body, to);
    }

    private bool Inside(Point2 point)
    {
        // Half the body in desktop pixels, so a point inside keeps the whole body on the stage.
        var margin = BodySize / 2 * _window.Scale;
        return point.X >= Area.X + margin && point.X <= Area.Right - margin && point.Y >= Area.Y + margin && point.Y <= Area.Bottom - margin;
    }

    /// <summary>搬运中的那件东西：文件自己的缩略图，摆在桌面图标的位置上。</summary>
    private FileIcon Sprite(string path, Point2 at, double iconSize)
    {
        var size = iconSize / _window.Scale;
        var sprite = new FileIcon { Size = size, Path = path, RenderTransform = new CompositeTransform { CenterX = size / 2, CenterY = size / 2 } };
        // Inserted at index 0, so sprites draw beneath the body and other earlier children.
        _window.Stage.Children.Insert(0, sprite);
        _window.Put(sprite, at);
        return sprite;
    }

    private void Pose(FileIcon item, SuctionPull.Pose pose)
    {
        // Show resets both scales first and Along and Across then multiply on top, so the two
        // steps can't swap; Spin comes in radians and the transform takes degrees.
        Show(item, pose.Center, pose.Scale, pose.Opacity);
        var transform = (CompositeTransform)item.RenderTransform;
        transform.ScaleX *= pose.Along;
        transform.ScaleY *= pose.Across;
        transform.Rotation = pose.Spin * 180 / Math.PI;
    }

    private void Show(FileIcon item, Point2 at, double scale, double opacity)
    {
        _window.Put(item, at);
        var transform = (CompositeTransform)item.RenderTransform;
        transform.ScaleX = transform.ScaleY = scale;
        item.Opacity = opacity;
    }

    private static Task Animate(double seconds, Action<double> frame) => Run(elapsed =>
    {
        // t is clamped, and the last call comes once elapsed reaches the duration, so every
        // animation ends at exactly t = 1.
        frame(Math.Min(1, elapsed / seconds));
        return elapsed < seconds;
    });

    /// <summary>每帧把经过的秒数交给 frame，直到它返回 false。</summary>
    private static async Task Run(Func<double, bool> frame)
    {
        var clock = Stopwatch.StartNew();
        while (frame(clock.Elapsed.TotalSeconds)) await Task.Delay(15);
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySoundW(string sound, nint module, uint flags);
}
