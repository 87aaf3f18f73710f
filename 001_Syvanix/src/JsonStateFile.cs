using System.Text.Json;
using Serilog;

namespace Syvanix;

/// <summary>
/// Reads and writes the small JSON state files the managers keep under .syvanix.
/// </summary>
internal static class JsonStateFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>Loads the file, or returns null when it is missing or unreadable.</summary>
    public static T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read {Path}, starting with a fresh state", path);
            KeepUnreadable(path);
            return null;
        }
    }

    /// <summary>Keeps a copy of an unreadable file beside it (FILE.unreadable), so the fresh state saved over it loses nothing.</summary>
    public static void KeepUnreadable(string path)
    {
        try
        {
            File.Copy(path, path + ".unreadable", overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to keep a copy of {Path}", path);
        }
    }

    /// <summary>Writes the value, creating the file's folder if needed.</summary>
    public static async Task SaveAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, Options)).ConfigureAwait(false);
    }
}
