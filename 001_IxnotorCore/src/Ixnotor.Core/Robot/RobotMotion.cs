/*
 * Converts leg distances into durations and eased progress for rail motion, and supplies the
 * geometry a move needs: compass bearings, the shortest turn to a new bearing, a standoff point
 * within reach of a target, and the point straight ahead at a given reach. Duration and Ramp feed
 * Progress, whose eased fraction Lerp applies between two points. Bearing and Intake share one
 * convention: 0° points toward negative Y and 90° toward positive X.
 */
namespace Ixnotor.Core.Robot;

using System;

/// Continuous rail motion, independent of the view's frame rate.
public static class RobotMotion
{
    public const double Cruise = 420;
    public const double TurnRate = 280;
    public const double RampTime = 0.3;

    /// <summary>
    /// Travel time plus one ramp allowance, never under 0.12. Speed is floored at 1 so that a speed
    /// of zero cannot divide by zero. For example, 420 units at Cruise gives 1 + 0.3 = 1.3.
    /// </summary>
    public static double Duration(double distance, double speed = Cruise) =>
        Math.Max(0.12, distance / Math.Max(speed, 1) + RampTime);

    /// <summary>
    /// Share of the leg spent ramping, kept within 0.08 to 0.45; the 1.3 leg above gives 0.3 / 1.3
    /// ≈ 0.23.
    /// </summary>
    public static double Ramp(double duration) =>
        Math.Clamp(RampTime / Math.Max(duration, 0.01), 0.08, 0.45);

    /// The same ease as the CSS ramp: slow, full speed, slow once per leg.
    public static double Progress(double t, double ramp)
    {
        // A cubic Bézier whose x controls are ramp and 1 − ramp; bisecting u for X(u) = t over 24
        // steps and then reading Y gives the eased fraction.
        double X(double u) => 3 * (1 - u) * (1 - u) * u * ramp + 3 * (1 - u) * u * u * (1 - ramp) + u * u * u;
        double Y(double u) => 3 * (1 - u) * u * u + u * u * u;
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        double lo = 0, hi = 1;
        for (var i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            if (X(mid) < t) lo = mid; else hi = mid;
        }
        return Y((lo + hi) / 2);
    }

    public static Point2 Lerp(Point2 a, Point2 b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// Compass bearing from one point to another, in degrees.
    public static double Bearing(Point2 from, Point2 to) =>
        Math.Atan2(to.X - from.X, from.Y - to.Y) * 180 / Math.PI;

    public static double TurnDelta(double current, double target)
    {
        // C# % keeps the sign of the dividend, so delta starts within (−360, 360) and is then
        // folded into [−180, 180]; going from 350 to 10 gives −340, then 20.
        var delta = (target - current) % 360;
        if (delta > 180) delta -= 360;
        if (delta < -180) delta += 360;
        return delta;
    }

    public static Point2 Standoff(Point2 position, Point2 center, double reach, Func<Point2, bool> usable)
    {
        var dx = center.X - position.X;
        var dy = center.Y - position.Y;
        var distance = Math.Max(0.001, Math.Sqrt(dx * dx + dy * dy));
        if (distance <= reach && usable(position)) return position;
        // Candidates start on the side facing the current position and fan out in 45° steps, eight
        // in all, covering the whole circle.
        var angle = Math.Atan2(-dy, -dx);
        foreach (var step in new[] { 0, 1, -1, 2, -2, 3, -3, 4 })
        {
            var candidate = angle + step * Math.PI / 4;
            var point = new Point2(center.X + Math.Cos(candidate) * reach, center.Y + Math.Sin(candidate) * reach);
            if (usable(point)) return point;
        }
        // Same point as the first candidate, returned even though no candidate was usable.
        return new Point2(center.X - dx / distance * reach, center.Y - dy / distance * reach);
    }

    /// The point reached when driving forwards by the reach for a heading.
    public static Point2 Intake(Point2 position, double heading, double reach)
    {
        var angle = heading * Math.PI / 180;
        return new Point2(position.X + Math.Sin(angle) * reach, position.Y - Math.Cos(angle) * reach);
    }
}

public readonly record struct Point2(double X, double Y);
