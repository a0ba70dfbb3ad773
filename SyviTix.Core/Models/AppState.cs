/*
 * Plain data models for the program's state: AppState gathers installed packages, sites, installed
 * apps and user preferences into one object. Sites point to packages by string id, and web server
 * code matches Site.WebServerId against InstalledPackage.Id to find each server's sites.
 */
using System.IO;
using SyviTix.Core.Apps;

namespace SyviTix.Core.Models;

/// <summary>A downloadable release of a package: its kind, version and archive URL.</summary>
public sealed record PackageRelease(PackageKind Kind, string Version, string Url)
{
    public string FileName => Path.GetFileName(new Uri(Url).AbsolutePath);
}

/// <summary>A package that has been installed locally.</summary>
public sealed class InstalledPackage
{
    public string Id { get; set; } = "";
    public PackageKind Kind { get; set; }
    public string Version { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// Web server handlers report this port alongside Port only while at least one of their sites
    /// has Ssl set.
    /// </summary>
    public int SslPort { get; set; }
    public bool AutoStart { get; set; } = true;
    public DateTime InstalledAt { get; set; } = DateTime.Now;

    public PackageKindInfo Info => PackageKindInfo.Get(Kind);
    public string DisplayName => Info.DisplayName + " " + Version;

    /// <summary>The first two version components, e.g. "8.3" for "8.3.12".</summary>
    public string MinorVersion
    {
        get
        {
            // Splitting on '-' as well cuts off suffixes, so "8.3.12" gives "8.3", while "10" has
            // one part and comes back unchanged.
            var parts = Version.Split('.', '-');
            if (parts.Length < 2) return Version;
            return parts[0] + "." + parts[1];
        }
    }
}

/// <summary>A local site served by one web server, optionally with PHP and HTTPS.</summary>
public sealed class Site
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Domain { get; set; } = "";
    public List<string> Aliases { get; set; } = new();
    public string DocumentRoot { get; set; } = "";
    public string? WebServerId { get; set; }
    public string? PhpId { get; set; }
    public bool Ssl { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Domain comes first, then the aliases in order, with blank or whitespace entries dropped;
    /// duplicates are kept.
    /// </summary>
    public IEnumerable<string> AllHostNames =>
        new[] { Domain }.Concat(Aliases).Where(h => !string.IsNullOrWhiteSpace(h));
}

public sealed class Preferences
{
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool AutoStartServices { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool ManageHostsFile { get; set; } = true;
    public string DefaultTld { get; set; } = ".test";
    public bool CheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? SkippedVersion { get; set; }
    public string? CliPhpId { get; set; }
    public bool AddPhpToPath { get; set; } = true;
    public string? LicenseKey { get; set; }
}

public sealed class AppState
{
    public int SchemaVersion { get; set; } = 1;
    public List<InstalledPackage> Packages { get; set; } = new();
    public List<Site> Sites { get; set; } = new();
    public List<InstalledApp> Apps { get; set; } = new();
    public Preferences Preferences { get; set; } = new();
}
