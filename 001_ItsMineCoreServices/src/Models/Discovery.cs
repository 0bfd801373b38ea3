/*
 * Shapes for server discovery: the advertisement as it travels on the wire, and a discovered
 * server with the time it was last seen.
 */
namespace ItsMine.Core.Models;

/// <summary>
/// The advertisement a server broadcasts, serialised as camelCase JSON on the wire.
/// </summary>
public sealed class DiscoveryAdvertisement
{
    public string ApplicationName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// The discovery test shows a broadcast without a computer name being logged and ignored.
    /// </summary>
    public string? ComputerName { get; set; }

    public Guid? PairingSessionId { get; set; }

    public int TcpPort { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}

public sealed class DiscoveredServer
{
    public string ApplicationName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string ComputerName { get; set; } = string.Empty;

    public Guid? PairingSessionId { get; set; }

    public int TcpPort { get; set; }

    public DateTimeOffset LastSeen { get; set; }
}
