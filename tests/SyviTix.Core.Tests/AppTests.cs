using SyviTix.Core.Apps;
using SyviTix.Core.Models;

namespace SyviTix.Core.Tests;

public class AppTests
{
    private static readonly AppDefinition WordPress = AppCatalog.Find("wordpress")!;

    /// <summary>.ci/run makes it from Debian's wordpress package.</summary>
    private static string WordPressZip() => TestRoot.InRepo(Path.Combine("tests", "data", "wordpress.zip"));

    private static async Task<(InstalledPackage Web, InstalledPackage Php, InstalledPackage Db)> StackAsync(TestRoot root, string php = "8.3.14") =>
        (await root.AddAsync(PackageKind.Nginx, "1.26.2", TestRoot.FreePort(), TestRoot.FreePort()),
         await root.AddAsync(PackageKind.Php, php, TestRoot.FreePort()),
         await root.AddAsync(PackageKind.MariaDb, "11.4.4", TestRoot.FreePort()));

    private static AppInstallRequest Request(TestRoot root, (InstalledPackage Web, InstalledPackage Php, InstalledPackage Db) s,
        AppDefinition? app = null, string domain = "blog.test", string? path = null, string user = "admin", string? file = null,
        bool zip = true, bool ssl = false) => new()
    {
        App = app ?? WordPress, Release = new AppRelease("wordpress", "6.1", null), Domain = domain,
        InstallPath = path ?? Path.Combine(root.Ctx.Paths.Www, "blog"), WebServerId = s.Web.Id, PhpId = s.Php.Id, DbServerId = s.Db.Id,
        PackageFile = zip ? file ?? WordPressZip() : null, Ssl = ssl, SiteTitle = "Tea Blog", AdminUser = user, AdminPassword = "Secret-123", AdminEmail = "admin@blog.test"
    };

