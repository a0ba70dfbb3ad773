using SyviTix.Core.Catalog;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Services;
using SyviTix.Core.Sites;

namespace SyviTix.Core;

/// <summary>The engine as one object: its folders, state and every manager, joined together.</summary>
public sealed class SynContext
{
    private readonly Dictionary<PackageKind, PackageHandler> _handlers;

    public SynContext(AppPaths paths)
    {
        Paths = paths;
        // Servers and PHP are pointed at these folders (tmpdir, sys_temp_dir, cacert.pem, the localhost root) but do not create them.
        Directory.CreateDirectory(paths.Temp);
        Directory.CreateDirectory(paths.Ssl);
        Directory.CreateDirectory(paths.DefaultWww);
        Store = new StateStore(paths);
        Catalog = new CatalogService(paths);
        Services = new ServiceManager(this);
        Installer = new PackageInstaller(this);
        Certificates = new CertificateManager(paths);
        Sites = new SiteManager(this);
        CliPhp = new Cli.CliPhp(this);
        Apps = new Apps.AppInstaller(this);
        _handlers = new PackageHandler[]
        {
            new ApacheHandler(this), new NginxHandler(this), new LiteSpeedHandler(this), new PhpHandler(this),
            new MariaDbHandler(this), new MySqlHandler(this), new PostgresHandler(this), new MongoHandler(this),
            new RedisHandler(this), new PhpMyAdminHandler(this), new CompassHandler(this)
        }.ToDictionary(h => h.Kind);
    }

    public AppPaths Paths { get; }
    public StateStore Store { get; }
    public CatalogService Catalog { get; }
    public ServiceManager Services { get; }
    public PackageInstaller Installer { get; }
    public CertificateManager Certificates { get; }
    public SiteManager Sites { get; }
    public Cli.CliPhp CliPhp { get; }
    public Apps.AppInstaller Apps { get; }

    /// <summary>The handler of a package kind; every kind in <see cref="PackageKindInfo.All"/> has one.</summary>
    public PackageHandler Handler(PackageKind kind) => _handlers[kind];
}
