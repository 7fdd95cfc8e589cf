using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixnotor.Core.Preview;

/// <summary>
/// The Tidy stage's motion curves, free of any rendering or view types so the timing can be
/// reasoned about and shape-tested directly.
/// </summary>
public static class TidyMotion
{
	/// <summary>Clamps a value into the unit range every easing expects.</summary>
	/// <param name="value">The value to clamp.</param>
	/// <returns>The value within <c>[0, 1]</c>.</returns>
	public static double Clamp(double value) => Math.Clamp(value, 0, 1);

	/// <summary>The shared quadratic ease-in-out curve.</summary>
	/// <param name="value">The normalized position to ease.</param>
	/// <returns>The eased position.</returns>
	public static double Ease(double value)
	{
		return value < 0.5 ? 2 * value * value : 1 - Math.Pow(-2 * value + 2, 2) / 2;
	}

	/// <summary>
	/// Remaps one shared progress value into a wave across a row, so each chip in the row
	/// starts a beat later than the chip before. The spread is the fraction of progress the
	/// start times span across the row, so it must stay below one.
	/// </summary>
	/// <param name="progress">The shared progress value.</param>
	/// <param name="index">This chip's position in its row.</param>
	/// <param name="count">How many chips the row has.</param>
	/// <param name="spread">Total fraction of progress the start times span across the row.</param>
	/// <returns>This chip's own eased progress — zero until its wave arrives, one once it has arrived.</returns>
	public static double Staggered(double progress, int index, int count, double spread)
	{
		if (count <= 0)
		{
			return Ease(Clamp(progress));
		}
		var start = (double)index / count * spread;
		return Ease(Clamp((progress - start) / (1 - spread)));
	}

	/// <summary>
	/// The settle bounce after a landing: zero for most of the flight, then a decaying
	/// oscillation over its last stretch.
	/// </summary>
	/// <param name="t">Normalized flight progress, from 0 at release to 1 at landing.</param>
	/// <returns>The lift as a fraction of the chip's height — zero outside the settle stretch.</returns>
	/// <remarks>
	/// <c>bob = e^(−4.2·s) · sin(3π·s) · 0.26</c> with <c>s = (t − 0.72) / 0.28</c>, for
	/// <c>0.72 &lt; t &lt; 1</c>.
	/// </remarks>
	public static double LandingPulse(double t)
	{
		if (t <= 0.72 || t >= 1)
		{
			return 0;
		}
		var s = (t - 0.72) / 0.28;
		return Math.Exp(-4.2 * s) * Math.Sin(3 * Math.PI * s) * 0.26;
	}

	/// <summary>Points along a straight chord between two values — a flight is a lift and a drop, so the path is a line, not an arc.</summary>
	/// <param name="from">The starting value along the chord.</param>
	/// <param name="to">The ending value along the chord.</param>
	/// <param name="t">How far along the chord.</param>
	/// <returns>The interpolated value on the chord.</returns>
	public static double Lerp(double from, double to, double t) => from + (to - from) * t;

	/// <summary>The opacity arc of a chip in flight: opaque at the ends, a soft dip mid-flight.</summary>
	/// <param name="t">Normalized flight progress, clamped to the unit range.</param>
	/// <returns>The chip's opacity, falling to 0.60 at the midpoint.</returns>
	public static double FlightOpacity(double t) => 1 - 0.4 * Math.Sin(Math.PI * Clamp(t));
}

/// <summary>
/// The Tidy stage's geometry, free of any rendering or view types so the ribbon's bounds can be
/// reasoned about and shape-tested directly.
/// </summary>
public static class TidyStageLayout
{
	/// <summary>The tallest the ribbon's scatter area grows.</summary>
	public const double MaxScatterHeight = 228;
	/// <summary>Render width of one chip.</summary>
	public const double ChipWidth = 164;

	/// <summary>Height of one chip.</summary>
	public const double ChipHeight = 36;

	/// <summary>Height of a destination tile.</summary>
	public const double TileHeight = 116;

	/// <summary>Inner inset for chips and tiles inside the chart area.</summary>
	public const double Margin = 16;

	/// <summary>Gap between adjacent destination tiles.</summary>
	public const double TileGap = 12;

	/// <summary>How many chip columns the ribbon can pack across — never more columns than there are chips to place.</summary>
	/// <param name="chipCount">How many chips are landing in the scatter.</param>
	/// <param name="width">The chart area's width.</param>
	/// <returns>At least one column, but never more than there are chips to place in them.</returns>
	public static int Columns(int chipCount, double width) => Math.Max(1, Math.Min(Math.Max(1, chipCount), (int)((width - 32) / (ChipWidth + 12))));

