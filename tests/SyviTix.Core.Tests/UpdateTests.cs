/*
 * Tests the update service against a local file server: checking a versions feed for newer
 * releases, and downloading an installer whose SHA-256 must match the manifest. Each test builds
 * its own TestRoot and FileServer and disposes both.
 */
using System.Security.Cryptography;
using System.Text;
using SyviTix.Core.Updates;

namespace SyviTix.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// Every url starts with the URL marker, which is replaced by the server address before
    /// serving. One entry has a null sha256 and another has no released or notes, so the check must
    /// accept those fields as missing.
    /// </summary>
    private const string Feed = """
        [{"version":"1.2.0","released":"2026-11-01","notes":"b","url":"URLsyvitix-1.2.0.msi","sha256":null},
         {"version":"1.10.0","released":"2026-12-01","notes":"c","url":"URLsyvitix-1.10.0.msi"},
         {"version":"1.0.0","url":"URLsyvitix-1.0.0.msi"}]
        """;

    [Fact]
    public async Task Check_lists_newer_releases_newest_first()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        server.Serve("versions.json", Encoding.UTF8.GetBytes(Feed.Replace("URL", server.Url)), "application/json");
        var updates = new UpdateService(root.Ctx.Paths, server.Url);

        var result = await updates.CheckAsync(new Version(1, 1, 0));
        // Against 1.1.0, 1.0.0 drops out and 1.10.0 comes before 1.2.0, so versions are compared
        // as numbers, not as text.
        Assert.Equal(["1.10.0", "1.2.0"], result.Newer.Select(m => m.Version));
        Assert.Equal("2026-12-01", result.Latest!.Released);

        // A release equal to the current version does not count as newer, which leaves Latest
        // null.
        var upToDate = await updates.CheckAsync(new Version(1, 10, 0));
        Assert.False(upToDate.IsNewer);
        Assert.Null(upToDate.Latest);

        server.Serve("versions.json", "<html>not here</html>"u8.ToArray(), "text/html");
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckAsync(new Version(1, 0, 0)));
    }

    [Fact]
    public async Task Download_keeps_a_matching_installer_and_drops_a_damaged_one()
    {
        using var root = new TestRoot();
        using var server = new FileServer();
        var msi = RandomNumberGenerator.GetBytes(200_000);
        var url = server.Serve("syvitix-1.2.0.msi", msi, "application/octet-stream");
        var updates = new UpdateService(root.Ctx.Paths, server.Url);
        var reported = new List<double>();

        var file = await updates.DownloadAsync(new UpdateManifest("1.2.0", null, null, url, Convert.ToHexString(SHA256.HashData(msi))),
            new SyncProgress(reported.Add));
        Assert.Equal(msi, File.ReadAllBytes(file));
        // The final progress value must be 1, meaning the whole file was received.
        Assert.Equal(1, reported[^1]);

        File.Delete(file);
        // The expected hash differs from the served bytes, so the download must throw and leave
        // nothing in the downloads folder.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            updates.DownloadAsync(new UpdateManifest("1.2.0", null, null, url, new string('0', 64)), null));
        Assert.Empty(Directory.EnumerateFiles(root.Ctx.Paths.Downloads));
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, so the list is
    /// filled before the asserts read it.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
