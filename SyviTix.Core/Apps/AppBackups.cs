using System.IO.Compression;
using SyviTix.Core.Install;
using SyviTix.Core.Util;

namespace SyviTix.Core.Apps;

/// <summary>One backup of an app: a zip with its files (under <c>files/</c>) and a dump of its database.</summary>
public sealed record AppBackup(string File, DateTime CreatedAt, long Size);

/// <summary>Backs up and restores an installed app's files and database.</summary>
public sealed class AppBackups(SynContext ctx, DatabaseAdmin db)
{
    private const string FilesPrefix = "files/";
    private const string DumpEntry = "database.sql";

    public string BackupDir(InstalledApp app) => Path.Combine(ctx.Paths.Backups, $"{app.AppId}-{app.Id:N}");

    /// <summary>The app's backups, newest first.</summary>
    public IReadOnlyList<AppBackup> List(InstalledApp app) =>
        Directory.Exists(BackupDir(app))
            ? Directory.EnumerateFiles(BackupDir(app), "*.zip")
                .Select(f => new FileInfo(f))
                .Select(f => new AppBackup(f.FullName, f.LastWriteTime, f.Length))
                .OrderByDescending(b => b.CreatedAt).ThenByDescending(b => b.File, StringComparer.Ordinal)
                .ToList()
            : [];

    public async Task<AppBackup> BackupAsync(InstalledApp app, IProgress<InstallProgress>? progress)
    {
        Directory.CreateDirectory(BackupDir(app));
        var file = Path.Combine(BackupDir(app), $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
        var part = file + ".part";
        var dump = Path.Combine(ctx.Paths.Temp, $"dump-{Guid.NewGuid():N}.sql");
        try
        {
            if (Server(app) is { } server)
            {
                progress?.Report(new InstallProgress("Dumping the database " + app.DbName + "…"));
                await db.EnsureRunningAsync(server);
                var (code, output) = await ProcessRunner.RunAsync(DatabaseAdmin.DumpExe(server),
                    $"-u root -h 127.0.0.1 -P {server.Port} --protocol=TCP --single-transaction --routines --triggers " +
                    $"--result-file=\"{dump}\" {app.DbName}", timeout: TimeSpan.FromMinutes(30));
                if (code != 0) throw new InvalidOperationException("The database dump failed: " + output.Trim());
            }

            progress?.Report(new InstallProgress("Packing the files…"));
            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(part, ZipArchiveMode.Create);
                foreach (var f in Directory.EnumerateFiles(app.InstallPath, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, FilesPrefix + Path.GetRelativePath(app.InstallPath, f).Replace('\\', '/'));
                if (File.Exists(dump)) zip.CreateEntryFromFile(dump, DumpEntry);
            });
            File.Move(part, file);
        }
        finally
        {
            if (File.Exists(dump)) File.Delete(dump);
            if (File.Exists(part)) File.Delete(part);
        }

        var info = new FileInfo(file);
        return new AppBackup(file, info.LastWriteTime, info.Length);
    }

    /// <summary>Backs up the current state first, then puts back the backup's files and database.</summary>
    public async Task RestoreAsync(InstalledApp app, AppBackup backup, IProgress<InstallProgress>? progress)
    {
        progress?.Report(new InstallProgress("Backing up the current state first…"));
        await BackupAsync(app, progress);

        progress?.Report(new InstallProgress("Restoring the files…"));
        string? sql = null;
        await Task.Run(() =>
        {
            using var zip = ZipFile.OpenRead(backup.File);
            FileSystem.DeleteTree(app.InstallPath);
            Directory.CreateDirectory(app.InstallPath);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName == DumpEntry)
                {
                    using var reader = new StreamReader(entry.Open());
                    sql = reader.ReadToEnd();
                }
                else if (entry.FullName.StartsWith(FilesPrefix) && !entry.FullName.EndsWith('/'))
                {
                    var target = Path.Combine(app.InstallPath, entry.FullName[FilesPrefix.Length..]);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
        });

        if (sql is not null && Server(app) is { } server)
        {
            progress?.Report(new InstallProgress("Restoring the database " + app.DbName + "…"));
            await db.EnsureRunningAsync(server);
            await db.DropAsync(server, app.DbName!, null);
            await db.CreateAsync(server, app.DbName!, app.DbUser!, app.DbPassword!);
            var (code, output) = await ProcessRunner.RunAsync(DatabaseAdmin.ClientExe(server),
                $"-u root -h 127.0.0.1 -P {server.Port} --protocol=TCP {app.DbName}", timeout: TimeSpan.FromMinutes(30), input: sql);
            if (code != 0) throw new InvalidOperationException("The database could not be restored: " + output.Trim());
        }
        progress?.Report(new InstallProgress("Restored", 1));
    }

    private Models.InstalledPackage? Server(InstalledApp app) =>
        app.DbName is null ? null : ctx.Store.FindPackage(app.DbServerId);
}
