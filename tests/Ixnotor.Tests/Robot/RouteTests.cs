/*
 * Checks how RobotRoutePlanner.Plan groups file points into trips from the dock under a capacity,
 * and how ConsolePlacement moves the dock away from desktop icons.
 */
using Ixnotor.Core.Robot;
using Xunit;

namespace Ixnotor.Tests.Robot;

// The robot's trips from its dock through the desktop's files, and where the dock itself goes.
public class RouteTests
{
    private static readonly Point2 Dock = new(0, 0);
    /// <summary>
    /// Two pairs of points 10 apart, each pair 100 from the dock and about 141 from the other pair.
    /// </summary>
    private static readonly Point2[] TwoClusters = [new(100, 0), new(110, 0), new(0, 100), new(0, 110)];

    [Fact]
    public void Trips_keep_near_files_together_and_never_carry_more_than_the_capacity()
    {
        var route = RobotRoutePlanner.Plan(Dock, TwoClusters, 2);

        Assert.Equal(2, route.Trips.Count);
        // Order() sorts the indices in each trip, so the order of the visits inside a trip does
        // not matter.
        Assert.Contains(route.Trips, trip => trip.Order().SequenceEqual([0, 1]));
        Assert.Contains(route.Trips, trip => trip.Order().SequenceEqual([2, 3]));
        Assert.Equal(route.Trips.Sum(trip => RobotRoutePlanner.TripLength(trip, Dock, TwoClusters)), route.Length, 6);
    }

    [Fact]
    public void With_room_for_everything_one_trip_visits_each_file_once()
    {
        // One trip costs about 100 + 10 + 148.7 + 10 + 110 = 378.7; two round trips cost 2 × (100
        // + 10 + 110) = 440.
        var route = RobotRoutePlanner.Plan(Dock, TwoClusters, 4);

        Assert.Single(route.Trips);
        Assert.Equal([0, 1, 2, 3], route.VisitOrder.Order());
        Assert.True(route.Length < 440);   // cheaper than going home between the clusters
        Assert.Empty(RobotRoutePlanner.Plan(Dock, [], 4).Trips);
    }

    [Fact]
    public void The_console_moves_off_an_icon_and_stays_inside_the_work_area()
    {
        var art = new ConsoleArt(1920, 1080);
        var area = new Box(0, 0, 1920, 1040);
        var anchor = art.Dock(true);
        // Home puts the art 16 pixels in from the work area's bottom-right corner.
        var home = new Point2(area.Right - (ConsoleArt.LogicalWidth - anchor.X) - 16, area.Bottom - (art.ImageHeight - anchor.Y) - 16);
        // A 48 by 48 icon centred on home, so the default dock overlaps it.
        var icon = new Box(home.X - 24, home.Y - 24, 48, 48);

        var place = ConsolePlacement.Place(home, [icon], [area], art);

        Assert.Empty(place.Covered);
        var frame = art.Frame(place.Dock, place.BayOnRight);
        Assert.True(area.Contains(frame));
        Assert.False(frame.Intersects(ConsolePlacement.Footprint(icon)));
        Assert.Equal(home, ConsolePlacement.Place(home, [], [area], art).Dock);
    }
}
