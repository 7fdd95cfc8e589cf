// Which activation milestones have been reached, and whether one may be sent.
//
// A milestone is recorded once. A daily beat records once per day, because
// "still using it" is a read, not a funnel step: launching the app twice in
// a day says nothing the first launch did not.

namespace Ixnotor.Core.Support;

/// <summary>
/// The shape of the milestones. The names are what gets sent - never rename in place.
/// </summary>
public static class Funnel
{
    public const string FirstLaunch = "first_launch";
    public const string DailyActive = "daily_active";
    public const string OnboardingCompleted = "onboarding_completed";
    public const string PreviewShown = "preview_shown";
    public const string FirstTidyApplied = "first_tidy_applied";
    public const string FirstTidyUndone = "first_tidy_undone";
    public const string CheckoutOpened = "checkout_opened";
    public const string LicenseActivated = "license_activated";
    public const string TrialExpiredSeen = "trial_expired_seen";

    /// <summary>The same names, once - the app checks a claim against this.</summary>
    public static readonly IReadOnlySet<string> Events = new HashSet<string>
    {
        FirstLaunch, DailyActive, OnboardingCompleted, PreviewShown, FirstTidyApplied,
        FirstTidyUndone, CheckoutOpened, LicenseActivated, TrialExpiredSeen,
    };

    /// <summary>
    /// Whether sending <paramref name="name"/> today is allowed, and the state
    /// the sending leaves behind. An unknown name is never sent.
    /// </summary>
    public static (bool Send, FunnelState State) Claim(FunnelState state, string name, DateOnly today)
    {
        if (!Events.Contains(name))
        {
            return (false, state);
        }
        if (name == DailyActive)
        {
            var day = today.ToString("yyyy-MM-dd");
            // The daily beat never enters Sent, so it can go out once per calendar day for as long
            // as the app is used.
            return state.LastActiveDay == day ? (false, state) : (true, state with { LastActiveDay = day });
        }
        if (state.Sent.Contains(name))
        {
            return (false, state);
        }
        // A new list, so the state passed in is never changed; the caller must keep the returned
        // state, or the milestone is sent again next launch.
        var sent = new List<string>(state.Sent) { name };
        return (true, state with { Sent = sent });
    }

    /// <summary>The version without its pre-release or build suffix: 6.2.0-beta.6 becomes 6.2.0.</summary>
    public static string PlainVersion(string version)
    {
        // Cuts at the first '-', '+' or space: "6.2.0+build.7" becomes "6.2.0". A version with
        // none of these comes back whole.
        var cut = version.IndexOfAny(['-', '+', ' ']);
        return cut < 0 ? version : version[..cut];
    }
}

/// <summary>What is kept between launches.</summary>
public sealed record FunnelState
{
    /// <summary>A random identifier, made once.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>
    /// Claim adds each name at most once, and never adds the daily beat.
    /// </summary>
    public IReadOnlyList<string> Sent { get; init; } = [];

    public string? LastActiveDay { get; init; }
}
