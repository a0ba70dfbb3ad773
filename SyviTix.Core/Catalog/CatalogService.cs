/*
 * Builds per-kind lists of downloadable releases by querying or scraping upstream listings, each
 * fetcher returning its releases newest first. Callers go through GetReleasesAsync, which serves
 * the in-memory cache unless a refresh is asked for, falls back to GetCached when a fetch fails or
 * finds nothing, merges locally downloaded Apache zips, then stores the result and rewrites the
 * JSON cache file. The constructor loads that file, so GetCached has data before any network call.
 * ParseVersion underlies every ordering and version filter.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SyviTix.Core.Models;

namespace SyviTix.Core.Catalog;

/// <summary>
/// Resolves downloadable package versions from official sources (upstream
/// listings), cached on disk and with a bundled fallback.
/// </summary>
public sealed class CatalogService
{
    /// <summary>Shared HTTP client (comfortable timeout for large archives).</summary>
    public static HttpClient Http { get; } = CreateHttp();

    private readonly AppPaths _paths;
    /// <summary>
    /// One list per kind; a concurrent dictionary because RefreshAllAsync runs every kind's fetch
    /// in parallel, each writing its own key. The same instance is also the lock object in
    /// SaveDiskCache.
    /// </summary>
    private readonly ConcurrentDictionary<PackageKind, IReadOnlyList<PackageRelease>> _cache = new();

    public CatalogService(AppPaths paths)
    {
        _paths = paths;
        // Loading runs synchronously in the constructor, and any read or parse error leaves the
        // cache empty rather than failing construction.
        LoadDiskCache();
    }

    private static HttpClient CreateHttp()
    {
        // Redirects are followed for up to 10 hops, and compressed responses are decoded
        // transparently.
        var client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
        })
        {
            // The 30-minute timeout covers every request on this shared client, listing fetches
            // included, so a stalled listing can hang that long unless the token cancels it.
            Timeout = TimeSpan.FromMinutes(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"SyviTix/{typeof(CatalogService).Assembly.GetName().Version?.ToString(3)}");
        return client;
    }

    /// <summary>Cached or fallback versions (no network).</summary>
    public IReadOnlyList<PackageRelease> GetCached(PackageKind kind)
        => _cache.TryGetValue(kind, out var list) ? list : Fallback.For(kind);

    /// <summary>Gets the versions, consulting upstream if the cache is missing.</summary>
    public async Task<IReadOnlyList<PackageRelease>> GetReleasesAsync(
        PackageKind kind, bool refresh = false, CancellationToken ct = default)
    {
        // Only a non-empty cached list counts as a hit, so an empty cached list triggers a fetch
        // even without refresh.
        if (!refresh && _cache.TryGetValue(kind, out var cached) && cached.Count > 0)
            return cached;

        IReadOnlyList<PackageRelease> fetched;
        try
        {
            fetched = await FetchAsync(kind, ct).ConfigureAwait(false);
            // A fetch that succeeds but finds nothing is replaced by the cached list, or by
            // Fallback.For when the cache has no entry for this kind.
            if (fetched.Count == 0) fetched = GetCached(kind);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets cancellation through only when this token requested it; any other
            // failure, including an HTTP timeout surfacing as a cancellation, falls back to
            // GetCached.
            fetched = GetCached(kind);
        }

        // Apache Lounge: versions already downloaded in the cache are offered.
        if (kind == PackageKind.Apache) fetched = WithDownloadedApache(fetched);

        // Fallback results are stored too, so later non-refresh calls return them without a
        // network attempt when they are non-empty.
        _cache[kind] = fetched;
        // The whole cache file is rewritten after every call that gets past the cache check.
        SaveDiskCache();
        return fetched;
    }

    /// <summary>Adds versions already downloaded in Downloads/ to the Apache Lounge list.</summary>
    private IReadOnlyList<PackageRelease> WithDownloadedApache(IReadOnlyList<PackageRelease> list)
    {
        // Without a Downloads folder the upstream list is returned unchanged.
        if (!Directory.Exists(_paths.Downloads)) return list;
        // The anchored pattern makes m.Value the whole file name:
        // "httpd-2.4.62-240904-win64-VS17.zip" yields version 2.4.62 and a URL under
        // download/VS17/binaries/.
        var local = Directory.EnumerateFiles(_paths.Downloads, "httpd-*.zip")
            .Select(f => Regex.Match(Path.GetFileName(f),
                @"^httpd-(?<v>\d+\.\d+\.\d+)-\d+-win64-VS(?<vs>\d+)\.zip$",
                RegexOptions.IgnoreCase))
            .Where(m => m.Success)
            .Select(m => new PackageRelease(PackageKind.Apache, m.Groups["v"].Value,
                $"https://www.apachelounge.com/download/VS{m.Groups["vs"].Value}/binaries/{m.Value}"));
        // Upstream entries come first, so DistinctBy keeps the upstream entry when a version is
        // also on disk and adds only the local-only versions.
        return SortDesc(list.Concat(local).DistinctBy(r => r.Version));
    }

    /// <summary>Refreshes the cache for all kinds (per-kind failures do not propagate).</summary>
    public async Task RefreshAllAsync(CancellationToken ct = default)
    {
        // GetReleasesAsync absorbs non-cancellation failures per kind, so WhenAll faults only on
        // cancellation; the parallel cache-file writes are serialized by SaveDiskCache's lock.
        await Task.WhenAll(PackageKindInfo.All.Select(k => GetReleasesAsync(k.Kind, refresh: true, ct)))
            .ConfigureAwait(false);
    }

    // ---- per-component fetchers ---------------------------------------------

    private static Task<IReadOnlyList<PackageRelease>> FetchAsync(PackageKind kind, CancellationToken ct) => kind switch
    {
        PackageKind.Php => FetchPhpAsync(ct),
        PackageKind.Apache => FetchApacheAsync(ct),
        PackageKind.Nginx => FetchNginxAsync(ct),
        PackageKind.MariaDb => FetchMariaDbAsync(ct),
        // MySQL: the bundled list is used, no upstream listing.
        PackageKind.MySql => Task.FromResult(Fallback.For(PackageKind.MySql)),
        PackageKind.Redis => FetchRedisAsync(ct),
        PackageKind.PhpMyAdmin => FetchPhpMyAdminAsync(ct),
        PackageKind.LiteSpeed => FetchLiteSpeedAsync(ct),
        PackageKind.PostgreSql => FetchPostgresAsync(ct),
        PackageKind.MongoDb => FetchMongoAsync(ct),
        PackageKind.MongoCompass => FetchCompassAsync(ct),
        _ => Task.FromResult<IReadOnlyList<PackageRelease>>(Array.Empty<PackageRelease>()),
    };

    /// <summary>PHP via windows.php.net releases.json (current and archives) + archives listing.</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchPhpAsync(CancellationToken ct)
    {
        // Any HTTP or parse failure here propagates to GetReleasesAsync, which falls back to the
        // cache.
        var json = await Http.GetStringAsync("https://windows.php.net/downloads/releases/releases.json", ct)
            .ConfigureAwait(false);
        var root = JsonNode.Parse(json)!.AsObject();
        var result = new List<PackageRelease>();
        // The top-level object is keyed by branch; non-object values and branches without a
        // version are skipped.
        foreach (var (_, branch) in root)
        {
            if (branch is not JsonObject b) continue;
            var version = b["version"]?.GetValue<string>();
            if (version is null) continue;
            // Non-thread-safe 64-bit build (highest build key first).
            var key = b.Select(p => p.Key)
                .Where(k => k.StartsWith("nts-", StringComparison.Ordinal) && k.EndsWith("-x64", StringComparison.Ordinal))
                .OrderByDescending(k => k)
                .FirstOrDefault();
            // Ordinal descending order picks, for example, "nts-vs17-x64" over "nts-vs16-x64"; a
            // branch with no such key or no zip path is left out.
            var zip = key is null ? null : b[key]?["zip"]?["path"]?.GetValue<string>();
            if (zip is not null)
                result.Add(new PackageRelease(PackageKind.Php, version,
                    "https://windows.php.net/downloads/releases/" + zip));
        }

        // Archived branches not present in releases.json.
        try
        {
            // Only HTTP failures and timeouts are swallowed, leaving the releases.json results
            // intact.
            var html = await Http.GetStringAsync("https://windows.php.net/downloads/releases/archives/", ct)
                .ConfigureAwait(false);
            // Matches are grouped by major.minor, groups already covered by releases.json are
            // dropped, and each remaining group keeps its highest patch: php-8.0.30 and php-8.0.29
            // under "8.0" yield 8.0.30 when releases.json has no 8.0 branch.
            var archived = Regex
                .Matches(html, @"php-(?<v>\d+\.\d+\.\d+)-nts-Win32-(?:vc15|vs16|vs17)-x64\.zip", RegexOptions.IgnoreCase)
                .Select(m => (Version: m.Groups["v"].Value, File: m.Value))
                .DistinctBy(x => x.File)
                .GroupBy(x => MinorOf(x.Version))
                .Where(g => !result.Any(r => MinorOf(r.Version) == g.Key))
                .Select(g => g.OrderByDescending(x => ParseVersion(x.Version)).First());
            result.AddRange(archived.Select(x => new PackageRelease(PackageKind.Php, x.Version,
                "https://windows.php.net/downloads/releases/archives/" + x.File)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The archives listing is optional.
        }

        // ParseVersion always yields three fields, so 7.4.33 compares above Version(7, 4) and the
        // 7.4 branch stays, while every 7.3.x is dropped.
        return SortDesc(result.Where(r => ParseVersion(r.Version) >= new Version(7, 4)));
    }

    /// <summary>Apache via apachelounge.com/download (parses win64 VS zip links).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchApacheAsync(CancellationToken ct)
    {
        var html = await Http.GetStringAsync("https://www.apachelounge.com/download/", ct).ConfigureAwait(false);
        // The non-greedy href capture stops at the closing quote; relative links are resolved
        // against the download page by the Uri constructor.
        var matches = Regex.Matches(html,
            @"href=""(?<href>[^""]*?httpd-(?<v>\d+\.\d+\.\d+)-\d+-win64-VS\d+\.zip)""",
            RegexOptions.IgnoreCase);
        // DistinctBy keeps the first link on the page for each version, whichever VS build that
        // is.
        return SortDesc(matches
            .Select(m => new PackageRelease(PackageKind.Apache, m.Groups["v"].Value,
                new Uri(new Uri("https://www.apachelounge.com/download/"), m.Groups["href"].Value).ToString()))
            .DistinctBy(r => r.Version));
    }

    /// <summary>nginx via nginx.org/en/download.html (latest branches, Windows zips).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchNginxAsync(CancellationToken ct)
    {
        var html = await Http.GetStringAsync("https://nginx.org/en/download.html", ct).ConfigureAwait(false);
        // Matched paths start with "/download/", so only the host is prefixed.
        var matches = Regex.Matches(html, @"/download/nginx-(?<v>\d+\.\d+\.\d+)\.zip");
        // Take(8) runs before SortDesc: the first eight distinct versions in page order are kept,
        // then sorted.
        return SortDesc(matches
            .Select(m => new PackageRelease(PackageKind.Nginx, m.Groups["v"].Value,
                "https://nginx.org" + m.Value))
            .DistinctBy(r => r.Version)
            .Take(8));
    }

    /// <summary>MariaDB via the REST API (https://downloads.mariadb.org/rest-api/mariadb/).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchMariaDbAsync(CancellationToken ct)
    {
        var index = JsonNode.Parse(
            await Http.GetStringAsync("https://downloads.mariadb.org/rest-api/mariadb/", ct).ConfigureAwait(false))!;
        // The first six Stable majors in API order are kept; no sorting happens before Take.
        var majors = index["major_releases"]!.AsArray()
            .Where(n => n?["release_status"]?.GetValue<string>() == "Stable")
            .Select(n => n!["release_id"]!.GetValue<string>())
            .Take(6)
            .ToList();
        // One request per major runs in parallel; each yields the first release entry offering a
        // winx64 zip, or null when none does or the request or JSON fails, so one bad major does
        // not sink the rest.
        var tasks = majors.Select(async major =>
        {
            try
            {
                var rel = JsonNode.Parse(await Http.GetStringAsync(
                    $"https://downloads.mariadb.org/rest-api/mariadb/{major}/latest/", ct).ConfigureAwait(false))!;
                var releases = rel["releases"]!.AsObject();
                foreach (var (version, data) in releases)
                {
                    var file = data?["files"]?.AsArray()
                        .FirstOrDefault(f => f?["file_name"]?.GetValue<string>()
                            ?.EndsWith("-winx64.zip", StringComparison.OrdinalIgnoreCase) == true);
                    var url = file?["file_download_url"]?.GetValue<string>();
                    // Download URLs given over http are rewritten to https.
                    if (url is not null)
                        return new PackageRelease(PackageKind.MariaDb, version, url.Replace("http://", "https://"));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException) { }
            return null;
        });
        var items = await Task.WhenAll(tasks).ConfigureAwait(false);
        // OfType drops the null results of majors that produced nothing.
        return SortDesc(items.OfType<PackageRelease>());
    }

    /// <summary>Redis (native Windows builds) via the redis-windows GitHub releases API.</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchRedisAsync(CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            "https://api.github.com/repos/redis-windows/redis-windows/releases?per_page=15");
        // The GitHub media type asks the API for its standard JSON release format.
        req.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-success status throws, which GetReleasesAsync turns into the cached fallback.
        resp.EnsureSuccessStatusCode();
        var list = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))!.AsArray();
        var result = new List<PackageRelease>();
        foreach (var rel in list)
        {
            if (rel?["prerelease"]?.GetValue<bool>() == true) continue;
            // Leading 'v' characters are stripped because ParseVersion reads only a leading digit
            // run; "v7.4.2" would otherwise parse as 0.0.
            var tag = rel?["tag_name"]?.GetValue<string>()?.TrimStart('v');
            var zip = rel?["assets"]?.AsArray()
                .Select(a => a?["browser_download_url"]?.GetValue<string>())
                .FirstOrDefault(u => u is not null &&
                    Regex.IsMatch(u, @"Windows-x64-msys2\.zip$", RegexOptions.IgnoreCase));
            if (tag is not null && zip is not null)
                result.Add(new PackageRelease(PackageKind.Redis, tag, zip));
        }
        // The first six qualifying releases in API order are kept, then sorted.
        return SortDesc(result.Take(6));
    }

    /// <summary>PostgreSQL via versions.json (major/latestMinor of supported branches).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchPostgresAsync(CancellationToken ct)
    {
        var json = JsonNode.Parse(await Http.GetStringAsync("https://www.postgresql.org/versions.json", ct)
            .ConfigureAwait(false))!.AsArray();
        // Only supported branches count, and each version is "major.latestMinor", so major "16"
        // with latestMinor "4" becomes "16.4".
        var versions = json
            .Where(v => v?["supported"]?.GetValue<bool>() == true)
            .Select(v => v!["major"]!.GetValue<string>() + "." + v["latestMinor"]!.GetValue<string>())
            .Select(PostgresRelease);
        return SortDesc(versions);
    }

    /// <summary>EnterpriseDB zip build URL (same pattern for all versions).</summary>
    internal static PackageRelease PostgresRelease(string v) => new(
        PackageKind.PostgreSql, v,
        $"https://get.enterprisedb.com/postgresql/postgresql-{v}-1-windows-x64-binaries.zip");

    /// <summary>MongoDB via downloads.mongodb.org/current.json (up to 6 production releases).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchMongoAsync(CancellationToken ct)
    {
        var json = JsonNode.Parse(await Http.GetStringAsync("https://downloads.mongodb.org/current.json", ct)
            .ConfigureAwait(false))!;
        var result = new List<PackageRelease>();
        foreach (var v in json["versions"]!.AsArray())
        {
            // Entries not flagged as production releases are skipped.
            if (v?["production_release"]?.GetValue<bool>() != true) continue;
            // Only Windows x86_64 downloads are considered, and the first matching fastdl URL
            // wins.
            var url = v["downloads"]!.AsArray()
                .Where(d => d?["target"]?.GetValue<string>() == "windows" &&
                            d["arch"]?.GetValue<string>() == "x86_64")
                .Select(d => d!["archive"]?["url"]?.GetValue<string>())
                // Community build only, not the enterprise one.
                .FirstOrDefault(u => u is not null && u.Contains("fastdl.mongodb.org") && !u.Contains("enterprise"));
            if (url is not null)
                result.Add(new PackageRelease(PackageKind.MongoDb, v["version"]!.GetValue<string>(), url));
        }
        // The first six production versions in listing order are kept, then sorted.
        return SortDesc(result.Take(6));
    }

    /// <summary>Compass via GitHub releases of mongodb-js/compass (newest, with zip).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchCompassAsync(CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            "https://api.github.com/repos/mongodb-js/compass/releases?per_page=15");
        req.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))!.AsArray();
        var result = new List<PackageRelease>();
        foreach (var rel in json)
        {
            // Drafts and prereleases are both skipped.
            if (rel?["prerelease"]?.GetValue<bool>() == true || rel?["draft"]?.GetValue<bool>() == true) continue;
            var zip = rel?["assets"]?.AsArray()
                .Select(a => a?["browser_download_url"]?.GetValue<string>())
                .FirstOrDefault(u => u is not null && Regex.IsMatch(u, @"/mongodb-compass-[\d.]+-win32-x64\.zip$"));
            var tag = rel?["tag_name"]?.GetValue<string>()?.TrimStart('v');
            if (tag is not null && zip is not null)
                result.Add(new PackageRelease(PackageKind.MongoCompass, tag, zip));
        }
        // Only the first three qualifying releases in API order are kept.
        return SortDesc(result.Take(3));
    }

    /// <summary>OpenLiteSpeed over Docker: tags of the two newest versions, like 1.8.6-lsphp85 / lsphp84.</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchLiteSpeedAsync(CancellationToken ct)
    {
        // At most 100 tags are read, ordered by last update, so older versions may not appear at
        // all.
        var json = JsonNode.Parse(await Http.GetStringAsync(
            "https://hub.docker.com/v2/repositories/litespeedtech/openlitespeed/tags?page_size=100&ordering=last_updated", ct)
            .ConfigureAwait(false))!;
        // Only tags shaped like "1.8.6-lsphp85" pass; tags without an lsphp suffix are dropped.
        var tags = json["results"]!.AsArray()
            .Select(t => t?["name"]?.GetValue<string>())
            .Where(t => t is not null && Regex.IsMatch(t, @"^\d+\.\d+\.\d+-lsphp\d+$"))
            .Select(t => t!)
            .ToList();
        // An empty result here makes GetReleasesAsync use GetCached instead.
        if (tags.Count == 0) return Array.Empty<PackageRelease>();
        // ParseVersion reads only the leading numbers, so "1.8.6-lsphp85" and "1.8.6-lsphp84" both
        // map to 1.8.6; the two newest distinct versions are kept.
        var newest = tags.Select(t => ParseVersion(t)).Distinct().OrderByDescending(v => v).Take(2).ToHashSet();
        // Every tag of those two versions is returned, newest version first, then by tag
        // descending, so 1.8.6-lsphp85 precedes 1.8.6-lsphp84.
        return tags.Where(t => newest.Contains(ParseVersion(t)))
            .OrderByDescending(t => ParseVersion(t)).ThenByDescending(t => t)
            .Select(LiteSpeedRelease)
            .ToList();
    }

    /// <summary>Docker image for a LiteSpeed tag.</summary>
    internal static PackageRelease LiteSpeedRelease(string tag) =>
        new(PackageKind.LiteSpeed, tag, $"docker://litespeedtech/openlitespeed:{tag}");

    /// <summary>phpMyAdmin via official home_page/version.json (archives on files.phpmyadmin.net).</summary>
    private static async Task<IReadOnlyList<PackageRelease>> FetchPhpMyAdminAsync(CancellationToken ct)
    {
        var rel = JsonNode.Parse(await Http.GetStringAsync(
            "https://www.phpmyadmin.net/home_page/version.json", ct).ConfigureAwait(false))!;
        var latest = rel["version"]!.GetValue<string>();

        // Latest plus older 5.2.x versions when they are below it.
        var previous = new[] { "5.2.2", "5.2.1" }.Where(o => ParseVersion(o) < ParseVersion(latest));
        // Latest comes first, followed by the fixed versions strictly below it: latest 5.2.2
        // yields 5.2.2 then 5.2.1, and latest 5.2.1 yields only 5.2.1.
        return new[] { latest }.Concat(previous).Select(PhpMyAdminRelease).ToList();
    }

    /// <summary>Archive URL for a phpMyAdmin version (all-languages zip).</summary>
    internal static PackageRelease PhpMyAdminRelease(string v) => new(
        PackageKind.PhpMyAdmin, v,
        $"https://files.phpmyadmin.net/phpMyAdmin/{v}/phpMyAdmin-{v}-all-languages.zip");

    // ---- helpers --------------------------------------------------------------

    /// <summary>Parses "8", "8.4", "8.4.1" or "1.24.0" into a Version (missing ones = 0).</summary>
    public static Version ParseVersion(string v)
    {
        // The pattern is anchored only at the start, so trailing text is ignored: "1.24.0-rc"
        // parses as 1.24.0.
        var m = Regex.Match(v, @"^(\d+)(?:\.(\d+))?(?:\.(\d+))?");
        // Absent minor or patch groups become 0, so "8" parses as 8.0.0.
        int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        // Input not starting with a digit parses as 0.0, which sorts below every real version.
        return m.Success ? new Version(G(1), G(2), G(3)) : new Version(0, 0);
    }

    private static string MinorOf(string v)
    {
        var ver = ParseVersion(v);
        // "8.1.27" gives "8.1", and "8" gives "8.0".
        return $"{ver.Major}.{ver.Minor}";
    }

    /// <summary>
    /// Equal parsed versions are ordered by their strings descending, giving a stable newest-first
    /// list.
    /// </summary>
    private static IReadOnlyList<PackageRelease> SortDesc(IEnumerable<PackageRelease> list)
        => list.OrderByDescending(r => ParseVersion(r.Version)).ThenByDescending(r => r.Version).ToList();

    // ---- disk cache -----------------------------------------------------------

    private void LoadDiskCache()
    {
        try
        {
            // Without a cache file the cache stays empty and GetCached uses Fallback.For.
            if (!File.Exists(_paths.CatalogCacheFile)) return;
            var data = JsonSerializer.Deserialize<Dictionary<PackageKind, List<PackageRelease>>>(
                File.ReadAllText(_paths.CatalogCacheFile), StateStore.Json);
            if (data is null) return;
            // Disk entries are copied into the cache per kind; kinds absent from the file stay
            // absent.
            foreach (var (kind, list) in data) _cache[kind] = list;
        }
        catch
        {
            // An unreadable cache is ignored; it is regenerated on demand.
        }
    }

    private void SaveDiskCache()
    {
        try
        {
            // The Config directory is created before writing, since the cache file is written
            // there.
            Directory.CreateDirectory(_paths.Config);
            // Parallel refreshes take turns writing the shared file.
            lock (_cache)
                File.WriteAllText(_paths.CatalogCacheFile,
                    JsonSerializer.Serialize(_cache.ToDictionary(k => k.Key, v => v.Value), StateStore.Json));
        }
        catch
        {
            // Transient persistence error; the next refresh retries.
        }
    }
}
