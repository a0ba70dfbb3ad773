/*
 * Describes MongoDB Compass as a desktop package rather than a service, and starts it from its
 * install folder with a connection string for a local MongoDB instance. ConnectionString picks
 * that instance from the store and prefers a running one. Launch passes the result as the process
 * argument.
 */
using System.Diagnostics;
using SyviTix.Core.Catalog;
using SyviTix.Core.Models;

namespace SyviTix.Core.Services;

/// <summary>
/// MongoDB Compass is a desktop GUI that talks to the local mongod; SyviTix
/// installs it and launches it pointed at the local instance, nothing to manage.
/// </summary>
public sealed class CompassHandler : PackageHandler
{
    public CompassHandler(SynContext ctx) : base(ctx) { }

    public override PackageKind Kind => PackageKind.MongoCompass;
    public override string[] MarkerFiles => ["MongoDBCompass.exe"];
    public override bool IsService => false;

    /// <summary>
    /// IsService is false, so there is no service command line and any call throws.
    /// </summary>
    public override ProcessStartInfo CreateStartInfo(InstalledPackage pkg) =>
        throw new NotSupportedException("MongoDB Compass is not a service.");

    public static string ConnectionString(SynContext ctx)
    {
        // Running packages sort first, because true comes before false when descending, and then
        // the highest parsed version wins; for example, a running 6.0 beats a stopped 7.0.
        var mongo = ctx.Store.PackagesOf(PackageKind.MongoDb)
            .OrderByDescending(p => ctx.Services.IsRunning(p.Id))
            .ThenByDescending(p => CatalogService.ParseVersion(p.Version))
            .FirstOrDefault();
        // When no MongoDB package is recorded, the port falls back to 27017.
        return $"mongodb://127.0.0.1:{mongo?.Port ?? 27017}/";
    }

    public static void Launch(SynContext ctx, InstalledPackage compass)
    {
        var exe = Path.Combine(compass.InstallPath, "MongoDBCompass.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("MongoDBCompass.exe is missing from " + compass.InstallPath + ". Reinstall MongoDB Compass.");
        // The connection string is the only argument, and the working directory is the install
        // folder.
        Process.Start(new ProcessStartInfo(exe, ConnectionString(ctx))
        {
            UseShellExecute = false,
            WorkingDirectory = compass.InstallPath,
        });
    }
}
