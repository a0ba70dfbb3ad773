namespace SyviTix.Core.Models;

/// <summary>Static metadata about each supported package.</summary>
public sealed record PackageKindInfo(
    PackageKind Kind,
    string DisplayName,
    string Slug,
    PackageCategory Category,
    bool IsService,
    int DefaultPort,
    string Description)
{
    /// <summary>All supported packages.</summary>
    public static readonly IReadOnlyList<PackageKindInfo> All =
    [
        new(PackageKind.Apache, "Apache", "apache", PackageCategory.WebServer, true, 80, "Apache HTTP Server (Apache Lounge Win64 builds)."),
        new(PackageKind.Nginx, "Nginx", "nginx", PackageCategory.WebServer, true, 80, "High-performance web server and reverse proxy."),
        new(PackageKind.LiteSpeed, "OpenLiteSpeed", "litespeed", PackageCategory.WebServer, true, 80, "OpenLiteSpeed in Docker Desktop. It has no Windows build, so it runs in a container with its own PHP (lsphp)."),
        new(PackageKind.Php, "PHP", "php", PackageCategory.Language, true, 9000, "PHP (NTS x64) served over FastCGI. Each version runs side by side."),
        new(PackageKind.MariaDb, "MariaDB", "mariadb", PackageCategory.Database, true, 3306, "MariaDB server, a drop-in replacement for MySQL."),
        new(PackageKind.MySql, "MySQL", "mysql", PackageCategory.Database, true, 3306, "MySQL Community Server."),
        new(PackageKind.PostgreSql, "PostgreSQL", "postgresql", PackageCategory.Database, true, 5432, "PostgreSQL, the advanced open source relational database (EDB Windows binaries)."),
        new(PackageKind.MongoDb, "MongoDB", "mongodb", PackageCategory.Database, true, 27017, "MongoDB Community Server, a document database."),
        new(PackageKind.Redis, "Redis", "redis", PackageCategory.Cache, true, 6379, "Redis in-memory data store (native Windows port)."),
        new(PackageKind.PhpMyAdmin, "phpMyAdmin", "phpmyadmin", PackageCategory.Tool, false, 0, "Web interface for MariaDB and MySQL."),
        new(PackageKind.MongoCompass, "MongoDB Compass", "compass", PackageCategory.Tool, false, 0, "The official desktop app for browsing and editing MongoDB data.")
    ];

    /// <summary>Looks up metadata by kind.</summary>
    public static PackageKindInfo Get(PackageKind kind) => All.First(k => k.Kind == kind);

    /// <summary>True when the kind is a web server.</summary>
    public static bool IsWebServer(PackageKind kind) => Get(kind).Category == PackageCategory.WebServer;
}
