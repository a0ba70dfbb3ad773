using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace SyviTix.Core.Updates;

/// <summary>One SyviTix release as the update feed describes it, with its installer (.msi).</summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("released")] string? Released,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string? Sha256);

/// <summary>The releases newer than the running one, newest first.</summary>
public sealed record UpdateCheckResult(IReadOnlyList<UpdateManifest> Newer)
{
    /// <summary>The newest release, null when SyviTix is up to date.</summary>
    public UpdateManifest? Latest => Newer.FirstOrDefault();

    [MemberNotNullWhen(true, nameof(Latest))]
    public bool IsNewer => Latest is not null;
}
