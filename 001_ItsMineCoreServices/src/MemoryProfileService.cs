/*
 * Stores memory profiles of people and pets in the current vault's SQLite database, together with
 * their reference photos, custom fields and parent or owner links. Every public method asks the
 * vault service for the current vault and opens its own connection to that vault's database file.
 * Each write method runs one transaction, and the private Insert helpers take that connection and
 * transaction so a profile row and its child rows commit together. Reference photos are copied
 * into a Training folder under the vault's AI path, and their vault-relative paths are stored so
 * GetReferencePhotoPaths can resolve them later.
 */
using Microsoft.Data.Sqlite;
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

/// <summary>
/// The vault service supplies the database path, id, root and AI folder each operation uses; it is
/// asked again on every call, so a change of current vault takes effect on the next call.
/// </summary>
public sealed class MemoryProfileService(IMemoryVaultService memoryVaultService, ILogService logService) : IMemoryProfileService
{
    /// <summary>
    /// Source tag passed with each log entry written by this class.
    /// </summary>
    private const string LogSource = "MemoryProfileService";

    /// <summary>
    /// Returns the current vault's profiles sorted by name, optionally narrowed to one type. A
    /// null, empty or whitespace type becomes a SQL NULL parameter, which makes the "$profile_type
    /// IS NULL" branch true and returns every type; "Pet" returns only rows whose profile_type is
    /// exactly Pet.
    /// </summary>
    public IReadOnlyList<MemoryProfile> GetProfiles(string? profileType = null)
    {
        var vault = memoryVaultService.GetCurrentVault();
        var profiles = new List<MemoryProfile>();
        using var connection = new SqliteConnection($"Data Source={vault.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT profile_id, vault_id, profile_type, name, nickname, birthday, gender,
               relationship_to_user, species, wedding_anniversary, married_since,
               reference_photo_count, learning_status, created_utc
        FROM memory_profiles
        WHERE vault_id = $vault_id
          AND ($profile_type IS NULL OR profile_type = $profile_type)
        ORDER BY name;
        """;
        command.Parameters.AddWithValue("$vault_id", vault.VaultId.ToString());
        command.Parameters.AddWithValue("$profile_type", string.IsNullOrWhiteSpace(profileType) ? DBNull.Value : profileType);
        // Each row is mapped by ReadProfile, whose column ordinals depend on the column order of
        // this SELECT.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            profiles.Add(ReadProfile(reader));
        }
        return profiles;
    }

    /// <summary>
    /// Creates a profile with its photos, custom fields and relationships from a draft. Name must
    /// be non-blank, and Nickname, Gender, RelationshipToUser and Species are trimmed, so they must
    /// not be null either.
    /// </summary>
    public MemoryProfile AddProfile(MemoryProfileDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            throw new ArgumentException("A Memory Profile name is required.", nameof(draft));
        }

        var vault = memoryVaultService.GetCurrentVault();
        // A blank type defaults to Person and new profiles start as Learning. ReferencePhotoCount
        // is the number of draft paths, which matches the rows InsertReferencePhotos writes, since
        // it writes a row for every path even when the file could not be copied.
        var profile = new MemoryProfile
        {
            ProfileId = Guid.NewGuid(),
            VaultId = vault.VaultId,
            ProfileType = string.IsNullOrWhiteSpace(draft.ProfileType) ? "Person" : draft.ProfileType,
            Name = draft.Name.Trim(),
            Nickname = draft.Nickname.Trim(),
            Birthday = draft.Birthday,
            Gender = draft.Gender.Trim(),
            RelationshipToUser = draft.RelationshipToUser.Trim(),
            Species = draft.Species.Trim(),
            WeddingAnniversary = draft.WeddingAnniversary,
            MarriedSince = draft.MarriedSince,
            ReferencePhotoCount = draft.ReferencePhotoPaths.Count,
            LearningStatus = "Learning",
            CreatedUtc = DateTimeOffset.UtcNow
        };

        using var connection = new SqliteConnection($"Data Source={vault.DatabasePath}");
        connection.Open();
        // All four inserts share this transaction; if any of them throws before Commit, disposing
        // the uncommitted transaction rolls back the rows already written.
        using var transaction = connection.BeginTransaction();
        InsertProfile(connection, transaction, profile);
        // An existing count of 0 numbers the new photos 1, 2, 3 and so on.
        InsertReferencePhotos(connection, transaction, vault, profile, draft.ReferencePhotoPaths, 0);
        InsertCustomFields(connection, transaction, profile, draft.CustomFields);
        InsertRelationships(connection, transaction, profile, draft);
        transaction.Commit();
        logService.Information(LogSource, "Memory Profile added");
        return profile;
    }

    /// <summary>
    /// Rewrites a profile's fields and replaces its reference photo rows with the draft's list, all
    /// in one transaction; custom fields and relationships are left as they are. The same name
    /// rules as AddProfile apply to the draft.
    /// </summary>
    public MemoryProfile UpdateProfile(Guid profileId, MemoryProfileDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            throw new ArgumentException("A Memory Profile name is required.", nameof(draft));
        }

        var vault = memoryVaultService.GetCurrentVault();
        using var connection = new SqliteConnection($"Data Source={vault.DatabasePath}");
        connection.Open();
        using var transaction = connection.BeginTransaction();
        // Removing the old photo rows first lets the draft's list start again at sort order 1, so
        // a draft with two paths ends with exactly rows 1 and 2. Only rows are removed, so a photo
        // saved again finds its earlier copy still on disk and is written as, say, 001_beach
        // (1).jpg.
        DeleteReferencePhotos(connection, transaction, profileId);
        // Partial profile built so the photo copy has the type, name and id it needs for the folder
        // path, and the UPDATE below stores the same type. The other fields and CreatedUtc are not
        // written to memory_profiles; the UPDATE sets them from the draft.
        var profile = new MemoryProfile
        {
            ProfileId = profileId,
            VaultId = vault.VaultId,
            ProfileType = string.IsNullOrWhiteSpace(draft.ProfileType) ? "Person" : draft.ProfileType,
            Name = draft.Name.Trim(),
            CreatedUtc = DateTimeOffset.UtcNow
        };
        InsertReferencePhotos(connection, transaction, vault, profile, draft.ReferencePhotoPaths, 0);
        var referencePhotoCount = draft.ReferencePhotoPaths.Count;

        // The WHERE clause also matches vault_id, so an id from another vault updates no row. The
        // name is trimmed as in AddProfile, and updated_utc uses the round-trip O format.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        UPDATE memory_profiles
        SET profile_type = $profile_type,
            name = $name,
            nickname = $nickname,
            birthday = $birthday,
            gender = $gender,
            relationship_to_user = $relationship_to_user,
            species = $species,
            wedding_anniversary = $wedding_anniversary,
            married_since = $married_since,
            reference_photo_count = $reference_photo_count,
            updated_utc = $updated_utc
        WHERE profile_id = $profile_id
          AND vault_id = $vault_id;
        """;
        command.Parameters.AddWithValue("$profile_id", profileId.ToString());
        command.Parameters.AddWithValue("$vault_id", vault.VaultId.ToString());
        command.Parameters.AddWithValue("$profile_type", profile.ProfileType);
        command.Parameters.AddWithValue("$name", draft.Name.Trim());
        command.Parameters.AddWithValue("$nickname", draft.Nickname.Trim());
        command.Parameters.AddWithValue("$birthday", ToDatabaseValue(draft.Birthday));
        command.Parameters.AddWithValue("$gender", draft.Gender.Trim());
        command.Parameters.AddWithValue("$relationship_to_user", draft.RelationshipToUser.Trim());
        command.Parameters.AddWithValue("$species", draft.Species.Trim());
        command.Parameters.AddWithValue("$wedding_anniversary", ToDatabaseValue(draft.WeddingAnniversary));
        command.Parameters.AddWithValue("$married_since", ToDatabaseValue(draft.MarriedSince));
        command.Parameters.AddWithValue("$reference_photo_count", referencePhotoCount);
        command.Parameters.AddWithValue("$updated_utc", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();

        transaction.Commit();
        logService.Information(LogSource, "Memory Profile updated");
        // Reads the saved row back through a fresh connection after the commit. Filtering by the
        // draft's type narrows the search, and a blank type searches all types. If no row has this
        // id in the current vault, First throws InvalidOperationException after the changes are
        // already committed.
        return GetProfiles(draft.ProfileType).First(profile => profile.ProfileId == profileId);
    }

    /// <summary>
    /// Appends photos after the profile's existing ones and returns the new total. The profile is
    /// loaded first, outside the transaction, because the folder path comes from its ProfileType,
    /// Name and id; First throws if the id is not in the current vault.
    /// </summary>
    public int AddReferencePhotos(Guid profileId, IReadOnlyList<string> referencePhotoPaths)
    {
        var vault = memoryVaultService.GetCurrentVault();
        var profile = GetProfiles().First(profile => profile.ProfileId == profileId);
        // The new photo rows take their time from the profile, so it is the time they are added.
        profile.CreatedUtc = DateTimeOffset.UtcNow;
        using var connection = new SqliteConnection($"Data Source={vault.DatabasePath}");
        connection.Open();
        using var transaction = connection.BeginTransaction();
        // Counting inside the transaction gives where numbering starts: with 3 rows stored and 2
        // new paths, the new rows get sort orders 4 and 5.
        var startingIndex = CountReferencePhotos(connection, transaction, profileId);
        InsertReferencePhotos(connection, transaction, vault, profile, referencePhotoPaths, startingIndex);
        // Recounting instead of adding the list length keeps the stored total equal to the rows
        // actually present; in the example above it stores and returns 5.
        var referencePhotoCount = CountReferencePhotos(connection, transaction, profileId);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        UPDATE memory_profiles
        SET reference_photo_count = $reference_photo_count,
            updated_utc = $updated_utc
        WHERE profile_id = $profile_id
          AND vault_id = $vault_id;
        """;
        command.Parameters.AddWithValue("$reference_photo_count", referencePhotoCount);
        command.Parameters.AddWithValue("$updated_utc", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$profile_id", profileId.ToString());
        command.Parameters.AddWithValue("$vault_id", vault.VaultId.ToString());
        command.ExecuteNonQuery();
        transaction.Commit();
        logService.Information(LogSource, "Memory Profile teaching photos added");
        return referencePhotoCount;
    }

    /// <summary>
    /// Resolves a profile's photo paths in sort order. A row with a vault-relative path yields that
    /// path joined to the vault root, pointing at the copy under the AI folder. A row without one,
    /// written when the source file was missing at copy time, falls back to the original source
    /// path as given.
    /// </summary>
    public IReadOnlyList<string> GetReferencePhotoPaths(Guid profileId)
    {
        var vault = memoryVaultService.GetCurrentVault();
        var paths = new List<string>();
        using var connection = new SqliteConnection($"Data Source={vault.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT source_path, vault_relative_path
        FROM memory_profile_reference_photos
        WHERE vault_id = $vault_id
          AND profile_id = $profile_id
        ORDER BY sort_order;
        """;
        command.Parameters.AddWithValue("$vault_id", vault.VaultId.ToString());
        command.Parameters.AddWithValue("$profile_id", profileId.ToString());
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var relativePath = reader.IsDBNull(1) ? null : reader.GetString(1);
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                paths.Add(Path.Combine(vault.RootPath, relativePath));
            }
            else
            {
                paths.Add(reader.GetString(0));
            }
        }

        return paths;
    }

