using Ixnotor.Core.Licensing;
using Xunit;

namespace Ixnotor.Tests.Core;

// IxnotorSession derives HasEntitlement from Trial and LicenseState.IsActive.
public class LicensingTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Trial_counts_fourteen_days_down_and_warns_in_the_last_three()
    {
        (bool, int, int?) At(DateTimeOffset now) => (Trial.IsRunning(Start, now), Trial.DaysRemaining(Start, now), Trial.EndingSoonDays(Start, now));

        // 14 days at the start and 4 after ten; the warning appears only once 3 or fewer are left.
        Assert.Equal((true, 14, (int?)null), At(Start));
        Assert.Equal((true, 4, (int?)null), At(Start.AddDays(10)));
        Assert.Equal((true, 3, (int?)3), At(Start.AddDays(11)));
        // A minute before the end still counts as 1 day left.
        Assert.Equal((true, 1, (int?)1), At(Trial.EndsAt(Start).AddMinutes(-1)));
        Assert.Equal((false, 0, (int?)null), At(Trial.EndsAt(Start)));
    }

    [Fact]
    public void A_rejected_licence_holds_through_the_grace_week_then_stops()
    {
        // Last4 trims the key and keeps its last four characters: " ABCD-EFGH-1234 " gives "1234".
        var active = LicenseState.Inactive with { Status = LicenseStatus.Active, KeyLast4 = LicenseState.Last4(" ABCD-EFGH-1234 "), InstanceId = "i-1", ActivatedAt = Start };
        Assert.False(LicenseState.Inactive.IsActive(Start));
        Assert.Equal("1234", active.KeyLast4);

        // A second rejection keeps the first InvalidSince, so the grace week counts from the
        // first.
        var rejected = active.RejectedAt(Start, "rejected").RejectedAt(Start.AddDays(3), "rejected again");
        Assert.Equal(Start, rejected.InvalidSince);
        // Grace lasts exactly seven days from InvalidSince.
        Assert.True(rejected.IsActive(Start.AddDays(7).AddMinutes(-1)));
        Assert.False(rejected.IsActive(Start.AddDays(7)));
        Assert.True(rejected.ConfirmedAt(Start.AddDays(8), "ok").IsActive(Start.AddDays(30)));

        // An unreachable server leaves an active licence active, and leaves an inactive one
        // NotActivated.
        Assert.True(active.UnreachableAt("offline").IsActive(Start.AddDays(30)));
        Assert.Equal(LicenseStatus.NotActivated, LicenseState.Inactive.UnreachableAt("offline").Status);
        Assert.False((active with { Status = LicenseStatus.Deactivated }).IsActive(Start));
    }
}
