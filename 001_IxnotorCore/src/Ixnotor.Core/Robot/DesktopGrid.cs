/*
 * Orders desktop items for arranging and snaps icons onto a grid that fills each column from top
 * to bottom. Only icons whose position changes are returned. Offset infers how the grid is shifted
 * inside the area from the icons' current positions, and both packing methods use that shift to
 * find the cell positions. Pack keeps the icons' current visual order, while PackInOrder follows
 * whatever order the caller passes. NaturalComparer supplies the name order that Sorted uses when
 * the chosen key ties.
 */
namespace Ixnotor.Core.Robot;

public readonly record struct GridMove(string Id, int X, int Y);

public sealed record ArrangeItem(
    string Id, string Name, bool IsFolder, bool IsApplication,
    DateTime? Modified, DateTime? Added);

public static class DesktopGrid
{
    /// <summary>按所选键排序：「种类」先文件夹、再应用、再其他文件；日期键按日期降序；同值时按名称自然序，再按 Id。</summary>
    public static IReadOnlyList<ArrangeItem> Sorted(IEnumerable<ArrangeItem> items, DesktopArrangeKey key)
    {
        // ToList copies the items into a new list, so sorting never reorders the caller's
        // sequence; every key that ties falls through to ByName, which ends with an ordinal Id
        // comparison.
        var list = items.ToList();
        list.Sort((a, b) => key switch
        {
            DesktopArrangeKey.Kind => Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b)) : ByName(a, b),
            DesktopArrangeKey.DateModified => Date(a.Modified, b.Modified) is var m && m != 0 ? m : ByName(a, b),
            DesktopArrangeKey.DateAdded => Date(a.Added, b.Added) is var d && d != 0 ? d : ByName(a, b),
            _ => ByName(a, b),
        });
        return list;
    }

    /// <summary>按给定次序逐格摆放：一格一个图标，先从上到下排满一列再排下一列；只返回位置有变的图标，放不下的略过。</summary>
    public static IReadOnlyList<GridMove> PackInOrder(IReadOnlyList<GridIcon> ordered, int cellWidth, int cellHeight, Rect area)
    {
        // The early return also means Offset never sees an empty list, where First would throw.
        if (ordered.Count == 0 || cellWidth <= 0 || cellHeight <= 0) return Array.Empty<GridMove>();
        var (offsetX, offsetY) = Offset(ordered, cellWidth, cellHeight, area);
        // Max(1, …) keeps at least one row even when the area is smaller than a cell; for example,
        // height 1000, offsetY 20 and cell height 100 give 9 rows.
        var rows = Math.Max(1, (area.Height - offsetY) / cellHeight);
        var columns = Math.Max(1, (area.Width - offsetX) / cellWidth);
        var moves = new List<GridMove>();
        // Icons beyond rows*columns get no move and stay where they are.
        for (int i = 0; i < ordered.Count && i < rows * columns; i++)
        {
            // Cells fill down a column first: with 9 rows, index 10 goes to column 1, row 1.
            int x = area.X + offsetX + (i / rows) * cellWidth, y = area.Y + offsetY + (i % rows) * cellHeight;
            var icon = ordered[i];
            if (icon.X != x || icon.Y != y)
                moves.Add(new GridMove(icon.Id, x, y));
        }
        return moves;
    }

    /// <summary>
    /// Derives the order from where the icons already sit, so the layout is tidied without
    /// reshuffling it.
    /// </summary>
    public static IReadOnlyList<GridMove> Pack(IReadOnlyList<GridIcon> icons, int cellWidth, int cellHeight, Rect area)
    {
        if (icons.Count == 0 || cellWidth <= 0 || cellHeight <= 0) return Array.Empty<GridMove>();
        var (offsetX, offsetY) = Offset(icons, cellWidth, cellHeight, area);
        var rows = Math.Max(1, (area.Height - offsetY) / cellHeight);
        var columns = Math.Max(1, (area.Width - offsetX) / cellWidth);
        // 主键是由 X 回算出的列，再按 Y 排出列内次序。
        var ordered = icons
            .OrderBy(icon => Column(icon.X, offsetX, area.X, cellWidth))
            .ThenBy(icon => icon.Y)
            // 落在同一列同一行的图标再按实际 X，最后按 Id 定序。
            .ThenBy(icon => icon.X)
            .ThenBy(icon => icon.Id, StringComparer.Ordinal)
            .ToList();
        var moves = new List<GridMove>();
        for (int i = 0; i < ordered.Count && i < rows * columns; i++)
        {
            int x = area.X + offsetX + (i / rows) * cellWidth, y = area.Y + offsetY + (i % rows) * cellHeight;
            var icon = ordered[i];
            if (icon.X != x || icon.Y != y)
                moves.Add(new GridMove(icon.Id, x, y));
        }
        return moves;
    }

    /// <summary>回算栅格相对区域的平移量：按图标位置对格宽、格高取余分组，取图标最多的一组，数量相同时取平移量之和最小的。</summary>
    public static (int X, int Y) Offset(IReadOnlyList<GridIcon> icons, int cellWidth, int cellHeight, Rect area)
    {
        // Mod keeps remainders non-negative; with cell width 100 and area X 0, icons at X 110, 210
        // and 305 give Dx 10, 10 and 5, so the group with two icons wins and offsetX is 10.
        return icons
            .GroupBy(icon => (Dx: Mod(icon.X - area.X, cellWidth), Dy: Mod(icon.Y - area.Y, cellHeight)))
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key.Dx + group.Key.Dy)
            .First()
            .Key;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so an icon 1.5 cells in and one 2.5 cells in both map to
    /// column 2.
    /// </summary>
    private static int Column(int x, int offsetX, int areaX, int cellWidth) =>
        (int)Math.Round((x - areaX - offsetX) / (double)cellWidth);

    internal static int Rank(ArrangeItem item) =>
        item.IsFolder ? 0 : item.IsApplication ? 1 : 2;

    internal static int ByName(ArrangeItem a, ArrangeItem b)
    {
        var order = NaturalComparer.Instance.Compare(a.Name, b.Name);
        return order == 0 ? string.CompareOrdinal(a.Id, b.Id) : order;
    }

    /// <summary>日期降序——没记录的落在最后。</summary>
    internal static int Date(DateTime? a, DateTime? b) =>
        a.HasValue && b.HasValue ? b.Value.CompareTo(a.Value) :
        a.HasValue ? -1 : b.HasValue ? 1 : 0;

    /// <summary>
    /// Mod(-30, 100) is 70, where the % operator alone would give -30.
    /// </summary>
    internal static int Mod(int value, int cell) => ((value % cell) + cell) % cell;

    public readonly record struct Rect(int X, int Y, int Width, int Height);
}

