namespace SyviTix.Core.Models;

/// <summary>What a package contributes when it is installed.</summary>
public enum PackageCategory
{
    /// <summary>
    /// Groups packages by role; PackageKind names the exact product.
    /// </summary>
    WebServer,
    Language,
    Database,
    Cache,
    Tool
}
