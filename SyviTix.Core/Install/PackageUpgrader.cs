using SyviTix.Core.Catalog;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.Core.Install;

/// <summary>
/// In-place upgrades: a new version is installed side by side (its own directory and
/// its own ports), configuration is carried over, and only once the new one is up and
/// running does the old one go. Databases stay on their old major version — their data
/// directories can't be opened across engine versions.
/// </summary>
public sealed class PackageUpgrader(SynContext ctx)
{
    /// <summary>Application packages, whose data lives outside their install directory. Database versions don't.</summary>
    public static bool CanUpgrade(PackageKind kind) =>
        kind is PackageKind.Apache or PackageKind.Nginx or PackageKind.Php or PackageKind.PhpMyAdmin;

    /// <summary>Catalog releases newer than the installed one that aren't installed yet, newest first.</summary>
    public IReadOnlyList<PackageRelease> NewerReleases(InstalledPackage pkg) =>
        ctx.Catalog.GetCached(pkg.Kind)
            .Where(r => Compare(r.Version, pkg.Version) > 0)
            .Where(r => !ctx.Store.State.Packages.Any(p => p.Kind == pkg.Kind && p.Version == r.Version))
            .OrderByDescending(r => CatalogService.ParseVersion(r.Version))
            .ThenByDescending(r => r.Version)
            .ToList();

    /// <summary>
    /// Installs <paramref name="release"/>, moves the old package's settings onto it, switches
    /// to the new one (briefly restarting a running service) and removes the old one. If the
    /// new one fails to start, the old one stays installed.
    /// </summary>
    public async Task<InstalledPackage> UpgradeAsync(
        InstalledPackage old, PackageRelease release, bool removeOld,
        IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        if (!CanUpgrade(old.Kind))
            throw new NotSupportedException(old.Info.DisplayName + " can't be upgraded in place.");

        var wasRunning = ctx.Services.IsRunning(old.Id);
        progress?.Report(new InstallProgress($"Installing {old.Info.DisplayName} {release.Version}…"));
        var pkg = await ctx.Installer.InstallAsync(release, progress, ct);

        progress?.Report(new InstallProgress("Carrying over settings…"));
        CarrySettings(old, pkg);
        // The new package takes over the old one's listen ports, so sites and
        // clients keep working; the old one gets the freshly allocated ones.
        (pkg.Port, old.Port) = (old.Port, pkg.Port);
        (pkg.SslPort, old.SslPort) = (old.SslPort, pkg.SslPort);
        pkg.AutoStart = old.AutoStart;

        foreach (var s in ctx.Store.State.Sites)
        {
            if (s.WebServerId == old.Id) s.WebServerId = pkg.Id;
            if (s.PhpId == old.Id) s.PhpId = pkg.Id;
        }
        var prefs = ctx.Store.State.Preferences;
        var onPath = old.Kind == PackageKind.Php && prefs.CliPhpId == old.Id;
        ctx.Store.Save();

        if (wasRunning)
        {
            progress?.Report(new InstallProgress("Switching to " + pkg.DisplayName + "…"));
            await ctx.Services.StopAsync(old.Id);
            if (!await ctx.Services.StartAsync(pkg.Id))
            {
                // The old package gets its ports and sites back.
                (pkg.Port, old.Port) = (old.Port, pkg.Port);
                (pkg.SslPort, old.SslPort) = (old.SslPort, pkg.SslPort);
                foreach (var s in ctx.Store.State.Sites)
                {
                    if (s.WebServerId == pkg.Id) s.WebServerId = old.Id;
                    if (s.PhpId == pkg.Id) s.PhpId = old.Id;
                }
                ctx.Store.Save();
                throw new InvalidOperationException(
                    $"{pkg.DisplayName} is installed but did not start: {ctx.Services.Runtime(pkg.Id).Message}\n" +
                    $"{old.DisplayName} is still installed; start it again from the Services page if needed.");
            }
        }

        foreach (var server in ctx.Store.State.Packages.Where(p => PackageKindInfo.IsWebServer(p.Kind)))
            await ctx.Services.ReloadIfRunningAsync(server.Id);

        if (onPath) ctx.CliPhp.Use(pkg); 

        if (old.Kind == PackageKind.PhpMyAdmin) await RepointPhpMyAdminSiteAsync(old, pkg);
        
        if (removeOld)
        {
            progress?.Report(new InstallProgress("Removing " + old.DisplayName + "…"));
            await ctx.Installer.UninstallAsync(old, deleteData: false, ct);
        }
        
        progress?.Report(new InstallProgress("Upgraded to " + pkg.DisplayName, 1));

        return pkg;
    }
    
