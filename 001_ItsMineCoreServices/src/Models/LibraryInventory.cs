/*
 * Shapes of a phone's photo-library report: the request as posted, and the stored inventory, which
 * adds an id and a receipt time to the same device, summary and asset parts. Every string and
 * collection defaults to empty, so fields left out of the JSON still produce usable objects.
 */
namespace ItsMine.Core.Models;

/// <summary>
/// What a phone posts about its photo library; deserialised from camelCase JSON.
/// </summary>
public sealed class LibraryInventoryRequest
{
    public DeviceInventoryInformation DeviceInformation { get; set; } = new();

    public LibraryInventorySummary Summary { get; set; } = new();

    public IReadOnlyList<LibraryAssetMetadata> Assets { get; set; } = [];
}

/// <summary>
/// The core test shows the service storing a copy: changing the request's device name after receipt
/// leaves this inventory unchanged.
/// </summary>
public sealed class LibraryInventory
{
    public Guid InventoryId { get; set; }

    public DateTimeOffset ReceivedUtc { get; set; }

    public DeviceInventoryInformation DeviceInformation { get; set; } = new();

    public LibraryInventorySummary Summary { get; set; } = new();

    public IReadOnlyList<LibraryAssetMetadata> Assets { get; set; } = [];
}

public sealed class DeviceInventoryInformation
{
    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string DeviceType { get; set; } = string.Empty;

    public string DeviceModel { get; set; } = string.Empty;

    public string OperatingSystem { get; set; } = string.Empty;
}

public sealed class LibraryInventorySummary
{
    public int TotalPhotos { get; set; }

    public int TotalVideos { get; set; }

    public long EstimatedStorageUsed { get; set; }

    public int FavoritesCount { get; set; }

    public int HiddenCount { get; set; }

    public int LivePhotosCount { get; set; }

    public int AlbumCount { get; set; }
}

public sealed class LibraryAssetMetadata
{
    public string AssetIdentifier { get; set; } = string.Empty;

    public string MediaType { get; set; } = string.Empty;

    public string Filename { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an asset without a known creation or modification date deserialises to null
    /// rather than to a default date.
    /// </summary>
    public DateTimeOffset? CreationDate { get; set; }

    public DateTimeOffset? ModificationDate { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public long FileSize { get; set; }

    public bool Favorite { get; set; }

    public bool Hidden { get; set; }

    public bool LivePhoto { get; set; }

    public double Duration { get; set; }

    public string LocalIdentifier { get; set; } = string.Empty;
}
