namespace SyviTix.Core.Models;

/// <summary>What component a package is.</summary>
public enum PackageKind
{
    // Web servers
    Apache,
    Nginx,
    LiteSpeed,

    // Languages
    Php,

    // Databases
    MariaDb,
    /// <summary>
    /// DatabaseAdmin works only with MariaDb and MySql.
    /// </summary>
    MySql,
    PostgreSql,
    MongoDb,

    // Cache
    Redis,

    // Tools
    PhpMyAdmin,
    MongoCompass
}
