/*
 * PHP packages are set up and run here. At install, ConfigureAsync builds php.ini from the build's
 * php.ini-development, or from a bare section, and fills it in through Set: it enables extensions,
 * opcache, limits, log and temp paths, the time zone and a downloaded CA bundle. AfterInstallAsync
 * may then make the package the command-line PHP. CreateStartInfo runs php-cgi as a FastCGI
 * listener on the loopback port with that ini.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using SyviTix.Core.Catalog;
using SyviTix.Core.Install;
using SyviTix.Core.Models;

namespace SyviTix.Core.Services;

/// <summary>
/// One PHP-CGI process per instance on its own port; PHP_FCGI_MAX_REQUESTS limits how many
/// requests one process serves.
/// </summary>
public sealed class PhpHandler : PackageHandler
{
    public PhpHandler(SynContext ctx) : base(ctx) { }

    public override PackageKind Kind => PackageKind.Php;
    public override string[] MarkerFiles => ["php-cgi.exe"];

    public static string IniFile(InstalledPackage p) => Path.Combine(p.InstallPath, "php.ini");

    public override string? MainConfigFile(InstalledPackage pkg) => IniFile(pkg);

    // --- Install: this version's own php.ini ---

    static readonly string[] Extensions = ["bz2", "curl", "fileinfo", "gd", "gettext", "intl", "mbstring",
        "exif", "mysqli", "openssl", "pdo_mysql", "pdo_sqlite", "sqlite3", "sodium", "zip", "xsl", "soap", "sockets"];

    public override async Task ConfigureAsync(InstalledPackage pkg, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var dev = Path.Combine(pkg.InstallPath, "php.ini-development");
        // With no development template, every setting below is appended to a bare [PHP] section by
        // Set.
        string ini = File.Exists(dev) ? await File.ReadAllTextAsync(dev, ct) : "[PHP]\n";

        var extDir = Path.Combine(pkg.InstallPath, "ext");
        var logDir = Paths.PackageLogDir(pkg.Id);
        Directory.CreateDirectory(logDir);

        ini = Set(ini, "extension_dir", "\"" + extDir + "\"");
        foreach (var ext in Extensions)
        {
            // Extensions whose DLL is absent from ext are skipped, so only those shipped with this
            // build get enabled.
            if (!File.Exists(Path.Combine(extDir, "php_" + ext + ".dll"))) continue;
            // Matches commented forms such as ";extension=php_curl.dll" or "; extension = curl".
            // The first match is rewritten to "extension=curl"; with no match the line is appended
            // instead.
            var commented = new Regex(@"^;\s*extension\s*=\s*(?:php_)?" + Regex.Escape(ext) + @"(?:\.dll)?\s*$", RegexOptions.Multiline);
            ini = commented.IsMatch(ini) ? commented.Replace(ini, "extension=" + ext, 1) : ini + "\nextension=" + ext;
        }
        if (File.Exists(Path.Combine(extDir, "php_opcache.dll")))
        {
            ini = Regex.Replace(ini, @"^;\s*zend_extension\s*=\s*opcache\s*$", "zend_extension=opcache", RegexOptions.Multiline);
            ini = Set(ini, "opcache.enable", "1");
            ini = Set(ini, "opcache.validate_timestamps", "1");   // edits apply without restart
            ini = Set(ini, "opcache.revalidate_freq", "0");
        }

        ini = Set(ini, "memory_limit", "512M");
        ini = Set(ini, "upload_max_filesize", "256M");
        ini = Set(ini, "post_max_size", "256M");
        ini = Set(ini, "max_execution_time", "120");
        ini = Set(ini, "error_log", "\"" + Path.Combine(logDir, "php_errors.log") + "\"");
        ini = Set(ini, "sys_temp_dir", "\"" + Paths.Temp + "\"");
        ini = Set(ini, "upload_tmp_dir", "\"" + Paths.Temp + "\"");
        ini = Set(ini, "session.save_path", "\"" + Paths.Temp + "\"");
        // If the Windows zone id has no IANA equivalent, date.timezone keeps whatever the template
        // had.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var tz))
            ini = Set(ini, "date.timezone", tz);

        var ca = await EnsureCaBundleAsync(ct);
        if (ca != null)
        {
            ini = Set(ini, "curl.cainfo", "\"" + ca + "\"");
            ini = Set(ini, "openssl.cafile", "\"" + ca + "\"");
        }

        await File.WriteAllTextAsync(IniFile(pkg), ini, ct);
    }

    /// <summary>
    /// Set(";memory_limit = 128M", "memory_limit", "512M") finds no active line, so it rewrites the
    /// commented one to "memory_limit = 512M".
    /// </summary>
    static string Set(string ini, string key, string value)
    {
        // This pattern also matches active lines. That is why the active one is tried first:
        // otherwise a commented line above an active one would be rewritten and the active value
        // would win.
        var commented = new Regex(@"^;?\s*" + Regex.Escape(key) + @"\s*=.*$", RegexOptions.Multiline);
        // "$" is doubled because Regex.Replace reads it as a substitution. The appended form is
        // not passed through Replace and needs no escaping.
        var replacement = key + " = " + value.Replace("$", "$$");
        var active = new Regex(@"^\s*" + Regex.Escape(key) + @"\s*=.*$", RegexOptions.Multiline);
        if (active.IsMatch(ini))
            return active.Replace(ini, replacement, 1);
        if (commented.IsMatch(ini))
            return commented.Replace(ini, replacement, 1);
        return ini + $"\n{key} = {value}\n";
    }

    /// <summary>
    /// curl.cainfo and openssl.cafile need a readable cacert.pem for HTTPS connections out of PHP.
    /// It is downloaded once next to the other SSL files. Null when that fails: the two settings
    /// are then left as they are.
    /// </summary>
    private async Task<string?> EnsureCaBundleAsync(CancellationToken ct)
    {
        var bundle = Path.Combine(Paths.Ssl, "cacert.pem");
        // An existing bundle is reused as is, without re-download or content check.
        if (File.Exists(bundle)) return bundle;
        try
        {
            var pem = await CatalogService.Http.GetStringAsync("https://curl.se/ca/cacert.pem", ct);
            // A reply without a PEM certificate marker is not saved, so the next install tries
            // again.
            if (!pem.Contains("BEGIN CERTIFICATE")) return null;
            await File.WriteAllTextAsync(bundle, pem, ct);
            return bundle;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>The first PHP goes on the command line when the preference asks for it.</summary>
    public override Task AfterInstallAsync(InstalledPackage pkg, CancellationToken ct)
    {
        var prefs = Ctx.Store.State.Preferences;
        // This package takes over only when the preferred CLI PHP id no longer resolves to an
        // installed package, so an existing choice is kept.
        if (prefs.AddPhpToPath && Ctx.Store.FindPackage(prefs.CliPhpId) is null) Ctx.CliPhp.Use(pkg);
        return Task.CompletedTask;
    }

    public override ProcessStartInfo CreateStartInfo(InstalledPackage pkg)
    {
        var psi = Psi(Path.Combine(pkg.InstallPath, "php-cgi.exe"),
            $"-b 127.0.0.1:{pkg.Port} -c {Q(IniFile(pkg))}");
        psi.Environment["PHP_FCGI_MAX_REQUESTS"] = "10000";
        return psi;
    }
}
