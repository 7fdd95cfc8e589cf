using Ixnotor.Core.Robot;
using Xunit;

namespace Ixnotor.Tests.Robot;

// Arranging the icons left on the desktop: the order the settings pick, then one icon per grid cell.
public class GridTests
{
    private static ArrangeItem Item(string name, bool folder = false, bool app = false, int? day = null) =>
        new(name, name, folder, app, day is { } d ? new DateTime(2026, 3, d) : null, null);

    [Fact]
    public void Kind_puts_folders_then_apps_then_files_and_names_sort_naturally()
    {
        ArrangeItem[] items = [Item("file10.txt"), Item("Word.lnk", app: true), Item("file2.txt"), Item("Zeta", folder: true)];

        // Folders come first, then apps, then files, and numbers in names sort by value, so file2
        // goes before file10.
        Assert.Equal(["Zeta", "Word.lnk", "file2.txt", "file10.txt"], DesktopGrid.Sorted(items, DesktopArrangeKey.Kind).Select(item => item.Id));
        // The newest date comes first, and an item with no date goes last.
        Assert.Equal(["b", "c", "a"], DesktopGrid.Sorted([Item("a"), Item("b", day: 9), Item("c", day: 3)], DesktopArrangeKey.DateModified).Select(item => item.Id));
    }

    [Fact]
    public void Icons_fill_a_column_downwards_on_the_desktops_own_grid_and_only_moved_ones_are_returned()
    {
        // Three icons sit 10,5 off the cell corners, so that is the grid; 2 × 2 cells fit.
        GridIcon[] ordered = [new("a", 10, 5), new("b", 210, 205), new("c", 57, 33), new("d", 10, 105), new("e", 0, 0)];

        // Only x 10 and 110 and y 5 and 105 fit in 300, so there are four cells. a already sits on
        // the first one, b, c and d fill downwards then across, and e is left with no cell.
        var moves = DesktopGrid.PackInOrder(ordered, 100, 100, new DesktopGrid.Rect(0, 0, 300, 300));

        Assert.Equal([new GridMove("b", 10, 105), new GridMove("c", 110, 5), new GridMove("d", 110, 105)], moves);
    }
}
