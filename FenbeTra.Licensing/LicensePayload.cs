/*
 * Holds the signed license data; ExpiresAtUtc and Flags are computed and skipped by JSON.
 */
using System.Text.Json.Serialization;

namespace FenbeTra.Licensing;

/// <summary>
/// Полезная нагрузка лицензии.
/// </summary>
public sealed record LicensePayload(
    string Name,
    DateTime IssuedAtUtc,
    int ValidityMonths = 12,
    IReadOnlyList<string>? RawFlags = null)
{
    [JsonIgnore]
    public DateTime ExpiresAtUtc => IssuedAtUtc.AddMonths(ValidityMonths <= 0 ? 12 : ValidityMonths);

    [JsonIgnore]
    public IReadOnlyList<string> Flags => RawFlags ?? Array.Empty<string>();
}
