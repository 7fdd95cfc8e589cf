namespace Ixnotor.Core.Robot;

using System;

/// When the robot tidies up during a live run: every day, or only weekends or
/// weekdays, at a set time of day.
public readonly record struct RobotSchedule(int MinuteOfDay, RobotDays Days)
{
    public const int DefaultMinuteOfDay = 18 * 60;

    /// How late a slot may still be taken up.
    public static readonly TimeSpan Grace = TimeSpan.FromHours(1);

    public static bool Includes(RobotDays days, DayOfWeek day) => days switch
    {
        RobotDays.Weekdays => day >= DayOfWeek.Monday && day <= DayOfWeek.Friday,
        RobotDays.Weekends => day is DayOfWeek.Saturday or DayOfWeek.Sunday,
        _ => true,
    };

    /// <summary>
    /// The minute is clamped to 0..1439 so a slot never spills into another day.
    /// </summary>
    public DateTime? Slot(DateTime day) => Includes(Days, day.DayOfWeek)
        ? day.Date.AddMinutes(Math.Clamp(MinuteOfDay, 0, 23 * 60 + 59))
        : null;

    /// The next run slot strictly after now.
    public DateTime? NextSlot(DateTime now)
    {
        // Eight days covers today, where the slot may already have passed, plus a full week.
        for (var offset = 0; offset <= 7; offset++)
        {
            var slot = Slot(now.Date.AddDays(offset));
            if (slot is { } at && at > now) return at;
        }
        return null;
    }

    /// The latest due slot that still needs tidying, if any.
    public DateTime? DueSlot(DateTime now, DateTime? handledUntil)
    {
        DateTime? due = null;
        // Yesterday is checked too, because a late slot stays due past midnight within the grace
        // period. Example: a 23:30 slot is still due at 00:15.
        foreach (var offset in new[] { 0, -1 })
            if (Slot(now.Date.AddDays(offset)) is { } slot
                && slot <= now && now - slot <= Grace
                && (handledUntil is not { } handled || slot > handled))
                if (due is not { } latest || slot > latest) due = slot;
        return due;
    }
}
