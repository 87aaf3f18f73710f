using System.Text.Json;
using Serilog;

namespace Syvanix;

/// <summary>
/// Finds and reads a task's research notes file, RESEARCH_NOTES_&lt;taskId&gt;.json in the working directory.
/// </summary>
public static class ResearchNoteHelper
{
    /// <summary>
    /// The notes file of <paramref name="taskId"/>, in the working directory that
    /// <see cref="DefaultWorkingDirectoryProvider"/> gives (SYVANIX_WORKING_DIRECTORY, else the current directory).
    /// </summary>
    public static string GetNotesFilePath(string taskId) =>
        Path.Combine(new DefaultWorkingDirectoryProvider().WorkingDirectory, $"RESEARCH_NOTES_{taskId}.json");

    /// <summary>
    /// Reads the notes at <paramref name="path"/>; none when the file does not exist yet. A file that is not
    /// a JSON array of notes throws <see cref="JsonException"/>.
    /// </summary>
    public static async Task<IEnumerable<ResearchNote>> LoadNotesAsync(string path)
    {
        if (!File.Exists(path))
            return [];

        await using var stream = File.OpenRead(path);
        var notes = await JsonSerializer.DeserializeAsync<List<ResearchNote>>(stream) ?? [];
        Log.Debug("Loaded {Count} research notes from {Path}", notes.Count, path);
        return notes;
    }
}
