/*
 * Starts the real service host with broadcasts sent to loopback, so discovery hears this machine's
 * own advertisement. It then checks that stopping the host stops discovery and that the worker
 * logs its stop.
 */
using ItsMine.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ItsMine.Tests;

[Collection("UDP 41234")]
public sealed class ServiceHostTests
{
    [Fact]
    public async Task HostStartsAndStopsTheProtectionEngine()
    {
        var start = TestSupport.LogLength();
        using var host = ItsMine.Service.Program.CreateHost(["--Discovery:BroadcastAddress=127.0.0.1"]);
        var discovery = host.Services.GetRequiredService<IDiscoveryService>();
        // One instance serves both interfaces, so the worker starting the engine starts discovery.
        Assert.Same(discovery, host.Services.GetRequiredService<IProtectionEngineService>());

        await host.StartAsync();
        TestSupport.WaitUntil(() => discovery.GetKnownServers().Any(server => server.ComputerName == Environment.MachineName));
        Assert.True(discovery.IsRunning);

        await host.StopAsync();
        Assert.False(discovery.IsRunning);
        Assert.Contains("| ItsMine.Service | Protection Engine worker stopped", TestSupport.LogSince(start));
    }
}
