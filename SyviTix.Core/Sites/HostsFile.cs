using System.Security.Principal;

namespace SyviTix.Core.Sites;

/// <summary>
/// Keeps the Windows hosts file in sync with the site list, inside a managed
/// block that is rewritten in place and never touches anything outside it.
/// </summary>
public static class HostsFile
{
    private const string Begin = "# >>> SyviTix (managed block, do not edit) >>>";
    private const string End = "# <<< SyviTix <<<";

    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Every configured host (primary + aliases) except localhost itself.</summary>
    public static IReadOnlyList<string> RequiredNames(IEnumerable<string> hostNames) =>
        hostNames.Select(h => h.Trim().ToLowerInvariant())
            .Where(h => h.Length > 0 && h != "localhost" && !h.EndsWith(".localhost"))
            .Distinct()
            .OrderBy(h => h)
            .ToList();

    /// <summary>Returns the file content with the managed block set to exactly these names.</summary>
    public static string Render(IReadOnlyList<string> names, string current)
    {
        var lines = current.Replace("\r\n", "\n").Split('\n').ToList();
        var begin = lines.FindIndex(l => l.Trim() == Begin);
        var end = lines.FindIndex(l => l.Trim() == End);
        if (begin >= 0 && end > begin)
            lines.RemoveRange(begin, end - begin + 1);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);

        if (names.Count > 0)
        {
            lines.Add("");
            lines.Add(Begin);
            lines.AddRange(names.Select(n => $"127.0.0.1\t{n}"));
            lines.Add(End);
        }

        return string.Join("\r\n", lines) + "\r\n";
    }

    public static bool IsInSync(IReadOnlyList<string> names)
    {
        try
        {
            var current = CurrentNames(File.ReadAllText(Path));
            return current.SetEquals(names);
        }
        catch
        {
            return names.Count == 0;
        }
    }

    /// <summary>Hosts named in the managed block (comment lines ignored).</summary>
    private static HashSet<string> CurrentNames(string content)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inside = false;
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line == Begin) { inside = true; continue; }
            if (line == End) break;
            if (!inside || line.StartsWith('#')) continue;
            foreach (var name in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1))
                result.Add(name);
        }
        return result;
    }

    public static void Apply(IReadOnlyList<string> names)
    {
        var path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
        var current = File.Exists(path) ? File.ReadAllText(path) : "";
        var updated = Render(names, current);
        if (updated == current) return;

        // Retry while another process briefly holds the file.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.WriteAllText(path, updated, new System.Text.UTF8Encoding(false));
                return;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(300);
            }
        }
    }
}
