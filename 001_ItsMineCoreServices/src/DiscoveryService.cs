/*
 * Announces this machine on the local network over UDP and keeps a table of other machines that
 * announce themselves the same way. Start launches three background loops that share one
 * cancellation token. One sends a JSON advertisement every five seconds, one listens on the same
 * UDP port and records each valid advertisement keyed by computer name, and one removes entries
 * not refreshed within thirty seconds. The server table, the pairing session id, the token source
 * and the listener socket are all guarded by syncRoot, and stored entries leave the class only as
 * copies. Stop cancels the token and closes the listener so that a pending receive ends.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ItsMine.Core.Events;
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

public sealed class DiscoveryService : IDiscoveryService, IProtectionEngineService, IDisposable
{
    private const string LogSource = "DiscoveryService";
    private const string ApplicationName = "ItsMine";
    /// <summary>
    /// Sent to peers as the TCP port in every advertisement; nothing in this class opens that port.
    /// </summary>
    private const int PairingApiPort = 58443;

    private static readonly TimeSpan BroadcastInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Thirty seconds is six broadcast intervals, so a peer stays listed through several lost
    /// datagrams before the expiration pass drops it.
    /// </summary>
    private static readonly TimeSpan StaleServerThreshold = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used for both serializing and deserializing, so property names on the wire are camelCase on
    /// both sides.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogService logService;
    private readonly IEventBus eventBus;
    private readonly IPAddress broadcastAddress;
    private readonly object syncRoot = new();
    /// <summary>
    /// Holds one entry per computer name, and a later advertisement replaces the earlier one. The
    /// ordinal comparer treats names that differ only in case as different servers.
    /// </summary>
    private readonly Dictionary<string, DiscoveredServer> discoveredServers = new(StringComparer.Ordinal);

    /// <summary>
    /// Non-null only between Start and Stop; ListenLoopAsync compares its token against this to
    /// detect a Stop that happened before it bound.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;
    private UdpClient? listenerClient;
    /// <summary>
    /// When null, advertisements go out with no pairing session id.
    /// </summary>
    private Guid? activePairingSessionId;

    public DiscoveryService(ILogService logService, IEventBus eventBus, IPAddress? broadcastAddress = null)
    {
        this.logService = logService;
        this.eventBus = eventBus;
        this.broadcastAddress = broadcastAddress ?? IPAddress.Broadcast;
    }

    public bool IsRunning { get; private set; }

    public DateTimeOffset? LastBroadcast { get; private set; }

    /// <summary>
    /// Copies are made under the lock, so callers can enumerate and modify the result without
    /// affecting the live table.
    /// </summary>
    public IReadOnlyCollection<DiscoveredServer> GetKnownServers()
    {
        lock (syncRoot)
        {
            return discoveredServers.Values
                .Select(CloneServer)
                .ToArray();
        }
    }

    /// <summary>
    /// Takes effect on the next broadcast, because CreateAdvertisement reads this field each time;
    /// passing null clears it.
    /// </summary>
    public void SetActivePairingSession(Guid? pairingSessionId)
    {
        lock (syncRoot)
        {
            activePairingSessionId = pairingSessionId;
        }
    }

    /// <summary>
    /// A second Start while running does nothing. The token is captured inside the lock so the
    /// loops get this run's token even if Stop follows immediately.
    /// </summary>
    public void Start()
    {
        CancellationToken token;
        lock (syncRoot)
        {
            if (IsRunning)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            token = cancellationTokenSource.Token;
            IsRunning = true;
        }

        logService.Information(LogSource, "Discovery service started");
        eventBus.Publish(new DiscoveryServiceStartedEvent());

        // Passing the token to Task.Run as well means a loop that has not begun when Stop cancels
        // is never run.
        _ = Task.Run(() => BroadcastLoopAsync(token), token);
        _ = Task.Run(() => ListenLoopAsync(token), token);
        _ = Task.Run(() => ExpirationLoopAsync(token), token);
    }

    public void Stop()
    {
        CancellationTokenSource? localCancellationTokenSource;
        UdpClient? localListenerClient;

        lock (syncRoot)
        {
            if (!IsRunning)
            {
                return;
            }

            // The fields are detached under the lock, but cancelling, closing and disposing happen
            // outside it, because the loops themselves take syncRoot.
            localCancellationTokenSource = cancellationTokenSource;
            localListenerClient = listenerClient;
            cancellationTokenSource = null;
            listenerClient = null;
            IsRunning = false;
        }

        localCancellationTokenSource?.Cancel();
        // Closing the socket ends a pending ReceiveAsync; the listen loop treats the resulting
        // cancellation or ObjectDisposedException as a quiet exit.
        localListenerClient?.Close();
        localCancellationTokenSource?.Dispose();
        localListenerClient?.Dispose();

        logService.Information(LogSource, "Discovery service stopped");
        eventBus.Publish(new DiscoveryServiceStoppedEvent());
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Uses its own unbound sending socket, which is disposed when the loop exits. A socket or I/O
    /// error is logged and ends broadcasting for this run, while cancellation exits without
    /// logging.
    /// </summary>
    private async Task BroadcastLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var udpClient = new UdpClient
            {
                EnableBroadcast = true
            };

            while (!cancellationToken.IsCancellationRequested)
            {
                await SendBroadcastAsync(udpClient, cancellationToken).ConfigureAwait(false);
                // The delay comes after the send, so the first advertisement goes out as soon as
                // Start runs.
                await Task.Delay(BroadcastInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException exception)
        {
            logService.Error(LogSource, "Discovery broadcast error", exception);
        }
        catch (IOException exception)
        {
            logService.Error(LogSource, "Discovery broadcast error", exception);
        }
    }

    private async Task SendBroadcastAsync(UdpClient udpClient, CancellationToken cancellationToken)
    {
        // A fresh advertisement is built on every pass, so the pairing id and timestamp are always
        // current.
        var advertisement = CreateAdvertisement();
        var json = JsonSerializer.Serialize(advertisement, SerializerOptions);
        var payload = Encoding.UTF8.GetBytes(json);

        // The destination port is the one ListenLoopAsync binds, which lets instances of this
        // service hear each other.
        await udpClient.SendAsync(
            payload,
            new IPEndPoint(broadcastAddress, 41234),
            cancellationToken).ConfigureAwait(false);

        // Set only after the send completes, and set to the timestamp carried inside the
        // advertisement.
        LastBroadcast = advertisement.Timestamp;
        logService.Debug(LogSource, "Broadcast sent");

        eventBus.Publish(new DiscoveryBroadcastSentEvent
        {
            Advertisement = advertisement
        });
    }

    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If another process already holds the port, binding throws a SocketException, which
            // is logged and ends listening for this run.
            var udpClient = new UdpClient(41234)
            {
                EnableBroadcast = true
            };

            lock (syncRoot)
            {
                // A Stop that came before this point could not see the socket, so it is closed here.
                if (cancellationTokenSource?.Token != cancellationToken)
                {
                    udpClient.Dispose();
                    return;
                }

                // Published so that Stop can close the socket and unblock the receive below.
                listenerClient = udpClient;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                var receiveResult = await udpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // Each datagram is handled inline, so the next receive starts only after this one
                // is processed.
                ProcessBroadcast(receiveResult.Buffer);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException exception)
        {
            logService.Error(LogSource, "Discovery listener error", exception);
        }
    }

    /// <summary>
    /// Parses the JSON, drops datagrams from other applications or without a computer name, raises
    /// a received event for each valid one, then upserts the table. ServerDiscovered is raised only
    /// the first time a name is seen.
    /// </summary>
    private void ProcessBroadcast(byte[] payload)
    {
        DiscoveryAdvertisement? advertisement;

        try
        {
            // Invalid UTF-8 bytes are replaced rather than thrown, so only JSON errors need
            // handling here.
            advertisement = JsonSerializer.Deserialize<DiscoveryAdvertisement>(Encoding.UTF8.GetString(payload), SerializerOptions);
        }
        catch (JsonException exception)
        {
            logService.Warning(LogSource, "Invalid discovery broadcast ignored: " + exception.Message);
            return;
        }

        // Foreign but well-formed JSON is dropped without a log line.
        if (advertisement is null || !string.Equals(advertisement.ApplicationName, ApplicationName, StringComparison.Ordinal))
        {
            return;
        }

        if (advertisement.ComputerName is null)
        {
            logService.Warning(LogSource, "Discovery broadcast without computer name ignored");
            return;
        }

        logService.Debug(LogSource, "Broadcast received");
        eventBus.Publish(new DiscoveryBroadcastReceivedEvent
        {
            Advertisement = advertisement
        });

        var serverIdentity = advertisement.ComputerName;
        // LastSeen is this machine's receive time, not the sender's Timestamp, so clock
        // differences between machines do not affect expiry. For example, a second advertisement
        // from the same name five seconds later only refreshes LastSeen and raises no discovery
        // event.
        var discoveredServer = new DiscoveredServer
        {
            ApplicationName = advertisement.ApplicationName,
            Version = advertisement.Version,
            ComputerName = advertisement.ComputerName,
            PairingSessionId = advertisement.PairingSessionId,
            TcpPort = advertisement.TcpPort,
            LastSeen = DateTimeOffset.Now
        };

        var isNewServer = false;
        lock (syncRoot)
        {
            isNewServer = !discoveredServers.ContainsKey(serverIdentity);
            discoveredServers[serverIdentity] = discoveredServer;
        }

        // The event is published after the lock is released and carries a copy of the entry.
        if (isNewServer)
        {
            logService.Information(LogSource, "Server discovered");
            eventBus.Publish(new ServerDiscoveredEvent
            {
                Server = CloneServer(discoveredServer)
            });
        }
    }

    /// <summary>
    /// The first pass runs immediately and later passes run every five seconds until cancellation.
    /// </summary>
    private async Task ExpirationLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                ExpireStaleServers();
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ExpireStaleServers()
    {
        var expiredServers = new List<DiscoveredServer>();
        // The cutoff is now minus thirty seconds, so an entry seen 31 s ago is removed and one
        // seen exactly 30 s ago is kept because the test is >=.
        var cutoff = DateTimeOffset.Now.Subtract(StaleServerThreshold);

        lock (syncRoot)
        {
            // Iterates over a snapshot array so that removing entries does not break the
            // enumeration.
            foreach (var entry in discoveredServers.ToArray())
            {
                if (entry.Value.LastSeen >= cutoff)
                {
                    continue;
                }

                discoveredServers.Remove(entry.Key);
                expiredServers.Add(CloneServer(entry.Value));
            }
        }

        // Expiry events are raised outside the lock, one per removed server.
        foreach (var server in expiredServers)
        {
            logService.Information(LogSource, "Server expired");
            eventBus.Publish(new ServerExpiredEvent
            {
                Server = server
            });
        }
    }

    private DiscoveryAdvertisement CreateAdvertisement()
    {
        Guid? pairingSessionId;
        lock (syncRoot)
        {
            pairingSessionId = activePairingSessionId;
        }

        return new DiscoveryAdvertisement
        {
            ApplicationName = ApplicationName,
            Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0",
            ComputerName = Environment.MachineName,
            PairingSessionId = pairingSessionId,
            TcpPort = PairingApiPort,
            Timestamp = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Copies all six properties; used whenever an entry leaves the lock.
    /// </summary>
    private static DiscoveredServer CloneServer(DiscoveredServer server)
    {
        return new DiscoveredServer
        {
            ApplicationName = server.ApplicationName,
            Version = server.Version,
            ComputerName = server.ComputerName,
            PairingSessionId = server.PairingSessionId,
            TcpPort = server.TcpPort,
            LastSeen = server.LastSeen
        };
    }
}
