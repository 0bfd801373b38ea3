/*
 * Models of the Memory vault: its location, a stored profile, the draft used to add or update one,
 * and a name-value custom field. A draft carries what a profile stores plus photos, custom fields
 * and parent or owner links. The tests show these ending up in the vault's photo folders and side
 * tables rather than on MemoryProfile.
 */
namespace ItsMine.Core.Models;

public sealed class MemoryVault
{
    public Guid VaultId { get; set; }

    public string RootPath { get; set; } = string.Empty;

    public string DatabasePath { get; set; } = string.Empty;

    public string AiPath { get; set; } = string.Empty;
}

public sealed class MemoryProfile
{
    public Guid ProfileId { get; set; }

    public Guid VaultId { get; set; }

    public string ProfileType { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public DateOnly? Birthday { get; set; }

    public string Gender { get; set; } = string.Empty;

    public string RelationshipToUser { get; set; } = string.Empty;

    public string Species { get; set; } = string.Empty;

    public DateOnly? WeddingAnniversary { get; set; }

    public DateOnly? MarriedSince { get; set; }

    /// <summary>
    /// A stored number that follows updates: the tests show that replacing the photos with a single
    /// one resets it to 1.
    /// </summary>
    public int ReferencePhotoCount { get; set; }

    public string LearningStatus { get; set; } = string.Empty;

    public DateTimeOffset CreatedUtc { get; set; }
}

public sealed class MemoryProfileDraft
{
    public string ProfileType { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public DateOnly? Birthday { get; set; }

    public string Gender { get; set; } = string.Empty;

    public string RelationshipToUser { get; set; } = string.Empty;

    public string Species { get; set; } = string.Empty;

    public DateOnly? WeddingAnniversary { get; set; }

    public DateOnly? MarriedSince { get; set; }

    public IReadOnlyList<string> ReferencePhotoPaths { get; set; } = [];

    public IReadOnlyList<MemoryProfileCustomField> CustomFields { get; set; } = [];

    /// <summary>
    /// Optional links. The tests show an owner id being stored as an Owner row in
    /// memory_relationships that points at it.
    /// </summary>
    public Guid? FatherProfileId { get; set; }

    public Guid? MotherProfileId { get; set; }

    public Guid? OwnerProfileId { get; set; }
}

public sealed class MemoryProfileCustomField
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
