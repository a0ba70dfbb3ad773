namespace SyviTix.Core.Apps;

/// <summary>Everything `AppInstaller.InstallAsync` needs to take an app from a zip to a working site.</summary>
public sealed class AppInstallRequest
{
    public required AppDefinition App { get; init; }
    public required AppRelease Release { get; init; }

    /// <summary>The site's domain: what the vhost answers for and `siteurl` points at.</summary>
    public required string Domain { get; init; }

    /// <summary>Where the package is unpacked: ...\data\www\wordpress</summary>
    public required string InstallPath { get; init; }

    /// <summary>
    /// Id of the installed web server package that will serve the site.
    /// </summary>
    public required string WebServerId { get; init; }

    /// <summary>
    /// Id of the installed PHP package the site runs on; its version is held against App.MinPhp.
    /// </summary>
    public required string PhpId { get; init; }

    /// <summary>Required if App.NeedsDatabase. Null for an app with App.ManualDownloadPage.</summary>
    public string? DbServerId { get; init; }

    /// <summary>
    /// True serves the site over HTTPS as well as HTTP.
    /// </summary>
    public bool Ssl { get; init; }

    /// <summary>A zip that was downloaded beforehand (the GUI downloads with a progress bar
    /// and passes it in). Null means: download it here.</summary>
    public string? PackageFile { get; init; }

    // What the app's own installer asks, under the user's control. The password
    // becomes visible in the installed app's config file.
    public string SiteTitle { get; init; } = "";
    /// <summary>
    /// Admin fields are only asked when App.Fields lists them; an empty string means the app's
    /// wizard was not given a value.
    /// </summary>
    public string AdminUser { get; init; } = "";
    public string AdminPassword { get; init; } = "";
    public string AdminEmail { get; init; } = "";
}
