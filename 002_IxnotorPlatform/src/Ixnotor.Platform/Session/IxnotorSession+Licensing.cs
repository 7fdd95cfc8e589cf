/*
 * Works out licence and trial status from the saved settings and the injected clock, and runs
 * activation, daily validation and deactivation against the licence service. Every outcome passes
 * through SetLicense, which swaps the LicenseState inside the settings record, saves it, rebuilds
 * watching when entitlement flips and raises Changed. The raw key lives in a separate local store:
 * activation writes it, validation and deactivation read it, and a successful deactivation deletes
 * it. Callers supply a message factory, so the stored status text is built from the outcome or
 * from the caught exception.
 */
using System.Net.Http;
using Ixnotor.Core.Licensing;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Platform.Licensing;
using Ixnotor.Platform.Storage;

namespace Ixnotor.Platform.Session;

// Licence activation, validation and deactivation, kept together with the trial clock.
public sealed partial class IxnotorSession
{
    public LicenseState License => Settings.License;

    /// <summary>When the trial began; seeded on first launch.</summary>
    public DateTimeOffset TrialStartedAt => Settings.TrialStartedAt ?? _clock.GetUtcNow();

    public DateTimeOffset TrialEndsAt => Trial.EndsAt(TrialStartedAt);

    /// <summary>A licence that is active right now.</summary>
    public bool IsLicensed => License.IsActive(_clock.GetUtcNow());

    /// <summary>
    /// A trial only counts as running while no licence is active, so a licensed machine reports
    /// neither a running nor an expired trial.
    /// </summary>
    public bool IsTrialRunning => !IsLicensed && Trial.IsRunning(TrialStartedAt, _clock.GetUtcNow());

    public bool IsTrialExpired => !IsLicensed && !IsTrialRunning;

    /// <summary>A licence, or a trial that is still running.</summary>
    public bool HasEntitlement => IsLicensed || IsTrialRunning;

    public int TrialDaysRemaining => Trial.DaysRemaining(TrialStartedAt, _clock.GetUtcNow());

    /// <summary>
    /// Null whenever a licence is active; otherwise it is whatever Trial.EndingSoonDays reports for
    /// the same start time and clock reading.
    /// </summary>
    public int? TrialEndingSoonDays => IsLicensed ? null : Trial.EndingSoonDays(TrialStartedAt, _clock.GetUtcNow());

    /// <summary>
    /// The full key once this machine has entered one (remembered locally), otherwise just its last
    /// four characters so a settings screen can still say which licence this machine is using.
    /// </summary>
    public string? LicenseKeyDisplay
    {
        get
        {
            string? key = _licenseKey.Read();
            // The `?.Length > 0` test treats a missing key and an empty stored key alike, so both
            // fall through to the masked last four characters.
            if (key?.Length > 0) return key.Trim();
            return License.KeyLast4 is { } last4 ? "•••• " + last4 : null;
        }
    }

    /// <summary>The name this machine activates under, so each machine's activation is told apart.</summary>
    public static string ActivationName => "Ixnotor Windows - " + Environment.MachineName;

    private void SetLicense(LicenseState state)
    {
        // Entitlement is sampled before the new state lands, so watchers and the scheduled scan
        // are rebuilt only when the change turns automation on or off.
        bool wasEntitled = HasEntitlement;
        Settings = Settings with { License = state };
        Settings.Save(_paths.SettingsPath);
        if (wasEntitled != HasEntitlement)
            RestartWatching();
        Changed?.Invoke();
    }

    public async Task<bool> ActivateAsync(string key, Func<Exception?, string> message)
    {
        key = key.Trim();
        // A blank or whitespace-only key is refused without calling the service and without
        // touching the stored state.
        if (key.Length == 0) return false;
        try
        {
            LicenseActivation activation = await _licenses.ActivateAsync(key, ActivationName).ConfigureAwait(false);
            // The key is saved only after the service accepts it, so a failed attempt leaves any
            // earlier stored key in place.
            _licenseKey.Write(key);
            DateTimeOffset now = _clock.GetUtcNow();
            SetLicense(new LicenseState
            {
                Status = LicenseStatus.Active,
                KeyLast4 = LicenseState.Last4(key),
                KeyId = activation.KeyId,
                InstanceId = activation.InstanceId,
                ActivationName = ActivationName,
                CustomerId = activation.CustomerId,
                ProductId = activation.ProductId,
                ActivatedAt = now,
                LastValidatedAt = now,
                Message = message(null)
            });
            return true;
        }
        catch (Exception error) when (error is LicenseRejectedException or HttpRequestException or TaskCanceledException)
        {
            // A machine that already holds an activated record keeps its status when a new attempt
            // fails, for example when the network is unreachable; only a machine with no
            // activation is marked Invalid.
            SetLicense(License with
            {
                Status = License.HasActivatedRecord ? License.Status : LicenseStatus.Invalid,
                Message = message(error)
            });
            return false;
        }
    }

    public async Task ValidateAsync(bool force, Func<bool?, Exception?, string> message)
    {
        if (!License.HasActivatedRecord) return;
        // Without force, validation runs at most once a day: a last validation 20 hours ago
        // returns early, while one 25 hours ago goes ahead.
        if (!force && License.LastValidatedAt is { } lastValidated &&
            _clock.GetUtcNow() - lastValidated < TimeSpan.FromDays(1))
            return;

        string? key = _licenseKey.Read();
        if (key is null) return;
        try
        {
            LicenseValidation validation = await _licenses.ValidateAsync(key, License.InstanceId).ConfigureAwait(false);
            DateTimeOffset now = _clock.GetUtcNow();
            // Both the accepted and the refused answers stamp the current time through ConfirmedAt
            // or RejectedAt.
            SetLicense(validation.IsValid
                ? License.ConfirmedAt(now, message(true, null))
                : License.RejectedAt(now, message(false, null)));
        }
        catch (Exception error) when (error is LicenseRejectedException or HttpRequestException or TaskCanceledException)
        {
            // When the service cannot be reached, or rejects the call by throwing, UnreachableAt
            // records only the message, with no confirmation time.
            SetLicense(License.UnreachableAt(message(null, error)));
        }
    }

    public async Task<bool> DeactivateAsync(Func<Exception?, string> message)
    {
        string? key = _licenseKey.Read();
        string? instanceId = License.InstanceId;
        // Without a key or an instance id there is nothing the service can release, so the machine
        // is reset locally and reported as deactivated.
        if (key is null || instanceId is null)
        {
            _licenseKey.Delete();
            SetLicense(LicenseState.Inactive with { Status = LicenseStatus.Deactivated, Message = message(null) });
            return true;
        }

        try
        {
            await _licenses.DeactivateAsync(key, instanceId).ConfigureAwait(false);
            _licenseKey.Delete();
            SetLicense(LicenseState.Inactive with { Status = LicenseStatus.Deactivated, Message = message(null) });
            return true;
        }
        catch (Exception error) when (error is LicenseRejectedException or HttpRequestException or TaskCanceledException)
        {
            // On failure the stored key and the activation stay as they were and only the message
            // changes, so a retry can still release the instance.
            SetLicense(License with { Message = message(error) });
            return false;
        }
    }
}
