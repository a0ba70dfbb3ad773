using SyviTix.Core.Models;

namespace SyviTix.Core.Cli;

/// <summary>
/// Puts one installed PHP on the user PATH, so <c>php</c> in a new console runs it. Only the user
/// PATH is written (no elevation); the machine PATH is only read, because it comes first.
/// </summary>
public sealed class CliPhp(SynContext ctx)
{
    private const EnvironmentVariableTarget User = EnvironmentVariableTarget.User;

    /// <summary>Folders of SyviTix's own PHP installs (installed or not any more).</summary>
    private string PhpRoot => Path.Combine(ctx.Paths.Root, "packages", PackageKindInfo.Get(PackageKind.Php).Slug);

    private static List<string> UserPath() =>
        (Environment.GetEnvironmentVariable("Path", User) ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();

    private static bool Same(string a, string b) =>
        Path.TrimEndingDirectorySeparator(a.Trim()).Equals(Path.TrimEndingDirectorySeparator(b.Trim()), StringComparison.OrdinalIgnoreCase);

    private bool IsOurs(string dir) => Same(dir, PhpRoot) || dir.Trim().StartsWith(PhpRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Puts the PHP's folder on the user PATH, takes SyviTix's other PHP folders off it, and remembers the choice.</summary>
    public void Use(InstalledPackage php)
    {
        var path = UserPath().Where(d => !IsOurs(d)).Prepend(php.InstallPath);
        Environment.SetEnvironmentVariable("Path", string.Join(Path.PathSeparator, path), User);
        ctx.Store.State.Preferences.CliPhpId = php.Id;
        ctx.Store.Save();
    }

    /// <summary>Takes every SyviTix PHP off the user PATH.</summary>
    public void Remove()
    {
        Environment.SetEnvironmentVariable("Path", string.Join(Path.PathSeparator, UserPath().Where(d => !IsOurs(d))), User);
        ctx.Store.State.Preferences.CliPhpId = null;
        ctx.Store.Save();
    }

    public CliPhpStatus Status()
    {
        var selected = ctx.Store.FindPackage(ctx.Store.State.Preferences.CliPhpId);
        var userPath = UserPath();
        var onUserPath = selected is not null && userPath.Any(d => Same(d, selected.InstallPath));
        // A new console searches the machine PATH before the user PATH.
        var effective = (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(userPath)
            .Select(d => Path.Combine(d.Trim(), "php.exe"))
            .FirstOrDefault(File.Exists);
        var shadowed = selected is not null && effective is not null
                       && !Same(effective, Path.Combine(selected.InstallPath, "php.exe"));
        return new CliPhpStatus(selected, onUserPath, effective, shadowed);
    }
}
