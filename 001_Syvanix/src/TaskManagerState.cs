using System.Text.Json.Serialization;

namespace Syvanix;

/// <summary>
/// Represents the complete state of the TaskManager
/// </summary>
public class TaskManagerState
{
    public List<TaskEntry> Tasks { get; set; } = [];
    public string? CurrentTaskId { get; set; }
}
