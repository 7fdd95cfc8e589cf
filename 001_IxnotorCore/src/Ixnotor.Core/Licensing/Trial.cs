namespace Ixnotor.Core.Licensing;

/// <summary>
/// The 14-day no-card trial: one start instant; every ending datum is computed from it, never stored.
/// </summary>
public static class Trial
{
    /// <summary>Length of the trial in days.</summary>
    public const int Days = 14;

    public static DateTimeOffset EndsAt(DateTimeOffset startedAt) => startedAt.AddDays(Days);

    public static bool IsRunning(DateTimeOffset startedAt, DateTimeOffset now) => now < EndsAt(startedAt);

    /// <summary>Whole days left, rounded up — a 14-day window shows 14 → 1, and 0 from the last moment on.</summary>
    public static int DaysRemaining(DateTimeOffset startedAt, DateTimeOffset now)
        => Math.Max(0, (int)Math.Ceiling((EndsAt(startedAt) - now).TotalDays));

    /// <summary>
    /// The "ending soon" window: the days left while the trial runs and at most three remain;
    /// otherwise <c>null</c>.
    /// </summary>
    public static int? EndingSoonDays(DateTimeOffset startedAt, DateTimeOffset now)
        => IsRunning(startedAt, now) && DaysRemaining(startedAt, now) is var days && days <= 3
            ? days
            : null;
}
