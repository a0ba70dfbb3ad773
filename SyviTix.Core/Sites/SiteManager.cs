/*
 * Keeps the stored site list, the running web servers and the hosts file in step. SaveAsync
 * normalizes a site's names and document root and validates it. It then may write a starter page,
 * upserts the site by Id, persists the store, reloads running web servers and syncs hosts.
 * DeleteAsync removes and persists the site before doing the same reload and sync. Hosts entries
 * are written directly when the process is elevated, and otherwise through ElevatedHostsWriter.
 * Url builds the browser address from the chosen web server's stored ports.
 */
using System.Text.RegularExpressions;
using SyviTix.Core.Models;

namespace SyviTix.Core.Sites;

public sealed partial class SiteManager
{
    private readonly SynContext _ctx;

    public SiteManager(SynContext ctx) => _ctx = ctx;

    /// <summary>
    /// Called with the required host names when the process lacks admin rights, and its bool result
    /// becomes SyncHostsAsync's result. When it is left null, unelevated syncs report false.
    /// </summary>
    public Func<IReadOnlyList<string>, Task<bool>>? ElevatedHostsWriter { get; set; }

    /// <summary>
    /// The whole name is 1 to 253 characters. Each dot-separated label is 1 to 63 lowercase
    /// letters, digits or hyphens and can't start or end with a hyphen. ValidateHost trims and
    /// lowercases the input before matching.
    /// </summary>
    [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$")]
    private static partial Regex HostRegex();

    /// <summary>
    /// Returns an error message, or null when the host is acceptable.
    /// </summary>
    public static string? ValidateHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return "Domain is required.";
        if (!HostRegex().IsMatch(host.Trim().ToLowerInvariant())) return $"'{host}' is not a valid host name.";
        if (host.Trim().Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return "'localhost' is reserved for the default site.";
        return null;
    }

    /// <summary>
    /// Returns the first error found, checking names, document root, web server, PHP and then
    /// clashes; null means valid. The web server must be a stored Apache, Nginx or LiteSpeed
    /// package, and a null PhpId means the site has no PHP.
    /// </summary>
    public string? Validate(Site site)
    {
        // AllHostNames leaves a blank domain out, so the domain is checked on its own first.
        if (ValidateHost(site.Domain) is { } domainError) return domainError;
        foreach (var h in site.AllHostNames)
            if (ValidateHost(h) is { } e) return e;
        if (string.IsNullOrWhiteSpace(site.DocumentRoot)) return "Document root is required.";
        if (site.WebServerId is null
            || _ctx.Store.FindPackage(site.WebServerId) is not { Kind:
                    PackageKind.Apache or PackageKind.Nginx or PackageKind.LiteSpeed })
            return "Choose a web server (install Apache, Nginx or OpenLiteSpeed first).";
        if (site.PhpId is not null
            && _ctx.Store.FindPackage(site.PhpId) is not { Kind: PackageKind.Php })
            return "The selected PHP version is not installed.";
        // The clash test ignores case and skips the site's own entry by Id, so saving a site again
        // doesn't clash with itself. When nothing matches, FirstOrDefault yields a default tuple
        // whose Site is null.
        var mine = site.AllHostNames.Select(h => h.ToLowerInvariant()).ToHashSet();
        var clash = _ctx.Store.State.Sites.Where(s => s.Id != site.Id)
            .SelectMany(s => s.AllHostNames.Select(h => (Site: s, Host: h.ToLowerInvariant())))
            .FirstOrDefault(x => mine.Contains(x.Host));
        return clash.Site is null ? null : $"'{clash.Host}' is already used by {clash.Site.Domain}.";
    }

    /// <summary>Create/update a site and regenerate every web server config.</summary>
    /// <param name="syncHosts">false when the caller batches several sites and syncs once.</param>
    public async Task SaveAsync(Site site, bool createIndex = true, bool syncHosts = true, CancellationToken ct = default)
    {
        site.Domain = site.Domain.Trim().ToLowerInvariant();
        site.Aliases = [.. site.Aliases.Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0 && a != site.Domain).Distinct()];
        if (!string.IsNullOrWhiteSpace(site.DocumentRoot)) site.DocumentRoot = Path.GetFullPath(site.DocumentRoot.Trim());
        var error = Validate(site);
        // Nothing has been written yet, so an invalid site leaves both disk and store unchanged.
        if (error is not null) throw new InvalidOperationException(error);

        Directory.CreateDirectory(site.DocumentRoot);
        // A starter page is written only into an empty folder, never over existing files.
        if (createIndex && !Directory.EnumerateFileSystemEntries(site.DocumentRoot).Any())
            await WriteStarterPageAsync(site, ct);

        var state = _ctx.Store.State;
        // This is an upsert by Id: an existing entry is replaced at its position, so list order is
        // kept.
        var existing = state.Sites.FindIndex(s => s.Id == site.Id);
        if (existing >= 0) state.Sites[existing] = site;
        else state.Sites.Add(site);
        _ctx.Store.Save();

        // After the store is saved, running web servers are reloaded and the site's PHP package
        // may be started.
        await ApplyAsync(site.PhpId);
        if (syncHosts) await SyncHostsAsync();
    }

