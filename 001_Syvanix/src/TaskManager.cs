using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Syvanix;

/// <summary>
/// Keeps the tasks and the current task, persisted in Tasks.json as a <see cref="TaskManagerState"/>.
/// Thread-safe; <see cref="TasksChanged"/> is raised after every saved change, on the caller's thread.
/// </summary>
public class TaskManager
{
    // "- [ ] item", "- [x] item", "- [-] item", indented by two spaces a level
    private static readonly Regex TodoLinePattern = new(@"^( *)- \[([ xX-])\] ?(.*)$");

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _tasksJsonPath;
    private readonly TaskManagerState _state;

    public event EventHandler? TasksChanged;

    public TaskManager(string tasksJsonPath)
    {
        _tasksJsonPath = tasksJsonPath;
        _state = JsonStateFile.Load<TaskManagerState>(tasksJsonPath) ?? new();
        Log.Information("Loaded {Count} tasks from {Path}", _state.Tasks.Count, tasksJsonPath);
    }

    /// <summary>Snapshot of all tasks, oldest first.</summary>
    public IReadOnlyList<TaskEntry> Tasks => Read(() => _state.Tasks.ToList());

    public TaskEntry? CurrentTask => Read(() => Find(_state.CurrentTaskId));

    public TaskEntry? GetTask(string id) => Read(() => Find(id));

    /// <summary>
    /// Appends a new task and makes it current; to-dos given as markdown become its items.
    /// </summary>
    public async Task<TaskEntry> CreateTaskAsync(string title, string message, string mode, string? todos = null,
        string? notes = null, List<string>? architectureArtifacts = null)
    {
        var task = new TaskEntry
        {
            Title = title,
            Message = message,
            Mode = mode,
            Todos = todos,
            Notes = notes,
            TaskItems = ParseMarkdownToTaskItems(todos),
            ArchitectureArtifacts = architectureArtifacts ?? []
        };
        await SaveChangeAsync(() =>
        {
            _state.Tasks.Add(task);
            _state.CurrentTaskId = task.Id;
            return true;
        });
        Log.Information("Created task {TaskId} '{Title}' in mode {Mode}", task.Id, title, mode);
        return task;
    }

    public Task<bool> SetCurrentTaskAsync(string id) =>
        ChangeTaskAsync(id, task => _state.CurrentTaskId = task.Id, modified: false);

    public Task<bool> UpdateTaskStatusAsync(string id, TaskStatus status, string? error = null) =>
        ChangeTaskAsync(id, task =>
        {
            Log.Information("Task {TaskId} status {OldStatus} -> {NewStatus}{Error}", id, task.Status, status,
                error == null ? string.Empty : $": {error}");
            task.Status = status;
        });

    public Task<bool> AddTaskErrorAsync(string id, string error) =>
        ChangeTaskAsync(id, task => task.Errors.Add(error));

    /// <summary>
    /// Replaces the task's items and rewrites its markdown to-dos from them.
    /// </summary>
    public Task<bool> UpdateTaskItemsAsync(string id, List<TaskItem> items) =>
        ChangeTaskAsync(id, task =>
        {
            task.TaskItems = items;
            task.Todos = items.ToMarkdown();
        });

    /// <summary>
    /// Stores the given task in place of the one with the same id.
    /// </summary>
    public Task<bool> UpdateTaskAsync(TaskEntry task) =>
        ChangeTaskAsync(task.Id, stored => _state.Tasks[_state.Tasks.IndexOf(stored)] = task);

    /// <summary>
    /// Parses a markdown to-do list into task items: the inverse of <see cref="TaskItem.ToMarkdown"/>.
    /// "[x]" is completed, "[-]" in progress, "[ ]" pending; two spaces of indent nest an item one level.
    /// </summary>
    public List<TaskItem> ParseMarkdownToTaskItems(string? markdown)
    {
        var items = new List<TaskItem>();
        var lastAtLevel = new List<TaskItem>();
        foreach (var line in (markdown ?? string.Empty).Split('\n'))
        {
            var match = TodoLinePattern.Match(line.TrimEnd('\r'));
            if (!match.Success)
            {
                continue;
            }

            var level = Math.Min(match.Groups[1].Length / 2, lastAtLevel.Count);
            var item = new TaskItem
            {
                Description = match.Groups[3].Value.Trim(),
                Status = match.Groups[2].Value switch
                {
                    "x" or "X" => TaskItemStatus.Completed,
                    "-" => TaskItemStatus.InProgress,
                    _ => TaskItemStatus.Pending
                }
            };
            var siblings = level == 0 ? items : lastAtLevel[level - 1].SubTasks;
            item.Order = siblings.Count;
            siblings.Add(item);
            lastAtLevel.RemoveRange(level, lastAtLevel.Count - level);
            lastAtLevel.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Describes the current task and its items for the model's prompt.
    /// </summary>
    public string GetCurrentTaskContext()
    {
        var task = CurrentTask;
        if (task == null)
        {
            return "No current active task.";
        }

        var context = new StringBuilder();
        context.AppendLine("## Current Task");
        context.AppendLine($"- **Title:** {task.Title}");
        context.AppendLine($"- **Status:** {task.Status}");
        context.AppendLine($"- **Mode:** {task.Mode}");
        context.AppendLine($"- **Request:** {task.Message}");
        if (!string.IsNullOrWhiteSpace(task.Notes))
        {
            context.AppendLine($"- **Notes:** {task.Notes}");
        }
        if (task.TaskItems.Count > 0)
        {
            context.AppendLine();
            context.AppendLine($"### Task Items ({task.GetCompletedTaskItemCount()}/{task.GetTotalTaskItemCount()} completed)");
            context.Append(task.TaskItems.ToMarkdown());
        }
        return context.ToString();
    }

    private TaskEntry? Find(string? id) => _state.Tasks.FirstOrDefault(t => t.Id == id);

    private T Read<T>(Func<T> read)
    {
        _lock.Wait();
        try
        {
            return read();
        }
        finally
        {
            _lock.Release();
        }
    }

    private Task<bool> ChangeTaskAsync(string id, Action<TaskEntry> change, bool modified = true) =>
        SaveChangeAsync(() =>
        {
            var task = Find(id);
            if (task == null)
            {
                Log.Warning("TaskManager: Task not found: {TaskId}", id);
                return false;
            }

            change(task);
            if (modified)
            {
                Find(id)!.ModifiedAt = DateTime.UtcNow;
            }
            return true;
        });

    /// <summary>
    /// Applies a change under the lock and, when it reports one, saves Tasks.json and raises TasksChanged.
    /// </summary>
    private async Task<bool> SaveChangeAsync(Func<bool> change)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!change())
            {
                return false;
            }

            await JsonStateFile.SaveAsync(_tasksJsonPath, _state).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        TasksChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
