using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SyviTix.Core.Catalog;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Services;
using SyviTix.Core.Util;

namespace SyviTix.Core.Apps;

/// <summary>
/// SynApps: takes a PHP app from its release to a working site with its own database, runs the
/// app's own installer, and removes it again. A failed or cancelled install undoes what it made.
/// </summary>
public sealed class AppInstaller
{
    private readonly SynContext _ctx;

    /// <summary>Composer packages of the apps that have no release zip.</summary>
    private static readonly Dictionary<string, string> ComposerProjects = new()
    {
        ["laravel"] = "laravel/laravel",
        ["drupal"] = "drupal/recommended-project",
    };

    public AppInstaller(SynContext ctx)
    {
        _ctx = ctx;
        Db = new DatabaseAdmin(ctx);
        Backups = new AppBackups(ctx, Db);
    }

    public DatabaseAdmin Db { get; }
    public AppBackups Backups { get; }

    /// <summary>The first problem with the request, as a sentence; null when it can be installed.</summary>
    public string? Validate(AppInstallRequest r)
    {
        var app = r.App;
        // The site it becomes: host names, clashes with other sites, web server and PHP.
        var site = new Site { Domain = r.Domain.Trim().ToLowerInvariant(), DocumentRoot = r.InstallPath, WebServerId = r.WebServerId, PhpId = r.PhpId };
        if (_ctx.Sites.Validate(site) is { } siteError) return siteError;
        if (Directory.Exists(r.InstallPath) && Directory.EnumerateFileSystemEntries(r.InstallPath).Any())
            return $"The folder {r.InstallPath} is not empty. Choose an empty or new folder.";
        var php = _ctx.Store.FindPackage(r.PhpId)!;
        if (CatalogService.ParseVersion(php.Version) < app.MinPhp)
            return $"{app.Name} needs PHP {app.MinPhp} or newer; PHP {php.Version} is selected.";
        if (app.NeedsDatabase && _ctx.Store.FindPackage(r.DbServerId) is not { Kind: PackageKind.MariaDb or PackageKind.MySql })
            return $"{app.Name} needs a database: choose MariaDB or MySQL (install one first).";
        if (app.Fields.Contains(AppField.SiteTitle) && string.IsNullOrWhiteSpace(r.SiteTitle)) return "Enter a site title.";
        if (app.Fields.Contains(AppField.AdminUser) && string.IsNullOrWhiteSpace(r.AdminUser)) return "Enter an admin user name.";
        if (app.Fields.Contains(AppField.AdminPassword) && string.IsNullOrWhiteSpace(r.AdminPassword)) return "Enter an admin password.";
        if (app.Fields.Contains(AppField.AdminEmail) && string.IsNullOrWhiteSpace(r.AdminEmail)) return "Enter the admin's email address.";
        if (app.ManualDownloadPage is not null
            && (r.PackageFile is null || !r.PackageFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(r.PackageFile)))
            return $"Download {app.Name} from {app.ManualDownloadPage} and choose the .zip you saved.";
        if (r.PackageFile is null && r.Release.DownloadUrl is null && !ComposerProjects.ContainsKey(app.Id))
            return $"Could not find a download of {app.Name}; check the connection and try again.";
        return null;
    }

