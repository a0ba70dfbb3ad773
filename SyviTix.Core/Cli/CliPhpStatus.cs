using SyviTix.Core.Models;

namespace SyviTix.Core.Cli;

/// <summary>Where the commands run and what decides them.</summary>
public sealed record CliPhpStatus(InstalledPackage? Selected, bool OnUserPath, string? EffectivePhp, bool Shadowed)
{
    /// <summary>A PHP is chosen, it is on the user PATH and nothing comes before it.</summary>
    public bool Works => Selected is not null && OnUserPath && !Shadowed;
}
