namespace SyviTix.Core.Apps;

/// <summary>The currently newest release of an app and where its .zip sits. The actual source
/// is consulted by <see cref="AppCatalog.LatestAsync"/>; what counts as installable comes from there.</summary>
public sealed record AppRelease(string AppId, string Version, string? DownloadUrl);
