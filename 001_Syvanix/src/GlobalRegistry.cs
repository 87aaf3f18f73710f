/*
 * Holds one reference per manager type in static properties that only the Register methods can
 * set; registering again replaces the earlier reference.
 */
namespace Syvanix;

/// <summary>
/// Process-wide access to the managers the program creates at start.
/// </summary>
public static class GlobalRegistry
{
    /// <summary>
    /// Each property stays null until its Register method has been called, so readers have to check
    /// before use.
    /// </summary>
    public static ContextManager? ContextManager { get; private set; }
    public static ModeManager? ModeManager { get; private set; }
    public static TaskProfileManager? TaskProfileManager { get; private set; }
    public static TaskManager? TaskManager { get; private set; }
    public static PlanningWorkflowManager? PlanningWorkflowManager { get; private set; }

    public static void RegisterContextManager(ContextManager manager) => ContextManager = manager;
    public static void RegisterModeManager(ModeManager manager) => ModeManager = manager;
    public static void RegisterTaskProfileManager(TaskProfileManager manager) => TaskProfileManager = manager;
    public static void RegisterTaskManager(TaskManager manager) => TaskManager = manager;
    public static void RegisterPlanningWorkflowManager(PlanningWorkflowManager manager) => PlanningWorkflowManager = manager;
}
