using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixnotor.Platform.Licensing;

// Result of a successful POST /licenses/activate.
public record LicenseActivation(string InstanceId, string KeyId, string CustomerId, string ProductId);

// Result of a successful POST /licenses/validate.
public record LicenseValidation(bool IsValid, string? KeyId, string? CustomerId, string? ProductId);

// Thrown for a non-2xx Dodo response (Status carries the HTTP status) or an unusable activation response (Status 0).
public sealed class LicenseRejectedException : Exception
{
    public LicenseRejectedException(int status, string? message) : base(message) => Status = status;
    public int Status { get; }
}

public sealed class DodoLicenseService : ILicenseService
{
    // Debug builds only: IXNOTOR_LICENSE_API (an absolute URL ending in '/') points the app at another licence server,
    // e.g. stubs/LicenseServer. A Release build always talks to the licence server.
#if DEBUG
    private static readonly Uri Base = new(Environment.GetEnvironmentVariable("IXNOTOR_LICENSE_API") is { Length: > 0 } api ? api : "https://live.dodopayments.com/");
#else
    private static readonly Uri Base = new("https://live.dodopayments.com/");
#endif
    private readonly HttpClient _http;

    public DodoLicenseService(HttpClient? http = null)
        => _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    // POST /licenses/activate → 200 { id, license_key_instance_id, license_key_id, customer_id, product_id }
    public async Task<LicenseActivation> ActivateAsync(string key, string activationName, CancellationToken cancellationToken = default)
    {
        var body = new { license_key = key.Trim(), activation_name = activationName };
        var r = await PostAsync<ActivateResponse>("licenses/activate", body, cancellationToken);
        var id = r?.LicenseKeyInstanceId ?? r?.Id ?? throw new LicenseRejectedException(0, "unexpected response");
        return new LicenseActivation(id, r!.LicenseKeyId!, r.CustomerId!, r.ProductId!);
    }

    // POST /licenses/validate → 200 { valid | is_valid, license_key_id, customer_id, product_id }
    public async Task<LicenseValidation> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken = default)
    {
        var body = new { license_key = key.Trim(), license_key_instance_id = instanceId };
        var r = await PostAsync<ValidateResponse>("licenses/validate", body, cancellationToken);
        return new LicenseValidation(r?.Valid ?? r?.IsValid ?? false, r?.LicenseKeyId, r?.CustomerId, r?.ProductId);
    }

    // POST /licenses/deactivate (body license_key + license_key_instance_id).
    public async Task DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken = default)
    {
        var body = new { license_key = key.Trim(), license_key_instance_id = instanceId };
        _ = await PostAsync<JsonElement?>("licenses/deactivate", body, cancellationToken);
    }

    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(Base, path), body, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = (string?)null;
            try
            {
                var err = JsonSerializer.Deserialize<ErrorResponse>(text);
                message = err?.Message ?? err?.Error;
            }
            catch (JsonException) { /* fall through to the raw-text / status-code messages below */ }
            throw new LicenseRejectedException((int)response.StatusCode, message ?? (text.Length > 0 ? text : response.ReasonPhrase ?? "error"));
        }
        return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text);
    }

    // Service-private DTOs — snake_case wire model mapped onto PascalCase properties.
    private sealed record ActivateResponse(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("license_key_instance_id")] string? LicenseKeyInstanceId,
        [property: JsonPropertyName("license_key_id")] string? LicenseKeyId,
        [property: JsonPropertyName("customer_id")] string? CustomerId,
        [property: JsonPropertyName("product_id")] string? ProductId);

    private sealed record ValidateResponse(
        [property: JsonPropertyName("valid")] bool? Valid,
        [property: JsonPropertyName("is_valid")] bool? IsValid,
        [property: JsonPropertyName("license_key_id")] string? LicenseKeyId,
        [property: JsonPropertyName("customer_id")] string? CustomerId,
        [property: JsonPropertyName("product_id")] string? ProductId);

    private sealed record ErrorResponse(
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("error")] string? Error);
}
