/*
 * Contracts by which the core services are resolved and tested. In the service host, one
 * DiscoveryService instance backs both IDiscoveryService and IProtectionEngineService, so starting
 * the engine starts discovery.
 */
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

public interface ILogService
{
    void Log(LogEntry entry);

    void Information(string source, string message);

    void Warning(string source, string message);

    void Error(string source, string message, Exception? exception = null);

    void Debug(string source, string message);
}

public interface IEventBus
{
    void Publish<TEvent>(TEvent eventData);

    void Subscribe<TEvent>(Action<TEvent> handler);
}

public interface IDiscoveryService
{
    bool IsRunning { get; }

    DateTimeOffset? LastBroadcast { get; }

    IReadOnlyCollection<DiscoveredServer> GetKnownServers();

    /// <summary>
    /// The discovery test shows the id set here coming back as the PairingSessionId of the
    /// service's own heard advertisement.
    /// </summary>
    void SetActivePairingSession(Guid? pairingSessionId);

    void Start();

    void Stop();
}

/// <summary>
/// The Protection Engine that the service's worker starts with the host and stops on shutdown.
/// </summary>
public interface IProtectionEngineService
{
    void Start();

    void Stop();
}

public interface ILibraryInventoryService
{
    LibraryInventory? CurrentInventory { get; }

    LibraryInventory ReceiveInventory(LibraryInventoryRequest request);
}

public interface IMemoryVaultService
{
    MemoryVault GetCurrentVault();
}

public interface IMemoryProfileService
{
    IReadOnlyList<MemoryProfile> GetProfiles(string? profileType = null);

    MemoryProfile AddProfile(MemoryProfileDraft draft);

    MemoryProfile UpdateProfile(Guid profileId, MemoryProfileDraft draft);

    /// <summary>
    /// Returns the profile's photo count after the addition, not the number added: the tests get 3
    /// after adding one photo to a profile that had two.
    /// </summary>
    int AddReferencePhotos(Guid profileId, IReadOnlyList<string> referencePhotoPaths);

    IReadOnlyList<string> GetReferencePhotoPaths(Guid profileId);
}
