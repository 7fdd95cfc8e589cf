/*
 * Plans collection runs from a station. A nearest-neighbour tour through all targets is tightened
 * by two-opt, then cut by dynamic programming into consecutive trips of at most capacity stops,
 * each leaving from and returning to the station. Trips hold indices into the targets list, so
 * VisitOrder and TripLength only make sense against that same list. Plan's Length is the sum of
 * TripLength over the chosen trips.
 */
namespace Ixnotor.Core.Robot;

using System;
using System.Collections.Generic;
using System.Linq;

/// Short routes through nearby items, returning to the station between trips.
public sealed record RobotRoute(IReadOnlyList<IReadOnlyList<int>> Trips, double Length)
{
    public static RobotRoute Empty { get; } = new([], 0);

    public IEnumerable<int> VisitOrder => Trips.SelectMany(trip => trip);
}

public static class RobotRoutePlanner
{
    public static RobotRoute Plan(Point2 station, IReadOnlyList<Point2> targets, int capacity)
    {
        if (targets.Count == 0) return RobotRoute.Empty;
        // A capacity of zero or less is treated as one stop per trip.
        capacity = Math.Max(1, capacity);
        var order = Tour(station, targets);
        var trips = Split(order, station, targets, capacity);
        return new(trips, trips.Sum(trip => TripLength(trip, station, targets)));
    }

    /// Nearest neighbour through the targets, then two-opt improvements.
    public static List<int> Tour(Point2 start, IReadOnlyList<Point2> points)
    {
        var order = NearestNeighbour(start, points);
        TwoOpt(order, start, points);
        return order;
    }

    static List<int> NearestNeighbour(Point2 start, IReadOnlyList<Point2> points)
    {
        // Iterating a sorted set with a strict comparison means ties go to the lowest index.
        var left = new SortedSet<int>(Enumerable.Range(0, points.Count));
        var order = new List<int>(points.Count);
        var position = start;
        while (left.Count > 0)
        {
            var best = -1;
            var bestDistance = double.MaxValue;
            foreach (var index in left)
            {
                var distance = Distance(position, points[index]);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = index;
            }
            left.Remove(best);
            order.Add(best);
            position = points[best];
        }
        return order;
    }

    static void TwoOpt(List<int> order, Point2 start, IReadOnlyList<Point2> points)
    {
        var count = order.Count;
        // Positions before the first and after the last map to the start, so two-opt scores the
        // tour as a loop out of and back to the start.
        Point2 At(int position) => position < 0 || position >= count ? start : points[order[position]];
        if (count < 3) return;
        var improved = true;
        for (var pass = 0; improved && pass < 50; pass++)
        {
            improved = false;
            for (var i = 0; i < count - 1; i++)
            for (var j = i + 1; j < count; j++)
            {
                // Gain from reversing positions i..j: edges (i−1, i) and (j, j+1) are replaced by
                // (i−1, j) and (i, j+1). Only gains better than 0.0001 count, so rounding noise
                // cannot make segments flip back and forth, and passes stop after 50.
                var delta = Distance(At(i - 1), At(j)) + Distance(At(i), At(j + 1))
                          - Distance(At(i - 1), At(i)) - Distance(At(j), At(j + 1));
                if (delta >= -0.0001) continue;
                order.Reverse(i, j - i + 1);
                improved = true;
            }
        }
    }

    /// Optimal split of the visiting order into capacity-sized trips.
    static List<IReadOnlyList<int>> Split(List<int> order, Point2 station, IReadOnlyList<Point2> targets, int capacity)
    {
        var count = order.Count;
        // cost[k] is the cheapest length for serving the first k stops of the order; previous[k]
        // is where the last of those trips begins.
        var cost = Enumerable.Repeat(double.PositiveInfinity, count + 1).ToArray();
        var previous = new int[count + 1];
        cost[0] = 0;
        for (var end = 1; end <= count; end++)
        {
            var stops = 0d;
            // Moves the last trip's start back by up to capacity stops, adding each new leg to
            // stops so the path length grows in constant time per step. With capacity 2 and order
            // a, b, c, cost[3] weighs cost[2] plus trip c against cost[1] plus trip b, c. On a
            // tie, the shorter last trip, found first, is kept.
            for (var begin = end - 1; begin >= Math.Max(0, end - capacity); begin--)
            {
                if (begin < end - 1) stops += Distance(targets[order[begin]], targets[order[begin + 1]]);
                var trip = cost[begin] + Distance(station, targets[order[begin]]) + stops
                         + Distance(targets[order[end - 1]], station);
                if (trip >= cost[end]) continue;
                cost[end] = trip;
                previous[end] = begin;
            }
        }
        var trips = new List<IReadOnlyList<int>>();
        // Following previous back from the full order yields the trips from last to first, hence
        // the reverse afterwards.
        for (var end = count; end > 0; end = previous[end])
            trips.Add(order.GetRange(previous[end], end - previous[end]));
        trips.Reverse();
        return trips;
    }

    public static double TripLength(IReadOnlyList<int> trip, Point2 station, IReadOnlyList<Point2> targets)
    {
        if (trip.Count == 0) return 0;
        // Out from the station to the first stop and back from the last, plus the legs between
        // consecutive stops.
        var length = Distance(station, targets[trip[0]]) + Distance(targets[trip[^1]], station);
        for (var i = 1; i < trip.Count; i++)
            length += Distance(targets[trip[i - 1]], targets[trip[i]]);
        return length;
    }

    public static double Distance(Point2 a, Point2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
