using System.Globalization;
using Ixnotor.Core.Robot;

namespace Ixnotor.Core.Support;

/// <summary>
/// The SVG path mini-language, reduced to geometry: parsing moves commands into segments and the arc endpoint formula
/// rewrites arcs into cubics. This type reads SVG's number format and turns every path command into lines and cubics.
/// </summary>
public static class SvgPath
{
    /// <summary>
    /// One segment of a figure. Lines and cubics only: arcs, quadratics and smooth cubics are rewritten by Parse, so
    /// every consumer flattens the same small, exact set.
    /// </summary>
    public abstract record Segment;

    public sealed record Line(Point2 To) : Segment;

    public sealed record Cubic(Point2 Control1, Point2 Control2, Point2 To) : Segment;

    public sealed record Figure(Point2 Start, IReadOnlyList<Segment> Segments, bool Closed);

    /// <summary>
    /// Parses path data into figures in the same coordinates as the data, so the caller owns scaling (and any Y flip).
    ///
    /// M moves and repeated coordinate pairs after it are lines; other commands repeat when their arguments repeat.
    /// Z closes back to the recorded start. S and T read the previous segment: the control is mirrored
    /// around the current point when the previous command was C/S or Q/T and is the current point otherwise. A is
    /// rewritten by the SVG endpoint formula.
    /// </summary>
    public static IReadOnlyList<Figure> Parse(string data)
    {
        Reader reader = new(data);
        List<Figure> figures = new();
        List<Segment>? segments = null;
        Point2 start = new(), current = new();
        Point2 lastControl = new();
        char previous = ' ', command = ' ';
        bool relative = false;

        while (reader.SkipSeparators())
        {
            if (reader.PeekCommand() is { } next)
            {
                command = next;
                reader.Advance();
            }
            else if (command == ' ')
            {
                throw new FormatException($"path data must start with a command: {data}");
            }
            else if (command is 'Z' or 'z')
            {
                // Closepath takes no arguments, so a number after it cannot repeat it.
                throw new FormatException($"command expected after closepath: {data}");
            }
            else if (command == 'M')
            {
                // Coordinate pairs following a moveto are implicit line commands.
                command = 'L';
            }
            else if (command == 'm')
            {
                command = 'l';
            }

            // Taken after the implicit rewrite, so pairs after m stay relative as l.
            relative = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    // A new moveto ends any open figure as unclosed.
                    Finish(closed: false);
                    segments = new();
                    start = current = Point(current);
                    break;
                case 'Z':
                    Finish(closed: true);
                    // Relative coordinates after a closepath count from the figure's start.
                    current = start;
                    break;
                case 'L':
                {
                    Point2 to = Point(current);
                    Add(new Line(to));
                    current = to;
                    break;
                }
                case 'H':
                {
                    // Absolute H adds to zero, so one expression serves both cases.
                    Point2 to = new((relative ? current.X : 0) + reader.Number(), current.Y);
                    Add(new Line(to));
                    current = to;
                    break;
                }
                case 'V':
                {
                    Point2 to = new(current.X, (relative ? current.Y : 0) + reader.Number());
                    Add(new Line(to));
                    current = to;
                    break;
                }
                case 'C':
                {
                    Point2 c1 = Point(current), c2 = Point(current), to = Point(current);
                    Add(new Cubic(c1, c2, to));
                    lastControl = c2;
                    current = to;
                    break;
                }
                case 'S':
                {
                    // This compares the previous letter after implicit rewriting. After an M with
                    // implicit pairs it holds L, so no reflection happens.
                    Point2 c1 = "CS".Contains(char.ToUpperInvariant(previous)) ? Reflect(lastControl, current) : current;
                    Point2 c2 = Point(current), to = Point(current);
                    Add(new Cubic(c1, c2, to));
                    lastControl = c2;
                    current = to;
                    break;
                }
                case 'Q':
                {
                    Point2 control = Point(current), to = Point(current);
                    Add(Quadratic(current, control, to));
                    lastControl = control;
                    current = to;
                    break;
                }
                case 'T':
                {
                    Point2 control = "QT".Contains(char.ToUpperInvariant(previous)) ? Reflect(lastControl, current) : current;
                    Point2 to = Point(current);
                    Add(Quadratic(current, control, to));
                    lastControl = control;
                    current = to;
                    break;
                }
                case 'A':
                {
                    double rx = reader.Number(), ry = reader.Number(), rotation = reader.Number();
                    bool largeArc = reader.Flag(), sweep = reader.Flag();
                    Point2 to = Point(current);
                    foreach (Cubic cubic in Arc(current, rx, ry, rotation, largeArc, sweep, to))
                        Add(cubic);
                    current = to;
                    break;
                }
                default:
                    throw new FormatException($"unknown path command '{command}'");
            }

            // Stored after the M-to-L rewrite, so S and T only see real curve commands as
            // predecessors.
            previous = command;
        }