/// <summary>文件夹名与文件名的自然序：连续数字段按数值比（文件2 排文件10 前），其余段大小写不敏感顺序比。</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        int ix = 0, iy = 0;
        while (ix < x.Length && iy < y.Length)
        {
            // Digit runs compare by value: leading zeros are trimmed, a longer run is larger, and
            // equal lengths compare ordinally, so "007" equals "7" and scanning continues.
            if (char.IsDigit(x[ix]) && char.IsDigit(y[iy]))
            {
                int sx = ix; while (ix < x.Length && char.IsDigit(x[ix])) ix++;
                int sy = iy; while (iy < y.Length && char.IsDigit(y[iy])) iy++;
                var na = x.AsSpan(sx, ix - sx).TrimStart('0');
                var nb = y.AsSpan(sy, iy - sy).TrimStart('0');
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                var cmp = na.CompareTo(nb, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
            }
            else
            {
                // If only one side is at a digit, its run here is empty, so a digit sorts before a
                // letter; at least one side always advances, so the loop ends.
                int sx = ix; while (ix < x.Length && !char.IsDigit(x[ix])) ix++;
                int sy = iy; while (iy < y.Length && !char.IsDigit(y[iy])) iy++;
                var cmp = string.Compare(x[sx..ix], y[sy..iy], StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0) return cmp;
            }
        }
        // One string has run out, so the shorter remainder comes first; "file" sorts before
        // "file2".
        return (x.Length - ix).CompareTo(y.Length - iy);
    }
}
