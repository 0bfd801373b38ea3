/*
 * Tests of Memory Profiles against a real SQLite vault in a fresh temporary folder, with photo
 * files written to a second folder. The first test builds a new service for each step, so it
 * checks what was stored on disk and not what an instance kept. Both folders are deleted when the
 * test class is disposed.
 */
using ItsMine.Core.Models;
using ItsMine.Core.Services;
using Microsoft.Data.Sqlite;

namespace ItsMine.Tests;

public sealed class MemoryProfileTests : IDisposable
{
    private readonly string vaultFolder = Path.Combine(Path.GetTempPath(), "itsmine-vault-" + Guid.NewGuid().ToString("N"));
    private readonly string photoFolder = Path.Combine(Path.GetTempPath(), "itsmine-photos-" + Guid.NewGuid().ToString("N"));

    public MemoryProfileTests()
    {
        Directory.CreateDirectory(photoFolder);
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open; clearing the pools lets the vault folder
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(vaultFolder, recursive: true);
        Directory.Delete(photoFolder, recursive: true);
    }

    private MemoryProfileService CreateService() => new(new MemoryVaultService(vaultFolder), new LogService());

    private string Photo(string fileName)
    {
        var path = Path.Combine(photoFolder, fileName);
        // Each file's text is its own name, so a copy can be traced back to its source.
        File.WriteAllText(path, fileName);
        return path;
    }

    [Fact]
    public void AddProfileCopiesPhotosAndIsFoundAgainAfterReopeningTheVault()
    {
        // A draft with only a name becomes a Person profile, as GetProfiles("Person") shows below.
        var owner = CreateService().AddProfile(new MemoryProfileDraft { Name = "Ann" });
        var pet = CreateService().AddProfile(new MemoryProfileDraft
        {
            ProfileType = "Pet",
            Name = " Rex ",
            Species = "Dog",
            ReferencePhotoPaths = [Photo("beach.jpg"), Photo("park.jpg")],
            CustomFields = [new() { Name = "Colour", Value = "Brown" }, new() { Name = "Blank", Value = " " }],
            OwnerProfileId = owner.ProfileId
        });

        var reopened = CreateService();
        var profile = Assert.Single(reopened.GetProfiles("Pet"));
        Assert.Equal(pet.ProfileId, profile.ProfileId);
        Assert.Equal("Rex", profile.Name);
        Assert.Equal(2, profile.ReferencePhotoCount);
        // Photos land under AI, in a plural folder for the type and then a folder named after the
        // trimmed name, each file prefixed with its three-digit position.
        var training = Path.Combine(vaultFolder, "AI", "Pets", "Rex", "Training");
        Assert.Equal([Path.Combine(training, "001_beach.jpg"), Path.Combine(training, "002_park.jpg")], reopened.GetReferencePhotoPaths(pet.ProfileId));
        Assert.Equal("park.jpg", File.ReadAllText(Path.Combine(training, "002_park.jpg")));
        Assert.Equal("Ann", Assert.Single(reopened.GetProfiles("Person")).Name);
        Assert.Equal(2, reopened.GetProfiles().Count);

        using var connection = new SqliteConnection($"Data Source={Path.Combine(vaultFolder, "ItsMine.Vault.db")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT (SELECT group_concat(field_name || '=' || searchable_value) FROM memory_profile_custom_fields)
            || ';' || (SELECT group_concat(relationship_type || '>' || to_profile_id) FROM memory_relationships);
        """;
        // Custom field values are stored upper-cased as searchable_value, the field with a blank
        // value is left out, and the owner link becomes an Owner relationship.
        Assert.Equal($"Colour=BROWN;Owner>{owner.ProfileId}", command.ExecuteScalar());
    }

    [Fact]
    public void PhotosContinueNumberingUpdatesReplaceThemAndMissingFilesKeepTheirSource()
    {
        var service = CreateService();
        var missing = Path.Combine(photoFolder, "missing.jpg");
        var profile = service.AddProfile(new MemoryProfileDraft { Name = "Ann", ReferencePhotoPaths = [Photo("a.jpg"), missing] });
        var training = Path.Combine(vaultFolder, "AI", "People", "Ann", "Training");
        // A file that can't be copied keeps its source path instead of getting a vault path.
        Assert.Equal([Path.Combine(training, "001_a.jpg"), missing], service.GetReferencePhotoPaths(profile.ProfileId));

        // Numbering continues after the two existing photos, so b.jpg becomes 003 and the total
        // returned is 3.
        Assert.Equal(3, service.AddReferencePhotos(profile.ProfileId, [Photo("b.jpg")]));
        Assert.Equal(Path.Combine(training, "003_b.jpg"), service.GetReferencePhotoPaths(profile.ProfileId)[2]);

        var updated = service.UpdateProfile(profile.ProfileId, new MemoryProfileDraft { Name = "Ann", Nickname = "Annie", ReferencePhotoPaths = [Photo("c.jpg")] });
        Assert.Equal("Annie", updated.Nickname);
        Assert.Equal(1, updated.ReferencePhotoCount);
        // Updating replaces the photos: the earlier ones are dropped and numbering restarts at
        // 001.
        Assert.Equal([Path.Combine(training, "001_c.jpg")], service.GetReferencePhotoPaths(profile.ProfileId));

        var retyped = service.UpdateProfile(profile.ProfileId, new MemoryProfileDraft { ProfileType = "Pet", Name = "Ann" });
        Assert.Equal("Pet", retyped.ProfileType);
        // Changing the type moves the same profile to the Pet list.
        Assert.Equal(profile.ProfileId, Assert.Single(service.GetProfiles("Pet")).ProfileId);

        Assert.Throws<ArgumentException>(() => service.AddProfile(new MemoryProfileDraft { Name = " " }));
        Assert.Throws<ArgumentException>(() => service.UpdateProfile(profile.ProfileId, new MemoryProfileDraft()));
        // The rejected drafts added nothing, so only the first profile remains.
        Assert.Single(service.GetProfiles());
    }
}
