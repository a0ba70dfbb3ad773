using System.Diagnostics;
using SyviTix.Core.Install;
using SyviTix.Core.Models;

namespace SyviTix.Core.Services;

/// <summary>
/// Everything specific to one package kind (php, mysql, nginx): detecting it in a downloaded
/// archive, building its startup command, writing its configuration.
/// </summary>
public abstract class PackageHandler
{
    /// <summary>The package kind this handler serves.</summary>
    public abstract PackageKind Kind { get; }
    /// <summary>File names that identify the folder as a valid package.</summary>
    public abstract string[] MarkerFiles { get; }

    /// <summary>The command that starts one instance of the package bound to 127.0.0.1:pkg.Port.</summary>
    public abstract ProcessStartInfo CreateStartInfo(InstalledPackage pkg);

    /// <summary>
    /// Every handler gets the same context; Paths is read through it on each use.
    /// </summary>
    protected PackageHandler(SynContext ctx) => Ctx = ctx;

    protected SynContext Ctx { get; }
    protected AppPaths Paths => Ctx.Paths;

    /// <summary>
    /// A folder counts as a package root when any one of the marker files is present.
    /// </summary>
    public bool IsPackageRoot(string dir) => MarkerFiles.Any(m => File.Exists(Path.Combine(dir, m)));

    /// <summary>False for package kinds that are not started as a process of their own.</summary>
    public virtual bool IsService => true;

    /// <summary>True for packages whose install path is not a downloaded archive but whatever the
    /// handler creates itself: LiteSpeed installs a Docker image instead of shipping one.</summary>
    public virtual bool UsesCustomInstall => false;

    /// <summary>
    /// Only called for handlers whose UsesCustomInstall is true; others throw here.
    /// </summary>
    public virtual Task CustomInstallAsync(PackageRelease release, string target,
        IProgress<InstallProgress>? progress, CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>Called right before the package's folder is deleted, for anything the handler
    /// installed outside of it (a Docker image, say). The package may already be stopped.</summary>
    public virtual Task BeforeUninstallAsync(InstalledPackage pkg) => Task.CompletedTask;

    /// <summary>Called after Unpack/Identify and before the first WriteConfig: rewrites the package's
    /// own configuration (PHP's php.ini from its dev ini, CA bundle paths and all). Runs once.</summary>
    public virtual Task ConfigureAsync(InstalledPackage pkg, IProgress<InstallProgress>? progress, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>Runs once, after the first ConfigureAsync and WriteConfig of a freshly installed package.</summary>
    public virtual Task AfterInstallAsync(InstalledPackage pkg, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>Writes this instance's own configuration into its config folder.</summary>
    public virtual void WriteConfig(InstalledPackage pkg) { }

    /// <summary>Runs the package's own config test (nginx -t, httpd -t...). Null when it passes.</summary>
    public virtual Task<string?> TestConfigAsync(InstalledPackage pkg) => Task.FromResult<string?>(null);

    /// <summary>Ports this instance binds, for the startup socket pre-check.</summary>
    public virtual IEnumerable<int> Ports(InstalledPackage pkg) => pkg.Port > 0 ? [pkg.Port] : Array.Empty<int>();

    /// <summary>Asks the running instance to shut down cleanly (nginx -s quit, mysqladmin shutdown).</summary>
    public virtual Task GracefulStopAsync(InstalledPackage pkg, Process process) => Task.CompletedTask;

    /// <summary>The package's own configuration file, opened in the built-in editor.</summary>
    public virtual string? MainConfigFile(InstalledPackage pkg) => null;

    /// <summary>Every log file of the instance, for the viewer.</summary>
    public virtual IEnumerable<string> LogFiles(InstalledPackage pkg) =>
        Directory.Exists(Paths.PackageLogDir(pkg.Id))
            ? Directory.EnumerateFiles(Paths.PackageLogDir(pkg.Id), "*.log")
            : Enumerable.Empty<string>();

    /// <summary>
    /// Output, error and input are redirected so the caller can read logs and send input; the
    /// working directory defaults to the executable's folder.
    /// </summary>
    protected ProcessStartInfo Psi(string exe, string args, string? workDir = null) => new(exe, args)
    {
        WorkingDirectory = workDir ?? Path.GetDirectoryName(exe)!,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true
    };

    protected static string Q(string path) => "\"" + path + "\"";
    protected static string U(string path) => AppPaths.Unix(path);
}
