/*
 * Holds a fixed list of installable web apps and looks up the newest release of each one.
 * LatestAsync chooses a lookup branch by the app's Id and reads that app's feed with the shared
 * client from CatalogService. It returns an AppRelease with a version string and, where the feed
 * gives or implies one, a download URL. A lookup that finds nothing, times out or hits one of the
 * expected errors ends at the same fallback release tagged "latest". Find maps an id back to its
 * definition in All.
 */
using System.Net.Http;
using System.Text.Json;
using SyviTix.Core.Catalog;

namespace SyviTix.Core.Apps;

/// <summary>
/// The set of CMS apps SyviTix can install.
/// </summary>
public static class AppCatalog
{
    /// <summary>
    /// The wordpress, joomla, drupal and phpbb entries share this same array instance, while
    /// laravel gets an empty one.
    /// </summary>
    private static readonly AppField[] CmsFields = { AppField.SiteTitle, AppField.AdminUser, AppField.AdminPassword, AppField.AdminEmail };

    /// <summary>
    /// Ids must match the case labels in LatestAsync exactly, because an id with no matching case
    /// goes straight to the fallback. Only the phpbb entry sets ManualDownloadPage.
    /// </summary>
    public static readonly IReadOnlyList<AppDefinition> All = new[]
    {
        new AppDefinition("wordpress", "WordPress", "Blogs and CMS",
            "The world's most used content management system, for blogs, business sites and stores.",
            "https://wordpress.org/", "GPL v2 or later", new Version(7, 4), true,
            ServeSubPath: "", AdminPath: "wp-admin/", CmsFields,
            RequiredExtensions: new[] { "mysqli", "curl", "mbstring", "openssl", "zip", "gd" }),
        new AppDefinition("laravel", "Laravel", "Frameworks",
            "A PHP framework for web applications, set up with a MariaDB/MySQL database and migrated, ready for code.",
            "https://laravel.com/", "MIT", new Version(8, 2), true,
            ServeSubPath: "public", AdminPath: null, Array.Empty<AppField>(),
            RequiredExtensions: new[] { "pdo_mysql", "mbstring", "openssl", "fileinfo", "curl", "zip" }),
        new AppDefinition("joomla", "Joomla", "Blogs and CMS",
            "A flexible content management system with built-in multilingual support, users and access control.",
            "https://www.joomla.org/", "GPL v2 or later", new Version(8, 1), true,
            ServeSubPath: "", AdminPath: "administrator/", CmsFields,
            RequiredExtensions: new[] { "mysqli", "zip", "gd", "intl", "mbstring", "openssl" }),
        new AppDefinition("drupal", "Drupal", "Blogs and CMS",
            "An enterprise-grade CMS for structured content, built with Composer and installed with Drush.",
            "https://www.drupal.org/", "GPL v2 or later", new Version(8, 3), true,
            ServeSubPath: "web", AdminPath: "user/login", CmsFields,
            RequiredExtensions: new[] { "pdo_mysql", "gd", "mbstring", "openssl", "curl", "zip" }),
        new AppDefinition("phpbb", "phpBB", "Forums",
            "A free, open source bulletin board for community forums.",
            "https://www.phpbb.com/", "GPL v2", new Version(7, 2), true,
            ServeSubPath: "", AdminPath: "adm/", CmsFields,
            RequiredExtensions: new[] { "mysqli", "mbstring", "gd", "zip" })
        { ManualDownloadPage = "https://www.phpbb.com/downloads/" },
    };

