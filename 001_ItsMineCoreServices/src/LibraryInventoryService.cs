/*
 * Keeps only the most recently submitted library inventory and announces each new one on the event
 * bus. ReceiveInventory copies the request into a new inventory with a fresh id and UTC receive
 * time, replaces the stored inventory under a lock, publishes one copy and returns another. Every
 * path out of the service hands back deep copies, so callers, event subscribers and the stored
 * inventory never share mutable objects.
 */
using ItsMine.Core.Events;
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

public sealed class LibraryInventoryService : ILibraryInventoryService
{
    private const string LogSource = "LibraryInventoryService";

    private readonly ILogService logService;
    private readonly IEventBus eventBus;
    private readonly object syncRoot = new();
    private LibraryInventory? currentInventory;

    public LibraryInventoryService(ILogService logService, IEventBus eventBus)
    {
        this.logService = logService;
        this.eventBus = eventBus;
    }

    /// <summary>
    /// Null until the first ReceiveInventory call; each read builds a new copy under the lock.
    /// </summary>
    public LibraryInventory? CurrentInventory
    {
        get
        {
            lock (syncRoot)
            {
                return currentInventory is null ? null : CloneInventory(currentInventory);
            }
        }
    }

    /// <summary>
    /// The request is copied on entry, so later changes to it do not reach the stored inventory. If
    /// DeviceInformation, Summary or Assets is null, an exception is thrown before anything is
    /// stored.
    /// </summary>
    public LibraryInventory ReceiveInventory(LibraryInventoryRequest request)
    {
        var inventory = new LibraryInventory
        {
            InventoryId = Guid.NewGuid(),
            ReceivedUtc = DateTimeOffset.UtcNow,
            DeviceInformation = CloneDeviceInformation(request.DeviceInformation),
            Summary = CloneSummary(request.Summary),
            Assets = request.Assets.Select(CloneAsset).ToArray()
        };

        // Last write wins: the previous inventory is replaced whole, with no merging of assets.
        lock (syncRoot)
        {
            currentInventory = inventory;
        }

        logService.Information(LogSource, "Inventory received");
        // Separate copies go to the event and to the return value, so a subscriber that edits its
        // copy cannot change what the caller receives.
        eventBus.Publish(new LibraryInventoryReceivedEvent
        {
            Inventory = CloneInventory(inventory)
        });

        return CloneInventory(inventory);
    }

    /// <summary>
    /// Builds a new asset array of cloned elements as well as new device and summary objects.
    /// </summary>
    private static LibraryInventory CloneInventory(LibraryInventory inventory)
    {
        return new LibraryInventory
        {
            InventoryId = inventory.InventoryId,
            ReceivedUtc = inventory.ReceivedUtc,
            DeviceInformation = CloneDeviceInformation(inventory.DeviceInformation),
            Summary = CloneSummary(inventory.Summary),
            Assets = inventory.Assets.Select(CloneAsset).ToArray()
        };
    }

    private static DeviceInventoryInformation CloneDeviceInformation(DeviceInventoryInformation deviceInformation)
    {
        return new DeviceInventoryInformation
        {
            DeviceId = deviceInformation.DeviceId,
            DeviceName = deviceInformation.DeviceName,
            DeviceType = deviceInformation.DeviceType,
            DeviceModel = deviceInformation.DeviceModel,
            OperatingSystem = deviceInformation.OperatingSystem
        };
    }

    private static LibraryInventorySummary CloneSummary(LibraryInventorySummary summary)
    {
        return new LibraryInventorySummary
        {
            TotalPhotos = summary.TotalPhotos,
            TotalVideos = summary.TotalVideos,
            EstimatedStorageUsed = summary.EstimatedStorageUsed,
            FavoritesCount = summary.FavoritesCount,
            HiddenCount = summary.HiddenCount,
            LivePhotosCount = summary.LivePhotosCount,
            AlbumCount = summary.AlbumCount
        };
    }

    /// <summary>
    /// A field-by-field copy of all thirteen asset properties.
    /// </summary>
    private static LibraryAssetMetadata CloneAsset(LibraryAssetMetadata asset)
    {
        return new LibraryAssetMetadata
        {
            AssetIdentifier = asset.AssetIdentifier,
            MediaType = asset.MediaType,
            Filename = asset.Filename,
            CreationDate = asset.CreationDate,
            ModificationDate = asset.ModificationDate,
            Width = asset.Width,
            Height = asset.Height,
            FileSize = asset.FileSize,
            Favorite = asset.Favorite,
            Hidden = asset.Hidden,
            LivePhoto = asset.LivePhoto,
            Duration = asset.Duration,
            LocalIdentifier = asset.LocalIdentifier
        };
    }
}
