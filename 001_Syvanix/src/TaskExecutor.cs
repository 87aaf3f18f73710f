using Serilog;
using System.Text;

namespace Syvanix;

/// <summary>
/// Orchestrates execution of tasks item by item with context management
/// Handles the todo-driven execution pipeline
/// </summary>
public class TaskExecutor
{
    #region Fields and Properties

    private readonly TaskManager _taskManager;
    private readonly ILLMProvider _llmProvider;
    private readonly ContextManager _contextManager;
    private readonly ModeManager _modeManager;
    /// <summary>
    /// Holds the ID of the task running inside ExecuteTaskAsync, and IsExecuting reads it; empty
    /// means idle. It is set just before the try block and cleared in its finally block, so it
    /// resets on every exit from that block, including the early return for a task with no items.
    /// </summary>
    private string _currentExecutingTaskId = string.Empty;

    /// <summary>
    /// Gets the currently executing task ID
    /// </summary>
    public string CurrentExecutingTaskId => _currentExecutingTaskId;

    /// <summary>
    /// Gets whether a task is currently executing
    /// </summary>
    public bool IsExecuting => !string.IsNullOrEmpty(_currentExecutingTaskId);

    #endregion

    #region Events

    /// <summary>
    /// Raised when a task execution starts
    /// </summary>
    public event EventHandler<TaskExecutionEventArgs>? TaskExecutionStarted;

    /// <summary>
    /// Raised when a task execution completes
    /// </summary>
    public event EventHandler<TaskExecutionEventArgs>? TaskExecutionCompleted;

    /// <summary>
    /// Raised when a task execution fails
    /// </summary>
    public event EventHandler<TaskExecutionErrorEventArgs>? TaskExecutionFailed;

    #endregion

    #region Constructor

