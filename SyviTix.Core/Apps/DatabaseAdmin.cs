using System.Buffers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SyviTix.Core.Models;
using SyviTix.Core.Util;

namespace SyviTix.Core.Apps;

/// <summary>
/// Database and database-user management on a database server through its command-line
/// client. Everything runs against an installed database server (its port and client binary).
/// </summary>
public sealed class DatabaseAdmin
{
    private readonly SynContext _ctx;

    public DatabaseAdmin(SynContext ctx) => _ctx = ctx;

    /// <summary>Installed database servers (MariaDB/MySQL); Postgres/Mongo would need other clients
    /// and admin methods, so no point in offering them here.</summary>
    public IReadOnlyList<InstalledPackage> Servers =>
        _ctx.Store.State.Packages.Where(p =>
                p.Kind is PackageKind.MariaDb or PackageKind.MySql).ToList();

    /// <summary>The MariaDB/MySQL command-line client of a package ('mariadb.exe' or 'mysql.exe'
    /// in <c>server.InstallPath\bin</c>).</summary>
    public static string ClientExe(InstalledPackage server)
    {
        foreach (string name in new[] { "mariadb.exe", "mysql.exe" })
        {
            string path = Path.Combine(server.InstallPath, "bin", name);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("No mariadb.exe or mysql.exe in " + server.InstallPath + @"\bin.");
    }

    /// <summary>The MariaDB/MySQL dump tool of a package ('mariadb-dump.exe' or 'mysqldump.exe'
    /// in <c>server.InstallPath\bin</c>), for the daily backup.</summary>
    public static string DumpExe(InstalledPackage server)
    {
        foreach (string name in new[] { "mariadb-dump.exe", "mysqldump.exe" })
        {
            string path = Path.Combine(server.InstallPath, "bin", name);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("No mariadb-dump.exe or mysqldump.exe in " + server.InstallPath + @"\bin.");
    }

    /// <summary>The database server must be running and accept queries before a statement.</summary>
    public async Task EnsureRunningAsync(InstalledPackage server)
    {
        if (_ctx.Services.IsRunning(server.Id)) return;
        bool alive = Ports.IsListening(server.Port);
        if (alive)
        {
            // A port that is open could belong to any program, so a SELECT 1 as root over TCP
            // proves it is a database server answering.
            var (ownCode, _) = await ProcessRunner.RunAsync(ClientExe(server),
                $"-u root -h 127.0.0.1 -P {server.Port} --protocol=TCP -e \"SELECT 1\"", timeout: TimeSpan.FromSeconds(10));
            alive = ownCode == 0;
        }
        if (alive) return; // answered: a server outside this installation still serves us
        // Only when nothing answers is our own service started; a failed start throws with the
        // service's runtime message.
        if (!await _ctx.Services.StartAsync(server.Id))
            throw new InvalidOperationException(server.DisplayName + " could not start: " + _ctx.Services.Runtime(server.Id).Message);
    }

    /// <summary>Runs a SQL statement and hands back its output (empty without a SELECT).</summary>
    public async Task<string> ExecAsync(InstalledPackage server, string sql, CancellationToken ct = default)
    {
        // --batch makes the output plain columns (for SHOW/SELECT against
        // information_schema); --skip-column-names drops the header row.
        string args = $"-u root -h 127.0.0.1 -P {server.Port} --protocol=TCP --batch --skip-column-names -e {ProcessRunner.Quote(sql)}";
        // Runs with a two-minute timeout; a nonzero exit code throws with the client's output, so
        // callers never see a partial result as success.
        var (code, out_) = await ProcessRunner.RunAsync(ClientExe(server), args,
            timeout: TimeSpan.FromMinutes(2), ct: ct);
        if (code != 0) throw new InvalidOperationException("The database command failed: " + out_.Trim());
        // Hand back ONLY the SQL result: the client prints its own warnings
        // on stdout, which would break every caller that reads a COUNT.
        return string.Join("\n", out_.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => !l.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase)
                      && !l.StartsWith("Warning:", StringComparison.Ordinal)));
    }

    public async Task<bool> DatabaseExistsAsync(InstalledPackage server, string name, CancellationToken ct = default)
    {
        // Names are spliced into the SQL text unquoted by parameters, so every name passes
        // CheckName first.
        CheckName(name);
        string answer = (await ExecAsync(server,
            $"SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = '{name}'", ct)).Trim();
        // the value is on the last line
        string last = answer.Split('\n').LastOrDefault()?.Trim() ?? "";
        // A non-numeric last line means the server printed something else, so it throws rather
        // than guessing existence.
        if (!int.TryParse(last, out int count))
            throw new InvalidOperationException("Unexpected answer from the database server: " + answer);
        return count > 0;
    }

