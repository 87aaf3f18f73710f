/*
 * The user's own model profiles, kept in user-profiles.json beside appsettings.json (the program's current
 * directory): one JSON object, a profile name to that profile's settings (Provider, ModelName, Endpoint,
 * SupportsNativeToolCalling, ModelPath, DownloadUrl, ModelUrl, CodingRating, FileSize, RAMRequirement).
 * A user profile takes the place of the settings profile of the same name.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace DralaLio.Core;

/// <summary>
/// Reads the user-added model profiles from user-profiles.json.
/// </summary>
public static class UserProfileManager
{
    private static string ProfilesPath => Path.Combine(Directory.GetCurrentDirectory(), "user-profiles.json");

    /// <summary>Every user profile by name; none when the file does not exist.</summary>
    public static Dictionary<string, JsonObject> LoadUserProfiles()
    {
        if (!File.Exists(ProfilesPath))
            return new Dictionary<string, JsonObject>();

        var root = JsonNode.Parse(File.ReadAllText(ProfilesPath))?.AsObject();
        return root?.Where(kvp => kvp.Value is JsonObject).ToDictionary(kvp => kvp.Key, kvp => (JsonObject)kvp.Value!)
            ?? new Dictionary<string, JsonObject>();
    }

    /// <summary>The user profile named <paramref name="name"/>, if there is one.</summary>
    public static bool TryGetProfile(string name, out JsonObject? profile)
    {
        profile = LoadUserProfiles().GetValueOrDefault(name);
        return profile != null;
    }
}
