using SyviTix.Core.Models;

namespace SyviTix.Core.Services;

/// <summary>
/// Parts shared by Apache and nginx (virtual hosts, SSL, PHP routing). Both servers get a
/// main config that includes one <c>*.conf</c> per site, so a site edit is cheap.
/// </summary>
public abstract class WebServerHandler : PackageHandler
{
    protected WebServerHandler(SynContext ctx) : base(ctx) { }

    /// <summary>
    /// Ordered by domain so both servers emit sites in a stable order, which keeps regenerated
    /// files identical when nothing changed.
    /// </summary>
    protected IReadOnlyList<Site> SitesFor(InstalledPackage pkg) =>
        Ctx.Store.State.Sites.Where(s => s.WebServerId == pkg.Id).OrderBy(s => s.Domain).ToList();

    protected bool AnySsl(InstalledPackage pkg) => SitesFor(pkg).Any(s => s.Ssl);

    /// <summary>
    /// The SSL port is reported only while at least one site of this server has HTTPS; with no SSL
    /// sites the server never listens on it.
    /// </summary>
    public override IEnumerable<int> Ports(InstalledPackage pkg) =>
        AnySsl(pkg) ? [pkg.Port, pkg.SslPort] : [pkg.Port];

    /// <summary>Port of a site's selected PHP, or null when the site serves static files.</summary>
    protected int? PhpPort(Site site) => Ctx.Store.FindPackage(site.PhpId)?.Port;

    /// <summary>PHP the web server should hand unmatched scripts to by default - the latest installed.</summary>
    protected int? DefaultPhpPort()
    {
        // Compares parsed versions, not strings, so "8.10" ranks above "8.9"; with no PHP
        // installed the result is null and the default host serves static files only.
        var php = Ctx.Store.PackagesOf(PackageKind.Php)
            .OrderByDescending(p => Catalog.CatalogService.ParseVersion(p.Version))
            .FirstOrDefault();
        return php?.Port;
    }

    protected string SitesDir(InstalledPackage pkg) => Path.Combine(Paths.PackageConfigDir(pkg.Id), "sites");

    protected static void WriteIfChanged(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Skipping identical content leaves the file's timestamp untouched, so an unchanged config
        // does not look modified.
        if (File.Exists(path) && File.ReadAllText(path) == content) return;
        // UTF8Encoding(false) writes no byte order mark, which would otherwise land in front of
        // the first directive.
        File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Replaces the site snippets directory wholesale - the web server's own main config includes
    /// <c>*.conf</c> from it, so <see cref="WriteConfig"/> needs no context about which sites exist.
    /// </summary>
    protected void WriteSiteFiles(InstalledPackage pkg, Func<Site, string> render)
    {
        var dir = SitesDir(pkg);
        Directory.CreateDirectory(dir);
        // Case-insensitive because Windows paths are, so a file differing only in case from a kept
        // one is not deleted.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var site in SitesFor(pkg))
        {
            var file = Path.Combine(dir, site.Domain + ".conf");
            keep.Add(file);
            WriteIfChanged(file, render(site));
        }
        // Deletes snippets of removed sites or sites moved to another server; this runs after
        // writing so live sites are never briefly missing.
        foreach (var stale in Directory.EnumerateFiles(dir, "*.conf")
            .Where(f => !keep.Contains(f)))
            File.Delete(stale);
    }
}
