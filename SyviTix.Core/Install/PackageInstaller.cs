/*
 * Installs a catalog release in one of two ways: the handler's own install step, or downloading a
 * zip, extracting it to a temporary staging folder and moving the detected root into the package
 * directory. Downloads are cached in the downloads folder. Once the files are in place, ports are
 * picked against those already recorded in the store, and the handler's configure step runs. Only
 * after configuring succeeds is the package added to the store and saved. Uninstalling stops the
 * service, deletes directories with retries and clears site references to the package.
 */
using System.IO.Compression;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.Core.Install;

/// <summary>
/// Installs, upgrades and removes packages. A fresh install comes entirely from a
/// trusted catalog release; local installs of the same version are rejected.
/// </summary>
public sealed class PackageInstaller(SynContext ctx)
{
    public bool IsInstalled(PackageKind kind, string version) =>
        ctx.Store.State.Packages.Any(p => p.Kind == kind && p.Version == version);

    /// <summary>Downloads, extracts and configures a release from the trusted catalog.</summary>
    public async Task<InstalledPackage> InstallAsync(
        PackageRelease release,
        IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        var info = PackageKindInfo.Get(release.Kind);
        // A package is identified by kind and version, and its Id and directory derive from the
        // slug and version, so a second install of the same version would collide with the first.
        if (IsInstalled(release.Kind, release.Version))
            throw new InvalidOperationException($"{info.DisplayName} {release.Version} is already installed.");

        var handler = ctx.Handler(release.Kind);
        var target = ctx.Paths.PackageDir(info.Slug, release.Version);
        // IsInstalled just passed, so any directory here belongs to no recorded package, for
        // example one left by an interrupted earlier attempt. It is wiped so the move or custom
        // install starts from an empty target.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        string? root;
        if (handler.UsesCustomInstall)
        {
            // The handler provides the files itself.
            Directory.CreateDirectory(target);
            try { await handler.CustomInstallAsync(release, target, progress, ct).ConfigureAwait(false); }
            catch
            {
                // Removing the partly filled target lets a retry start clean. The bare throw
                // rethrows the original exception with its stack.
                try { Directory.Delete(target, true); } catch { }
                throw;
            }
        }
        else
        {
            var archive = await DownloadAsync(release, progress, ct).ConfigureAwait(false);

            // Extract to staging and locate the real root — archives often hide the
            // payload in a nested folder. We never execute anything from the archive.
            progress?.Report(new InstallProgress("Extracting…"));
            // A fresh GUID folder per install keeps repeated or concurrent extractions from mixing
            // files.
            var staging = Path.Combine(ctx.Paths.Temp, Guid.NewGuid().ToString("N"));
            try
            {
                // Task.Run keeps the synchronous extraction off the caller's thread. The token can
                // only stop it before it begins.
                await Task.Run(() => ZipFile.ExtractToDirectory(archive, staging, overwriteFiles: true), ct)
                          .ConfigureAwait(false);

                root = FindRoot(staging, handler);
                if (root is null)
                    throw new InvalidDataException(
                        $"The archive does not look like {info.DisplayName}: '{handler.MarkerFiles[0]}' not found.");

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Directory.Move(root, target);
            }
            catch
            {
                // A corrupted cached archive must not poison every future install.
                try { File.Delete(archive); } catch { }
                throw;
            }
            finally
            {
                // Runs on success too; after the move only the wrapper folders around the root
                // remain here.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }

        var pkg = new InstalledPackage
        {
            Id = $"{info.Slug}-{release.Version}",
            Kind = release.Kind,
            Version = release.Version,
            InstallPath = target
        };
        // Ports are set before configuring so the package handed to the configure step already
        // carries them.
        AllocatePorts(pkg);

        progress?.Report(new InstallProgress("Configuring…"));
        try { await handler.ConfigureAsync(pkg, progress, ct).ConfigureAwait(false); }
        catch
        {
            try { Directory.Delete(target, true); } catch { }
            throw;
        }

        // Recording happens only after configuration succeeded, so a failed install leaves no
        // store entry behind.
        ctx.Store.State.Packages.Add(pkg);
        ctx.Store.Save();

        await handler.AfterInstallAsync(pkg, ct).ConfigureAwait(false);
        progress?.Report(new InstallProgress("Installed", 1));
        return pkg;
    }

    public async Task UninstallAsync(InstalledPackage pkg, bool deleteData, CancellationToken ct = default)
    {
        // The service is stopped first so its files are not held open during deletion.
        await ctx.Services.StopAsync(pkg.Id).ConfigureAwait(false);

        // Errors from the handler's cleanup are swallowed so the uninstall still goes ahead.
        try { await ctx.Handler(pkg.Kind).BeforeUninstallAsync(pkg).ConfigureAwait(false); } catch { }

        TryDelete(pkg.InstallPath);
        // Configuration goes too; data and logs only on request.
        TryDelete(ctx.Paths.PackageConfigDir(pkg.Id));
        if (deleteData)
        {
            TryDelete(ctx.Paths.PackageDataDir(pkg.Id));
            TryDelete(ctx.Paths.PackageLogDir(pkg.Id));
        }

        ctx.Store.State.Packages.Remove(pkg);
        // Sites that used this package are left unassigned instead of holding an Id that no longer
        // exists.
        foreach (var site in ctx.Store.State.Sites)
        {
            if (site.WebServerId == pkg.Id) site.WebServerId = null;
            if (site.PhpId == pkg.Id) site.PhpId = null;
        }
        ctx.Store.Save();
    }

    /// <summary>Removal retried briefly — a folder just released by a process can linger a moment.</summary>
    private static void TryDelete(string dir)
    {
        // Up to five attempts 400 ms apart, roughly two seconds. After the last failure it gives
        // up without throwing; other exception types propagate at once.
        for (var i = 0; i < 5; i++)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return; }
            catch (IOException) { Thread.Sleep(400); }
            catch (UnauthorizedAccessException) { Thread.Sleep(400); }
        }
    }

