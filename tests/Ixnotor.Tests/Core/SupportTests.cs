/*
 * Tests four small static helpers: the diagnostics text, the ixnotor URL parser, the robot's
 * schedule and the SVG path parser. Each is called with fixed inputs and no shared state.
 */
using Ixnotor.Core.Robot;
using Ixnotor.Core.Support;
using Xunit;

namespace Ixnotor.Tests.Core;

// The About dialog's diagnostics, the ixnotor:// entry point, the robot's schedule and SVG path data.
public class SupportTests
{
    [Fact]
    public void Diagnostics_hide_the_home_folder_and_keep_the_last_fifty_operations()
    {
        var at = new DateTimeOffset(2026, 4, 1, 10, 0, 0, TimeSpan.Zero);
        // A failed operation whose error text contains the full home path.
        var failure = new DiagnosticsReport.Operation(at, "Failed", "Manual", "MoveToFolder", null, "", @"Access to C:\Users\me\Downloads\a denied");
        // The last argument is the home folder to mask. Sixty copies of the failure exceed the
        // fifty the report keeps.
        var text = DiagnosticsReport.Text(new DiagnosticsReport.Input(
            at, "1.2.0", "10.0.22631", "en", false, "Active", "licensed",
            [("launch at login", "on")],
            [new(@"C:\Users\me\Downloads", true, false)],
            [new("PDFs", false, ["FileExtension"], ["MoveToFolder"], false, false, "pdfs")],
            [("FolderPath", 2)],
            Enumerable.Repeat(failure, 60).ToList(),
            [],
            @"C:\Users\me"));

        // The home folder is replaced by "~" everywhere, error texts included.
        Assert.DoesNotContain(@"C:\Users\me", text);
        Assert.Contains(@"~\Downloads  enabled yes, background no", text);
        Assert.Contains("PDFs [off, manual only, preset pdfs]", text);
        Assert.Contains("Recent operations (last 50)", text);
        // Splitting on the masked message and subtracting one counts how often it appears: exactly
        // 50 of the 60.
        Assert.Equal(50, text.Split(@"error: Access to ~\Downloads\a denied").Length - 1);
    }

    [Fact]
    public void Urls_name_their_action_by_host_or_first_path_word()
    {
        // Repeated path parameters are URL-decoded and kept in order.
        var organize = IxnotorUrl.Parse("ixnotor://organize?path=C%3A%5CUsers%5Cme%5CDownloads&path=D%3A%5Cin")!;
        Assert.Equal(IxnotorUrl.Action.Organize, organize.Command);
        Assert.Equal([@"C:\Users\me\Downloads", @"D:\in"], organize.Paths);

        // The host "finder" is not an action, so the first path word "scan" names it. "paths"
        // holds a newline-separated list.
        var scan = IxnotorUrl.Parse("ixnotor://finder/scan?paths=C%3A%5Ca%0AC%3A%5Cb")!;
        Assert.Equal((IxnotorUrl.Action.Scan, 2), (scan.Command, scan.Paths.Count));
        // With no host, the action comes from the path.
        Assert.Equal(IxnotorUrl.Action.Undo, IxnotorUrl.Parse("ixnotor:/undo")?.Command);
        // The History section maps to index 2.
        Assert.Equal(2, IxnotorUrl.SectionIndex(IxnotorUrl.Parse("ixnotor://open?section=History")?.Section));
        // A different scheme, an unknown word and a numeric host all give null.
        Assert.Null(IxnotorUrl.Parse("https://example.com/undo"));
        Assert.Null(IxnotorUrl.Parse("ixnotor://explode"));
        Assert.Null(IxnotorUrl.Parse("ixnotor://1"));
    }

    [Fact]
    public void Robot_takes_its_slot_once_within_the_hour_on_its_days()
    {
        // 18 * 60 minutes past midnight is 18:00, on weekdays.
        var weekdays = new RobotSchedule(18 * 60, RobotDays.Weekdays);
        var friday = new DateTime(2026, 12, 11, 18, 30, 0);

        // At 18:30 on Friday 2026-12-11, nothing has run yet, so the 18:00 slot is due.
        Assert.Equal(friday.Date.AddHours(18), weekdays.DueSlot(friday, null));
        // Once that slot has been taken, it is not due again.
        Assert.Null(weekdays.DueSlot(friday, friday.Date.AddHours(18)));
        // At 19:30 the hour has passed, so the missed slot is not run.
        Assert.Null(weekdays.DueSlot(friday.AddHours(1), null));
        // The next slot after Friday skips the weekend and falls on Monday 14 December.
        Assert.Equal(new DateTime(2026, 12, 14, 18, 0, 0), weekdays.NextSlot(friday));

        var lateNight = new RobotSchedule(23 * 60 + 30, RobotDays.EveryDay);
        // At 00:10 the 23:30 slot of the day before is still within its hour, so it is due, dated
        // the previous day.
        Assert.Equal(new DateTime(2026, 12, 11, 23, 30, 0), lateNight.DueSlot(new DateTime(2026, 12, 12, 0, 10, 0), null));
    }

    [Fact]
    public void Svg_path_data_that_opens_or_goes_on_with_a_line_starts_its_figure_where_the_line_begins()
    {
        // The data opens with L and has no M. After Z, another L starts a new figure.
        var figures = SvgPath.Parse("L 10 0 L 10 10 Z L 0 5");

        // The first figure starts at the origin, and the second starts where Z closed the first,
        // also (0, 0).
        Assert.Equal([new Point2(0, 0), new Point2(0, 0)], figures.Select(figure => figure.Start));
    }
}
