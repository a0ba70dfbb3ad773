using System.Security.Cryptography.X509Certificates;
using SyviTix.Core.Models;

namespace SyviTix.Core.Tests;

public class SiteTests
{
    [Fact]
    public async Task A_site_is_served_by_nginx_with_php_and_gets_a_certificate()
    {
        using var root = new TestRoot();
        var nginx = await root.AddAsync(PackageKind.Nginx, "1.26.2", TestRoot.FreePort(), TestRoot.FreePort());
        var php = await root.AddAsync(PackageKind.Php, "8.3.14", TestRoot.FreePort());
        var site = new Site
        {
            Domain = "Shop.test", Aliases = ["www.shop.test"], DocumentRoot = Path.Combine(root.Ctx.Paths.Www, "shop"),
            WebServerId = nginx.Id, PhpId = php.Id, Ssl = true
        };

        await root.Ctx.Sites.SaveAsync(site);
        await root.Ctx.Services.StartAllAsync();

        Assert.True(root.Ctx.Services.IsRunning(nginx.Id), root.Ctx.Services.Runtime(nginx.Id).Message);
        Assert.Contains("Index of /", await TestRoot.GetAsync(nginx.Port, "localhost"));
        var page = await TestRoot.GetAsync(nginx.Port, "www.shop.test");
        Assert.Contains("<h1>shop.test</h1>", page);
        Assert.Contains("Served by SyviTix with PHP <code>8.", page);

        var (certFile, _) = root.Ctx.Certificates.EnsureSiteCertificate(site);
        Assert.Equal(["shop.test", "www.shop.test"], Names(certFile));
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(root.Ctx.Certificates.CaCertFile)));
            Assert.True(chain.Build(X509Certificate2.CreateFromPem(File.ReadAllText(certFile))));
        }

        site.Aliases = ["m.shop.test"];
        await root.Ctx.Sites.SaveAsync(site);
        Assert.Equal(["m.shop.test", "shop.test"], Names(certFile));
        Assert.True(root.Ctx.Services.IsRunning(nginx.Id));

        var conf = Path.Combine(root.Ctx.Paths.PackageConfigDir(nginx.Id), "sites", "shop.test.conf");
        Assert.True(File.Exists(conf));
        await root.Ctx.Sites.DeleteAsync(site);
        Assert.False(File.Exists(conf));
    }

    [Fact]
    public async Task Deleting_a_site_with_its_files_deletes_only_folders_inside_www()
    {
        using var root = new TestRoot();
        var nginx = await root.AddAsync(PackageKind.Nginx, "1.26.2", TestRoot.FreePort());
        var www = root.Ctx.Paths.Www;
        Site inside = new() { Domain = "in.test", DocumentRoot = Path.Combine(www, "in"), WebServerId = nginx.Id },
            sibling = new() { Domain = "old.test", DocumentRoot = www + "-old", WebServerId = nginx.Id },
            whole = new() { Domain = "all.test", DocumentRoot = www, WebServerId = nginx.Id };
        foreach (var site in new[] { inside, sibling, whole }) await root.Ctx.Sites.SaveAsync(site);

        await root.Ctx.Sites.DeleteAsync(sibling, deleteFiles: true);
        await root.Ctx.Sites.DeleteAsync(whole, deleteFiles: true);
        Assert.True(Directory.Exists(sibling.DocumentRoot));
        Assert.True(Directory.Exists(inside.DocumentRoot));
        await root.Ctx.Sites.DeleteAsync(inside, deleteFiles: true);
        Assert.False(Directory.Exists(inside.DocumentRoot));
    }

    private static string[] Names(string certFile) =>
        [.. X509Certificate2.CreateFromPem(File.ReadAllText(certFile)).Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .Single().EnumerateDnsNames().Order()];
}