    public async Task DeleteAsync(Site site, bool deleteFiles = false)
    {
        _ctx.Store.State.Sites.RemoveAll(s => s.Id == site.Id);
        _ctx.Store.Save();
        // Files are deleted only when the document root lies inside the Www directory, so roots
        // elsewhere, and Www itself, are kept.
        if (deleteFiles && Directory.Exists(site.DocumentRoot)
            && Path.TrimEndingDirectorySeparator(Path.GetFullPath(site.DocumentRoot))
                .StartsWith(_ctx.Paths.Www + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            Directory.Delete(site.DocumentRoot, true);
        // With phpId null nothing is started; running servers are only reloaded.
        await ApplyAsync(phpId: null);
        await SyncHostsAsync();
    }

    /// <summary>Start PHP on demand if a server needs it, then reload every running server.</summary>
    private async Task ApplyAsync(string? phpId)
    {
        var servers = _ctx.Store.State.Packages.Where(p => PackageKindInfo.IsWebServer(p.Kind)).ToList();
        // PHP starts only when at least one web server is already running.
        if (phpId is not null && servers.Any(s => _ctx.Services.IsRunning(s.Id)))
            await _ctx.Services.StartAsync(phpId);
        foreach (var s in servers)
            await _ctx.Services.ReloadIfRunningAsync(s.Id);
    }

    /// <summary>
    /// Collects every site's host names, trimmed, lowercased, deduplicated and sorted, with
    /// localhost and *.localhost left out by HostsFile.RequiredNames.
    /// </summary>
    public IReadOnlyList<string> RequiredHostNames() =>
        HostsFile.RequiredNames(_ctx.Store.State.Sites.SelectMany(s => s.AllHostNames));

    public bool HostsInSync() => HostsFile.IsInSync(RequiredHostNames());

    /// <summary>Rewrite the hosts block; uses the injected elevated writer when non-admin.</summary>
    public async Task<bool> SyncHostsAsync()
    {
        // Returns true when hosts management is off, when the file already matches or after a
        // direct elevated write. It returns false only when an unelevated sync has no writer or
        // the writer reports failure.
        if (!_ctx.Store.State.Preferences.ManageHostsFile) return true;
        var names = RequiredHostNames();
        if (HostsFile.IsInSync(names)) return true;
        if (HostsFile.IsElevated)
        {
            HostsFile.Apply(names);
            return true;
        }
        return ElevatedHostsWriter is not null && await ElevatedHostsWriter(names);
    }

    private async Task WriteStarterPageAsync(Site site, CancellationToken ct)
    {
        // Writes index.php when the site's PHP package is found in the store, and index.html
        // otherwise.
        var php = _ctx.Store.FindPackage(site.PhpId) is not null;
        // The domain is HTML-encoded before it goes into either page.
        var encoded = System.Net.WebUtility.HtmlEncode(site.Domain);
        // The $$ raw string keeps single braces in the CSS literal, so only {{encoded}} is
        // interpolated.
        if (php)
            await File.WriteAllTextAsync(Path.Combine(site.DocumentRoot, "index.php"), $$"""
                <!doctype html>
                <html><head><meta charset="utf-8"><title>{{encoded}}</title>
                <style>body{font-family:Segoe UI,sans-serif;max-width:640px;margin:10vh auto;padding:0 16px;color:#1e293b}code{background:#f1f5f9;padding:2px 6px;border-radius:4px}</style></head>
                <body>
                <h1>{{encoded}}</h1>
                <p>Served by SyviTix with PHP <code><?= PHP_VERSION ?></code>.</p>
                <p>Edit <code><?= htmlspecialchars(__FILE__) ?></code> to get started.</p>
                </body></html>
                """, ct);
        else
            await File.WriteAllTextAsync(Path.Combine(site.DocumentRoot, "index.html"), $"""
                <!doctype html>
                <html><head><meta charset="utf-8"><title>{encoded}</title></head>
                <body style="font-family:Segoe UI,sans-serif;max-width:640px;margin:10vh auto;padding:0 16px">
                <h1>{encoded}</h1><p>Served by SyviTix.</p></body></html>
                """, ct);
    }

    /// <summary>The URL a site answers on, from its web server's stored ports.</summary>
    public string Url(Site site)
    {
        // When no web server package is found, the URL falls back to plain http on port 80, even
        // for an SSL site.
        var a = _ctx.Store.FindPackage(site.WebServerId);
        if (site.Ssl && a is not null)
            return a.SslPort != 443 ? $"https://{site.Domain}:{a.SslPort}/" : $"https://{site.Domain}/";
        var port = a?.Port ?? 80;
        return port != 80 ? $"http://{site.Domain}:{port}/" : $"http://{site.Domain}/";
    }
}