	/// <summary>The ribbon's scatter area height — the chips packed into however many rows the width allows — between 110 points and <see cref="MaxScatterHeight"/>.</summary>
	/// <param name="chipCount">How many chips the ribbon is packing.</param>
	/// <param name="width">The chart area's width.</param>
	/// <returns>Height in points — never more than <see cref="MaxScatterHeight"/>.</returns>
	public static double ScatterHeight(int chipCount, double width)
	{
		var rows = (int)Math.Ceiling(Math.Max(1, chipCount) / (double)Columns(chipCount, width));
		return Math.Min(MaxScatterHeight, Math.Max(110, rows * 62));
	}

	/// <summary>The ribbon's height — scatter area plus the tile row.</summary>
	/// <param name="chipCount">How many chips could land in the scatter area.</param>
	/// <param name="width">The chart area's width.</param>
	/// <returns>Height in points — with no chips, just room for the tile row.</returns>
	public static double Height(int chipCount, double width) => chipCount == 0
		? Margin + TileHeight + Margin
		: Margin + ScatterHeight(chipCount, width) + Margin + TileHeight + Margin;

	/// <summary>Every destination tile's frame, centered across the chart area along the ribbon's bottom edge.</summary>
	/// <param name="count">How many destination tiles there are.</param>
	/// <param name="width">The chart area's width.</param>
	/// <param name="height">The ribbon's height — tiles sit on its bottom margin.</param>
	/// <returns>One frame per destination, in the row's display order.</returns>
	public static IReadOnlyList<(double X, double Y, double Width, double Height)> TileFrames(
		int count, double width, double height)
	{
		if (count <= 0)
		{
			return Array.Empty<(double, double, double, double)>();
		}
		var tileWidth = Math.Min(190.0, (width - 32 - TileGap * (count - 1)) / count);
		var groupWidth = tileWidth * count + TileGap * (count - 1);
		var originX = (width - groupWidth) / 2;
		var y = height - Margin - TileHeight;
		return Enumerable.Range(0, count)
			.Select(index => (originX + index * (tileWidth + TileGap),
				y,
				tileWidth,
				TileHeight))
			.ToList();
	}

	/// <summary>
	/// Where every ribbon chip sits in the settled scatter: the chips fill a packed grid in seed
	/// order, and each takes a seeded spot inside its own cell.
	/// </summary>
	/// <returns>One top-left origin per seed, in the input's order.</returns>
	public static IReadOnlyList<(double X, double Y)> ScatterOrigins(
		IReadOnlyList<ulong> seeds, double width)
	{
		var chipCount = seeds.Count;
		if (chipCount == 0)
		{
			return Array.Empty<(double, double)>();
		}
		var height = ScatterHeight(chipCount, width);
		var columns = Columns(chipCount, width);
		var rows = (int)Math.Ceiling(chipCount / (double)columns);
		var cellWidth = (width - 32) / columns;
		var cellHeight = height / rows;
		var ordered = Enumerable.Range(0, chipCount).OrderBy(index => seeds[index]).ToList();
		var origins = new (double X, double Y)[chipCount];
		for (var position = 0; position < ordered.Count; position++)
		{
			var index = ordered[position];
			var column = position % columns;
			var row = position / columns;
			var slackX = Math.Max(0, cellWidth - ChipWidth);
			var slackY = Math.Max(0, cellHeight - ChipHeight);
			var unitX = TidyPreview.UnitValue(seeds[index] + 11);
			var unitY = TidyPreview.UnitValue(seeds[index] + 29);
			// The last row's chips center themselves rather than leaving an empty column run
			// off to one side.
			var countInRow = row == rows - 1 ? chipCount - row * columns : columns;
			var rowIndent = (columns - countInRow) * cellWidth / 2;
			origins[index] = (Margin + rowIndent + column * cellWidth + slackX * (0.15 + 0.7 * unitX),
				Margin + row * cellHeight + slackY * (0.15 + 0.7 * unitY));
		}
		return origins;
	}

	/// <summary>A settled tilt, stable per seed.</summary>
	/// <param name="seed">The artifact's deterministic seed.</param>
	/// <returns>An angle in degrees within <c>[-3, 3]</c>.</returns>
	public static double Tilt(ulong seed) => (TidyPreview.UnitValue(seed + 47) - 0.5) * 6;
}

