using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SyviTix.Core.Catalog;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Util;

namespace SyviTix.Core.Services;

/// <summary>
/// OpenLiteSpeed runs inside a Docker container with 127.0.0.1:port mapped to the container's port
/// 80, and 127.0.0.1:sslport mapped to 443. The generated configuration is mounted at
/// /usr/local/lsws/conf, the logs at /usr/local/lsws/logs, each site's folder at
/// /var/www/syvitix/&lt;name&gt;, and the certificates read-only at /syvitix/ssl.
/// </summary>
public sealed class LiteSpeedHandler : WebServerHandler
{
    /// <summary>
    /// Site folders are mounted under this path, one sub-folder per virtual host name, so each
    /// vhRoot is ContainerSites/&lt;name&gt;/.
    /// </summary>
    private const string ContainerSites = "/var/www/syvitix";

    public LiteSpeedHandler(SynContext ctx) : base(ctx) { }

    public override PackageKind Kind => PackageKind.LiteSpeed;
    public override string[] MarkerFiles => [@"conf-default\httpd_config.conf"];
    public override bool UsesCustomInstall => true;

    public static string Image(InstalledPackage pkg) => "litespeedtech/openlitespeed:" + pkg.Version;

    /// <summary>
    /// Characters Docker does not accept in a container name become "-", so an id such as "ols 1.8"
    /// gives "syvitix-ols-1.8".
    /// </summary>
    public static string ContainerName(InstalledPackage pkg) =>
        "syvitix-" + Regex.Replace(pkg.Id, "[^a-zA-Z0-9_.-]", "-");

    private string ConfDir(InstalledPackage pkg) => Path.Combine(Paths.PackageConfigDir(pkg.Id), "conf");
    private string MainConf(InstalledPackage pkg) => Path.Combine(ConfDir(pkg), "httpd_config.conf");
    public override string? MainConfigFile(InstalledPackage pkg) => Path.Combine(Paths.PackageConfigDir(pkg.Id), "custom.conf");

    /// <summary>The PHP version bundled in a LiteSpeed build, read off its "lsphp" + digits suffix
    /// ("lsphp83" => "8.3"). Null when the version has no such suffix.</summary>
    public static string? BundledPhp(InstalledPackage pkg)
    {
        // The first digit is the major version and the rest the minor: "lsphp83" gives "8.3",
        // "lsphp810" gives "8.10".
        var m = Regex.Match(pkg.Version, @"lsphp(\d)(\d+)$");
        return m.Success ? $"{m.Groups[1].Value}.{m.Groups[2].Value}" : null;
    }

