namespace SyviTix.Core.Apps;

/// <summary>A record kept by SynGUI about one installed app; persisted in SynGUI's settings directory.</summary>
public sealed class InstalledApp
{
    /// <summary>
    /// A fresh Guid per record; a deserialized record keeps its stored id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string AppId { get; set; } = "";             // App.Id: "wordpress"
    public string Version { get; set; } = "";           // Release.Version
    public string Title { get; set; } = "";             // e.g. "WordPress on my-shop.local"
    public Guid SiteId { get; set; }                    // the managed site it became
    public string InstallPath { get; set; } = "";       // ...\data\www\wordpress (docroot: + public subfolder)
    /// <summary>
    /// DbName, DbUser and DbPassword stay null when the app has no database.
    /// </summary>
    public string? DbServerId { get; set; }             // may be empty (NeedsDatabase=false)
    public string? DbName { get; set; }
    public string? DbUser { get; set; }
    /// <summary>
    /// Held in plain text alongside the rest of the record.
    /// </summary>
    public string? DbPassword { get; set; }
    public string? AdminUser { get; set; }              // the user the app's wizard created
    public string? AdminEmail { get; set; }
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime InstalledAt { get; set; } = DateTime.Now;
}
