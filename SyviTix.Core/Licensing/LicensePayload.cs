using System.Text.Json.Serialization;

namespace SyviTix.Core.Licensing;

/// <summary>
/// The data a license key carries, signed by SyviTix's vendor and checked offline.
/// A key is a single line in this form:
/// <c>SYNW1.&lt;payload&gt;.&lt;signature&gt;</c>, where both parts are base64url.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("issued")] DateOnly Issued,
    [property: JsonPropertyName("expires")] DateOnly? Expires)
{
    /// <summary>True when the license has expired. A null <see cref="Expires"/> is a lifetime license.</summary>
    [JsonIgnore]
    public bool IsExpired => Expires is { } expires && DateOnly.FromDateTime(DateTime.Today) > expires;
}