    public async Task<InstalledApp> InstallAsync(AppInstallRequest r, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        if (Validate(r) is { } problem) throw new InvalidOperationException(problem);
        var app = r.App;
        var php = _ctx.Store.FindPackage(r.PhpId)!;
        var web = _ctx.Store.FindPackage(r.WebServerId)!;
        var db = _ctx.Store.FindPackage(r.DbServerId);
        var domain = r.Domain.Trim().ToLowerInvariant();
        var record = new InstalledApp
        {
            AppId = app.Id, Version = r.Release.Version, Title = $"{app.Name} on {domain}", InstallPath = r.InstallPath,
            AdminUser = app.Fields.Contains(AppField.AdminUser) ? r.AdminUser : null,
            AdminEmail = app.Fields.Contains(AppField.AdminEmail) ? r.AdminEmail : null,
        };
        Site? site = null;
        try
        {
            // 1-2. The code, in the install folder.
            if (r.PackageFile is null && r.Release.DownloadUrl is null)
                await ComposerCreateAsync(r, php, progress, ct);
            else
            {
                var zip = r.PackageFile ?? await DownloadAsync(r.Release, progress, ct);
                progress?.Report(new InstallProgress("Unpacking " + app.Name + "…"));
                await Task.Run(() => Unpack(zip, r.InstallPath), ct);
            }

            // 3. Extensions the app needs that this PHP ships but has off.
            var ini = PhpIni.Load(PhpHandler.IniFile(php));
            var switchedOn = app.RequiredExtensions
                .Where(e => File.Exists(Path.Combine(php.InstallPath, "ext", "php_" + e + ".dll")) && !ini.IsExtensionEnabled(e)).ToList();
            foreach (var e in switchedOn) ini.SetExtension(e, true);
            if (switchedOn.Count > 0)
            {
                progress?.Report(new InstallProgress("Turning on PHP extensions: " + string.Join(", ", switchedOn)));
                ini.Save(PhpHandler.IniFile(php));
                await _ctx.Services.ReloadIfRunningAsync(php.Id);
            }

            // 4. The database and its own user.
            if (app.NeedsDatabase && db is not null)
            {
                progress?.Report(new InstallProgress("Creating the database…"));
                await Db.EnsureRunningAsync(db);
                var name = await Db.FreeNameAsync(db, domain, ct);
                var password = DatabaseAdmin.NewPassword();
                await Db.CreateAsync(db, name, name, password, ct);
                (record.DbServerId, record.DbName, record.DbUser, record.DbPassword) = (db.Id, name, name, password);
            }

            // 5. The site, served by the chosen web server and PHP.
            progress?.Report(new InstallProgress("Creating the site " + domain + "…"));
            site = new Site
            {
                Domain = domain, WebServerId = web.Id, PhpId = php.Id, Ssl = r.Ssl,
                DocumentRoot = string.IsNullOrEmpty(app.ServeSubPath) ? r.InstallPath : Path.Combine(r.InstallPath, app.ServeSubPath)
            };
            await _ctx.Sites.SaveAsync(site, createIndex: false, ct: ct);
            record.SiteId = site.Id;
            foreach (var service in new[] { php, web })
                if (!await _ctx.Services.StartAsync(service.Id))
                    throw new InvalidOperationException($"{service.DisplayName} did not start: {_ctx.Services.Runtime(service.Id).Message}");

            // 6. The app's own installer.
            progress?.Report(new InstallProgress("Running the " + app.Name + " installer…"));
            await RunAppInstallerAsync(r, record, site, php, web, db, ct);

            // 7. The record.
            _ctx.Store.State.Apps.Add(record);
            _ctx.Store.Save();
            progress?.Report(new InstallProgress(app.Name + " is installed", 1));
            return record;
        }
        catch
        {
            progress?.Report(new InstallProgress("Undoing the install…"));
            if (db is not null && record.DbName is not null)
                try { await Db.DropAsync(db, record.DbName, record.DbUser); } catch { }
            if (site is not null)
                try { await _ctx.Sites.DeleteAsync(site); } catch { }
            FileSystem.DeleteTree(r.InstallPath);
            throw;
        }
    }

    /// <summary>Removes the app's site, and its database, user and files when asked; every step runs even if one fails.</summary>
    public async Task RemoveAsync(InstalledApp app, bool deleteFiles, bool dropDatabase)
    {
        var errors = new List<string>();
        async Task Step(Func<Task> step)
        {
            try { await step(); } catch (Exception ex) { errors.Add(ex.Message); }
        }

        await Step(async () =>
        {
            if (_ctx.Store.State.Sites.FirstOrDefault(s => s.Id == app.SiteId) is { } site) await _ctx.Sites.DeleteAsync(site);
        });
        if (dropDatabase && app.DbName is not null && _ctx.Store.FindPackage(app.DbServerId) is { } server)
            await Step(async () =>
            {
                await Db.EnsureRunningAsync(server);
                await Db.DropAsync(server, app.DbName, app.DbUser);
            });
        if (deleteFiles)
            await Step(() => FileSystem.DeleteTree(app.InstallPath) ? Task.CompletedTask
                : throw new IOException("Some files in " + app.InstallPath + " could not be deleted."));
        await Step(() =>
        {
            _ctx.Store.State.Apps.RemoveAll(a => a.Id == app.Id);
            _ctx.Store.Save();
            return Task.CompletedTask;
        });

        if (errors.Count > 0) throw new InvalidOperationException($"{app.Title} was removed, with problems:\n" + string.Join("\n", errors));
    }

    // --- Getting the code ---

