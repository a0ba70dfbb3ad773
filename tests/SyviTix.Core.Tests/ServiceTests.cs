using System.Net;
using System.Net.Sockets;
using SyviTix.Core.Models;
using SyviTix.Core.Services;
using SyviTix.Core.Util;

namespace SyviTix.Core.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Php_starts_answers_and_stops()
    {
        using var root = new TestRoot();
        var php = await root.AddAsync(PackageKind.Php, "8.3.14", TestRoot.FreePort());
        var script = Path.Combine(root.Dir, "hello.php");
        File.WriteAllText(script, "<?php echo 'hello ' . (6 * 7);");

        Assert.True(await root.Ctx.Services.StartAsync(php.Id), root.Ctx.Services.Runtime(php.Id).Message);
        Assert.Equal(ServiceStatus.Running, root.Ctx.Services.Runtime(php.Id).Status);
        Assert.True(Ports.IsListening(php.Port));
        Assert.Contains("hello 42", await FastCgi.RequestAsync(php.Port, script));

        await root.Ctx.Services.StopAsync(php.Id);
        Assert.Equal(ServiceStatus.Stopped, root.Ctx.Services.Runtime(php.Id).Status);
        Assert.False(Ports.IsListening(php.Port));
    }

    [Fact]
    public async Task A_taken_port_names_its_owner()
    {
        using var root = new TestRoot();
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            var php = await root.AddAsync(PackageKind.Php, "8.3.14", ((IPEndPoint)taken.LocalEndpoint).Port);

            Assert.False(await root.Ctx.Services.StartAsync(php.Id));
            var rt = root.Ctx.Services.Runtime(php.Id);
            Assert.Equal(ServiceStatus.Error, rt.Status);
            Assert.Contains($"already in use by {System.Diagnostics.Process.GetCurrentProcess().ProcessName} (PID {Environment.ProcessId})", rt.Message);
        }
        finally { taken.Stop(); }
    }
}
