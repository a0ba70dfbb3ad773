using System.Security.Cryptography;
using System.Text.Json;
using SyviTix.Core.Catalog;

namespace SyviTix.Core.Updates;

/// <summary>Reads the update feed (<c>versions.json</c>, an array of manifests) and downloads installers.</summary>
public sealed class UpdateService(AppPaths paths, string feed = "https://releases.example/updates/")
{
    public async Task<UpdateCheckResult> CheckAsync(Version current, CancellationToken ct = default)
    {
        var json = await CatalogService.Http.GetStringAsync(new Uri(new Uri(feed), "versions.json"), ct);
        List<UpdateManifest>? all;
        try { all = JsonSerializer.Deserialize<List<UpdateManifest>>(json); }
        catch (JsonException ex) { throw new InvalidOperationException("The update feed could not be read: " + ex.Message, ex); }
        if (all is null || all.Any(m => m is null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url)))
            throw new InvalidOperationException("The update feed could not be read: a release has no version or download address.");

        return new UpdateCheckResult(all
            .Where(m => CatalogService.ParseVersion(m.Version) > current)
            .OrderByDescending(m => CatalogService.ParseVersion(m.Version))
            .ToList());
    }

    /// <summary>Downloads the installer into Downloads and returns its path; a wrong SHA-256 leaves no file.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(paths.Downloads);
        var dest = Path.Combine(paths.Downloads, Path.GetFileName(new Uri(manifest.Url).AbsolutePath));
        var part = dest + ".part";
        try
        {
            using var response = await CatalogService.Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using (var src = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(part))
            {
                var buffer = new byte[64 * 1024];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    if (total is > 0) progress?.Report((double)read / total.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                await using var file = File.OpenRead(part);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
                if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The download of SyviTix {manifest.Version} is damaged (its SHA-256 does not match).");
            }

            File.Move(part, dest, overwrite: true);
            progress?.Report(1);
            return dest;
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
