/*
 * Animates a gripper pulling an item from home toward intake. Until SuckedAt or ReleasedAt is set,
 * At shows a strain: a lag along the home-to-intake axis with a sideways shake that builds up over
 * time. Setting SuckedAt freezes that strain and sends the gripper along a curved path to the
 * intake, shrinking and fading. Setting ReleasedAt freezes it instead and lets it spring back home
 * with a damped wobble. Side picks which way the path bends and the spin turns; scale sizes the
 * strain.
 */
namespace Ixnotor.Core.Robot;

using System;

/// The arm sits beside the item already; what comes next is a strain, not an
/// approach.
public sealed class SuctionPull(Point2 home, Point2 intake, double side, double scale = 1)
{
    public Point2 Home { get; } = home;
    public Point2 Intake { get; } = intake;

    public const double SuckDuration = 0.44;
    public const double MinimumStrain = 0.38;
    public const double ReleaseDuration = 0.4;

    public double? SuckedAt { get; set; }
    public double? ReleasedAt { get; set; }

    /// <summary>
    /// The suck phase ends 0.44 after SuckedAt and the release 0.4 after ReleasedAt; with neither
    /// set, this never reports over.
    /// </summary>
    public bool IsOver(double t) =>
        SuckedAt is { } sucked && t - sucked >= SuckDuration
        || ReleasedAt is { } released && t - released >= ReleaseDuration;

    public Pose At(double t)
    {
        var axis = Math.Atan2(Intake.Y - Home.Y, Intake.X - Home.X);
        // Strain is sampled at the moment of sucking or release, so the pose left at that time is
        // where the next phase starts.
        var peak = Math.Max(0, SuckedAt ?? ReleasedAt ?? t);
        var strain = Strain(Math.Min(peak, t));
        var tug = new Point2(Home.X + strain.dx, Home.Y + strain.dy);

        // Release is checked first, so it wins if both times are set.
        if (ReleasedAt is { } released)
        {
            var age = Math.Max(0, t - released);
            // Decays while swinging through home. At age 0.12, cos(3.12) ≈ −1 and e^−1.08 ≈ 0.34,
            // so the gripper sits about a third of the strain past home on the far side.
            var damping = Math.Exp(-age * 9) * Math.Cos(age * 26);
            return new(new(Home.X + strain.dx * damping, Home.Y + strain.dy * damping),
                1, 1 + (strain.stretch - 1) * damping, 1, axis, strain.spin * damping, 1);
        }

        // Across is 1/√stretch, so the gripper narrows as it lengthens.
        if (SuckedAt is not { } sucked) return new(tug, 1, strain.stretch, 1 / Math.Sqrt(strain.stretch), axis, strain.spin, 1);
        var progress = Math.Clamp((t - sucked) / SuckDuration, 0, 1);
        // Squared progress, so the pull starts slow and speeds up.
        var eased = progress * progress;
        var control = Control(tug);
        var point = Bezier(tug, control, Intake, eased);
        var (bx, by) = Tangent(tug, control, Intake, Math.Max(eased, 0.02));
        var surge = 1 + 0.6 * progress * (1 - 0.35 * progress);
        // Scale drops to 0.1 at the end and surge rises to 1.39. Opacity holds until progress
        // 0.86, then falls linearly to zero, for example 0.5 at 0.93.
        return new(point, 1 - 0.9 * Math.Pow(progress, 1.25), surge,
            1 / Math.Sqrt(surge), Math.Atan2(by, bx), strain.spin + side * 2.6 * Math.Pow(eased, 1.5),
            progress < 0.86 ? 1 : (1 - progress) / 0.14);
    }

    (double dx, double dy, double stretch, double spin) Strain(double t)
    {
        var (ax, ay) = Direction();
        // Build approaches 1; after 0.2 it is 1 − e^−1 ≈ 0.63. The lag pulls along the axis by up
        // to 9 × scale, and the two sines shake the gripper across it.
        var build = 1 - Math.Exp(-t * 5);
        var shake = (Math.Sin(t * 44 + side * 1.7) * 1.3 + Math.Sin(t * 71 + 0.6) * 0.7) * scale;
        var lag = 9 * build * scale;
        double x = ax * lag - ay * shake * build, y = ay * lag + ax * shake * build;
        double stretch = 1 + 0.1 * build + 0.025 * Math.Sin(t * 31), spin = side * 0.07 * build * Math.Sin(t * 9);
        return (x, y, stretch, spin);
    }

    (double bearingX, double bearingY) Direction()
    {
        var dx = Intake.X - Home.X;
        var dy = Intake.Y - Home.Y;
        // Floored so that coinciding home and intake give a zero vector instead of NaN.
        var length = Math.Max(0.001, Math.Sqrt(dx * dx + dy * dy));
        return (dx / length, dy / length);
    }

    Point2 Control(Point2 start)
    {
        var dx = Intake.X - start.X;
        var dy = Intake.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        var mid = new Point2((start.X + Intake.X) / 2, (start.Y + Intake.Y) / 2);
        // The control point sits off the midpoint, perpendicular to the path by 0.45 × its length,
        // scaled by side. For example, start (0,0), intake (100,0) and side 1 give (50,45).
        return length <= 0.001
            ? mid
            : new Point2(mid.X - dy / length * side * length * 0.45, mid.Y + dx / length * side * length * 0.45);
    }

    static Point2 Bezier(Point2 a, Point2 c, Point2 b, double t)
    {
        var u = 1 - t;
        return new(u * u * a.X + 2 * u * t * c.X + t * t * b.X, u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y);
    }

    static (double, double) Tangent(Point2 a, Point2 c, Point2 b, double t) =>
        (2 * (1 - t) * (c.X - a.X) + 2 * t * (b.X - c.X), 2 * (1 - t) * (c.Y - a.Y) + 2 * t * (b.Y - c.Y));

    /// The gripper's position, rotation, stretch and how present it is.
    public readonly record struct Pose(Point2 Center, double Scale, double Along, double Across, double Axis, double Spin, double Opacity);
}
