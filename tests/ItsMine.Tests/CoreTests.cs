/*
 * Tests of the log file, the event bus, inventory receipt and UDP discovery, each run against the
 * real services. Log checks read only the part of the log written after the test began and find
 * their entries through a unique marker, so other entries do not interfere. The discovery tests
 * sit in a shared collection, so that nothing else binds UDP port 41234 while they run.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ItsMine.Core.Events;
using ItsMine.Core.Models;
using ItsMine.Core.Services;

namespace ItsMine.Tests;

public sealed class CoreTests
{
    [Fact]
    public void LogServiceAppendsFormattedEntriesToTodaysFile()
    {
        var logService = new LogService();
        // Length of the log before this test writes, so LogSince returns only the new text.
        var start = TestSupport.LogLength();
        var marker = Guid.NewGuid().ToString("N");

        logService.Information("CoreTests", "info " + marker);
        logService.Error("CoreTests", "error " + marker, new InvalidOperationException("broken " + marker));

        var lines = TestSupport.LogSince(start).Split(Environment.NewLine);
        var information = Assert.Single(lines, line => line.Contains("info " + marker));
        Assert.EndsWith(" | Information | CoreTests | info " + marker, information);
        // The first pipe-separated field must parse as a timestamp.
        Assert.True(DateTimeOffset.TryParse(information.Split(" | ")[0], out _));
        // The error entry must sit on one line, with the exception's type and message as a further
        // pipe-separated field.
        Assert.Contains(lines, line => line.Contains(" | Error | CoreTests | error " + marker + " | System.InvalidOperationException: broken " + marker));
    }

    [Fact]
    public void EventBusHandsEventsOnlyToHandlersOfTheirType()
    {
        var eventBus = new EventBus();
        var started = 0;
        var stopped = 0;
        eventBus.Subscribe<DiscoveryServiceStartedEvent>(_ => started++);
        // Two handlers for one type: both must run, so started reaches 2.
        eventBus.Subscribe<DiscoveryServiceStartedEvent>(_ => started++);
        eventBus.Subscribe<DiscoveryServiceStoppedEvent>(_ => stopped++);

        eventBus.Publish(new DiscoveryServiceStartedEvent());

        Assert.Equal(2, started);
        // The stopped handler is keyed by another type and must not be called.
        Assert.Equal(0, stopped);
    }

    [Fact]
    public void ReceiveInventoryStoresACopyAndPublishesIt()
    {
        var eventBus = new EventBus();
        var service = new LibraryInventoryService(new LogService(), eventBus);
        LibraryInventoryReceivedEvent? received = null;
        eventBus.Subscribe<LibraryInventoryReceivedEvent>(e => received = e);
        Assert.Null(service.CurrentInventory);

        var request = new LibraryInventoryRequest
        {
            DeviceInformation = new DeviceInventoryInformation { DeviceName = "Ann's phone" },
            Summary = new LibraryInventorySummary { TotalPhotos = 1, TotalVideos = 1 },
            Assets = [new() { AssetIdentifier = "a1", Filename = "IMG_1.JPG" }, new() { AssetIdentifier = "a2", Filename = "IMG_2.MOV" }]
        };
        var inventory = service.ReceiveInventory(request);
        // Changed after receipt: the stored inventory must keep the old name, which proves it
        // holds a copy.
        request.DeviceInformation.DeviceName = "changed";

        Assert.NotEqual(Guid.Empty, inventory.InventoryId);
        Assert.True(inventory.ReceivedUtc > DateTimeOffset.UtcNow.AddMinutes(-1));
        var current = service.CurrentInventory!;
        Assert.Equal(inventory.InventoryId, current.InventoryId);
        Assert.Equal("Ann's phone", current.DeviceInformation.DeviceName);
        Assert.Equal(["a1", "a2"], current.Assets.Select(asset => asset.AssetIdentifier));
        // The published event carries the same inventory that was returned.
        Assert.Equal(inventory.InventoryId, received!.Inventory.InventoryId);
    }
}

/// <summary>
/// xUnit runs the tests of one collection one after another. The host test shares this collection
/// because it binds the same port.
/// </summary>
[Collection("UDP 41234")]
public sealed class DiscoveryServiceTests
{
    [Fact]
    public void DiscoveryHearsItsOwnAdvertisementAndIgnoresOtherDatagrams()
    {
        var eventBus = new EventBus();
        var discovered = new List<DiscoveredServer>();
        eventBus.Subscribe<ServerDiscoveredEvent>(e => discovered.Add(e.Server));
        var pairingSessionId = Guid.NewGuid();
        var start = TestSupport.LogLength();
        // Broadcasting to loopback makes the service receive its own advertisement, so the test
        // needs no second machine.
        using var service = new DiscoveryService(new LogService(), eventBus, IPAddress.Loopback);
        service.SetActivePairingSession(pairingSessionId);

        service.Start();
        TestSupport.WaitUntil(() => service.GetKnownServers().Count > 0);

        var server = Assert.Single(service.GetKnownServers());
        Assert.Equal(Environment.MachineName, server.ComputerName);
        Assert.Equal(pairingSessionId, server.PairingSessionId);
        // 58443 is also the port the desktop API host is reached on in DesktopTests.
        Assert.Equal(58443, server.TcpPort);
        Assert.NotNull(service.LastBroadcast);
        Assert.Equal(Environment.MachineName, Assert.Single(discovered).ComputerName);

        using (var sender = new UdpClient())
        {
            // Malformed JSON, another application's advertisement, and one without a computer
            // name: none of them may add a server or raise ServerDiscoveredEvent.
            foreach (var datagram in new[]
                     {
                         "{not json",
                         """{"applicationName":"Other","computerName":"other-app"}""",
                         """{"applicationName":"ItsMine","tcpPort":58443}"""
                     })
            {
                sender.Send(Encoding.UTF8.GetBytes(datagram), new IPEndPoint(IPAddress.Loopback, 41234));
            }
        }

        // Waits for the last datagram's log line before checking that the known servers and the
        // events are unchanged.
        TestSupport.WaitUntil(() => TestSupport.LogSince(start).Contains("Discovery broadcast without computer name ignored"));
        Assert.Contains("Invalid discovery broadcast ignored", TestSupport.LogSince(start));
        Assert.Equal(Environment.MachineName, Assert.Single(service.GetKnownServers()).ComputerName);
        Assert.Single(discovered);

        service.Stop();
        Assert.False(service.IsRunning);
        // Binding the port again proves that Stop released it; this open socket then blocks the
        // next service.
        using var rebound = new UdpClient(41234);

        // A discovery port that is already taken is reported in the log.
        using var blocked = new DiscoveryService(new LogService(), eventBus, IPAddress.Loopback);
        blocked.Start();
        TestSupport.WaitUntil(() => TestSupport.LogSince(start).Contains("Discovery listener error"));
    }
}
