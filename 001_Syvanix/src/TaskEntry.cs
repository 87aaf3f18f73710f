namespace Syvanix;

/// <summary>
/// A tracked task: the user's request, the mode it runs in, its status, and its to-dos both as
/// markdown (<see cref="Todos"/>) and as structured items (<see cref="TaskItems"/>).
/// </summary>
public class TaskEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = string.Empty;

    /// <summary>The original request.</summary>
    public string Message { get; set; } = string.Empty;

    public string Mode { get; set; } = string.Empty;
    public TaskStatus Status { get; set; } = TaskStatus.Created;

    /// <summary>The to-do list as markdown ("- [ ] item", nested by two spaces a level).</summary>
    public string? Todos { get; set; }

    public string? Notes { get; set; }
    public List<string> Errors { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public List<TaskItem> TaskItems { get; set; } = [];

    /// <summary>Paths of the architecture documents linked to this task.</summary>
    public List<string> ArchitectureArtifacts { get; set; } = [];

    /// <summary>Counts the task items, nested sub-tasks included.</summary>
    public int GetTotalTaskItemCount() => TaskItems.Sum(t => t.GetTotalTaskCount());

    /// <summary>Counts the completed task items, nested sub-tasks included.</summary>
    public int GetCompletedTaskItemCount() =>
        TaskItems.SelectMany(t => t.GetAllTasksInOrder()).Count(t => t.Status == TaskItemStatus.Completed);
}

/// <summary>
/// The status of a task as a whole.
/// </summary>
public enum TaskStatus
{
    Created,
    InProgress,
    Completed,
    Blocked,
    Failed
}