    private async Task<string> DownloadAsync(
        PackageRelease release, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ctx.Paths.Downloads);
        var dest = Path.Combine(ctx.Paths.Downloads, release.FileName);
        // The cache is keyed by file name only; any non-empty file counts as a complete download.
        if (File.Exists(dest) && new FileInfo(dest).Length > 0)
        {
            progress?.Report(new InstallProgress("Using cached download", 1));
            return dest;
        }

        // Data goes to a .part file and is renamed at the end, so an interrupted download never
        // leaves a file the cache check above would accept.
        var part = dest + ".part";
        progress?.Report(new InstallProgress("Downloading " + release.FileName + "…", 0));

        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
        using var response = await Catalog.CatalogService.Http
            .GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType == "text/html")
            throw new InvalidDataException(
                "The server returned a web page instead of a zip file. The download link may have moved: " + release.Url);

        var total = response.Content.Headers.ContentLength;
        await using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);

        var buffer = new byte[64 * 1024];
        long read = 0;
        var lastReport = DateTime.MinValue;
        int n;
        while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            // Reports are throttled to about one per 150 ms. The first chunk always reports
            // because lastReport starts at DateTime.MinValue.
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 150)
            {
                lastReport = DateTime.UtcNow;
                // With 5,242,880 of 10,485,760 bytes read, this shows "5.0 MB of 10.0 MB" with
                // fraction 0.5. With no or zero Content-Length, only the amount read is shown and
                // the fraction is null.
                var mb = $"{read / 1048576.0:0.0} MB"
                         + (total is > 0 ? $" of {total.Value / 1048576.0:0.0} MB" : "");
                progress?.Report(new InstallProgress("Downloading… " + mb,
                    total is > 0 ? (double)read / total.Value : null));
            }
        }

        // Windows refuses to rename a file that is still open.
        await file.DisposeAsync().ConfigureAwait(false);
        File.Move(part, dest, overwrite: true);
        return dest;
    }

    /// <summary>Breadth-first search for the directory the handler recognises as its install root.</summary>
    private static string? FindRoot(string staging, PackageHandler handler)
    {
        // The staging folder is depth 0 and folders down to depth 3 are checked. Breadth-first
        // order means the shallowest matching folder wins.
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((staging, 0));
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            if (handler.IsPackageRoot(dir)) return dir;
            if (depth >= 3) continue;
            foreach (var child in Directory.EnumerateDirectories(dir)) queue.Enqueue((child, depth + 1));
        }
        return null;
    }

    /// <summary>Web servers prefer 80/443 and settle for 8080/8443 once those are taken.</summary>
    private void AllocatePorts(InstalledPackage pkg)
    {
        // Ports of every recorded package, with unset zeros excluded. The new package is not in
        // the store yet, so it is not counted here.
        var used = ctx.Store.State.Packages.SelectMany(p => new[] { p.Port, p.SslPort }).Where(p => p > 0).ToHashSet();
        switch (pkg.Kind)
        {
            case PackageKind.Apache or PackageKind.Nginx or PackageKind.LiteSpeed:
                // The standard pair is used only if both 80 and 443 are free. Otherwise it starts
                // from 8080/8443, each moved up by one while taken.
                if (!used.Contains(80) && !used.Contains(443))
                {
                    pkg.Port = Next(80);
                    pkg.SslPort = Next(443);
                }
                else
                {
                    pkg.Port = Next(8080);
                    pkg.SslPort = Next(8443);
                }
                break;
            case PackageKind.Php:                       // one FastCGI port per minor version
                var v = Catalog.CatalogService.ParseVersion(pkg.Version);
                // PHP 8.2 starts at 9000 + 80 + 2 = 9082. If that is taken it steps by 100 to
                // 9182, staying clear of the neighbouring minor-version slots.
                pkg.Port = Next(9000 + v.Major * 10 + v.Minor, 100);
                break;
            case PackageKind.MariaDb or PackageKind.MySql:
                pkg.Port = Next(3306);
                break;
            case PackageKind.PostgreSql:
                pkg.Port = Next(5432);
                break;
            case PackageKind.MongoDb:
                pkg.Port = Next(27017);
                break;
            case PackageKind.Redis:
                pkg.Port = Next(6379);
                break;
            case PackageKind.PhpMyAdmin:
                pkg.AutoStart = false;                  // served by an existing web server, nothing to run
                break;
        }

        // Walks from start by step to the first free port and adds it to the set. That way the web
        // server's second call can never return the same port, for example when 8080 is taken,
        // 8081.
        int Next(int start, int step = 1)
        {
            var port = start;
            while (used.Contains(port)) port += step;
            used.Add(port);
            return port;
        }
    }
}
