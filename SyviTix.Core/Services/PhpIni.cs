namespace SyviTix.Core.Services;

using System.Text;
using System.Text.RegularExpressions;

public sealed class PhpIni
{
    private readonly List<string> _lines;
    private readonly string _newline;

    public PhpIni(string text)
    {
        // A file that contains any CRLF is written back entirely with CRLF, otherwise with LF.
        _newline = text.Contains("\r\n") ? "\r\n" : "\n";
        _lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // Drops the empty entry that a trailing newline leaves after Split, so that ToString does
        // not add a second newline on each round trip.
        if (_lines.Count > 0 && _lines[^1] == "")
            _lines.RemoveAt(_lines.Count - 1);
    }

    /// <summary>
    /// A missing file starts as a bare [PHP] section, so Set can append to it.
    /// </summary>
    public static PhpIni Load(string file) => new(File.Exists(file) ? File.ReadAllText(file) : "[PHP]\n");

    public override string ToString() => string.Join(_newline, _lines) + _newline;

    /// <summary>Create a .bak next to the file before overwriting it.</summary>
    public void Save(string file)
    {
        // The previous file survives as .bak, and only the latest save is kept because it is
        // overwritten each time.
        if (File.Exists(file)) File.Copy(file, file + ".bak", overwrite: true);
        var tmp = file + ".tmp";
        // The content is written to a sibling temp file first and then moved over the target, so a
        // failed write leaves the original file intact. No BOM is written.
        File.WriteAllText(tmp, ToString(), new UTF8Encoding(false));
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>
    /// The lazy capture together with the trailing \s* trims the value's right side. Inline
    /// comments stay in the capture until Clean removes them.
    /// </summary>
    private static Regex Active(string key) => new(
        @"^\s*" + Regex.Escape(key) + @"\s*=\s*(?<v>.*?)\s*$", RegexOptions.IgnoreCase);

    private static Regex Commented(string key) => new(
        @"^\s*;\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase);

    /// <summary>The value of the last active occurrence, comment-stripped. Only quoted values keep their semicolons.</summary>
    public string? Get(string key)
    {
        var re = Active(key);
        string? value = null;
        foreach (var l in _lines)
        {
            var m = re.Match(l);
            if (m.Success) value = Clean(m.Groups["v"].Value);
        }

        return value;
    }

    /// <summary>Updates the last active occurrence in place and leaves commented-out ones alone, so the user's file keeps its notes.</summary>
    public void Set(string key, string value)
    {
        var line = key + " = " + value;
        var re = Active(key);
        // Only the last active occurrence is considered, because that is the one PHP uses. Earlier
        // duplicates are left untouched.
        var last = _lines.FindLastIndex(l => re.IsMatch(l));
        if (last >= 0)
        {
            // The line is rewritten only when the cleaned value differs, so an unchanged setting
            // keeps its original spacing and trailing comment.
            if (Clean(re.Match(_lines[last]).Groups["v"].Value) != Clean(value)) _lines[last] = line;
            return;
        }

        // With no active line, the first commented-out template line is replaced rather than
        // appended. Failing both, the setting goes to the end of the file.
        var c = _lines.FindIndex(l => Commented(key).IsMatch(l));
        if (c >= 0) { _lines[c] = line; return; }
        _lines.Add(line);
    }

    private static string Clean(string raw)
    {
        var v = raw.Trim();
        // For a quoted value, everything up to the closing quote is kept, semicolons included. For
        // example, "a;b" ; note gives a;b. An unterminated quote only has its quotes trimmed.
        if (v.Length >= 2 && v[0] == '"')
        {
            var end = v.IndexOf('"', 1);
            return end > 0 ? v[1..end] : v.Trim('"');
        }

        // An unquoted value is cut at the first semicolon, so 128M ; limit gives 128M.
        var cut = v.IndexOf(';');
        return (cut >= 0 ? v[..cut] : v).Trim();
    }

    /// <summary>
    /// Matches extension=name, php_name.dll, "name" and a trailing ; comment. The zend_ prefix is
    /// optional, so either kind matches.
    /// </summary>
    private static Regex ExtensionLine(string name, bool commented) => new(
        $@"^\s*{(commented ? @";\s*" : "")}(?<kind>zend_)?extension\s*=\s*""?(?:php_)?{Regex.Escape(name)}(?:\.dll)?""?\s*(;.*)?$",
        RegexOptions.IgnoreCase);

    /// <summary>True for an un-commented <c>extension</c>/<c>zend_extension</c> line, with or without the php_ prefix and .dll.</summary>
    public bool IsExtensionEnabled(string name) => _lines.Any(l => ExtensionLine(name, false).IsMatch(l));

    /// <summary>Uncomments the existing line, appends <c>extension=…</c> (or <c>zend_extension</c>) after the extension block, and comments it out again when switched off.</summary>
    public void SetExtension(string name, bool enabled, bool zend = false)
    {
        var kind = zend ? "zend_extension" : "extension";
        if (enabled)
        {
            if (IsExtensionEnabled(name)) return;

            var commented = _lines.FindIndex(l => ExtensionLine(name, true).IsMatch(l));
            // The uncommented line is rewritten in a canonical form, dropping any php_ prefix,
            // .dll suffix or quotes it had.
            if (commented >= 0) { _lines[commented] = kind + "=" + name; return; }

            // Commented and active extension lines both count as the extension block. The new line
            // goes after the last of them, or at the end of the file when there are none.
            var lastExt = _lines.FindLastIndex(l => Regex.IsMatch(l, @"^\s*;?\s*(zend_)?extension\s*=", RegexOptions.IgnoreCase));
            _lines.Insert(lastExt >= 0 ? lastExt + 1 : _lines.Count, kind + "=" + name);
            return;
        }

        // Every active match is commented out, not just the last one, so duplicates cannot keep
        // the extension loaded.
        for (var i = 0; i < _lines.Count; i++)
            if (ExtensionLine(name, false).IsMatch(_lines[i])) _lines[i] = ";" + _lines[i].TrimStart();
    }
}
