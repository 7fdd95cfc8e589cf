namespace Ixnotor.Core.History;

/// <summary>Totals derived from the operation log — derived, not stored.</summary>
public sealed record HistoryMetrics(
    int TotalItems,
    int TodayItems,
    int Last30DaysItems,
    IReadOnlyList<int> MonthDaily) // 30 oldest-to-newest: last 30 days
{
    public const int MonthDays = 30;

    public static HistoryMetrics Empty { get; } = new(0, 0, 0, new int[MonthDays]);

    /// <summary>
    /// Totals over operation logs. Only completed actions that have not been undone count;
    /// "today" and the month run in the given timezone (the system's by default).
    /// </summary>
    public static HistoryMetrics Of(
        IEnumerable<OperationLog> logs,
        DateTimeOffset? now = null,
        TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Convert into the zone before taking the date, so "today" is the zone's calendar day
        // rather than the UTC one.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, zone).DateTime);
        var windowStart = today.AddDays(-(MonthDays - 1)); // oldest of the 30 days
        var monthDaily = new int[MonthDays];
        var total = 0;
        var todayCount = 0;
        var last30 = 0;
        foreach (var log in logs)
        {
            if (log.Outcome != OperationLogOutcome.Completed || log.CanRedo) continue; // not completed, or undone
            total++;
            var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(log.CreatedAt, zone).DateTime);
            if (day == today) todayCount++;
            // Logs dated before the window or after today still count in the total, just not in
            // the 30-day figures.
            if (day < windowStart || day > today) continue;
            last30++;
            // The window starts 29 days before today, so windowStart maps to index 0 and today to
            // index 29.
            monthDaily[day.DayNumber - windowStart.DayNumber]++;
        }
        return new HistoryMetrics(total, todayCount, last30, monthDaily);
    }
}
