/*
 * Event payloads for the event bus, which routes each one by its exact type to that type's
 * subscribers. The empty classes only signal that discovery started or stopped. The others each
 * wrap one advertisement, server or inventory, defaulted to an empty instance.
 */
using ItsMine.Core.Models;

namespace ItsMine.Core.Events;

public sealed class DiscoveryServiceStartedEvent
{
}

public sealed class DiscoveryServiceStoppedEvent
{
}

public sealed class DiscoveryBroadcastSentEvent
{
    public DiscoveryAdvertisement Advertisement { get; set; } = new();
}

public sealed class DiscoveryBroadcastReceivedEvent
{
    public DiscoveryAdvertisement Advertisement { get; set; } = new();
}

public sealed class ServerDiscoveredEvent
{
    public DiscoveredServer Server { get; set; } = new();
}

public sealed class ServerExpiredEvent
{
    public DiscoveredServer Server { get; set; } = new();
}

public sealed class LibraryInventoryReceivedEvent
{
    public LibraryInventory Inventory { get; set; } = new();
}
