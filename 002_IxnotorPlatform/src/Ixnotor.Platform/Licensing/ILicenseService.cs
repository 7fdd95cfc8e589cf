namespace Ixnotor.Platform.Licensing;

/// <summary>
/// Activation, validation, and release against Lemon Squeezy's license API.
/// </summary>
/// <remarks>
/// The API triad and its receipts: POST /v1/licenses/activate
/// (license_key, instance_name) → license_key.status, instance.id,
/// meta.{store_id, product_id, expires_at}; POST /v1/licenses/validate
/// is the same body and the same shape; POST /v1/licenses/deactivate
/// (license_key, instance_id) → {"error": null} releases the seat.
/// Lemon Squeezy answers HTTP 400 for an invalid key, and errors bind
/// on the error field, not the status.
/// </remarks>
public interface ILicenseService {
  /// <summary>Claim a seat for a purchase key — one device, one instance.</summary>
  Task<LicenseActivation> ActivateAsync(
    string key,
    string activationName,
    CancellationToken cancellationToken = default
  );

  /// <summary>
  /// Ask whether an instance's key is still good, and which one.
  /// </summary>
  Task<LicenseValidation> ValidateAsync(
    string key,
    string instanceId,
    CancellationToken cancellationToken = default
  );

  /// <summary>
  /// Release the instance's seat so it can be used elsewhere.
  /// </summary>
  Task DeactivateAsync(
    string key,
    string instanceId,
    CancellationToken cancellationToken = default
  );
}
