using SyviTix.Core.Apps;
using SyviTix.Core.Models;

namespace SyviTix.Core.Tests;

public class DatabaseServerTests
{
    [Fact]
    public async Task MariaDb_is_initialised_started_administered_and_stopped_gracefully()
    {
        using var root = new TestRoot();
        var maria = await root.AddAsync(PackageKind.MariaDb, "11.4.4", TestRoot.FreePort());
        var db = new DatabaseAdmin(root.Ctx);

        await db.EnsureRunningAsync(maria);
        Assert.True(root.Ctx.Services.IsRunning(maria.Id), root.Ctx.Services.Runtime(maria.Id).Message);

        var name = await db.FreeNameAsync(maria, "My-Shop.test");
        Assert.Equal("my_shop", name);
        await db.CreateAsync(maria, name, "shop_user", DatabaseAdmin.NewPassword());
        Assert.True(await db.DatabaseExistsAsync(maria, name));
        Assert.Equal("my_shop_2", await db.FreeNameAsync(maria, "my-shop.local"));
        await db.DropAsync(maria, name, "shop_user");
        Assert.False(await db.DatabaseExistsAsync(maria, name));
        await Assert.ThrowsAsync<ArgumentException>(() => db.DatabaseExistsAsync(maria, "x' OR '1'='1"));

        await root.Ctx.Services.StopAsync(maria.Id);
        Assert.Contains("Shutdown complete", File.ReadAllText(Path.Combine(root.Ctx.Paths.PackageLogDir(maria.Id), "error.log")));
    }

    [Fact]
    public async Task Redis_starts_and_stops_through_redis_cli()
    {
        using var root = new TestRoot();
        var redis = await root.AddAsync(PackageKind.Redis, "7.4.1", TestRoot.FreePort());

        Assert.True(await root.Ctx.Services.StartAsync(redis.Id), root.Ctx.Services.Runtime(redis.Id).Message);
        await root.Ctx.Services.StopAsync(redis.Id);

        Assert.Contains("ready to exit", File.ReadAllText(Path.Combine(root.Ctx.Paths.PackageLogDir(redis.Id), "redis.log")));
    }

    [Fact]
    public async Task PostgreSql_is_initialised_once_started_and_stopped()
    {
        using var root = new TestRoot();
        var pg = await root.AddAsync(PackageKind.PostgreSql, "16.6", TestRoot.FreePort());
        var marker = Path.Combine(root.Ctx.Paths.PackageDataDir(pg.Id), "kept.txt");
        File.WriteAllText(marker, "");
        await root.Ctx.Handler(PackageKind.PostgreSql).ConfigureAsync(pg, null, default);
        Assert.True(File.Exists(marker));

        Assert.True(await root.Ctx.Services.StartAsync(pg.Id), root.Ctx.Services.Runtime(pg.Id).Message);
        await root.Ctx.Services.StopAsync(pg.Id);

        Assert.Contains("database system is shut down", File.ReadAllText(Path.Combine(root.Ctx.Paths.PackageLogDir(pg.Id), "console.log")));
    }
}