    /// <summary>
    /// Creates the database (utf8mb4) and a user that may reach it over localhost AND 127.0.0.1
    /// (MySQL treats the two as different hosts). An existing user keeps its password and only
    /// gets the grant.
    /// </summary>
    public async Task CreateAsync(InstalledPackage server, string db, string user, string password, CancellationToken ct = default)
    {
        CheckName(db);
        CheckName(user);
        // Backslashes are doubled and single quotes doubled so the password stays inside its SQL
        // string literal.
        string pw = password.Replace("\\", "\\\\").Replace("'", "''");
        // CREATE DATABASE has no IF NOT EXISTS, so an existing database makes the whole statement
        // fail; FreeNameAsync picks a name that avoids this.
        await ExecAsync(server,
            $"CREATE DATABASE `{db}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci; " +
            $"CREATE USER IF NOT EXISTS '{user}'@'localhost' IDENTIFIED BY '{pw}'; " +
            $"CREATE USER IF NOT EXISTS '{user}'@'127.0.0.1' IDENTIFIED BY '{pw}'; " +
            $"GRANT ALL PRIVILEGES ON `{db}`.* TO '{user}'@'localhost'; " +
            $"GRANT ALL PRIVILEGES ON `{db}`.* TO '{user}'@'127.0.0.1'; FLUSH PRIVILEGES;", ct);
    }

    /// <summary>Drops the database (DROP DATABASE removes all its tables, views and routines
    /// with it), and a dedicated user with it if you pass one. Used when undoing an install.</summary>
    public async Task DropAsync(InstalledPackage server, string db, string? user, CancellationToken ct = default)
    {
        CheckName(db);
        string stm = $"DROP DATABASE IF EXISTS `{db}`;";
        // Null leaves users alone; a shared user must not be dropped with one of its databases.
        if (user != null)
        {
            CheckName(user);
            stm += $" DROP USER IF EXISTS '{user}'@'localhost'; DROP USER IF EXISTS '{user}'@'127.0.0.1';";
        }
        await ExecAsync(server, stm, ct);
    }

    /// <summary>
    /// A database name that does not exist yet on <paramref name="server"/>: 'myapp.local' becomes
    /// 'myapp', then 'myapp_2', ... so the installer's own 'CREATE DATABASE ...
    /// CHARACTER SET utf8mb4' does not stop on an existing database. (Some CMS installers end
    /// the whole process when that happens, leaving no log for the user.)
    /// </summary>
    public async Task<string> FreeNameAsync(InstalledPackage server, string domain, CancellationToken ct = default)
    {
        // Only the part before the first dot is used: 'My-Shop.local' becomes 'my_shop'.
        string baseName = Regex.Replace(domain.ToLowerInvariant().Split('.')[0], "[^a-z0-9]", "_").Trim('_');
        if (baseName.Length == 0) baseName = "app";
        // 28 characters plus a suffix like '_100' stays well inside CheckName's 64-character
        // limit.
        baseName = baseName.Length > 28 ? baseName[..28] : baseName; // MySQL 64 limit minus suffix
        string name = baseName;
        // Starts at 2 so the first clash yields 'myapp_2'; each try costs one query against the
        // server.
        for (int i = 2; await DatabaseExistsAsync(server, name, ct); i++)
        {
            // After 99 taken names it stops rather than querying without end.
            if (i > 100) throw new InvalidOperationException("Could not find a free database name for " + domain + ".");
            name = $"{baseName}_{i}";
        }
        return name;
    }

    /// <summary>A cryptographically random, SQL-safe password (no quotes, backslashes or spaces).</summary>
    public static string NewPassword(int length = 20) =>
        string.Create(length, "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", (span, chars) =>
        {
            // GetInt32 draws without modulo bias; the alphabet leaves out look-alikes such as 0,
            // O, 1, l and I.
            for (int i = 0; i < span.Length; i++)
                span[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        });

    private static void CheckName(string name)
    {
        // Only ASCII letters, digits and underscore, 1 to 64 characters; this is what makes
        // splicing names into SQL possible.
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_]{1,64}$"))
            throw new ArgumentException("'" + name + "' is not a safe database name.");
    }
}

/// <summary>
/// A removal routine that does not give up at the first blip. On Windows a log file, a
/// cache file or a freshly downloaded zip can stay locked for a moment — by your own
/// apache.exe, by an antivirus just scanning, or by the search indexer — and a plain
/// <c>Directory.Delete</c> then throws IOException before getting anywhere near the next
/// teardown step. Retries a few times with a short wait; DeleteTree never throws, so a
/// teardown ends up as many complete steps as it can, not one exception's worth.
/// </summary>
internal static class FileSystem
{
    /// <summary>Recursive delete that survives read-only attributes and brief locks.</summary>
    public static bool DeleteTree(string dir)
    {
        // Five tries with 400 ms apart give a lock about two seconds to clear.
        for (int tries = 0; tries < 5; tries++)
        {
            try
            {
                // A missing directory counts as already deleted.
                if (!Directory.Exists(dir)) return true;
                // .git etc. come out of the zip read-only and keep the directory from deleting
                var info = new DirectoryInfo(dir);
                // Recursive Delete fails on a read-only file, so the flag is cleared on every
                // entry first.
                foreach (var f in info.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                    if (f.Attributes.HasFlag(FileAttributes.ReadOnly)) f.Attributes &= ~FileAttributes.ReadOnly;
                if (info.Attributes.HasFlag(FileAttributes.ReadOnly)) info.Attributes &= ~FileAttributes.ReadOnly;
                info.Delete(recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Threading.Thread.Sleep(400); // something still holds a handle open
            }
        }
        // Reached only after all tries failed.
        return !Directory.Exists(dir); // gone anyway (a racing process deleted it) is good
    }
}