    /// <summary>
    /// Fetches the latest stable version and download URL for <paramref name="app"/>
    /// from a public release feed, falling back to a default when the lookup fails.
    /// </summary>
    public static async Task<AppRelease> LatestAsync(AppDefinition app, CancellationToken ct = default)
    {
        // The catch filter only swallows the listed network, timeout and parsing exceptions while
        // the caller has not cancelled. A caller cancellation therefore escapes as an exception,
        // and other exception types also propagate.
        try
        {
            // The linked source keeps the caller's token working and adds a 15-second limit. When
            // only that limit fires, the resulting TaskCanceledException is caught and the
            // fallback is returned.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            switch (app.Id)
            {
                case "wordpress":
                    {
                        using var doc = JsonDocument.Parse(await CatalogService.Http.GetStringAsync("https://api.wordpress.org/core/version-check/1.7/", cts.Token));
                        var offer = doc.RootElement.GetProperty("offers")[0];
                        return new AppRelease(app.Id, offer.GetProperty("current").GetString()!, offer.GetProperty("download").GetString()!);
                    }

                case "laravel":
                    {
                        using var doc = JsonDocument.Parse(await CatalogService.Http.GetStringAsync("https://repo.packagist.org/p2/laravel/laravel.json", cts.Token));
                        var versions = doc.RootElement.GetProperty("packages").GetProperty("laravel/laravel").EnumerateArray()
                            .Select(v => v.GetProperty("version").GetString()!);
                        // Takes the first version in feed order that contains none of the markers,
                        // which are matched case-sensitively. For example, v11.6.1 passes and
                        // becomes 11.6.1 after TrimStart, while dev-master is skipped. This branch
                        // returns no download URL.
                        var stable = versions.FirstOrDefault(v =>
                            !v.Contains("dev") && !v.Contains("RC") && !v.Contains("beta"));
                        if (stable is not null)
                            return new AppRelease(app.Id, stable.TrimStart('v'), null);
                        break;
                    }

                case "drupal":
                    {
                        using var doc = JsonDocument.Parse(await CatalogService.Http.GetStringAsync("https://repo.packagist.org/p2/drupal/recommended-project.json", cts.Token));
                        var versions = doc.RootElement.GetProperty("packages").GetProperty("drupal/recommended-project").EnumerateArray()
                            .Select(v => v.GetProperty("version").GetString()!);
                        // Works like the laravel pick, but it matches rc ignoring case and also
                        // excludes alpha, so both 11.0.0-RC1 and 11.0.0-rc1 are skipped.
                        var stable = versions.FirstOrDefault(v =>
                            !v.Contains("dev") && !v.Contains("rc", StringComparison.OrdinalIgnoreCase)
                            && !v.Contains("beta") && !v.Contains("alpha"));
                        if (stable is not null)
                            return new AppRelease(app.Id, stable.TrimStart('v'), null);
                        break;
                    }

                case "joomla":
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/joomla/joomla-cms/releases/latest");
                        req.Headers.Accept.ParseAdd("application/vnd.github+json");
                        using var resp = await CatalogService.Http.SendAsync(req, cts.Token);
                        // A non-success status throws HttpRequestException, which the catch filter
                        // turns into the fallback.
                        resp.EnsureSuccessStatusCode();
                        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
                        // Takes the first asset whose name contains Full_Package and ends in .zip,
                        // ignoring case for both. When nothing matches, FirstOrDefault yields a
                        // default tuple whose Url is null, and the check below then breaks to the
                        // fallback.
                        var asset = doc.RootElement.GetProperty("assets").EnumerateArray()
                            .Select(a => (Name: a.GetProperty("name").GetString()!, Url: a.GetProperty("browser_download_url").GetString()!))
                            .FirstOrDefault(a => a.Name.Contains("Full_Package", StringComparison.OrdinalIgnoreCase)
                                                 && a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                        if (asset.Url is not null)
                            return new AppRelease(app.Id, doc.RootElement.GetProperty("tag_name").GetString()!.TrimStart('v'), asset.Url);
                        break;
                    }

                case "phpbb":
                    {
                        // Parse the "stable" branch of versions.json, pick the highest
                        // version and construct the URL from major.minor.
                        using var doc = JsonDocument.Parse(await CatalogService.Http.GetStringAsync("https://version.phpbb.com/phpbb/versions.json", cts.Token));
                        var stableRoot = doc.RootElement.GetProperty("stable");
                        // Each branch under stable holds one current version, so ordering them by
                        // CatalogService.ParseVersion and taking the first gives the highest. An
                        // empty stable object makes First throw InvalidOperationException, which
                        // leads to the fallback.
                        var best = stableRoot.EnumerateObject()
                            .Select(b => b.Value.GetProperty("current").GetString()!)
                            .OrderByDescending(v => CatalogService.ParseVersion(v))
                            .First();
                        // The folder is built from the first two dot parts. For 3.3.14, dir is 3.3
                        // and the URL ends in 3.3/3.3.14/phpBB-3.3.14.zip.
                        var parts = best.Split('.');
                        var dir = string.Join('.', parts.Take(2));
                        return new AppRelease(app.Id, best, $"https://download.phpbb.com/pub/release/{dir}/{best}/phpBB-{best}.zip");
                    }
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
                                   && !ct.IsCancellationRequested)
        {
            // Fall through to the hardcoded fallback below; the caller's own cancel propagates.
        }

        // Reached when a branch breaks without a result, when an expected error is caught, or when
        // the id has no case. Only wordpress keeps a fixed download URL here; every other app gets
        // a null URL.
        return app.Id == "wordpress"
            ? new AppRelease(app.Id, "latest", "https://wordpress.org/latest.zip")
            : new AppRelease(app.Id, "latest", null);
    }

    /// <summary>
    /// Returns null when no entry has exactly this id, because the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public static AppDefinition? Find(string id) => All.FirstOrDefault(a => a.Id == id);
}
