using System.Security.Cryptography;
using System.Text.Json;
using SyviTix.Core.Catalog;
using SyviTix.Core.Util;

namespace SyviTix.Core.Updates;

/// <summary>Reads the update feed (<c>versions.json</c>, an array of manifests) and downloads installers.</summary>
public sealed class UpdateService(AppPaths paths, string feed = "https://releases.example/updates/")
{
    public async Task<UpdateCheckResult> CheckAsync(Version current, CancellationToken ct = default)
    {
        // Relative resolution keeps the base path only if the feed ends with "/". The default
        // gives ".../updates/versions.json".
        var json = await CatalogService.Http.GetStringAsync(new Uri(new Uri(feed), "versions.json"), ct);
        List<UpdateManifest>? all;
        // Uses default options, so property names in the feed must match case exactly.
        try { all = JsonSerializer.Deserialize<List<UpdateManifest>>(json); }
        catch (JsonException ex) { throw new InvalidOperationException("The update feed could not be read: " + ex.Message, ex); }
        // One incomplete entry rejects the whole feed rather than being skipped.
        if (all is null || all.Any(m => m is null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url)))
            throw new InvalidOperationException("The update feed could not be read: a release has no version or download address.");

        // Only strictly newer versions are kept, newest first. A version equal to current is
        // excluded.
        return new UpdateCheckResult(all
            .Where(m => CatalogService.ParseVersion(m.Version) > current)
            .OrderByDescending(m => CatalogService.ParseVersion(m.Version))
            .ToList());
    }

    /// <summary>Downloads the installer into Downloads and returns its path; a wrong SHA-256 leaves no file.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct = default)
    {
        // The name comes from the URL path alone, with the query dropped. For example,
        // ".../SyviTix-2.1.0.exe?x=1" gives "SyviTix-2.1.0.exe".
        var dest = Path.Combine(paths.Downloads, Path.GetFileName(new Uri(manifest.Url).AbsolutePath));
        await HttpDownload.SaveAsync(manifest.Url, dest, progress, ct);
        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            string hash;
            // ToHexString produces uppercase hex, hence the case-insensitive compare. The using
            // block closes the file before it can be deleted.
            await using (var file = File.OpenRead(dest)) hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(dest);
                throw new InvalidDataException($"The download of SyviTix {manifest.Version} is damaged (its SHA-256 does not match).");
            }
        }
        progress?.Report(1);
        return dest;
    }
}
