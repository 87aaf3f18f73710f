using Serilog;

namespace Syvanix;

/// <summary>
/// Chooses the task profile and keeps only the tools it allows.
/// A profile is a text file {name}.txt in the profiles folder listing one allowed tool name a line; "*" allows every tool.
/// The chosen profile persists in TaskProfileState.json.
/// </summary>
public class TaskProfileManager
{
    private readonly HashSet<string>? _allowedTools;

    /// <summary>The name of the profile in use.</summary>
    public string CurrentProfileName { get; }

    /// <param name="profilesDirectory">Folder with the profile files (next to the program).</param>
    /// <param name="statePath">TaskProfileState.json, where the chosen profile persists.</param>
    /// <param name="selectedProfileName">Profile chosen at start; null keeps the persisted choice.</param>
    /// <param name="defaultProfileName">Profile used when none was chosen or the chosen one does not exist.</param>
    public TaskProfileManager(string profilesDirectory, string statePath, string? selectedProfileName, string defaultProfileName)
    {
        string ProfilePath(string profileName) => Path.Combine(profilesDirectory, profileName + ".txt");
        var name = selectedProfileName ?? JsonStateFile.Load<TaskProfileState>(statePath)?.CurrentProfileName ?? defaultProfileName;
        if (!File.Exists(ProfilePath(name)))
        {
            Log.Warning("Task profile {Profile} not found in {Directory}, using {Default}", name, profilesDirectory, defaultProfileName);
            name = defaultProfileName;
        }

        CurrentProfileName = name;
        if (File.Exists(ProfilePath(name)))
            _allowedTools = File.ReadAllLines(ProfilePath(name)).Select(line => line.Trim()).Where(line => line.Length > 0).ToHashSet();
        else
            Log.Warning("Task profile {Profile} not found in {Directory}, all tools allowed", name, profilesDirectory);

        JsonStateFile.SaveAsync(statePath, new TaskProfileState { CurrentProfileName = name }).GetAwaiter().GetResult();
        Log.Information("Task profile {Profile} in use", name);
    }

    /// <summary>
    /// Returns the tools the current profile allows.
    /// </summary>
    public IEnumerable<ISyvanixTool> FilterTools(IEnumerable<ISyvanixTool> tools)
    {
        if (_allowedTools == null || _allowedTools.Contains("*"))
            return tools;

        var allowed = tools.Where(tool => _allowedTools.Contains(tool.Name)).ToList();
        var removed = tools.Select(tool => tool.Name).Except(allowed.Select(tool => tool.Name)).ToList();
        if (removed.Count > 0)
            Log.Information("Task profile {Profile} leaves out tools: {Tools}", CurrentProfileName, string.Join(", ", removed));
        return allowed;
    }

    private sealed class TaskProfileState
    {
        public string? CurrentProfileName { get; set; }
    }
}