    public static readonly string[] PhpSettings =
    [
        "memory_limit", "upload_max_filesize", "post_max_size", "max_execution_time", "max_input_time",
        "max_input_vars", "date.timezone", "error_reporting", "display_errors", "display_startup_errors",
        "log_errors", "short_open_tag", "opcache.enable", "session.gc_maxlifetime", "default_socket_timeout"
    ];

    /// <summary>User settings from the old package, applied where the new one has a matching setting.</summary>
    private void CarrySettings(InstalledPackage old, InstalledPackage pkg)
    {
        if (old.Kind == PackageKind.Php)
        {
            var oldIni = PhpIni.Load(PhpHandler.IniFile(old));
            var newIni = PhpIni.Load(PhpHandler.IniFile(pkg));
            foreach (var key in PhpSettings)
            {
                var value = oldIni.Get(key);
                if (value is not null && newIni.Get(key) != value) newIni.Set(key, value);
            }

            var extDir = Path.Combine(pkg.InstallPath, "ext");
            foreach (var dll in Directory.Exists(Path.Combine(old.InstallPath, "ext"))
                         ? Directory.EnumerateFiles(Path.Combine(old.InstallPath, "ext"), "php_*.dll")
                         : [])
            {
                var extension = Path.GetFileNameWithoutExtension(dll)[4..];
                if (extension is "opcache") continue;
                // Only extensions the new version ships as well.
                if (File.Exists(Path.Combine(extDir, "php_" + extension + ".dll"))
                    && oldIni.IsExtensionEnabled(extension) && !newIni.IsExtensionEnabled(extension))
                    newIni.SetExtension(extension, true, extension == "xdebug");
            }

            newIni.Save(PhpHandler.IniFile(pkg));
            return;
        }

        // Other packages: copy the user's custom.* configuration files (and Redis's data).
        var oldConf = ctx.Paths.PackageConfigDir(old.Id);
        var newConf = ctx.Paths.PackageConfigDir(pkg.Id);
        if (Directory.Exists(oldConf))
        {
            Directory.CreateDirectory(newConf);
            foreach (var file in Directory.EnumerateFiles(oldConf, "custom.*"))
                File.Copy(file, Path.Combine(newConf, Path.GetFileName(file)), overwrite: true);

            if (old.Kind == PackageKind.Redis)
            {
                var oldData = ctx.Paths.PackageDataDir(old.Id);
                var newData = ctx.Paths.PackageDataDir(pkg.Id);
                Directory.CreateDirectory(newData);
                foreach (var file in Directory.Exists(oldData) ? Directory.EnumerateFiles(oldData) : [])
                    File.Copy(file, Path.Combine(newData, Path.GetFileName(file)), overwrite: true);
            }
        }
    }

    /// <summary>A phpMyAdmin vhost points at its files; give it to the new version if it still pointed at the old one.</summary>
    private async Task RepointPhpMyAdminSiteAsync(InstalledPackage old, InstalledPackage pkg)
    {
        var site = ctx.Store.State.Sites.FirstOrDefault(s => s.Domain == PhpMyAdminHandler.SiteDomain);
        if (site is null || !site.DocumentRoot.Equals(old.InstallPath, StringComparison.OrdinalIgnoreCase)) return;

        site.DocumentRoot = pkg.InstallPath;
        await ctx.Sites.SaveAsync(site, false, false);
    }

    private static int Compare(string a, string b)
    {
        var c = CatalogService.ParseVersion(a).CompareTo(CatalogService.ParseVersion(b));
        return c == 0 ? 0 : c;
    }
}
