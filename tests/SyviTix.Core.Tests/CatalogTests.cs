using SyviTix.Core.Catalog;
using SyviTix.Core.Models;

namespace SyviTix.Core.Tests;

public class CatalogTests
{
    [Fact]
    public async Task Without_network_the_bundled_list_is_used_and_cached_on_disk()
    {
        using var root = new TestRoot();

        var releases = await root.Ctx.Catalog.GetReleasesAsync(PackageKind.Nginx);

        Assert.Equal(Fallback.For(PackageKind.Nginx), releases);
        Assert.True(File.Exists(root.Ctx.Paths.CatalogCacheFile));
        Assert.Equal(releases, new CatalogService(root.Ctx.Paths).GetCached(PackageKind.Nginx));
    }
}
