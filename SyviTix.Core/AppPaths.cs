namespace SyviTix.Core;

/// <summary>Every folder and file SyviTix keeps under its data root (%LOCALAPPDATA%\SyviTix).</summary>
public sealed class AppPaths(string root)
{
    public string Root { get; } = Path.GetFullPath(root);
    public string Config => Path.Combine(Root, "config");
    public string StateFile => Path.Combine(Config, "state.json");
    public string CatalogCacheFile => Path.Combine(Config, "catalog.json");
    public string PackageDir(string slug, string version) => Path.Combine(Root, "packages", slug, version);
    public string PackageConfigDir(string id) => Path.Combine(Config, id);
    public string PackageDataDir(string id) => Path.Combine(Root, "data", id);
    public string Logs => Path.Combine(Root, "logs");
    public string PackageLogDir(string id) => Path.Combine(Logs, id);
    /// <summary>Sites and apps.</summary>
    public string Www => Path.Combine(Root, "data", "www");
    /// <summary>The catch-all localhost host.</summary>
    public string DefaultWww => Path.Combine(Root, "data", "default");
    public string Ssl => Path.Combine(Root, "ssl");
    public string Temp => Path.Combine(Root, "tmp");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Backups => Path.Combine(Root, "backups");

    /// <summary>Forward slashes, as the servers' config files want them.</summary>
    public static string Unix(string path) => path.Replace('\\', '/');
}
