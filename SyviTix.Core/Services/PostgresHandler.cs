/*
 * Sets up and runs a PostgreSQL cluster for one installed package. ConfigureAsync creates the
 * cluster once with initdb, and WriteConfig links a user-owned custom.conf into the generated
 * postgresql.conf. CreateStartInfo runs postgres.exe in the foreground so its output can be
 * captured. GracefulStopAsync asks pg_ctl to shut the server down and then waits a bounded time
 * for the process to exit.
 */
namespace SyviTix.Core.Services;

using System.Diagnostics;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Util;

/// <summary>
/// PostgreSQL runs in the foreground under postgres.exe (pg_ctl only shuts it down, so it is never used to start it).
/// </summary>
public sealed class PostgresHandler(SynContext ctx) : PackageHandler(ctx)
{
    public override PackageKind Kind => PackageKind.PostgreSql;
    public override string[] MarkerFiles => new[] { @"bin\postgres.exe" };

    private string Bin(InstalledPackage p, string exe) => Path.Combine(p.InstallPath, "bin", exe);
    private string DataDir(InstalledPackage p) => Paths.PackageDataDir(p.Id);
    private string CustomConf(InstalledPackage p) => Path.Combine(Paths.PackageConfigDir(p.Id), "custom.conf");

    public override string? MainConfigFile(InstalledPackage pkg) => CustomConf(pkg);

    public override async Task ConfigureAsync(InstalledPackage pkg, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var data = DataDir(pkg);
        // PG_VERSION exists only in an initialised data folder, so a second configure never runs
        // initdb over existing data.
        if (File.Exists(Path.Combine(data, "PG_VERSION"))) return;

        progress?.Report(new InstallProgress("Creating the database cluster…"));
        // Only the parent is created; the data folder itself is left for initdb.
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);

        // The cluster gets superuser postgres with trust authentication, UTF8 encoding and C
        // locale, with a five-minute limit. A nonzero exit code throws with initdb's output.
        var (code, output) = await ProcessRunner.RunAsync(Bin(pkg, "initdb.exe"),
            $"-D {Q(data)} -U postgres -A trust -E UTF8 --locale=C", pkg.InstallPath, TimeSpan.FromMinutes(5), null, ct);
        if (code != 0) throw new InvalidOperationException("initdb failed:\n" + output.Trim());
    }

    public override void WriteConfig(InstalledPackage pkg)
    {
        Directory.CreateDirectory(Paths.PackageConfigDir(pkg.Id));
        Directory.CreateDirectory(Paths.PackageLogDir(pkg.Id));

        // Written only when missing, so the user's own edits survive every later call.
        if (!File.Exists(CustomConf(pkg)))
            File.WriteAllText(CustomConf(pkg), "# Your own PostgreSQL settings, included from postgresql.conf. Never overwritten by SyviTix.\n");

        var main = Path.Combine(DataDir(pkg), "postgresql.conf");
        var include = $"include_if_exists = '{U(CustomConf(pkg))}'";
        // The exact include line is checked before appending, so repeated calls add it once.
        // Nothing is appended while postgresql.conf does not exist yet.
        if (File.Exists(main) && !File.ReadAllText(main).Contains(include))
            File.AppendAllText(main, "\n# Added by SyviTix\n" + include + "\n");
    }

    public override ProcessStartInfo CreateStartInfo(InstalledPackage pkg) =>
        Psi(Bin(pkg, "postgres.exe"), $"-D {Q(DataDir(pkg))} -p {pkg.Port} -h 127.0.0.1 -c logging_collector=off", pkg.InstallPath);

    /// <summary>pg_ctl stop does a fast shutdown; the process then gets up to 10 seconds to exit before the manager kills it.</summary>
    public override async Task GracefulStopAsync(InstalledPackage pkg, Process process)
    {
        // -w -t 20 makes pg_ctl wait up to 20 seconds for shutdown, inside the runner's 30-second
        // limit.
        await ProcessRunner.RunAsync(Bin(pkg, "pg_ctl.exe"),
            $"stop -D {Q(DataDir(pkg))} -m fast -w -t 20", pkg.InstallPath, TimeSpan.FromSeconds(30));

        // A timeout is swallowed; a process still alive afterwards is left for the caller to kill.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { }
    }
}
