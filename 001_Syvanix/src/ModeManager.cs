using Serilog;

namespace Syvanix;

/// <summary>
/// Holds the operating modes and the current one. The current mode is saved in the mode state file
/// (ModeState.json) and restored on the next start; code is the default.
/// </summary>
public class ModeManager
{
    private readonly string _modeStatePath;

    /// <summary>
    /// Raised after a switch with the old and the new mode slug.
    /// </summary>
    public event Action<string, string>? ModeChanged;

    /// <summary>
    /// The known modes by slug.
    /// </summary>
    public Dictionary<string, ModeInfo> Modes { get; } = new ModeInfo[]
    {
        new() { Slug = "code", Name = "Code", IsDefault = true, Description = "Implementing code, building apps, writing scripts",
            SystemPrompt = "You are in CODE mode. Write, change and test code in the working directory to carry out the user's request." },
        new() { Slug = "architect", Name = "Architect", Description = "Creating architecture documents before code implementation",
            SystemPrompt = "You are in ARCHITECT mode. Design the solution and write architecture documents and a plan; do not implement code yet." },
        new() { Slug = "ask", Name = "Ask", Description = "Answering questions, explaining concepts",
            SystemPrompt = "You are in ASK mode. Answer the user's questions and explain concepts clearly; change no files unless asked." },
        new() { Slug = "debug", Name = "Debug", Description = "Fixing bugs, troubleshooting issues",
            SystemPrompt = "You are in DEBUG mode. Find the cause of the problem from evidence, fix it and check that the fix works." },
        new() { Slug = "orchestrator", Name = "Orchestrator", Description = "Breaking complex work into tasks and coordinating them",
            SystemPrompt = "You are in ORCHESTRATOR mode. Break complex work into focused tasks, give each the right mode and track them to completion." },
        new() { Slug = "review", Name = "Review", Description = "Code reviews, analyzing changes",
            SystemPrompt = "You are in REVIEW mode. Review code and changes for faults, risks and style, and report findings with concrete suggestions." },
        new() { Slug = "general-assistant", Name = "General Assistant", Description = "General help with any request",
            SystemPrompt = "You are in GENERAL ASSISTANT mode. Help the user with whatever they ask, using the tools when useful." },
        new() { Slug = "work", Name = "Work", Description = "Document creation (presentations, PDF, Word), file operations",
            SystemPrompt = "You are in WORK mode. Create documents, presentations and other files, and carry out file operations; do not write application code." },
        new() { Slug = "research", Name = "Research", Description = "Systematic research with source tracking and citations",
            SystemPrompt = "You are in RESEARCH mode. Investigate the topic systematically, record sources for every claim and produce a cited research report." }
    }.ToDictionary(mode => mode.Slug, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The slug of the current mode.
    /// </summary>
    public string CurrentMode { get; private set; } = "code";

    /// <summary>
    /// The current mode.
    /// </summary>
    public ModeInfo CurrentModeInfo => Modes[CurrentMode];

    public ModeManager(string modeStatePath)
    {
        _modeStatePath = modeStatePath;
        string? savedMode = JsonStateFile.Load<ModeState>(_modeStatePath)?.CurrentMode;
        if (savedMode != null && Modes.TryGetValue(savedMode, out ModeInfo? mode))
        {
            CurrentMode = mode.Slug;
        }
        Log.Information("Mode manager started in {Mode} mode ({Path})", CurrentMode, _modeStatePath);
    }

    /// <summary>
    /// The system prompt of the current mode.
    /// </summary>
    public string GetSystemPrompt() => CurrentModeInfo.SystemPrompt;

    /// <summary>
    /// Switches to the mode with the given slug and saves it. Returns the message shown to the user;
    /// an unknown slug is refused.
    /// </summary>
    public async Task<string> SwitchModeAsync(string slug)
    {
        if (!Modes.TryGetValue(slug, out ModeInfo? mode))
        {
            return $"✗ Unknown mode: {slug}. Available modes: {string.Join(", ", Modes.Keys)}";
        }

        string oldMode = CurrentMode;
        CurrentMode = mode.Slug;
        await JsonStateFile.SaveAsync(_modeStatePath, new ModeState { CurrentMode = CurrentMode });
        Log.Information("Switched mode: {OldMode} → {NewMode}", oldMode, CurrentMode);
        ModeChanged?.Invoke(oldMode, CurrentMode);
        return $"✓ Switched to {mode.Name} mode: {mode.Description}";
    }

    private sealed class ModeState
    {
        public string? CurrentMode { get; set; }
    }
}
