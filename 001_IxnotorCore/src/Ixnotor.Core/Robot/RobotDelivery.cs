/*
 * Supplies the arc path, scale and fade curves for moving items, the landing bounce and fade, and
 * the stagger between launches. Every arc curve takes a normalized t and passes it through the
 * same ease-out.
 */
using Ixnotor.Core.Files;

namespace Ixnotor.Core.Robot;

/// <summary>起落弧与收件格落地动画的几何与时间曲线。</summary>
public static class RobotDelivery
{
    /// <summary>收件格落地动画的时长（秒）。</summary>
    public const double LandingDuration = 0.55;

    /// <summary>相邻件起落的错峰间隔（秒）。</summary>
    public const double LandingGap = 0.12;

    /// <summary>按起落件数定出错峰：不超过 8 件用 LandingGap，更多时压到 0.05。</summary>
    public static double Stagger(int load) => load <= 8 ? LandingGap : 0.05;

    /// <summary>目标位于桌面下至少两层时，返回桌面上包含它的那个顶层文件夹；否则返回 null。</summary>
    public static string? HoldingFolder(string destination, string desktop)
    {
        var parent = WindowsPath.Normalize(desktop).TrimEnd('\\');
        var target = WindowsPath.Normalize(destination);
        // The parent has its trailing backslash trimmed first, so the prefix check gets exactly
        // one separator.
        if (!target.StartsWith(parent + "\\", WindowsPath.Comparison))
            return null;
        var rel = target[(parent.Length + 1)..];
        var separator = rel.IndexOf('\\');
        // For desktop D:\Desk, the destination D:\Desk\A\b.txt gives "A\b.txt" and returns
        // D:\Desk\A; D:\Desk\A or D:\Desk\A\ returns null.
        return separator > 0 && separator != rel.Length - 1 ? parent + "\\" + rel[..separator] : null;
    }

    /// <summary>起落弧的时长按直线距离折算 0.5 至 1 秒。</summary>
    public static double Duration(double distance)
    {
        // A distance of 700 or less gives 0.5 s, and 1400 or more gives 1 s.
        return Math.Clamp(distance / 1400.0, 0.5, 1.0);
    }

    public static double Lift(double distance)
    {
        // A distance of 500 gives a lift of 110; the cap of 150 takes over from about 833.
        return Math.Min(150, 50 + distance * 0.12);
    }

    public static Point2 Position(Point2 from, Point2 to, double lift, double t)
    {
        var eased = Eased(t);
        // The peak comes at eased 0.5, and the lift is subtracted, so the arc bows toward smaller
        // Y.
        var height = Math.Sin(Math.PI * eased);
        return new Point2(
            from.X + (to.X - from.X) * eased,
            from.Y + (to.Y - from.Y) * eased - lift * height);
    }

    public static double Size(double t)
    {
        return 0.3 + 0.7 * Math.Sin(Math.PI * Eased(t));
    }

    public static double Height(double t)
    {
        return Math.Sin(Math.PI * Eased(t));
    }

    public static double Opacity(double t)
    {
        // The value is 0 outside (0, 1) and fades over the last 18%; at t 0.91 it is 0.5.
        return t <= 0 || t >= 1 ? 0 : 1 - Math.Clamp((t - 0.82) / 0.18, 0, 1);
    }

    /// <summary>落地时的缩放：以衰减的正弦在 1 附近回弹，开始前保持 1。</summary>
    public static double LandingScale(double elapsed)
    {
        if (elapsed < 0) return 1;
        var t = Math.Clamp(elapsed / LandingDuration, 0, 1);
        // At t 0 the sine is 0, so the scale starts at exactly 1, then overshoots by up to 16% and
        // decays.
        return 1 + 0.16 * Math.Exp(-5.5 * t) * Math.Sin(t * Math.PI * 3.2);
    }

    /// <summary>落地时的不透明度：动画期间可见，最后 20% 渐隐，之外为 0。</summary>
    public static double LandingOpacity(double elapsed)
    {
        var t = elapsed / LandingDuration;
        // An elapsed time of 0.495 s gives t 0.9 and an opacity of 0.5.
        return t < 0 || t >= 1 ? 0 : 1 - Math.Clamp((t - 0.8) / 0.2, 0, 1);
    }

    private static double Eased(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Ease-out: at t 0.5 the result is about 0.78.
        return 1 - Math.Pow(1 - t, 2.2);
    }
}
