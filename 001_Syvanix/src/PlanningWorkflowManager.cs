using Serilog;

namespace Syvanix;

/// <summary>
/// The state of the architect-mode planning workflow, kept in PlanningWorkflowState.json.
/// </summary>
public class PlanningWorkflowState
{
    /// <summary>Whether an architecture document (the plan) has been written.</summary>
    public bool HasPlan { get; set; }

    /// <summary>Whether the user has approved the plan.</summary>
    public bool IsApproved { get; set; }

    /// <summary>Path of the markdown architecture document that is the plan.</summary>
    public string? PlanFilePath { get; set; }

    /// <summary>Mode to switch to once the plan is approved; callers use "code" when null.</summary>
    public string? TargetMode { get; set; }
}

/// <summary>
/// Tracks the plan written in architect mode until the user approves it.
/// The file tool that writes the architecture document records the plan; approval switches to the target mode.
/// </summary>
public class PlanningWorkflowManager
{
    private readonly string _statePath;

    /// <summary>Raised whenever the state changes.</summary>
    public event EventHandler<PlanningWorkflowState>? StateChanged;

    /// <summary>Raised when a plan has been recorded and waits for the user's approval.</summary>
    public event EventHandler<PlanningWorkflowState>? PlanApprovalRequested;

    /// <summary>The current workflow state.</summary>
    public PlanningWorkflowState CurrentState { get; private set; }

    /// <summary>True when a plan exists that has not been approved yet.</summary>
    public bool IsPlanReadyForApproval => CurrentState.HasPlan && !CurrentState.IsApproved;

    public PlanningWorkflowManager(string statePath)
    {
        _statePath = statePath;
        CurrentState = JsonStateFile.Load<PlanningWorkflowState>(statePath) ?? new PlanningWorkflowState();
        Log.Information("PlanningWorkflowManager: HasPlan={HasPlan}, IsApproved={IsApproved} from {Path}",
            CurrentState.HasPlan, CurrentState.IsApproved, statePath);
    }

    /// <summary>
    /// Records the architecture document as the plan awaiting approval (a new plan needs a new approval).
    /// </summary>
    /// <param name="planFilePath">The markdown architecture document.</param>
    public async Task RecordPlanAsync(string planFilePath)
    {
        CurrentState = new PlanningWorkflowState { HasPlan = true, PlanFilePath = planFilePath };
        await JsonStateFile.SaveAsync(_statePath, CurrentState).ConfigureAwait(false);
        Log.Information("PlanningWorkflowManager: Plan recorded in {PlanFile}, awaiting approval", planFilePath);
        StateChanged?.Invoke(this, CurrentState);
        PlanApprovalRequested?.Invoke(this, CurrentState);
    }

    /// <summary>
    /// Records a markdown document that a file tool writes in architect mode as the plan, linked to the current
    /// task's architecture artifacts. Other files, and files written in other modes, are no plan.
    /// </summary>
    public async Task RecordIfArchitectureDocumentAsync(string filePath, ModeManager modeManager, TaskManager taskManager)
    {
        if (modeManager.CurrentMode != "architect" || !Path.GetExtension(filePath).Equals(".md", StringComparison.OrdinalIgnoreCase))
            return;

        await RecordPlanAsync(filePath);
        if (taskManager.CurrentTask is { } task && !task.ArchitectureArtifacts.Contains(filePath))
        {
            task.ArchitectureArtifacts.Add(filePath);
            await taskManager.UpdateTaskAsync(task);
        }
    }

    /// <summary>
    /// Marks the current plan as approved.
    /// </summary>
    public async Task ApprovePlanAsync()
    {
        CurrentState.IsApproved = true;
        await JsonStateFile.SaveAsync(_statePath, CurrentState).ConfigureAwait(false);
        Log.Information("PlanningWorkflowManager: Plan {PlanFile} approved", CurrentState.PlanFilePath);
        StateChanged?.Invoke(this, CurrentState);
    }
}