    /// <summary>
    /// Stores the four collaborators as given, with no checks on them.
    /// </summary>
    public TaskExecutor(
        TaskManager taskManager,
        ILLMProvider llmProvider,
        ContextManager contextManager,
        ModeManager modeManager)
    {
        _taskManager = taskManager;
        _llmProvider = llmProvider;
        _contextManager = contextManager;
        _modeManager = modeManager;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the current task
    /// </summary>
    public async Task<string> ExecuteCurrentTaskAsync()
    {
        // Hands the manager's current task to ExecuteTaskAsync. When no task is current, it
        // returns a message instead of throwing.
        var currentTask = _taskManager.CurrentTask;
        if (currentTask == null)
        {
            return "No current task to execute.";
        }

        return await ExecuteTaskAsync(currentTask.Id);
    }

    /// <summary>
    /// Executes a specific task
    /// </summary>
    public async Task<string> ExecuteTaskAsync(string taskId)
    {
        Serilog.Log.Information("ExecuteTaskAsync: Starting execution of task {TaskId}", taskId);

        // The lookup runs before the executing ID is set, so an unknown ID returns a message and
        // leaves IsExecuting false.
        var task = _taskManager.GetTask(taskId);
        if (task == null)
        {
            Serilog.Log.Warning("ExecuteTaskAsync: Task not found: {TaskId}", taskId);
            return $"Task not found: {taskId}";
        }

        Serilog.Log.Information("ExecuteTaskAsync: Found task '{Title}' (Status: {Status}, Mode: {Mode})",
            task.Title, task.Status, task.Mode);

        _currentExecutingTaskId = taskId;

        try
        {
            // Update task status
            Serilog.Log.Information("ExecuteTaskAsync: Updating task {TaskId} status to InProgress", taskId);
            var statusBefore = task.Status;
            await _taskManager.UpdateTaskStatusAsync(taskId, TaskStatus.InProgress);

            // Parse task items from todos markdown
            Serilog.Log.Information("ExecuteTaskAsync: Parsing task items from todos for task {TaskId}", taskId);
            var taskItems = _taskManager.ParseMarkdownToTaskItems(task.Todos ?? string.Empty);
            if (taskItems.Count == 0)
            {
                Serilog.Log.Warning("ExecuteTaskAsync: No task items found for task {TaskId}", taskId);
                await _taskManager.UpdateTaskStatusAsync(taskId, statusBefore);
                // This return still passes through finally, which clears the executing ID.
                return $"Task '{task.Title}' has no task items to execute.";
            }

            Serilog.Log.Information("ExecuteTaskAsync: Task {TaskId} has {Count} task items to execute", taskId, taskItems.Count);

            // Build execution result
            var executionResults = new StringBuilder();
            // The report starts with a heading and gets one block per item. Only the normal path
            // returns it; the fatal path returns a single line instead.
            executionResults.AppendLine($"# Executing Task: {task.Title}");
            executionResults.AppendLine();

            // Execute each task item
            int currentIndex = 0;
            // Items run in parsed order. The same list object goes to UpdateTaskItemsAsync on
            // every save, so each save writes the statuses of all items as they stand at that
            // moment.
            foreach (var taskItem in taskItems)
            {
                currentIndex++;

                Serilog.Log.Information("ExecuteTaskAsync: Processing task item {Index}/{Count} for task {TaskId}: '{Description}' (Status: {Status})",
                    currentIndex, taskItems.Count, taskId, taskItem.Description, taskItem.Status);

                // Items already Completed are listed with a checked box and are not sent to the
                // model. They still count toward the index, so for items [done, open] the open one
                // is reported as 2/2.
                if (taskItem.Status == TaskItemStatus.Completed)
                {
                    Serilog.Log.Information("ExecuteTaskAsync: Task item {Index} already completed, skipping", currentIndex);
                    executionResults.AppendLine($"- [x] {taskItem.Description} (already completed)");
                    continue;
                }

                executionResults.AppendLine($"Executing item {currentIndex}/{taskItems.Count}: {taskItem.Description}");

                Serilog.Log.Information("ExecuteTaskAsync: Executing task item {Index}/{Count}: {Description}",
                    currentIndex, taskItems.Count, taskItem.Description);

                // Update task item status
                Serilog.Log.Information("ExecuteTaskAsync: Marking task item {Index} as InProgress", currentIndex);
                // The status becomes InProgress and is saved before the model is called. If the
                // process stops mid-call, that item stays recorded as InProgress.
                taskItem.Status = TaskItemStatus.InProgress;

                // Persist the task item changes
                await _taskManager.UpdateTaskItemsAsync(taskId, taskItems);

                // Fire task execution started event
                Serilog.Log.Debug("ExecuteTaskAsync: Firing TaskExecutionStarted event for item {Index}", currentIndex);
                // This event fires outside the per-item try, so an exception thrown by a handler
                // here ends the whole run in the outer catch rather than blocking the item.
                TaskExecutionStarted?.Invoke(this, new TaskExecutionEventArgs(task, taskItem, currentIndex, taskItems.Count));

                // Execute the task item
                try
                {
                    // Create context for this specific task item
                    Serilog.Log.Debug("ExecuteTaskAsync: Building context for task item {Index}", currentIndex);
                    // Context is rebuilt for every item, so the progress line and the unresolved
                    // context entries reflect the state when that item starts.
                    var context = await BuildContextForTaskItemAsync(task, taskItem, currentIndex, taskItems.Count);

                    // Execute the task item using available tools
                    Serilog.Log.Information("ExecuteTaskAsync: Executing task item {Index} with LLM", currentIndex);
                    var result = await ExecuteTaskItemWithLLM(task, taskItem, context);

                    // Mark task item as completed
                    Serilog.Log.Information("ExecuteTaskAsync: Marking task item {Index} as Completed", currentIndex);
                    // The item is marked Completed as soon as the provider returns without
                    // throwing; the reply text is not inspected.
                    taskItem.Status = TaskItemStatus.Completed;

                    // Persist the task item changes
                    await _taskManager.UpdateTaskItemsAsync(taskId, taskItems);

                    executionResults.AppendLine($"✓ Completed: {taskItem.Description}");
                    executionResults.AppendLine(result);
                    executionResults.AppendLine();

                    // Fire task execution completed event
                    Serilog.Log.Debug("ExecuteTaskAsync: Firing TaskExecutionCompleted event for item {Index}", currentIndex);
                    TaskExecutionCompleted?.Invoke(this, new TaskExecutionEventArgs(task, taskItem, currentIndex, taskItems.Count));
                }
                catch (Exception ex)
                {
                    // Exceptions from building the context, the model call, the save after it, or
                    // a TaskExecutionCompleted handler all land here. The item is marked Blocked
                    // and saved, the error text goes into the report, TaskExecutionFailed fires
                    // with this item, and the loop continues with the next item.
                    Serilog.Log.Error(ex, "ExecuteTaskAsync: Failed to execute task item {Index}: {Description}",
                        currentIndex, taskItem.Description);

                    // Mark task item as blocked
                    taskItem.Status = TaskItemStatus.Blocked;

                    // Persist the task item changes
                    await _taskManager.UpdateTaskItemsAsync(taskId, taskItems);
                    executionResults.AppendLine($"✗ Failed: {taskItem.Description}");
                    executionResults.AppendLine($"Error: {ex.Message}");
                    executionResults.AppendLine();

                    // Fire task execution failed event
                    Serilog.Log.Debug("ExecuteTaskAsync: Firing TaskExecutionFailed event for item {Index}", currentIndex);
                    TaskExecutionFailed?.Invoke(this, new TaskExecutionErrorEventArgs(task, taskItem, ex, currentIndex, taskItems.Count));

                    // Continue with next task item
                    Serilog.Log.Information("ExecuteTaskAsync: Continuing with next task item after failure");
                }
            }

            // Check if all task items are completed
            var allCompleted = taskItems.All(t => t.Status == TaskItemStatus.Completed);
            // A task whose items were all Completed on entry also takes the Completed branch.
            // Otherwise at least one item ended this run as Blocked, because every unfinished item
            // is set to either Completed or Blocked.
            Serilog.Log.Information("ExecuteTaskAsync: Task {TaskId} execution complete. All items completed: {AllCompleted}",
                taskId, allCompleted);

            if (allCompleted)
            {
                Serilog.Log.Information("ExecuteTaskAsync: Marking task {TaskId} as Completed", taskId);
                await _taskManager.UpdateTaskStatusAsync(taskId, TaskStatus.Completed);
                executionResults.AppendLine($"\n✓ Task '{task.Title}' completed successfully!");
            }
            else
            {
                // The blocked count is only logged; in this branch the task is set to Blocked
                // whatever the count.
                var blockedCount = taskItems.Count(t => t.Status == TaskItemStatus.Blocked);
                Serilog.Log.Warning("ExecuteTaskAsync: Task {TaskId} has {BlockedCount} blocked items, marking as Blocked",
                    taskId, blockedCount);

                await _taskManager.UpdateTaskStatusAsync(taskId, TaskStatus.Blocked);
                executionResults.AppendLine($"\n⚠ Task '{task.Title}' has blocked items. Execution paused.");
            }

            return executionResults.ToString();
        }
        catch (Exception ex)
        {
            // Exceptions that escape the per-item handler end the run here, such as a failed
            // status or item save or a throwing TaskExecutionStarted handler. The task is set to
            // Failed with the message and the error is recorded. TaskExecutionFailed is then
            // raised with a null item and zeros for index and count.
            Serilog.Log.Error(ex, "ExecuteTaskAsync: Fatal error executing task {TaskId}", taskId);

            await _taskManager.UpdateTaskStatusAsync(taskId, TaskStatus.Failed, ex.Message);
            await _taskManager.AddTaskErrorAsync(taskId, ex.Message);

            // Fire task execution failed event
            TaskExecutionFailed?.Invoke(this, new TaskExecutionErrorEventArgs(task, null!, ex, 0, 0));

            // Returns a one-line failure message, and the partial report built so far is dropped.
            return $"Failed to execute task '{task.Title}': {ex.Message}";
        }
        finally
        {
            Serilog.Log.Information("ExecuteTaskAsync: Clearing current executing task ID");
            _currentExecutingTaskId = string.Empty;
        }
    }

    #endregion

    #region Private Methods - Task Item Execution

    /// <summary>
    /// Executes a task item using the LLM with available tools
    /// </summary>
    private async Task<string> ExecuteTaskItemWithLLM(TaskEntry task, TaskItem taskItem, string context)
    {
        // Build the prompt for this specific task item
        var prompt = BuildTaskItemPrompt(task, taskItem, context);

        // Use the LLM provider to send message with tool support
        var result = await _llmProvider.SendMessageAsync(prompt, default, true);
        // Returns the provider's reply unchanged; the caller appends it under the item's Completed
        // line in the report.
        return result;
    }

    /// <summary>
    /// Builds a simple prompt for the current task item
    /// </summary>
    private string BuildTaskItemPrompt(TaskEntry task, TaskItem taskItem, string context)
    {
        // Lays the prompt out as markdown sections: the task title, the item's description and
        // status, optional notes, the context block, and then fixed instructions. The status shown
        // is InProgress, because the caller sets it before building the prompt.
        var prompt = new StringBuilder();

        prompt.AppendLine("# TASK EXECUTION");
        prompt.AppendLine();
        prompt.AppendLine($"You are working on task: **{task.Title}**");
        prompt.AppendLine();
        prompt.AppendLine("## Current Task Item");
        prompt.AppendLine($"- **Description:** {taskItem.Description}");
        prompt.AppendLine($"- **Status:** {taskItem.Status}");
        prompt.AppendLine();

        // The Notes section is left out when the notes are null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(taskItem.Notes))
        {
            prompt.AppendLine("## Notes");
            prompt.AppendLine(taskItem.Notes);
            prompt.AppendLine();
        }

        prompt.AppendLine("## Context");
        prompt.AppendLine(context);
        prompt.AppendLine();

        prompt.AppendLine("## Instructions");
        prompt.AppendLine("1. Focus ONLY on completing the current task item.");
        prompt.AppendLine("2. Use available tools as needed.");
        prompt.AppendLine("3. Provide clear output when done.");
        prompt.AppendLine("4. Mark the task as complete only when fully finished.");
        prompt.AppendLine();

        return prompt.ToString();
    }

    /// <summary>
    /// Builds specific context for a task item
    /// </summary>
    private async Task<string> BuildContextForTaskItemAsync(TaskEntry task, TaskItem taskItem, int currentIndex, int totalCount)
    {
        // Task title, mode and progress always appear in this block; the original message and the
        // task notes appear only when they are not blank.
        var context = new StringBuilder();

        // Include task-level context
        context.AppendLine("### Task Information");
        context.AppendLine($"- **Title:** {task.Title}");
        context.AppendLine($"- **Mode:** {task.Mode}");
        // currentIndex is 1-based from the caller, so the third of five items shows 3/5.
        context.AppendLine($"- **Progress:** {currentIndex}/{totalCount} items");

        if (!string.IsNullOrWhiteSpace(task.Message))
        {
            context.AppendLine($"- **Original Request:** {task.Message}");
        }

        if (!string.IsNullOrWhiteSpace(task.Notes))
        {
            context.AppendLine($"- **Notes:** {task.Notes}");
        }

        context.AppendLine();

        // Include current task context
        var currentTaskContext = _taskManager.GetCurrentTaskContext();
        // This text comes from GetCurrentTaskContext, which takes no argument, so it is not tied
        // to the task parameter passed in here.
        context.AppendLine("### Current Task Context");
        context.AppendLine(currentTaskContext);
        context.AppendLine();

        // Include sub-tasks if any
        if (taskItem.SubTasks.Count > 0)
        {
            context.AppendLine("### Sub-Tasks");
            // Sub-tasks are rendered with ToMarkdown only when the item has at least one.
            context.AppendLine(taskItem.SubTasks.ToMarkdown());
            context.AppendLine();
        }

        // Include unresolved context entries
        var allEntries = await _contextManager.GetEntriesAsync();
        // The count check covers all entries, resolved or not, while only unresolved entries are
        // listed below it.
        if (allEntries.Count > 0)
        {
            context.AppendLine("### Context Entries");
            foreach (var entry in allEntries.Where(e => !e.IsResolved))
            {
                // Each entry is cut to its first 100 characters: a 250-character entry shows
                // characters 0 to 99, and a 40-character entry shows in full.
                context.AppendLine($"- [{entry.Category}] {entry.Content.Substring(0, Math.Min(100, entry.Content.Length))}");
            }
            context.AppendLine();
        }

        return context.ToString();
    }

    #endregion
}

/// <summary>
/// Event args for task execution events
/// </summary>
public class TaskExecutionEventArgs : EventArgs
{
    /// <summary>
    /// Carries the task, the item, the item's 1-based position and the total item count, each set
    /// once in the constructor.
    /// </summary>
    public TaskEntry Task { get; }
    public TaskItem TaskItem { get; }
    public int CurrentIndex { get; }
    public int TotalCount { get; }

    public TaskExecutionEventArgs(TaskEntry task, TaskItem taskItem, int currentIndex, int totalCount)
    {
        Task = task;
        TaskItem = taskItem;
        CurrentIndex = currentIndex;
        TotalCount = totalCount;
    }
}

/// <summary>
/// Event args for task execution errors
/// </summary>
public class TaskExecutionErrorEventArgs : TaskExecutionEventArgs
{
    public Exception Exception { get; }
    /// <summary>
    /// ErrorMessage reads directly from the stored exception each time it is accessed.
    /// </summary>
    public string ErrorMessage => Exception.Message;

    /// <summary>
    /// A null item is replaced with a new TaskItem. TaskItem on these args is therefore never null,
    /// even for the task-level failure, which passes null with an index and count of 0.
    /// </summary>
    public TaskExecutionErrorEventArgs(TaskEntry task, TaskItem taskItem, Exception exception, int currentIndex, int totalCount)
        : base(task, taskItem ?? new TaskItem(), currentIndex, totalCount)
    {
        Exception = exception;
    }
}