    [Fact]
    public async Task Validate_names_the_first_problem()
    {
        using var root = new TestRoot();
        var web = new InstalledPackage { Id = "nginx", Kind = PackageKind.Nginx, Version = "1.26.2" };
        var php = new InstalledPackage { Id = "php", Kind = PackageKind.Php, Version = "7.4.33" };
        var db = new InstalledPackage { Id = "db", Kind = PackageKind.MariaDb, Version = "11.4.4" };
        root.Ctx.Store.State.Packages.AddRange([web, php, db]);
        root.Ctx.Store.State.Sites.Add(new Site { Domain = "shop.test", Aliases = ["taken.test"] });
        var s = (web, php, db);
        var apps = root.Ctx.Apps;
        var full = Path.Combine(root.Dir, "full");
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "x"), "");

        Assert.Null(apps.Validate(Request(root, s, file: full + "/x")));
        Assert.Equal("Domain is required.", apps.Validate(Request(root, s, domain: " ")));
        Assert.Equal("'bad_host' is not a valid host name.", apps.Validate(Request(root, s, domain: "bad_host")));
        Assert.Equal("'taken.test' is already used by shop.test.", apps.Validate(Request(root, s, domain: "Taken.test")));
        Assert.Contains("is not empty", apps.Validate(Request(root, s, path: full)));
        Assert.Contains("admin user", apps.Validate(Request(root, s, user: " ")));
        Assert.Contains("needs PHP 8.1", apps.Validate(Request(root, s, app: AppCatalog.Find("joomla"))));
        var php8 = new InstalledPackage { Id = "php8", Kind = PackageKind.Php, Version = "8.3.14" };
        root.Ctx.Store.State.Packages.Add(php8);
        Assert.Equal("Could not find a download of Joomla; check the connection and try again.",
            apps.Validate(Request(root, (web, php8, db), app: AppCatalog.Find("joomla"), zip: false)));
        var phpbb = AppCatalog.Find("phpbb")!;
        Assert.Contains("phpbb.com/downloads", apps.Validate(Request(root, s, app: phpbb, file: Path.Combine(root.Dir, "none.zip"))));
        File.WriteAllText(Path.Combine(root.Dir, "phpBB.zip"), "");
        Assert.Null(apps.Validate(Request(root, s, app: phpbb, file: Path.Combine(root.Dir, "phpBB.zip"))));
        Assert.Contains("needs a database", apps.Validate(Request(root, (web, php, new InstalledPackage { Id = "redis" }))));
        Assert.Contains("PHP", apps.Validate(Request(root, (web, new InstalledPackage { Id = "php-9" }, db))));
        Assert.Contains("web server", apps.Validate(Request(root, (php, php, db))));
    }

    [Fact]
    public async Task WordPress_is_installed_from_a_zip_with_https_and_removed_with_everything_it_made()
    {
        using var root = new TestRoot();
        var s = await StackAsync(root);
        var apps = root.Ctx.Apps;

        var app = await apps.InstallAsync(Request(root, s, ssl: true), null, default);

        Assert.Contains("<title>Tea Blog", await TestRoot.GetAsync(s.Web.SslPort, $"blog.test:{s.Web.SslPort}", https: true));
        Assert.Equal(s.Db.Id, app.DbServerId);
        Assert.True(await apps.Db.DatabaseExistsAsync(s.Db, app.DbName!));
        Assert.Equal("admin", app.AdminUser);
        Assert.Single(new StateStore(root.Ctx.Paths).State.Apps);

        await apps.RemoveAsync(app, deleteFiles: true, dropDatabase: true);

        Assert.Empty(root.Ctx.Store.State.Sites);
        Assert.Empty(root.Ctx.Store.State.Apps);
        Assert.False(Directory.Exists(app.InstallPath));
        Assert.False(await apps.Db.DatabaseExistsAsync(s.Db, app.DbName!));
        Assert.Equal("0", (await apps.Db.ExecAsync(s.Db, $"SELECT COUNT(*) FROM mysql.user WHERE User = '{app.DbUser}'")).Trim());
    }

    [Fact]
    public async Task A_failed_install_leaves_nothing_behind()
    {
        using var root = new TestRoot();
        var s = await StackAsync(root);
        var broken = Path.Combine(root.Dir, "broken.zip");
        File.Copy(root.Zip(TestRoot.Stubs("php"), "wordpress"), broken);   // no wp-config-sample.php

        await Assert.ThrowsAsync<FileNotFoundException>(() => root.Ctx.Apps.InstallAsync(Request(root, s, file: broken), null, default));

        Assert.Empty(root.Ctx.Store.State.Sites);
        Assert.Empty(root.Ctx.Store.State.Apps);
        Assert.False(Directory.Exists(Path.Combine(root.Ctx.Paths.Www, "blog")));
        Assert.False(await root.Ctx.Apps.Db.DatabaseExistsAsync(s.Db, "blog"));
    }

    [Fact]
    public async Task Restore_brings_back_files_and_rows_after_a_safety_backup()
    {
        using var root = new TestRoot();
        var db = await root.AddAsync(PackageKind.MariaDb, "11.4.4", TestRoot.FreePort());
        var admin = root.Ctx.Apps.Db;
        await admin.EnsureRunningAsync(db);
        await admin.CreateAsync(db, "notes", "notes", "pw");
        await admin.ExecAsync(db, "CREATE TABLE notes.t (v VARCHAR(10)); INSERT INTO notes.t VALUES ('first');");
        var app = new InstalledApp { AppId = "wordpress", InstallPath = Path.Combine(root.Ctx.Paths.Www, "notes"),
            DbServerId = db.Id, DbName = "notes", DbUser = "notes", DbPassword = "pw" };
        Directory.CreateDirectory(Path.Combine(app.InstallPath, "sub"));
        File.WriteAllText(Path.Combine(app.InstallPath, "sub", "page.php"), "first");
        var backups = root.Ctx.Apps.Backups;

        var backup = await backups.BackupAsync(app, null);
        File.WriteAllText(Path.Combine(app.InstallPath, "sub", "page.php"), "second");
        File.WriteAllText(Path.Combine(app.InstallPath, "new.php"), "");
        await admin.ExecAsync(db, "UPDATE notes.t SET v = 'second';");
        await backups.RestoreAsync(app, backup, null);

        Assert.Equal("first", File.ReadAllText(Path.Combine(app.InstallPath, "sub", "page.php")));
        Assert.False(File.Exists(Path.Combine(app.InstallPath, "new.php")));
        Assert.Equal("first", (await admin.ExecAsync(db, "SELECT v FROM notes.t")).Trim());
        var listed = backups.List(app);
        Assert.Equal(2, listed.Count);
        Assert.Equal(backup.File, listed[1].File);
    }
}
