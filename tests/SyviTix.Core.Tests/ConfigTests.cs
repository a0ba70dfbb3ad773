using SyviTix.Core.Models;
using SyviTix.Core.Sites;

namespace SyviTix.Core.Tests;

/// <summary>Servers with no stand-in here are checked by the configuration they get.</summary>
public class ConfigTests
{
    private static (TestRoot Root, InstalledPackage Server, Site Site) WithSite(PackageKind kind)
    {
        var root = new TestRoot();
        var server = new InstalledPackage { Id = "web", Kind = kind, Version = "1.8.2-lsphp83", Port = 8081, SslPort = 8444,
            InstallPath = Path.Combine(root.Dir, "web") };
        root.Ctx.Store.State.Packages.Add(server);
        root.Ctx.Store.State.Packages.Add(new InstalledPackage { Id = "php", Kind = PackageKind.Php, Version = "8.3.14", Port = 9083 });
        var site = new Site { Domain = "a.test", Aliases = ["www.a.test"], DocumentRoot = Path.Combine(root.Dir, "www", "a"), WebServerId = "web", PhpId = "php" };
        root.Ctx.Store.State.Sites.Add(site);
        root.Ctx.Store.State.Sites.Add(new Site { Domain = "b.test", DocumentRoot = Path.Combine(root.Dir, "www", "b"), WebServerId = "web" });
        return (root, server, site);
    }

    [Fact]
    public void Apache_listens_for_ssl_only_with_an_ssl_site_and_hands_php_to_fastcgi()
    {
        var (root, apache, site) = WithSite(PackageKind.Apache);
        using var _ = root;
        var handler = root.Ctx.Handler(PackageKind.Apache);
        var dir = root.Ctx.Paths.PackageConfigDir("web");

        handler.WriteConfig(apache);
        Assert.DoesNotContain("Listen 127.0.0.1:8444", File.ReadAllText(Path.Combine(dir, "httpd.conf")));
        var conf = File.ReadAllText(Path.Combine(dir, "sites", "a.test.conf"));
        Assert.Contains("ServerAlias www.a.test", conf);
        Assert.Contains("SetHandler \"proxy:fcgi://127.0.0.1:9083/\"", conf);
        Assert.DoesNotContain("SetHandler", File.ReadAllText(Path.Combine(dir, "sites", "b.test.conf")));

        site.Ssl = true;
        handler.WriteConfig(apache);
        Assert.Contains("Listen 127.0.0.1:8444", File.ReadAllText(Path.Combine(dir, "httpd.conf")));
        Assert.Contains("<VirtualHost 127.0.0.1:8444>", File.ReadAllText(Path.Combine(dir, "sites", "a.test.conf")));
    }

    [Fact]
    public void OpenLiteSpeed_replaces_the_sample_blocks_with_one_virtual_host_per_site()
    {
        var (root, ols, site) = WithSite(PackageKind.LiteSpeed);
        using var _ = root;
        site.Ssl = true;
        Directory.CreateDirectory(Path.Combine(ols.InstallPath, "conf-default", "vhosts", "Example"));
        File.WriteAllText(Path.Combine(ols.InstallPath, "conf-default", "httpd_config.conf"),
            "serverName lsws\r\nlistener Default {\r\n  address *:8088\r\n}\r\nvirtualHost Example {\r\n  rewrite {\r\n    enable 1\r\n  }\r\n}\r\nvhTemplate centralConfigLog {\r\n  member x {\r\n  }\r\n}\r\nerrorlog logs/error.log\r\n");

        root.Ctx.Handler(PackageKind.LiteSpeed).WriteConfig(ols);

        var main = File.ReadAllText(Path.Combine(root.Ctx.Paths.PackageConfigDir("web"), "conf", "httpd_config.conf"));
        Assert.StartsWith("serverName lsws\n", main);
        Assert.Contains("errorlog logs/error.log", main);
        Assert.DoesNotContain("Example", main);
        Assert.DoesNotContain("Default", main);
        Assert.DoesNotContain("centralConfigLog", main);
        Assert.Contains("virtualHost a_test {", main);
        Assert.Contains("virtualHost b_test {", main);
        var https = main[main.IndexOf("listener SyviTix_HTTPS")..];
        Assert.Contains("map a_test a.test, www.a.test", https);
        Assert.DoesNotContain("b_test", https);
        Assert.Contains("certFile /syvitix/ssl/sites/a.test.crt", https);
    }

    [Fact]
    public void MongoDb_uses_custom_cfg_only_when_it_holds_a_setting()
    {
        using var root = new TestRoot();
        var mongo = new InstalledPackage { Id = "mongodb-8.0.4", Kind = PackageKind.MongoDb, Version = "8.0.4", Port = 27018, InstallPath = root.Dir };
        var handler = root.Ctx.Handler(PackageKind.MongoDb);
        handler.WriteConfig(mongo);
        Assert.Contains("mongod.cfg", handler.CreateStartInfo(mongo).Arguments);

        File.AppendAllText(handler.MainConfigFile(mongo)!, "net:\n  port: 27019\n");
        Assert.Contains("custom.cfg", handler.CreateStartInfo(mongo).Arguments);
    }

    [Fact]
    public void Hosts_file_block_holds_the_site_names_and_nothing_else_changes()
    {
        var names = HostsFile.RequiredNames(["B.test", " a.test ", "localhost", "pma.localhost", "a.test", ""]);
        Assert.Equal(["a.test", "b.test"], names);

        var original = "# Windows hosts\r\n127.0.0.1 intranet\r\n";
        var written = HostsFile.Render(names, original);
        Assert.Equal(original + "\r\n# >>> SyviTix (managed block, do not edit) >>>\r\n127.0.0.1\ta.test\r\n127.0.0.1\tb.test\r\n# <<< SyviTix <<<\r\n", written);
        Assert.Equal(original + "\r\n::1 after\r\n", HostsFile.Render([], written + "::1 after\r\n"));
    }
}
