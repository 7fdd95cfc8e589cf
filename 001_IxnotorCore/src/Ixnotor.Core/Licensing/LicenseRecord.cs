/*
 * License states, written to JSON as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Ixnotor.Core.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseStatus>))]
public enum LicenseStatus
{
    NotActivated,
    Active,
    Invalid,
    Deactivated,
    NetworkIssue
}