/// <summary>
/// A counter value rendered at a fixed width, so a counter that grows as it counts up doesn't
/// shift the glyphs after it sideways.
/// </summary>
public static class StableNumber
{
	/// <summary>The culture-formatted value, right-aligned into the layout of <paramref name="reference"/>'s own formatted form — the longest value the counter will ever hold, known up front — with a figure space in place of each missing digit and a punctuation space in place of each missing separator.</summary>
	/// <param name="value">The value to render.</param>
	/// <param name="reference">The largest value this counter will ever hold, e.g. the batch's total, which is known before the first file lands.</param>
	/// <param name="culture">Which culture's digit grouping to use; defaults to the current culture, as <c>value.ToString("N0")</c> would.</param>
	/// <returns>The padded string.</returns>
	public static string Padded(int value, int reference, CultureInfo? culture = null)
	{
		culture ??= CultureInfo.CurrentCulture;
		var formatted = value.ToString("N0", culture);
		var referenceFormatted = Math.Max(reference, value).ToString("N0", culture);
		// Digit positions of the reference take the value's digits or a figure space; its other
		// positions keep their character while the value still has digits left, else a
		// punctuation space.
		var values = new Queue<char>(formatted.Reverse().Where(char.IsDigit));
		var padded = new List<char>();
		foreach (var character in referenceFormatted.Reverse())
		{
			if (char.IsDigit(character))
			{
				padded.Add(values.Count > 0 ? values.Dequeue() : '\u2007');
			}
			else
			{
				padded.Add(values.Count > 0 ? character : '\u2008');
			}
		}
		padded.Reverse();
		return new string(padded.ToArray());
	}
}

/// <summary>
/// The Tidy settle motion's falling-dominoes choreography — two phases (fall from upright to
/// the rest lean, then build back up), free of any rendering or view types so the timing can be
/// reasoned about directly.
/// </summary>
public static class DominoMotion
{
	/// <summary>Normalized progress at which the build phase begins.</summary>
	public const double BuildStart = 0.55;

	private const double FallSpan = 0.20;
	private const double BuildSpan = 0.22;

	private static double Wave(int index, int count, double progress, double start, double travel, double span)
	{
		var reach = count > 1 ? (double)index / (count - 1) : 0;
		return TidyMotion.Clamp((progress - start - reach * travel) / span);
	}

	/// <summary>The fall wave: chips fall in row order, easing in.</summary>
	/// <param name="index">This chip's position in its row.</param>
	/// <param name="count">How many chips the row holds.</param>
	/// <param name="progress">The shared animation progress.</param>
	/// <returns>How far this chip has fallen — zero while upright, one once it has reached its rest lean.</returns>
	public static double Fallen(int index, int count, double progress)
	{
		var wave = Wave(index, count, progress, 0, BuildStart - FallSpan, FallSpan);
		return wave * wave;
	}

	/// <summary>The build wave: from <see cref="BuildStart"/> on, chips rise back up in row order.</summary>
	/// <param name="index">This chip's position in its row.</param>
	/// <param name="count">How many chips the row holds.</param>
	/// <param name="progress">The shared animation progress.</param>
	/// <returns>How upright this chip has built, from zero at its rest lean to one once resting straight.</returns>
	public static double Built(int index, int count, double progress) =>
		Wave(index, count, progress, BuildStart, 1 - BuildStart - BuildSpan, BuildSpan);

	/// <summary>The hop arc: one half-sine, zero at both ends.</summary>
	/// <param name="built">This chip's build wave value, from <see cref="Built"/>.</param>
	/// <returns>The hop's height fraction — zero at both ends, one at the arc's peak.</returns>
	public static double Hop(double built) => Math.Sin(Math.PI * built);

	/// <summary>Eases the build out, so the rise decelerates as the chip straightens.</summary>
	/// <param name="built">This chip's build wave value.</param>
	/// <returns>The eased value, from zero (still leaning) to one (resting straight).</returns>
	public static double Ease(double built) => 1 - (1 - built) * (1 - built);

	/// <summary>A seeded hop height for a chip, capped lower for chips near the row's end.</summary>
	/// <param name="index">This chip's position in its row.</param>
	/// <param name="count">How many chips the row holds.</param>
	/// <returns>The hop height, in points.</returns>
	public static double Height(int index, int count) =>
		Math.Min(12 + 22 * TidyPreview.UnitValue(TidyPreview.StableHash($"domino{index}")), 6 + (count - 1 - index) * 4);

	/// <summary>Seeded and bounded into two to nine degrees — how far a chip leans once the fall is done.</summary>
	/// <param name="index">This chip's position in its row, so no two chips end at quite the same lean.</param>
	/// <returns>The chip's resting lean, in degrees.</returns>
	public static double RestTilt(int index) => 2 + 7 * TidyPreview.UnitValue(TidyPreview.StableHash($"tilt{index}"));
}