    /// <summary>Docker Desktop's CLI: the stock location first, then PATH.</summary>
    public static string DockerExe()
    {
        var stock = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Docker", "Docker", "resources", "bin", "docker.exe");
        if (File.Exists(stock)) return stock;
        // PATH entries are tried in order; an entry with characters Path.Combine rejects is
        // skipped rather than ending the search.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var exe = Path.Combine(dir.Trim(), "docker.exe");
                if (File.Exists(exe)) return exe;
            }
            catch (ArgumentException) { }
        }
        // Neither the stock location nor any PATH folder holds docker.exe.
        throw new FileNotFoundException(
            "Docker Desktop is not installed. OpenLiteSpeed runs in Docker on Windows: install Docker "
            + "Desktop from docker.com first.");
    }

    /// <summary>
    /// Every docker call goes through the CLI from the temp folder, so relative paths never depend
    /// on the app's working directory; two minutes unless the caller says otherwise.
    /// </summary>
    private static Task<(int Code, string Output)> Docker(string args, TimeSpan? timeout = null, CancellationToken ct = default) =>
        ProcessRunner.RunAsync(DockerExe(), args, Path.GetTempPath(), timeout ?? TimeSpan.FromMinutes(2), ct: ct);

    /// <summary>Null when the Docker engine answers; otherwise a message telling the user what to do.</summary>
    public static async Task<string?> DockerProblemAsync()
    {
        try
        {
            // "docker info" only succeeds when the engine answers, so its exit code tells a
            // running engine from a stopped one.
            var (code, output) = await Docker("info --format \"{{.ServerVersion}}\"", TimeSpan.FromSeconds(20));
            return code == 0 ? null
                : "Docker Desktop is not running. Start Docker Desktop, wait until it says the engine is "
                + "running, then try again.\n" + output.Trim();
        }
        catch (FileNotFoundException e) { return e.Message; }
    }

    // --- Install ---

    public override async Task CustomInstallAsync(PackageRelease release, string target,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var problem = await DockerProblemAsync();
        if (problem is not null) throw new InvalidOperationException(problem);

        var image = "litespeedtech/openlitespeed:" + release.Version;
        progress?.Report(new($"Downloading the {image} image (a few hundred MB the first time)…"));
        // The first pull can take far longer than the two-minute default, hence thirty minutes.
        var (code, output) = await Docker("pull " + image, TimeSpan.FromMinutes(30), ct);
        if (code != 0) throw new InvalidOperationException("docker pull " + image + " failed:\n" + output.Trim());

        // The image's own configuration is taken out of it, to be edited from now on on the
        // Windows side. The container is only created, never started.
        progress?.Report(new("Copying the default OpenLiteSpeed configuration…"));
        // A random suffix keeps two installs running at once from colliding on the probe
        // container's name.
        var probe = "syvitix-ols-probe-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            (code, output) = await Docker($"create --name {probe} {image}", ct: ct);
            if (code != 0) throw new InvalidOperationException(output.Trim());
            (code, output) = await Docker($"cp {probe}:/usr/local/lsws/conf \"{Path.Combine(target, "conf-default")}\"", ct: ct);
            if (code != 0) throw new InvalidOperationException("Could not copy the default configuration:\n" + output.Trim());
        }
        finally
        {
            // Runs even when create or cp failed, so no probe container is left behind; its own
            // result is ignored.
            await Docker("rm -f " + probe);
        }
    }

    /// <summary>Removing the package removes the container, and the image too once no other installed package uses the same version.</summary>
    public override async Task BeforeUninstallAsync(InstalledPackage pkg)
    {
        await Docker("rm -f " + ContainerName(pkg));
        // The image is shared by every LiteSpeed package of the same version, so it is kept while
        // any other one still uses it.
        if (!Ctx.Store.PackagesOf(PackageKind.LiteSpeed).Any(p => p.Id != pkg.Id && p.Version == pkg.Version))
            await Docker("rmi " + Image(pkg));
    }

    /// <summary>Null when the Docker engine is running; any leftover container of the package is removed.</summary>
    public override async Task<string?> TestConfigAsync(InstalledPackage pkg)
    {
        var problem = await DockerProblemAsync();
        if (problem is not null) return problem;
        // "run --rm" cleans up only on a normal exit; a container left after a crash keeps its
        // name taken and the next start fails.
        await Docker("rm -f " + ContainerName(pkg));   // a leftover container would block the next run's name
        return null;
    }

    public override ProcessStartInfo CreateStartInfo(InstalledPackage pkg)
    {
        var args = new StringBuilder();
        // host.docker.internal lets the server inside the container reach services on the Windows
        // host, such as the PHP and database ports.
        args.Append($"run --rm --name {ContainerName(pkg)} --add-host=host.docker.internal:host-gateway");
        args.Append($" -p 127.0.0.1:{pkg.Port}:80");
        // The HTTPS port is published only when a site uses SSL, so SslPort needs to be free only
        // then.
        if (AnySsl(pkg)) args.Append($" -p 127.0.0.1:{pkg.SslPort}:443");
        args.Append($" -v \"{ConfDir(pkg)}:/usr/local/lsws/conf\"");
        args.Append($" -v \"{Paths.PackageLogDir(pkg.Id)}:/usr/local/lsws/logs\"");
        // Certificates are read-only inside the container; InSsl maps Windows certificate paths to
        // this mount.
        args.Append($" -v \"{Paths.Ssl}:/syvitix/ssl:ro\"");
        foreach (var (name, host, _) in Mounts(pkg))
            args.Append($" -v \"{host}:{ContainerSites}/{name}\"");
        args.Append($" {Image(pkg)}");
        return Psi(DockerExe(), args.ToString(), Path.GetTempPath());
    }

    /// <summary>SIGTERM, then docker removes the container; lsws shuts down cleanly on SIGTERM.</summary>
    public override async Task GracefulStopAsync(InstalledPackage pkg, Process process) =>
        await Docker("stop -t 10 " + ContainerName(pkg), TimeSpan.FromSeconds(30));

    /// <summary>(virtual host name, Windows folder to mount, sub-folder of it that is the document root)</summary>
    private IReadOnlyList<(string Name, string Host, string DocSub)> Mounts(InstalledPackage pkg)
    {
        // The default virtual host always comes first and serves every host name no site claims.
        var list = new List<(string, string, string)> { ("_default", Paths.DefaultWww, "") };
        foreach (var site in SitesFor(pkg))
        {
            var full = Path.GetFullPath(site.DocumentRoot).TrimEnd('\\');
            var parent = Path.GetDirectoryName(full);
            // Mounting the parent lets the document root be a sub-folder of the mount; a drive
            // root such as "C:\" (length 3) cannot be mounted that way, so the site folder itself
            // is mounted and the document root is the mount.
            if (parent == null || parent.Length <= 3)
                list.Add((VhName(site), full, ""));   // the parent is a drive root: mount the site folder itself
            else
                list.Add((VhName(site), parent, Path.GetFileName(full)));
        }
        return list;
    }

    /// <summary>
    /// Every non-alphanumeric character becomes "_": "my-site.test" gives "my_site_test". Two
    /// domains that differ only in such characters get the same name.
    /// </summary>
    private static string VhName(Site site) => Regex.Replace(site.Domain, "[^a-zA-Z0-9]", "_");

    // --- Configuration ---

    public override void WriteConfig(InstalledPackage pkg)
    {
        var defaultConf = Path.Combine(pkg.InstallPath, "conf-default");
        var target = ConfDir(pkg);
        Directory.CreateDirectory(Paths.PackageLogDir(pkg.Id));
        Directory.CreateDirectory(Paths.DefaultWww);
        // The conf folder is rebuilt from the image's defaults each time, so edits made in it
        // directly are lost; only custom.conf survives.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        foreach (var dir in Directory.EnumerateDirectories(defaultConf, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(defaultConf, dir)));
        // Needed when the default conf has no sub-folders, as the loop above then creates nothing.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(defaultConf, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(defaultConf, file)), true);

        // Line endings are normalised to "\n" so the multi-line block patterns and the written
        // file match what lsws expects on Linux.
        var main = File.ReadAllText(Path.Combine(defaultConf, "httpd_config.conf")).Replace("\r\n", "\n");
        // The image's sample virtual host, listeners and templates give way to the generated ones.
        foreach (var header in new[] { @"virtualHost\s+Example", @"listener\s+\w+", @"vhTemplate\s+\w+" })
            main = RemoveBlocks(main, header);

        var sites = SitesFor(pkg);
        var mounts = Mounts(pkg);

        var sb = new StringBuilder(main.TrimEnd());
        sb.Append("\n\n# ---- Generated by SyviTix. Changes are overwritten; put your own directives in custom.conf. ----\n");

        var listener = new StringBuilder("listener SyviTix_HTTP {\n  address *:80\n  secure 0\n");
        var listenerSsl = new StringBuilder();
        // One listener holds one certificate: the first SSL site's is used as the listener
        // default, and every SSL site gets its own in vhssl.
        var anyCert = sites.Where(s => s.Ssl).Select(s => Ctx.Certificates.EnsureSiteCertificate(s)).FirstOrDefault();
        // The HTTPS listener exists only if there is a certificate; without it the SSL mappings
        // below are also skipped.
        if (anyCert.Item1 != null || anyCert.Item2 != null)
            listenerSsl.Append($"listener SyviTix_HTTPS {{\n  address *:443\n  secure 1\n  keyFile {InSsl(anyCert.Item2!)}\n  certFile {InSsl(anyCert.Item1!)}\n");

        foreach (var (name, host, docSub) in mounts)
        {
            var site = sites.FirstOrDefault(s => VhName(s) == name);
            var dir = Path.Combine(target, "vhosts", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "vhconf.conf"), VhConf(docSub, site), new UTF8Encoding(false));

            sb.Append($"\nvirtualHost {name} {{\n  vhRoot {ContainerSites}/{name}/\n  configFile conf/vhosts/{name}/vhconf.conf\n");
            sb.Append("  allowSymbolLink 1\n  enableScript 1\n  restrained 0\n  setUIDMode 0\n}\n");

            // The default host maps "*", so it catches any host name not mapped to a site.
            var hosts = site == null ? "*" : string.Join(", ", site.AllHostNames);
            listener.Append($"  map {name} {hosts}\n");
            if (site?.Ssl == true && listenerSsl.Length > 0) listenerSsl.Append($"  map {name} {hosts}\n");
        }

        sb.Append('\n').Append(listener).Append("}\n");
        if (listenerSsl.Length > 0) sb.Append('\n').Append(listenerSsl).Append("}\n");

        var custom = Path.Combine(Paths.PackageConfigDir(pkg.Id), "custom.conf");
        if (!File.Exists(custom))
            File.WriteAllText(custom, "# Your own OpenLiteSpeed server-level directives, appended to httpd_config.conf. Never overwritten by SyviTix.\n");
        // custom.conf is appended last, after the generated blocks.
        sb.Append('\n').Append(File.ReadAllText(custom)).Append('\n');

        File.WriteAllText(MainConf(pkg), sb.ToString(), new UTF8Encoding(false));
    }

    private string VhConf(string docSub, Site? site)
    {
        // With docSub "public" and name "app", the document root is /var/www/syvitix/app/public/.
        var docRoot = docSub.Length > 0 ? "$VH_ROOT/" + docSub + "/" : "$VH_ROOT/";

        var sb = new StringBuilder();
        sb.Append($"docRoot {docRoot}\n");
        sb.Append("enableGzip 1\n\n");
        sb.Append("index {\n  useServer 0\n  indexFiles index.php, index.html, index.htm\n  autoIndex 0\n}\n\n");
        sb.Append("rewrite {\n  enable 1\n  autoLoadHtaccess 1\n}\n\n");
        sb.Append($"context / {{\n  location {docRoot}\n  allowBrowse 1\n  rewrite {{\n    RewriteFile .htaccess\n  }}\n}}\n\n");
        sb.Append($"errorlog $SERVER_ROOT/logs/{site?.Domain ?? "default"}.error.log {{\n  useServer 0\n  logLevel WARN\n  rollingSize 10M\n}}\n\n");
        sb.Append($"accesslog $SERVER_ROOT/logs/{site?.Domain ?? "default"}.access.log {{\n  useServer 0\n  rollingSize 10M\n  keepDays 7\n}}\n");

        if (site?.Ssl == true)
        {
            var (crt, key) = Ctx.Certificates.EnsureSiteCertificate(site);
            sb.Append($"vhssl {{\n  keyFile {InSsl(key!)}\n  certFile {InSsl(crt!)}\n}}\n");
        }
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>
    /// A Windows path such as &lt;Ssl&gt;\sites\a.crt becomes /syvitix/ssl/sites/a.crt.
    /// </summary>
    private string InSsl(string file) => "/syvitix/ssl/" + Path.GetRelativePath(Paths.Ssl, file).Replace('\\', '/');

    /// <summary>Removes every OpenLiteSpeed "keyword arg... { ... }" block (multi-line, nested) whose header matches.</summary>
    private static string RemoveBlocks(string text, string headerPattern)
    {
        // The header must start a line and be followed by "{", so a keyword inside a comment or
        // value is not matched.
        var header = new Regex(@"(?m)^\s*" + headerPattern + @"\s*\{");
        while (true)
        {
            var m = header.Match(text);
            if (m == null || !m.Success) break;
            var depth = 0;
            // Braces are counted from the header's opening brace, so nested blocks are removed
            // together with their parent.
            var i = text.IndexOf('{', m.Index);
            for (; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}') { depth--; if (depth == 0) break; }
            }
            // An unclosed block is removed up to the end of the text, so the loop still ends.
            text = text.Remove(m.Index, Math.Min(i + 1, text.Length) - m.Index);
        }
        return text;
    }
}
