using SyviTix.Core.Models;

namespace SyviTix.Core.Catalog;

/// <summary>The bundled release list, used when an upstream listing cannot be read.</summary>
public static class Fallback
{
    /// <summary>
    /// Entries of one kind are listed newest first, and For keeps that order. The PostgreSQL,
    /// phpMyAdmin and LiteSpeed entries come from CatalogService helpers rather than literal
    /// addresses.
    /// </summary>
    private static readonly IReadOnlyList<PackageRelease> Releases =
    [
        new(PackageKind.Php, "8.4.1", "https://windows.php.net/downloads/releases/archives/php-8.4.1-nts-Win32-vs17-x64.zip"),
        new(PackageKind.Php, "8.3.14", "https://windows.php.net/downloads/releases/archives/php-8.3.14-nts-Win32-vs16-x64.zip"),
        new(PackageKind.Php, "8.2.26", "https://windows.php.net/downloads/releases/archives/php-8.2.26-nts-Win32-vs16-x64.zip"),
        new(PackageKind.Apache, "2.4.62", "https://www.apachelounge.com/download/VS17/binaries/httpd-2.4.62-240904-win64-VS17.zip"),
        new(PackageKind.Nginx, "1.27.3", "https://nginx.org/download/nginx-1.27.3.zip"),
        new(PackageKind.Nginx, "1.26.2", "https://nginx.org/download/nginx-1.26.2.zip"),
        new(PackageKind.MariaDb, "11.4.4", "https://archive.mariadb.org/mariadb-11.4.4/winx64-packages/mariadb-11.4.4-winx64.zip"),
        new(PackageKind.MariaDb, "10.11.10", "https://archive.mariadb.org/mariadb-10.11.10/winx64-packages/mariadb-10.11.10-winx64.zip"),
        new(PackageKind.MySql, "8.4.3", "https://dev.mysql.com/get/Downloads/MySQL-8.4/mysql-8.4.3-winx64.zip"),
        new(PackageKind.MySql, "8.0.40", "https://dev.mysql.com/get/Downloads/MySQL-8.0/mysql-8.0.40-winx64.zip"),
        CatalogService.PostgresRelease("17.2"),
        CatalogService.PostgresRelease("16.6"),
        new(PackageKind.MongoDb, "8.0.4", "https://fastdl.mongodb.org/windows/mongodb-windows-x86_64-8.0.4.zip"),
        new(PackageKind.MongoDb, "7.0.16", "https://fastdl.mongodb.org/windows/mongodb-windows-x86_64-7.0.16.zip"),
        new(PackageKind.Redis, "7.4.1", "https://github.com/redis-windows/redis-windows/releases/download/7.4.1/Redis-7.4.1-Windows-x64-msys2.zip"),
        CatalogService.PhpMyAdminRelease("5.2.2"),
        CatalogService.PhpMyAdminRelease("5.2.1"),
        CatalogService.LiteSpeedRelease("1.8.2-lsphp83"),
        new(PackageKind.MongoCompass, "1.44.7", "https://github.com/mongodb-js/compass/releases/download/v1.44.7/mongodb-compass-1.44.7-win32-x64.zip"),
    ];

    /// <summary>
    /// Builds a new list on every call, so callers cannot change the bundled table. A kind with no
    /// entries gives an empty list, never null.
    /// </summary>
    public static IReadOnlyList<PackageRelease> For(PackageKind kind) => Releases.Where(r => r.Kind == kind).ToList();
}
