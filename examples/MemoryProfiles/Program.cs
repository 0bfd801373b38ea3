// Example: Memory Profiles in a vault folder.
// dotnet run --project examples/MemoryProfiles -- VAULT_FOLDER add TYPE NAME [PHOTO...]
//                                                 VAULT_FOLDER photos PROFILE_ID PHOTO...
//                                                 VAULT_FOLDER update PROFILE_ID TYPE NAME [PHOTO...]
//                                                 VAULT_FOLDER list [TYPE]
using ItsMine.Core.Models;
using ItsMine.Core.Services;

// Only the folder and the command are checked here. A command that lacks its own arguments throws
// IndexOutOfRangeException, and the catch below turns that into its message and exit code 1.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: VAULT_FOLDER add|photos|update|list ...");
    return 1;
}

var profileService = new MemoryProfileService(new MemoryVaultService(args[0]), new LogService());
try
{
    switch (args[1])
    {
        case "add":
            // With exactly four arguments, args[4..] is an empty array, so the profile is added
            // without photos.
            Console.WriteLine(profileService.AddProfile(Draft(args[2], args[3], args[4..])).ProfileId);
            break;
        case "photos":
            Console.WriteLine(profileService.AddReferencePhotos(Guid.Parse(args[2]), args[3..]));
            break;
        case "update":
            // The draft replaces the profile's fields and photos, so photos not named here are
            // dropped from the profile.
            var profile = profileService.UpdateProfile(Guid.Parse(args[2]), Draft(args[3], args[4], args[5..]));
            Console.WriteLine($"{profile.ProfileId} {profile.ProfileType} {profile.Name} {profile.ReferencePhotoCount}");
            break;
        case "list":
            // An optional third argument filters the list by profile type; without it every
            // profile is listed.
            foreach (var listed in profileService.GetProfiles(args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine($"{listed.ProfileId} {listed.ProfileType} {listed.Name} {listed.ReferencePhotoCount}");
                foreach (var path in profileService.GetReferencePhotoPaths(listed.ProfileId))
                {
                    Console.WriteLine("  " + path);
                }
            }
            break;
        default:
            Console.Error.WriteLine("Unknown command: " + args[1]);
            return 1;
    }
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

return 0;

// Only the type, name and photo paths come from the command line; every other draft field keeps
// its empty default.
static MemoryProfileDraft Draft(string profileType, string name, string[] photos) =>
    new() { ProfileType = profileType, Name = name, ReferencePhotoPaths = photos };
