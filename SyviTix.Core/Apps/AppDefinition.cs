namespace SyviTix.Core.Apps;

/// <summary>One installable app: a PHP application SynGUI fetches and sets up, such as WordPress,
/// Drupal or phpBB.</summary>
/// <param name="Fields">What the app's own installer asks, so the install walks through them.</param>
/// <param name="RequiredExtensions">PHP extensions the app cannot work without.</param>
public sealed record AppDefinition(
    string Id,
    string Name,
    string Category,
    string Description,
    string Website,
    string License,
    Version MinPhp,
    bool NeedsDatabase,
    string ServeSubPath,
    string? AdminPath,
    IReadOnlyList<AppField> Fields,
    IReadOnlyList<string> RequiredExtensions)
{
    /// <summary>Apps needing a form (like PrestaShop): no auto-download; the
    /// download page opens in the browser instead.</summary>
    public string? ManualDownloadPage { get; init; }
}

/// <summary>What an app's own installer asks during the setup wizard.</summary>
public enum AppField { SiteTitle, AdminUser, AdminPassword, AdminEmail }
