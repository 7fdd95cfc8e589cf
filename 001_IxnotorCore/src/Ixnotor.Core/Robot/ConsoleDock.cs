namespace Ixnotor.Core.Robot;

/// <summary>An axis aligned rectangle in desktop pixels with the origin at the top left.</summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Edges are exclusive, so two boxes that only share a border do not intersect.
    /// </summary>
    public bool Intersects(Box other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>
    /// Edges are inclusive, so a box contains an identical box.
    /// </summary>
    public bool Contains(Box other) =>
        other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;
}

/// <summary>Geometry of the dock console artwork.</summary>
/// <param name="ScreenWidth">The native width of the generated image.</param>
/// <param name="ScreenHeight">The native height of the generated image.</param>
/// <param name="Scale">The multiplier from those pixels to the desktop.</param>
public sealed record ConsoleArt(double ScreenWidth, double ScreenHeight, double Scale = 1)
{
    public const double LogicalWidth = 292, BodyWidth = 280, DeckHeight = 112;
    public const double GlassWidth = 252;
    public const double BayImage = 112, KeyImageWidth = 54, KeyImageHeight = 44;
    public const double KeyWidth = 42, KeyHeight = 30, CapTop = 46, CapBottom = 154;

    /// <summary>The glass height the artwork asks for, before either dimension is fixed.</summary>
    public double GlassHeight => Math.Clamp(Math.Round(GlassWidth * ScreenHeight /
        Math.Max(ScreenWidth, 1)), 84, 170);

    /// <summary>
    /// This works out to GlassHeight + 52; for a 16:9 image the glass is 252 * 9 / 16 = 141.75,
    /// rounded to 142, which puts the deck top at 194.
    /// </summary>
    public double DeckTop => 36 + GlassHeight + 8 + DeckHeight - 104;
    /// <summary>
    /// With the 16:9 example this is 194 + 112 + 10 = 316.
    /// </summary>
    public double ImageHeight => DeckTop + BayImage + 10;

    public Box Screen => new(20, 40, GlassWidth, GlassHeight);
    public static Box StatusStrip { get; } = new(KeyWidth, 9, 206, 20);

    /// <summary>Where the driver beam meets the panel; the point the console stands on.</summary>
    public Point2 Dock(bool bayOnRight) => new(6 + (bayOnRight ? 218 : 62), DeckTop + KeyImageWidth);

    /// <summary>
    /// Keys sit 50 apart on the side away from the bay: 38, 88, 138 with the bay on the right,
    /// otherwise 154, 204, 254.
    /// </summary>
    public double[] KeyCenters(bool bayOnRight) =>
        (bayOnRight ? new double[] { 32, 82, 132 } : new double[] { 148, 198, 248 }).Select(x => 6 + x).ToArray();

    public double KeyCenterY => DeckTop + CapTop;
    public double LabelY => DeckTop + CapBottom - 78;

    /// <summary>
    /// Assumes exactly three key centres; the switch spans from the left edge of the first key to
    /// the right edge of the third.
    /// </summary>
    public Box SpeedSwitch(bool bayOnRight)
    {
        var centers = KeyCenters(bayOnRight);
        var left = centers[0] - KeyWidth / 2;
        var right = centers[2] + KeyWidth / 2;
        return new Box(left, DeckTop + 88, right - left, 14);
    }

    /// <summary>The rectangle the whole artwork covers on the desktop once anchored at its dock.</summary>
    public Box Frame(Point2 dock, bool bayOnRight)
    {
        var anchor = Dock(bayOnRight);
        // Shifts the artwork so its own dock point, scaled, lands on the given desktop point; at
        // scale 2 with the bay on the left the frame starts 136 px left of the dock.
        return new Box(dock.X - anchor.X * Scale, dock.Y - anchor.Y * Scale, LogicalWidth * Scale, ImageHeight * Scale);
    }
}

/// <summary>Picks where the companion console fits without taping over an icon.</summary>
public static class ConsolePlacement
{
    /// <summary>
    /// Grows the icon by 24 on each side, 8 above and 36 below, all scaled with the artwork.
    /// </summary>
    public static Box Footprint(Box icon, double scale = 1) =>
        new(icon.X - 24 * scale, icon.Y - 8 * scale, icon.Width + 48 * scale, icon.Height + 44 * scale);

    /// <param name="home">Wherever the robot is when the console appears.</param>
    /// <param name="targets">Each icon, at the centre of the grid cell it should be dropped on.</param>
    /// <param name="usable">Only part of the desktop is usable; the rest is a chat window or a taskbar.</param>
    /// <param name="art">The artwork in its true size; the console sets that size, not the robot.</param>
    /// <param name="lane">Extra room below the artwork, for the thrown package.</param>
    public static Result Place(Point2 home, IReadOnlyList<Box> targets, IReadOnlyList<Box> usable,
        ConsoleArt art, double lane = 0, double step = 24)
    {
        var footprints = targets.Select(target => Footprint(target, art.Scale)).ToArray();
        Result? best = null;

        bool TryDock(Point2 dock)
        {
            // Either side is worth trying: a panel wider than the desktop only fits facing one way.
            foreach (var onRight in new[] { false, true })
            {
                var frame = art.Frame(dock, onRight);
                var covered = new List<int>();
                // The lane counts for fitting and overlap only; the result does not keep it.
                var withLane = frame with { Height = frame.Height + lane };
                // The frame and lane must lie wholly inside a single usable area; straddling two
                // adjacent areas is rejected.
                if (!usable.Any(area => area.Contains(withLane))) continue;

                for (var i = 0; i < footprints.Length; i++)
                {
                    if (footprints[i].Intersects(withLane)) covered.Add(i);
                    // A candidate covering as many icons as the best so far cannot win.
                    if (covered.Count >= (best?.Covered.Count ?? int.MaxValue)) { covered = null!; break; }
                }
                // A null list marks a pruned candidate.
                if (covered is null) continue;

                // Strict less-than keeps the earlier candidate on a tie, so home beats the grid
                // and left-facing beats right-facing.
                if (best is null || covered.Count < best.Covered.Count) best = new Result(dock, onRight, covered);
                // Only a clean fit stops the search; otherwise every anchor is tried and the
                // fewest-covered candidate is kept.
                if (covered.Count == 0) return true;
            }
            return false;
        }

        if (TryDock(home)) return best!;

        // Step times Scale must be positive, or the grid loops below never advance.
        var scaledStep = step * art.Scale;
        var anchors = new List<Point2>();
        foreach (var area in usable)
            for (var y = area.Y; y <= area.Bottom; y += scaledStep)
                for (var x = area.X; x <= area.Right; x += scaledStep)
                    anchors.Add(new Point2(x, y));

        // A clean fit is the nearest one, so the robot does not walk across the desktop.
        anchors.Sort((a, b) => DistanceSquared(a, home).CompareTo(DistanceSquared(b, home)));
        foreach (var anchor in anchors)
            if (TryDock(anchor)) return best!;

        // Reached only when no frame fits any usable area; the robot then stays at home, facing
        // left, with no icons listed.
        return best ?? new Result(home, false, Array.Empty<int>());
    }

    /// <summary>
    /// Squared distance gives the same order as true distance without a square root.
    /// </summary>
    static double DistanceSquared(Point2 a, Point2 b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <param name="Covered">The icons the console is still right over; empty is a clean fit.</param>
    public sealed record Result(Point2 Dock, bool BayOnRight, IReadOnlyList<int> Covered);
}
