namespace Ixnotor.Core.Licensing;

/// <summary>
/// What the app remembers about your license: its status, the activation record and the
/// grace clock started by a rejected re-check. Every transition hands back a new value.
/// </summary>
public sealed record LicenseState
{
    /// <summary>The app survives short connection trouble; after this long rejected, "Unlocked" stops holding.</summary>
    public const int InvalidGraceDays = 7;

    /// <summary>Fresh install, never activated.</summary>
    public static LicenseState Inactive { get; } = new();

    /// <summary>Typed keys are never stored whole, only their tail — "ends in …1234".</summary>
    public static string Last4(string key)
    {
        var trimmed = key.Trim();
        // Keys of four characters or fewer are kept whole.
        return trimmed.Length > 4 ? trimmed[^4..] : trimmed;
    }

    public LicenseStatus Status { get; init; } = LicenseStatus.NotActivated;
    public string? KeyLast4 { get; init; }
    public string? KeyId { get; init; }
    public string? InstanceId { get; init; }
    public string? ActivationName { get; init; }
    public string? CustomerId { get; init; }
    public string? ProductId { get; init; }
    public DateTimeOffset? ActivatedAt { get; init; }
    public DateTimeOffset? LastValidatedAt { get; init; }

    /// <summary>When this stretch of trouble began; cleared by a confirmation.</summary>
    public DateTimeOffset? InvalidSince { get; init; }

    public string? Message { get; init; }

    /// <summary>This machine holds an activation record (active, revoked or unreachable), not an empty state.</summary>
    public bool HasActivatedRecord => InstanceId != null || KeyId != null || ActivatedAt != null || KeyLast4 != null;

    /// <summary>
    /// Order matters: Active holds whatever the clock says, Deactivated never does, and an empty
    /// record never does. Other statuses hold until grace runs out, and forever when InvalidSince
    /// is null. For example, rejected at day 0, it is still active at day 6.9 and inactive from day
    /// 7.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => Status switch
    {
        LicenseStatus.Active => true,
        LicenseStatus.Deactivated => false,
        _ when !HasActivatedRecord => false,
        _ => !HasExhaustedInvalidGrace(now), // stays forgiving until InvalidGraceDays pass
    };

    public bool HasExhaustedInvalidGrace(DateTimeOffset now)
        => InvalidSince is { } since && now - since >= TimeSpan.FromDays(InvalidGraceDays);

    /// <summary>A failed re-check rejected the license: <c>.Invalid</c>, starting — or extending — the grace clock.</summary>
    public LicenseState RejectedAt(DateTimeOffset now, string message) => this with
    {
        Status = LicenseStatus.Invalid,
        LastValidatedAt = now,
        InvalidSince = InvalidSince ?? now,
        Message = message,
    };

    /// <summary>The server confirmed the license: <c>.Active</c> again, trouble over.</summary>
    public LicenseState ConfirmedAt(DateTimeOffset now, string message) => this with
    {
        Status = LicenseStatus.Active,
        LastValidatedAt = now,
        InvalidSince = null,
        Message = message,
    };

    /// <summary>A failed re-check short of a verdict (outage, refused request): <c>.Unreachable</c> — or backing to bare <c>.Inactive</c> when there is nothing to hold onto.</summary>
    public LicenseState UnreachableAt(string message) => this with
    {
        Status = HasActivatedRecord ? LicenseStatus.NetworkIssue : LicenseStatus.NotActivated,
        Message = message,
    };
}