    private async Task<string> DownloadAsync(AppRelease release, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var dest = Path.Combine(_ctx.Paths.Downloads, $"{release.AppId}-{release.Version}.zip");
        progress?.Report(new InstallProgress("Downloading " + release.AppId + " " + release.Version + "…", 0));
        await HttpDownload.SaveAsync(release.DownloadUrl!, dest,
            new Progress<double>(f => progress?.Report(new InstallProgress("Downloading…", f))), ct);
        return dest;
    }

    /// <summary>Unzips into the install folder; an archive holding a single top folder loses it.</summary>
    private void Unpack(string zip, string target)
    {
        var staging = Path.Combine(_ctx.Paths.Temp, Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(zip, staging);
            var entries = Directory.GetFileSystemEntries(staging);
            var root = entries.Length == 1 && Directory.Exists(entries[0]) ? entries[0] : staging;
            if (Directory.Exists(target)) Directory.Delete(target);   // validated empty
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            Directory.Move(root, target);
        }
        finally { FileSystem.DeleteTree(staging); }
    }

    /// <summary>Laravel and Drupal come from Composer, run with the chosen PHP.</summary>
    private async Task ComposerCreateAsync(AppInstallRequest r, InstalledPackage php, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var composer = Path.Combine(_ctx.Paths.Downloads, "composer.phar");
        if (!File.Exists(composer))
        {
            progress?.Report(new InstallProgress("Downloading Composer…"));
            await HttpDownload.SaveAsync("https://getcomposer.org/download/latest-stable/composer.phar", composer, null, ct);
        }

        progress?.Report(new InstallProgress($"Creating the {r.App.Name} project with Composer (this takes a few minutes)…"));
        var version = r.Release.Version == "latest" ? "" : " " + r.Release.Version;
        // Composer runs in the install folder's parent, which a fresh data root does not have yet.
        var parent = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(r.InstallPath))!).FullName;
        await PhpAsync(php, $"{Q(composer)} create-project --no-interaction --prefer-dist {ComposerProjects[r.App.Id]} {Q(r.InstallPath)}{version}",
            parent, ct);
        if (r.App.Id == "drupal")
            await PhpAsync(php, $"{Q(composer)} require --no-interaction drush/drush", r.InstallPath, ct);
    }

    // --- The apps' own installers ---

    private async Task RunAppInstallerAsync(AppInstallRequest r, InstalledApp a, Site site, InstalledPackage php, InstalledPackage web,
        InstalledPackage? db, CancellationToken ct)
    {
        var dir = r.InstallPath;
        var dbHost = "127.0.0.1";
        var dbPort = db?.Port ?? 3306;
        // The site's address, without its trailing slash, as the app is to link to itself.
        var url = _ctx.Sites.Url(site).TrimEnd('/');
        switch (r.App.Id)
        {
            case "wordpress":
            {
                var config = File.ReadAllText(Path.Combine(dir, "wp-config-sample.php"))
                    .Replace("'database_name_here'", Php(a.DbName!)).Replace("'username_here'", Php(a.DbUser!))
                    .Replace("'password_here'", Php(a.DbPassword!)).Replace("'localhost'", Php($"{dbHost}:{dbPort}"));
                config = Regex.Replace(config, "'put your unique phrase here'", _ => Php(Salt()));
                // The install step below goes over http; an HTTPS site must still know its https address.
                if (r.Ssl)
                    config = new Regex(@"<\?php").Replace(config, $"<?php\ndefine('WP_HOME', {Php(url)});\ndefine('WP_SITEURL', {Php(url)});", 1);
                File.WriteAllText(Path.Combine(dir, "wp-config.php"), config);

                // Its install step, over HTTP to the web server with the site's Host header.
                var host = site.Domain + (web.Port == 80 ? "" : ":" + web.Port);
                using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{web.Port}/wp-admin/install.php?step=2")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["weblog_title"] = r.SiteTitle, ["user_name"] = r.AdminUser, ["admin_password"] = r.AdminPassword,
                        ["admin_password2"] = r.AdminPassword, ["pw_weak"] = "1", ["admin_email"] = r.AdminEmail,
                        ["blog_public"] = "0", ["language"] = ""
                    })
                };
                request.Headers.Host = host;
                using var response = await CatalogService.Http.SendAsync(request, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode || !body.Contains("Success!"))
                    throw new InvalidOperationException("The WordPress installer did not finish: " +
                        (Regex.Match(body, "<p class=\"message\">(.*?)</p>", RegexOptions.Singleline) is { Success: true } m
                            ? m.Groups[1].Value.Trim() : $"HTTP {(int)response.StatusCode}"));
                break;
            }
            case "joomla":
                await PhpAsync(php, "installation/joomla.php install --no-interaction" +
                    $" --site-name={Q(r.SiteTitle)} --admin-user={Q(r.AdminUser)} --admin-username={Q(r.AdminUser)}" +
                    $" --admin-password={Q(r.AdminPassword)} --admin-email={Q(r.AdminEmail)} --db-type=mysqli" +
                    $" --db-host={dbHost}:{dbPort} --db-user={a.DbUser} --db-pass={a.DbPassword} --db-name={a.DbName} --db-prefix=jos_",
                    dir, ct);
                break;
            case "laravel":
            {
                var envFile = Path.Combine(dir, ".env");
                var env = File.Exists(envFile) ? File.ReadAllText(envFile)
                    : File.Exists(Path.Combine(dir, ".env.example")) ? File.ReadAllText(Path.Combine(dir, ".env.example")) : "";
                foreach (var (key, value) in new[]
                         {
                             ("APP_NAME", "\"" + r.SiteTitle.Replace("\"", "") + "\""), ("APP_URL", url),
                             ("DB_CONNECTION", "mysql"), ("DB_HOST", dbHost), ("DB_PORT", dbPort.ToString()),
                             ("DB_DATABASE", a.DbName!), ("DB_USERNAME", a.DbUser!), ("DB_PASSWORD", a.DbPassword!)
                         })
                {
                    var line = new Regex($@"^#?\s*{key}=.*$", RegexOptions.Multiline);
                    env = line.IsMatch(env) ? line.Replace(env, $"{key}={value}", 1) : env.TrimEnd('\n') + $"\n{key}={value}\n";
                }
                File.WriteAllText(envFile, env);
                if (Regex.IsMatch(env, @"^APP_KEY=\s*$", RegexOptions.Multiline))
                    await PhpAsync(php, "artisan key:generate --force", dir, ct);
                await PhpAsync(php, "artisan migrate --force", dir, ct);
                break;
            }
            case "drupal":
                await PhpAsync(php, "vendor/drush/drush/drush site:install standard --yes" +
                    $" --db-url=mysql://{a.DbUser}:{a.DbPassword}@{dbHost}:{dbPort}/{a.DbName}" +
                    $" --site-name={Q(r.SiteTitle)} --account-name={Q(r.AdminUser)} --account-pass={Q(r.AdminPassword)} --account-mail={Q(r.AdminEmail)}",
                    dir, ct);
                break;
            case "phpbb":
            {
                var config = Path.Combine(_ctx.Paths.Temp, $"phpbb-{Guid.NewGuid():N}.yml");
                File.WriteAllText(config, $"""
                    installer:
                        admin:
                            name: {Yaml(r.AdminUser)}
                            password: {Yaml(r.AdminPassword)}
                            email: {Yaml(r.AdminEmail)}
                        board:
                            lang: en
                            name: {Yaml(r.SiteTitle)}
                            description: ""
                        database:
                            dbms: mysqli
                            dbhost: {dbHost}
                            dbport: {dbPort}
                            dbuser: {a.DbUser}
                            dbpasswd: {a.DbPassword}
                            dbname: {a.DbName}
                            table_prefix: phpbb_
                        email:
                            enabled: false
                        server:
                            cookie_secure: false
                            server_protocol: http://
                            force_server_vars: false
                            server_name: {site.Domain}
                            server_port: {web.Port}
                            script_path: /
                    """);
                try { await PhpAsync(php, $"install/phpbbcli.php install {Q(config)}", dir, ct); }
                finally { File.Delete(config); }
                FileSystem.DeleteTree(Path.Combine(dir, "install"));
                break;
            }
        }
    }

    /// <summary>Runs the chosen PHP's php.exe with its own php.ini; a failure throws with PHP's output.</summary>
    private static async Task PhpAsync(InstalledPackage php, string args, string workDir, CancellationToken ct)
    {
        var (code, output) = await ProcessRunner.RunAsync(Path.Combine(php.InstallPath, "php.exe"),
            $"-c {Q(PhpHandler.IniFile(php))} {args}", workDir, TimeSpan.FromMinutes(15), ct: ct);
        if (code != 0) throw new InvalidOperationException("The app's installer failed:\n" + output.Trim());
    }

    private static string Q(string s) => ProcessRunner.Quote(s);
    private static string Php(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
    private static string Yaml(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>A WordPress key or salt: 64 random printable characters without quotes or backslashes.</summary>
    private static string Salt() => RandomNumberGenerator.GetString(
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&()*+,-./:;<=>?@[]^_`{|}~", 64);
}
