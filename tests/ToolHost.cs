/*
 * Builds the same managers, compiler and tool registry as the running program, all rooted in a
 * fresh temporary directory, so tests can call tools by name. Several managers are also placed in
 * GlobalRegistry, which the whole process shares. Tests therefore run one at a time, so that one
 * host's registrations cannot replace another's in the middle of a test. The constructor hands the
 * managers to the compiler before it compiles the tools, filters the result through the task
 * profile, and then registers it. Dispose removes the directory together with everything the tools
 * wrote there.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvanix.Tests;

/// <summary>
/// Wires the core as MainViewModel does: managers under .syvanix in a temporary working directory, the shipped
/// tools from the Tools folder next to the program and the working directory's own Tools folder, the task profile.
/// </summary>
public sealed class ToolHost : IDisposable
{
    private readonly TempDir _dir = new();

    public string WorkingDirectory => _dir.Path;
    public ModeManager ModeManager { get; }
    public ContextManager ContextManager { get; }
    public TaskManager TaskManager { get; }
    public FollowUpManager FollowUpManager { get; }
    public HistoryManager HistoryManager { get; }
    public PlanningWorkflowManager PlanningWorkflowManager { get; }
    public TaskProfileManager TaskProfileManager { get; }
    public ToolRegistry Registry { get; }

    public ToolHost()
    {
        var state = Path.Combine(WorkingDirectory, ".syvanix");
        Directory.CreateDirectory(state);
        ContextManager = new ContextManager(Path.Combine(state, "Context.json"), Path.Combine(state, "Context.md"));
        GlobalRegistry.RegisterContextManager(ContextManager);
        ModeManager = new ModeManager(Path.Combine(state, "ModeState.json"));
        GlobalRegistry.RegisterModeManager(ModeManager);
        // Profiles are read from the TaskProfiles folder beside the test binaries, with base as
        // the selected profile.
        TaskProfileManager = new TaskProfileManager(Path.Combine(AppContext.BaseDirectory, "TaskProfiles"), Path.Combine(state, "TaskProfileState.json"), null, "base");
        TaskManager = new TaskManager(Path.Combine(state, "Tasks.json"));
        GlobalRegistry.RegisterTaskManager(TaskManager);
        FollowUpManager = new FollowUpManager(Path.Combine(state, "FollowUpQuestions.json"));
        HistoryManager = new HistoryManager(WorkingDirectory, Path.Combine(state, "FullConversationHistory.md"), Path.Combine(state, "FullConversationSummary.md"));
        PlanningWorkflowManager = new PlanningWorkflowManager(Path.Combine(state, "PlanningWorkflowState.json"));
        GlobalRegistry.RegisterPlanningWorkflowManager(PlanningWorkflowManager);

        var workingDirectoryProvider = new WorkingDirectoryProvider(WorkingDirectory);
        // The shipped tools come from the Tools folder beside the binaries, not from the working
        // directory.
        Registry = new ToolRegistry(Path.Combine(AppContext.BaseDirectory, "Tools"));
        Registry.SetTaskProfileManager(TaskProfileManager);
        var compiler = Registry.Compiler;
        compiler.SetTaskManager(TaskManager);
        compiler.SetHistoryManager(HistoryManager);
        compiler.SetModeManager(ModeManager);
        compiler.SetPlanningWorkflowManager(PlanningWorkflowManager);
        compiler.SetWorkingDirectoryProvider(workingDirectoryProvider);
        compiler.SetSkillLoader(new SkillLoader(Path.Combine(state, "skills")));
        // Compilation runs only after every setter above, and only the tools the profile allows
        // are registered.
        Registry.RegisterTools(TaskProfileManager.FilterTools(compiler.CompileAndLoadTools()).ToList());
        Registry.SetTaskManager(TaskManager);
        Registry.SetHistoryManager(HistoryManager);
        Registry.SetFollowUpManager(FollowUpManager);
        Registry.SetWorkingDirectoryProvider(workingDirectoryProvider);
    }

    public string PathOf(string relativePath) => Path.Combine(WorkingDirectory, relativePath);

    /// <summary>
    /// The pairs become the dictionary the registry expects, and a repeated name makes ToDictionary
    /// throw.
    /// </summary>
    public Task<string> RunAsync(string tool, params (string Name, object? Value)[] arguments)
        => Registry.ExecuteToolAsync(tool, arguments.ToDictionary(a => a.Name, a => a.Value));

    public void Dispose() => _dir.Dispose();
}