        Finish(closed: false);
        return figures;

        static Point2 Reflect(Point2 control, Point2 around) => new(2 * around.X - control.X, 2 * around.Y - control.Y);

        // Raising a quadratic's degree keeps mixed Q/C data on one flattening path; the degree is exact, not fitted.
        static Cubic Quadratic(Point2 from, Point2 control, Point2 to) => new(
            new(from.X + (2.0 / 3.0) * (control.X - from.X), from.Y + (2.0 / 3.0) * (control.Y - from.Y)),
            new(to.X + (2.0 / 3.0) * (control.X - to.X), to.Y + (2.0 / 3.0) * (control.Y - to.Y)),
            to);

        void Finish(bool closed)
        {
            // A figure with no segments, such as a lone moveto, is dropped.
            if (segments is { Count: > 0 } finished)
                figures.Add(new(start, finished, closed));
            segments = null;
        }

        Point2 Point(Point2 origin)
        {
            double x = reader.Number(), y = reader.Number();
            return relative ? new(origin.X + x, origin.Y + y) : new(x, y);
        }

        void Add(Segment segment)
        {
            if (segments is null)
            {
                // A path that opens with something other than M has no explicit start; the first point is it.
                start = current;
                segments = new();
            }
            segments.Add(segment);
        }
    }

    /// <summary>
    /// Signed angle from u to v in radians: atan2 of the cross and dot products, the one quadrant-correct angle the
    /// arc center parametrization needs.
    /// </summary>
    internal static double Angle(double ux, double uy, double vx, double vy) =>
        Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

    /// <summary>
    /// The endpoint-to-center arc formula from the SVG specification, rewritten as cubics: radii are first scaled up
    /// when they cannot span the endpoints, the center is computed, then the angle range is cut into equal pieces of
    /// at most a quarter turn, one cubic each.
    /// </summary>
    public static IEnumerable<Cubic> Arc(
        Point2 from, double rx, double ry, double rotationDegrees, bool largeArc, bool sweep, Point2 to)
    {
        if (from == to)
            yield break;

        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        if (rx == 0 || ry == 0)
        {
            // A zero radius draws a straight line, expressed as a cubic whose controls sit on the
            // endpoints.
            yield return new(from, to, to);
            yield break;
        }

        double angle = rotationDegrees * Math.PI / 180;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double dx = (from.X - to.X) / 2, dy = (from.Y - to.Y) / 2;
        // The half chord is rotated into the ellipse's unrotated frame; the center is found there
        // and rotated back below.
        double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;

        double lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // Radii too small to reach the endpoints grow uniformly until they just do. From (0,0) to
        // (10,0) with rx = ry = 1 gives lambda = 25, so both radii become 5: a half circle.
        if (lambda > 1) { rx *= Math.Sqrt(lambda); ry *= Math.Sqrt(lambda); }

        double numerator = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
        double denominator = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        // Sign picks which of the two candidate centers is used: equal flags take the negative
        // root. Math.Max clamps the slightly negative ratio rounding can leave after radii were
        // scaled to exactly fit. The denominator is never zero here because equal endpoints
        // already returned.
        double magnitude = Math.Sqrt(Math.Max(0, numerator / denominator)) * (largeArc == sweep ? -1 : 1);
        double cx1 = magnitude * rx * y1 / ry;
        double cy1 = -magnitude * ry * x1 / rx;
        double cx = cos * cx1 - sin * cy1 + (from.X + to.X) / 2;
        double cy = sin * cx1 + cos * cy1 + (from.Y + to.Y) / 2;

        double start = Angle(1, 0, (x1 - cx1) / rx, (y1 - cy1) / ry);
        double sweepAngle = Angle((x1 - cx1) / rx, (y1 - cy1) / ry, (-x1 - cx1) / rx, (-y1 - cy1) / ry);
        // The raw angle is the short way round; these adjustments force the direction the sweep
        // flag asks for, positive when it is set.
        if (!sweep && sweepAngle > 0) sweepAngle -= 2 * Math.PI;
        if (sweep && sweepAngle < 0) sweepAngle += 2 * Math.PI;

        // The 1e-9 keeps an exact quarter turn, slightly inflated by rounding, at one piece
        // instead of two.
        int pieces = (int)Math.Ceiling(Math.Abs(sweepAngle) / (Math.PI / 2) - 1e-9);
        double step = sweepAngle / Math.Max(1, pieces);
        // Handle length for a cubic approximating an arc of the given step; a quarter turn gives
        // 4/3·tan(π/8) ≈ 0.5523. It scales the parametric tangent, so it works on the ellipse's
        // own radii.
        double handle = 4.0 / 3.0 * Math.Tan(step / 4);

        static Point2 Ellipse(double a, ref (double cos, double sin, double rx, double ry, double cx, double cy) frame) =>
            new(frame.cx + frame.rx * Math.Cos(a) * frame.cos - frame.ry * Math.Sin(a) * frame.sin,
                frame.cy + frame.rx * Math.Cos(a) * frame.sin + frame.ry * Math.Sin(a) * frame.cos);

        static Point2 Tangent(double a, ref (double cos, double sin, double rx, double ry, double cx, double cy) frame) =>
            new(-frame.rx * Math.Sin(a) * frame.cos - frame.ry * Math.Cos(a) * frame.sin,
                -frame.rx * Math.Sin(a) * frame.sin + frame.ry * Math.Cos(a) * frame.cos);

        var frame = (cos, sin, rx, ry, cx, cy);
        double t = start;
        Point2 previous = from;
        for (int piece = 0; piece < pieces; piece++)
        {
            double next = t + step;
            // The last piece ends on the given endpoint rather than the evaluated one, so rounding
            // never opens a gap before the next segment.
            Point2 point = piece == pieces - 1 ? to : Ellipse(next, ref frame);
            Point2 d1 = Tangent(t, ref frame), d2 = Tangent(next, ref frame);
            yield return new(
                new(previous.X + handle * d1.X, previous.Y + handle * d1.Y),
                new(point.X - handle * d2.X, point.Y - handle * d2.Y),
                point);
            previous = point;
            t = next;
        }
    }

    /// <summary>
    /// The path mini-language is positional and separators are loose: "M10 20L30,.5" carries four numbers under two
    /// commands. Tokenizing here is what lets the arc flags (single digits that can butt against anything) parse.
    /// </summary>
    private sealed class Reader(string text)
    {
        private int _at;

        public bool SkipSeparators()
        {
            while (_at < text.Length && (char.IsWhiteSpace(text[_at]) || text[_at] == ','))
                _at++;
            return _at < text.Length;
        }

        /// <summary>
        /// Exponent letters are not command letters, so 'e' never starts a command.
        /// </summary>
        public char? PeekCommand() => _at < text.Length && "MmZzLlHhVvCcSsQqTtAa".Contains(text[_at]) ? text[_at] : null;

        public void Advance() => _at++;

        public bool Flag()
        {
            SkipSeparators();
            if (_at >= text.Length || text[_at] is not ('0' or '1'))
                throw new FormatException("arc flag expected");
            // A flag is exactly one character, so "a1 1 0 00 10 10" reads the flags 0 and 0 and
            // then the number 10.
            return text[_at++] == '1';
        }

        public double Number()
        {
            SkipSeparators();
            int start = _at;
            if (_at < text.Length && text[_at] is '+' or '-')
                _at++;

            // Digits, one decimal point, then an optional exponent only when one follows: "2em" must not eat the "e".
            bool seenPoint = false;
            while (_at < text.Length)
            {
                char c = text[_at];
                if (char.IsDigit(c))
                    _at++;
                else if (c == '.' && !seenPoint)
                {
                    // A second point ends the number, so ".5.5" reads as 0.5 followed by 0.5.
                    seenPoint = true;
                    _at++;
                }
                else if (c is 'E' or 'e' && _at + 1 < text.Length && (char.IsDigit(text[_at + 1]) || text[_at + 1] is '+' or '-'))
                {
                    // Skips the 'e' together with the digit or sign already checked to follow it.
                    _at += 2;
                    while (_at < text.Length && char.IsDigit(text[_at]))
                        _at++;
                    break;
                }
                else
                    break;
            }

            if (_at == start)
                throw new FormatException($"number expected at {start} in \"{text}\"");
            // Invariant culture keeps '.' as the decimal separator whatever the process locale is.
            return double.Parse(text.AsSpan(start, _at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
