using System.Text.Json.Serialization;

namespace Syvanix;

/// <summary>
/// The status of one task item; in JSON a string such as "in_progress", or a number.
/// </summary>
[JsonConverter(typeof(TaskItemStatusConverter))]
public enum TaskItemStatus
{
    Pending,
    InProgress,
    Completed,
    Blocked,
    Cancelled
}