    /// <summary>
    /// Writes the single memory_profiles row. Optional dates become NULL or yyyy-MM-dd text through
    /// ToDatabaseValue, and CreatedUtc is stored in the round-trip O format that ReadProfile parses
    /// back.
    /// </summary>
    private static void InsertProfile(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MemoryProfile profile)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO memory_profiles (
            profile_id, vault_id, profile_type, name, nickname, birthday, gender,
            relationship_to_user, species, wedding_anniversary, married_since,
            reference_photo_count, learning_status, created_utc)
        VALUES (
            $profile_id, $vault_id, $profile_type, $name, $nickname, $birthday, $gender,
            $relationship_to_user, $species, $wedding_anniversary, $married_since,
            $reference_photo_count, $learning_status, $created_utc);
        """;
        command.Parameters.AddWithValue("$profile_id", profile.ProfileId.ToString());
        command.Parameters.AddWithValue("$vault_id", profile.VaultId.ToString());
        command.Parameters.AddWithValue("$profile_type", profile.ProfileType);
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$nickname", profile.Nickname);
        command.Parameters.AddWithValue("$birthday", ToDatabaseValue(profile.Birthday));
        command.Parameters.AddWithValue("$gender", profile.Gender);
        command.Parameters.AddWithValue("$relationship_to_user", profile.RelationshipToUser);
        command.Parameters.AddWithValue("$species", profile.Species);
        command.Parameters.AddWithValue("$wedding_anniversary", ToDatabaseValue(profile.WeddingAnniversary));
        command.Parameters.AddWithValue("$married_since", ToDatabaseValue(profile.MarriedSince));
        command.Parameters.AddWithValue("$reference_photo_count", profile.ReferencePhotoCount);
        command.Parameters.AddWithValue("$learning_status", profile.LearningStatus);
        command.Parameters.AddWithValue("$created_utc", profile.CreatedUtc.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one row per path, copying each file into the vault first. Blank or missing paths
    /// still get a row, with vault_relative_path set to NULL. Each row's created_utc comes from the
    /// profile object passed in.
    /// </summary>
    private static void InsertReferencePhotos(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MemoryVault vault,
        MemoryProfile profile,
        IReadOnlyList<string> referencePhotoPaths,
        int existingCount)
    {
        for (var index = 0; index < referencePhotoPaths.Count; index++)
        {
            // Sort orders are 1-based and continue after existingCount: with 0 existing, indexes 0
            // and 1 give 1 and 2. The number also prefixes the copied file name.
            var sortOrder = existingCount + index + 1;
            var vaultRelativePath = CopyTrainingPhotoToVault(vault, profile, referencePhotoPaths[index], sortOrder);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT INTO memory_profile_reference_photos (
                reference_photo_id, profile_id, vault_id, source_path, vault_relative_path, sort_order, created_utc)
            VALUES (
                $reference_photo_id, $profile_id, $vault_id, $source_path, $vault_relative_path, $sort_order, $created_utc);
            """;
            command.Parameters.AddWithValue("$reference_photo_id", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("$profile_id", profile.ProfileId.ToString());
            command.Parameters.AddWithValue("$vault_id", profile.VaultId.ToString());
            command.Parameters.AddWithValue("$source_path", referencePhotoPaths[index]);
            command.Parameters.AddWithValue("$vault_relative_path", vaultRelativePath is null ? DBNull.Value : vaultRelativePath);
            command.Parameters.AddWithValue("$sort_order", sortOrder);
            command.Parameters.AddWithValue("$created_utc", profile.CreatedUtc.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Copies one source photo into the Pets or People folder under the AI path, then the profile
    /// folder, then Training, and returns its path relative to the vault root. Returns null when
    /// the source is blank or does not exist.
    /// </summary>
    private static string? CopyTrainingPhotoToVault(
        MemoryVault vault,
        MemoryProfile profile,
        string sourcePath,
        int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        // Only a type equal to Pet, in any letter case, goes under Pets; Person, Dog or any other
        // type goes under People.
        var categoryFolder = string.Equals(profile.ProfileType, "Pet", StringComparison.OrdinalIgnoreCase)
            ? "Pets"
            : "People";
        var profileFolderName = GetSafeFolderName(profile.Name, profile.ProfileId);
        var targetFolder = Path.Combine(
            vault.AiPath,
            categoryFolder,
            profileFolderName,
            "Training");
        Directory.CreateDirectory(targetFolder);

        var sourceFileName = Path.GetFileNameWithoutExtension(sourcePath);
        var sourceExtension = Path.GetExtension(sourcePath);
        // The three-digit sort prefix keeps files in order: sort order 4 and a source named
        // beach.jpg give 004_beach.jpg. The source extension is kept unchanged.
        var targetFileName = $"{sortOrder:000}_{GetSafeFileName(sourceFileName)}{sourceExtension}";
        var targetPath = GetAvailableTrainingPhotoPath(targetFolder, targetFileName);
        // The path chosen above did not exist when checked, so overwrite stays off and an existing
        // training photo is not replaced.
        File.Copy(sourcePath, targetPath, overwrite: false);

        return Path.GetRelativePath(vault.RootPath, targetPath);
    }

    /// <summary>
    /// Turns the profile name into a folder name; when cleaning leaves it blank, the id in its
    /// 32-digit N format is used instead.
    /// </summary>
    private static string GetSafeFolderName(string value, Guid fallbackId)
    {
        var safeValue = GetSafeFileName(value);
        return string.IsNullOrWhiteSpace(safeValue)
            ? fallbackId.ToString("N")
            : safeValue;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore, then trims
    /// the ends, so "a/b" becomes "a_b". The forbidden set depends on the operating system.
    /// </summary>
    private static string GetSafeFileName(string value)
    {
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidCharacter, '_');
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns the plain path if it is free; otherwise, with 004_beach.jpg taken, it tries
    /// 004_beach (1).jpg, then (2) and so on until a name does not exist. The loop has no upper
    /// bound.
    /// </summary>
    private static string GetAvailableTrainingPhotoPath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path))
        {
            return path;
        }

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 1; ; index++)
        {
            path = Path.Combine(folder, $"{fileNameWithoutExtension} ({index}){extension}");
            if (!File.Exists(path))
            {
                return path;
            }
        }
    }

    /// <summary>
    /// Counts the profile's photo rows within the caller's transaction, so rows inserted earlier in
    /// the same transaction are included. SQLite returns COUNT as a 64-bit integer, hence the
    /// conversion.
    /// </summary>
    private static int CountReferencePhotos(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid profileId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        SELECT COUNT(*) FROM memory_profile_reference_photos WHERE profile_id = $profile_id;
        """;
        command.Parameters.AddWithValue("$profile_id", profileId.ToString());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Removes every reference photo row for the profile; files on disk and the profile's
    /// reference_photo_count are left for the caller to handle.
    /// </summary>
    private static void DeleteReferencePhotos(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid profileId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        DELETE FROM memory_profile_reference_photos WHERE profile_id = $profile_id;
        """;
        command.Parameters.AddWithValue("$profile_id", profileId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one row per custom field whose name and value are both non-blank; other fields are
    /// skipped without error. Name and value are trimmed and searchable_value holds the value in
    /// upper case, so " Blue eyes " is stored as "Blue eyes" with "BLUE EYES".
    /// </summary>
    private static void InsertCustomFields(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MemoryProfile profile,
        IReadOnlyList<MemoryProfileCustomField> customFields)
    {
        foreach (var field in customFields.Where(field => !string.IsNullOrWhiteSpace(field.Name) && !string.IsNullOrWhiteSpace(field.Value)))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT INTO memory_profile_custom_fields (
                custom_field_id, profile_id, vault_id, field_name, field_value, searchable_value, created_utc)
            VALUES (
                $custom_field_id, $profile_id, $vault_id, $field_name, $field_value, $searchable_value, $created_utc);
            """;
            command.Parameters.AddWithValue("$custom_field_id", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("$profile_id", profile.ProfileId.ToString());
            command.Parameters.AddWithValue("$vault_id", profile.VaultId.ToString());
            command.Parameters.AddWithValue("$field_name", field.Name.Trim());
            command.Parameters.AddWithValue("$field_value", field.Value.Trim());
            command.Parameters.AddWithValue("$searchable_value", field.Value.Trim().ToUpperInvariant());
            command.Parameters.AddWithValue("$created_utc", profile.CreatedUtc.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a link from the new profile for each parent or owner id set on the draft; null ids add
    /// nothing, so a draft with only a mother id writes one row, of type Mother.
    /// </summary>
    private static void InsertRelationships(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MemoryProfile profile,
        MemoryProfileDraft draft)
    {
        if (draft.FatherProfileId is { } fatherProfileId)
        {
            InsertRelationship(connection, transaction, profile, fatherProfileId, "Father");
        }
        if (draft.MotherProfileId is { } motherProfileId)
        {
            InsertRelationship(connection, transaction, profile, motherProfileId, "Mother");
        }
        if (draft.OwnerProfileId is { } ownerProfileId)
        {
            InsertRelationship(connection, transaction, profile, ownerProfileId, "Owner");
        }
    }

    /// <summary>
    /// The link points from the profile being saved to the related one, and relationshipType names
    /// the related profile's role, such as Father.
    /// </summary>
    private static void InsertRelationship(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MemoryProfile profile,
        Guid relatedProfileId,
        string relationshipType)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO memory_relationships (
            relationship_id, vault_id, from_profile_id, to_profile_id, relationship_type, created_utc)
        VALUES (
            $relationship_id, $vault_id, $from_profile_id, $to_profile_id, $relationship_type, $created_utc);
        """;
        command.Parameters.AddWithValue("$relationship_id", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("$vault_id", profile.VaultId.ToString());
        command.Parameters.AddWithValue("$from_profile_id", profile.ProfileId.ToString());
        command.Parameters.AddWithValue("$to_profile_id", relatedProfileId.ToString());
        command.Parameters.AddWithValue("$relationship_type", relationshipType);
        command.Parameters.AddWithValue("$created_utc", profile.CreatedUtc.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a row of the GetProfiles SELECT by column position, so the ordinals must follow that
    /// column order. Text columns are read with GetString and the ids with Guid.Parse, so a NULL in
    /// one of them or a malformed id throws.
    /// </summary>
    private static MemoryProfile ReadProfile(SqliteDataReader reader) =>
        new()
        {
            ProfileId = Guid.Parse(reader.GetString(0)),
            VaultId = Guid.Parse(reader.GetString(1)),
            ProfileType = reader.GetString(2),
            Name = reader.GetString(3),
            Nickname = reader.GetString(4),
            Birthday = ReadDateOnly(reader, 5),
            Gender = reader.GetString(6),
            RelationshipToUser = reader.GetString(7),
            Species = reader.GetString(8),
            WeddingAnniversary = ReadDateOnly(reader, 9),
            MarriedSince = ReadDateOnly(reader, 10),
            ReferencePhotoCount = reader.GetInt32(11),
            LearningStatus = reader.GetString(12),
            CreatedUtc = DateTimeOffset.Parse(reader.GetString(13))
        };

    /// <summary>
    /// Stores an optional date as DBNull when absent, otherwise as yyyy-MM-dd text, year first with
    /// zero-padded month and day, so text order matches date order.
    /// </summary>
    private static object ToDatabaseValue(DateOnly? value)
    {
        return value is null
            ? DBNull.Value
            : value.Value.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Reverses ToDatabaseValue: NULL gives null, and any stored text is parsed back into a
    /// DateOnly.
    /// </summary>
    private static DateOnly? ReadDateOnly(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal)
            ? null
            : DateOnly.Parse(reader.GetString(ordinal));
    }
}
