/*
 * Wraps rules and exclusions in a versioned export envelope. All four properties are
 * JSON-required, so reading fails when any key is missing; the defaults, such as ExportedAt taking
 * the construction time, apply only to packages built in code.
 */
namespace Ixnotor.Core.Models;

using System.Text.Json.Serialization;

public sealed record RuleExportPackage
{
    public RuleExportPackage() { }

    [JsonRequired]
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonRequired]
    [JsonPropertyName("exportedAt")]
    public DateTimeOffset ExportedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonRequired]
    [JsonPropertyName("rules")]
    public IReadOnlyList<OrganizationRule> Rules { get; init; } = Array.Empty<OrganizationRule>();

    [JsonRequired]
    [JsonPropertyName("exclusions")]
    public IReadOnlyList<ExclusionRule> Exclusions { get; init; } = Array.Empty<ExclusionRule>();
}
