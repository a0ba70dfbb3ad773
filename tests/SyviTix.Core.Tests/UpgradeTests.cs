/*
 * Exercises upgrading an installed PHP and installing phpMyAdmin against a local file server that
 * serves zipped stub packages. The upgrade tests check two things: a newer PHP takes over the old
 * one's settings, port, sites and CLI preference, and a new PHP that fails to start hands them
 * back in the saved state. The phpMyAdmin test checks the site the installer creates and the
 * database ports written into its config.
 */
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.Core.Tests;

public class UpgradeTests
{
    [Fact]
    public async Task A_running_php_is_replaced_by_a_newer_one_with_its_settings()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var old = await root.AddAsync(PackageKind.Php, "8.2.26", TestRoot.FreePort());
        // An empty php_ldap.dll in ext lets the ldap extension be enabled here, and the staged new
        // build gets the same file.
        Directory.CreateDirectory(Path.Combine(old.InstallPath, "ext"));
        File.WriteAllText(Path.Combine(old.InstallPath, "ext", "php_ldap.dll"), "");
        var ini = PhpIni.Load(PhpHandler.IniFile(old));
        ini.Set("memory_limit", "1G");
        ini.SetExtension("ldap", true);
        ini.Save(PhpHandler.IniFile(old));
        var site = new Site { Domain = "a.test", PhpId = old.Id };
        root.Ctx.Store.State.Sites.Add(site);
        root.Ctx.Store.State.Preferences.CliPhpId = old.Id;
        // Captured before the upgrade so the asserts compare against the port the old package held
        // at the start.
        var oldPort = old.Port;
        Assert.True(await root.Ctx.Services.StartAsync(old.Id));

        var staging = Path.Combine(root.Dir, "php-new");
        TestRoot.CopyDir(TestRoot.Stubs("php"), staging);
        Directory.CreateDirectory(Path.Combine(staging, "ext"));
        File.WriteAllText(Path.Combine(staging, "ext", "php_ldap.dll"), "");
        var url = server.Serve("php-8.3.14.zip", File.ReadAllBytes(root.Zip(staging, "php")));

        // removeOld: true is why the old install folder and its package entry must both be gone
        // afterward, leaving only the new package in state.
        var pkg = await new PackageUpgrader(root.Ctx).UpgradeAsync(old, new PackageRelease(PackageKind.Php, "8.3.14", url), removeOld: true);

        var newIni = PhpIni.Load(PhpHandler.IniFile(pkg));
        Assert.Equal("1G", newIni.Get("memory_limit"));
        Assert.True(newIni.IsExtensionEnabled("ldap"));
        Assert.Equal(oldPort, pkg.Port);
        // Sites and the CLI preference must now point at the new package's id, not the old one.
        Assert.Equal(pkg.Id, site.PhpId);
        Assert.Equal(pkg.Id, root.Ctx.Store.State.Preferences.CliPhpId);
        Assert.True(root.Ctx.Services.IsRunning(pkg.Id));
        Assert.False(Directory.Exists(old.InstallPath));
        Assert.Equal([pkg.Id], root.Ctx.Store.State.Packages.Select(p => p.Id));
    }

    [Fact]
    public async Task A_new_php_that_does_not_start_hands_the_ports_and_sites_back()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var old = await root.AddAsync(PackageKind.Php, "8.2.26", TestRoot.FreePort());
        var site = new Site { Domain = "a.test", PhpId = old.Id };
        root.Ctx.Store.State.Sites.Add(site);
        var oldPort = old.Port;
        Assert.True(await root.Ctx.Services.StartAsync(old.Id));
        var staging = Path.Combine(root.Dir, "php-new");
        TestRoot.CopyDir(TestRoot.Stubs("php"), staging);
        // Replacing php-cgi.exe with a script that exits with status 1 makes the new PHP fail to
        // start.
        File.WriteAllText(Path.Combine(staging, "php-cgi.exe"), "#!/bin/sh\nexit 1\n");
        var url = server.Serve("php-8.3.14.zip", File.ReadAllBytes(root.Zip(staging, "php")));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new PackageUpgrader(root.Ctx).UpgradeAsync(old, new PackageRelease(PackageKind.Php, "8.3.14", url), removeOld: true));

        // A fresh StateStore reads the state from disk, so these asserts check what was saved
        // after the failure, not just the objects in memory.
        var saved = new StateStore(root.Ctx.Paths).State;
        Assert.Equal(oldPort, saved.Packages.Single(p => p.Id == old.Id).Port);
        Assert.Equal(old.Id, saved.Sites.Single().PhpId);
    }

    [Fact]
    public async Task PhpMyAdmin_gets_its_site_and_lists_every_database_server()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var nginx = await root.AddAsync(PackageKind.Nginx, "1.26.2", TestRoot.FreePort());
        await root.AddAsync(PackageKind.Php, "8.3.14", TestRoot.FreePort());
        // Both database packages are added straight to state with fixed ports and no files, and
        // the config is expected to name both ports.
        root.Ctx.Store.State.Packages.Add(new InstalledPackage { Id = "mariadb-11.4.4", Kind = PackageKind.MariaDb, Version = "11.4.4", Port = 3316 });
        root.Ctx.Store.State.Packages.Add(new InstalledPackage { Id = "mysql-8.4.3", Kind = PackageKind.MySql, Version = "8.4.3", Port = 3317 });
        var staging = Path.Combine(root.Dir, "pma");
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, "config.sample.inc.php"), "<?php\n");
        var url = server.Serve("phpMyAdmin-5.2.2-all-languages.zip", File.ReadAllBytes(root.Zip(staging, "phpMyAdmin-5.2.2-all-languages")));

        var pma = await root.Ctx.Installer.InstallAsync(new PackageRelease(PackageKind.PhpMyAdmin, "5.2.2", url));

        // Installing phpMyAdmin must create exactly one site, bound to the nginx package and
        // served from the install folder.
        var site = Assert.Single(root.Ctx.Store.State.Sites);
        Assert.Equal("phpmyadmin.localhost", site.Domain);
        Assert.Equal(nginx.Id, site.WebServerId);
        Assert.Equal(pma.InstallPath, site.DocumentRoot);
        var config = File.ReadAllText(Path.Combine(pma.InstallPath, "config.inc.php"));
        Assert.Contains("['port'] = '3316'", config);
        Assert.Contains("['port'] = '3317'", config);
    }
}
