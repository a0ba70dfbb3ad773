using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.Core.Tests;

public class PackageInstallTests
{
    [Fact]
    public async Task Installs_php_from_a_served_zip_and_uninstalls_it()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var url = server.Serve("php-8.3.14-nts-Win32-vs16-x64.zip", File.ReadAllBytes(root.Zip(TestRoot.Stubs("php"), "php")));

        var pkg = await root.Ctx.Installer.InstallAsync(new PackageRelease(PackageKind.Php, "8.3.14", url));

        Assert.Equal(root.Ctx.Paths.PackageDir("php", "8.3.14"), pkg.InstallPath);
        Assert.True(File.Exists(Path.Combine(pkg.InstallPath, "php-cgi.exe")));
        Assert.Equal("512M", PhpIni.Load(PhpHandler.IniFile(pkg)).Get("memory_limit"));
        Assert.Equal(9083, pkg.Port);
        var reloaded = new StateStore(root.Ctx.Paths).FindPackage("php-8.3.14");
        Assert.Equal(pkg.InstallPath, reloaded!.InstallPath);

        var again = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            root.Ctx.Installer.InstallAsync(new PackageRelease(PackageKind.Php, "8.3.14", url)));
        Assert.Contains("already installed", again.Message);

        root.Ctx.Store.State.Sites.Add(new Site { Domain = "a.test", PhpId = pkg.Id });
        await root.Ctx.Installer.UninstallAsync(pkg, deleteData: true);
        Assert.False(Directory.Exists(pkg.InstallPath));
        Assert.Null(root.Ctx.Store.State.Sites[0].PhpId);
        Assert.Empty(new StateStore(root.Ctx.Paths).State.Packages);
    }

    [Fact]
    public async Task A_web_page_instead_of_a_zip_fails_with_its_message()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var url = server.Serve("php-8.2.26.zip", "<html>moved</html>"u8.ToArray(), "text/html");

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() =>
            root.Ctx.Installer.InstallAsync(new PackageRelease(PackageKind.Php, "8.2.26", url)));
        Assert.Contains("returned a web page", ex.Message);
        Assert.Empty(root.Ctx.Store.State.Packages);
    }
}
