using LMKit.Agents;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace Syvanix
{
    /// <summary>
    /// Represents a single task item within a todo list.
    /// Supports nested sub-tasks for hierarchical task organization.
    /// </summary>
    public class TaskItem
    {
        /// <summary>
        /// Unique identifier for this task item.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Description of the task item.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Current status of this task item.
        /// </summary>
        public TaskItemStatus Status { get; set; } = TaskItemStatus.Pending;

        /// <summary>
        /// Order of this item relative to siblings (0-based).
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Nested sub-tasks that belong to this task item.
        /// </summary>
        public List<TaskItem> SubTasks { get; set; } = new List<TaskItem>();

        /// <summary>
        /// When this task item was created.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When this task item was last modified.
        /// </summary>
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Optional notes or details about this task item.
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Creates a deep copy of this task item and its children.
        /// </summary>
        public TaskItem Clone()
        {
            return new TaskItem
            {
                Id = Id,
                Description = Description,
                Status = Status,
                Order = Order,
                SubTasks = SubTasks.Select(t => t.Clone()).ToList(),
                Notes = Notes,
                CreatedAt = CreatedAt,
                ModifiedAt = ModifiedAt
            };
        }

        /// <summary>
        /// Gets the total count of task items (including nested sub-tasks).
        /// </summary>
        public int GetTotalTaskCount()
        {
            return 1 + SubTasks.Sum(t => t.GetTotalTaskCount());
        }

        /// <summary>
        /// Flattens the hierarchy into a linear list with proper ordering.
        /// </summary>
        public List<TaskItem> GetAllTasksInOrder()
        {
            var result = new List<TaskItem> { this };
            foreach (var subTask in SubTasks.OrderBy(t => t.Order))
            {
                result.AddRange(subTask.GetAllTasksInOrder());
            }
            return result;
        }

        /// <summary>
        /// Converts this task item to the markdown format that TaskManager.ParseMarkdownToTaskItems reads.
        /// This ensures consistent parsing of inprogress/completed/pending status.
        /// </summary>
        public string ToMarkdown(int indentLevel = 0)
        {
            var indent = new string(' ', indentLevel * 2);
            // Map our enum to markdown markers that TaskManager.ParseMarkdownToTaskItems recognizes
            // ParseMarkdownToTaskItems: [x] = completed, [-] = inprogress, else = pending
            var statusMarker = Status switch
            {
                TaskItemStatus.Completed => "[x]",
                TaskItemStatus.InProgress => "[-]",
                _ => "[ ]"
            };
            
            var markdown = $"{indent}- {statusMarker} {Description}\n";
            
            // Debug logging for markdown generation
            Log.Debug("TaskItem.ToMarkdown: Converting task item to markdown - Status: {Status} [{Marker}], Description: '{Description}', Indent: {Indent}, SubTasks: {SubTaskCount}",
                Status, statusMarker, Description, indentLevel, SubTasks.Count);
            
            // Add sub-tasks with increased indentation
            foreach (var subTask in SubTasks.OrderBy(t => t.Order))
            {
                markdown += subTask.ToMarkdown(indentLevel + 1);
            }
            
            return markdown;
        }
    }

    /// <summary>
    /// Custom JSON converter for TaskItem that handles malformed LLM JSON data.
    /// Skips invalid array elements (e.g., integers instead of TaskItem objects).
    /// </summary>
    public class TaskItemConverter : JsonConverter<TaskItem>
    {
        public override TaskItem? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                Log.Warning("TaskItemConverter: Expected StartObject but got {TokenType}", reader.TokenType);
                return null;
            }

            var taskItem = new TaskItem();

            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;

                // Parse id - handle both string and number formats
                // LLM sometimes sends numeric IDs (e.g., 1, 2, 3) instead of string GUIDs
                if (root.TryGetProperty("id", out var idElement))
                {
                    string? idValue = idElement.ValueKind switch
                    {
                        JsonValueKind.String => idElement.GetString(),
                        JsonValueKind.Number => idElement.GetInt64().ToString(),
                        _ => null
                    };

                    if (!string.IsNullOrEmpty(idValue))
                    {
                        taskItem.Id = idValue;
                    }
                }

                // Parse description - a number, boolean or object given instead of a string is kept as its JSON text
                if (root.TryGetProperty("description", out var descElement))
                {
                    taskItem.Description = descElement.ToString();
                }

                // Parse status - convert string to enum
                if (root.TryGetProperty("status", out var statusElement))
                {
                    taskItem.Status = ParseStatus(statusElement);
                }

                // Parse order
                if (root.TryGetProperty("order", out var orderElement) && orderElement.ValueKind == JsonValueKind.Number)
                {
                    taskItem.Order = orderElement.GetInt32();
                }

                // Parse notes
                if (root.TryGetProperty("notes", out var notesElement))
                {
                    taskItem.Notes = notesElement.ValueKind == JsonValueKind.Null ? null : notesElement.ToString();
                }

                // Parse nested subTasks - SKIP invalid entries (integers, nulls)
                if (root.TryGetProperty("subTasks", out var subTasksElement))
                {
                    taskItem.SubTasks = ParseSubTasks(subTasksElement, options);
                }
            }

            return taskItem;
        }

        /// <summary>
        /// Parses status from various formats: string representations or numeric enum values.
        /// </summary>
        private TaskItemStatus ParseStatus(JsonElement statusElement)
        {
            if (statusElement.ValueKind == JsonValueKind.String)
            {
                var statusStr = statusElement.GetString();
                if (string.IsNullOrWhiteSpace(statusStr))
                {
                    return TaskItemStatus.Pending;
                }

                // Handle common status string variations
                var normalized = statusStr.ToLowerInvariant().Replace("_", "").Replace("-", "");

                return normalized switch
                {
                    "completed" => TaskItemStatus.Completed,
                    "inprogress" => TaskItemStatus.InProgress,
                    "pending" => TaskItemStatus.Pending,
                    "blocked" => TaskItemStatus.Blocked,
                    "cancelled" => TaskItemStatus.Cancelled,
                    _ => Enum.TryParse(statusStr, ignoreCase: true, out TaskItemStatus result) ? result : TaskItemStatus.Pending
                };
            }
            else if (statusElement.ValueKind == JsonValueKind.Number)
            {
                var statusInt = statusElement.GetInt32();
                if (Enum.IsDefined(typeof(TaskItemStatus), statusInt))
                {
                    return (TaskItemStatus)statusInt;
                }
            }

            return TaskItemStatus.Pending;
        }

        /// <summary>
        /// Parses subTasks array, skipping invalid entries (integers, nulls, etc.).
        /// </summary>
        private List<TaskItem> ParseSubTasks(JsonElement subTasksElement, JsonSerializerOptions options)
        {
            var result = new List<TaskItem>();

            if (subTasksElement.ValueKind != JsonValueKind.Array)
            {
                Log.Warning("TaskItemConverter: subTasks is not an array, got {ValueKind}", subTasksElement.ValueKind);
                return result;
            }

            foreach (var subTaskElement in subTasksElement.EnumerateArray())
            {
                // Only process valid object elements
                if (subTaskElement.ValueKind == JsonValueKind.Object)
                {
                    try
                    {
                        var subTask = JsonSerializer.Deserialize<TaskItem>(subTaskElement.GetRawText(), options);
                        if (subTask != null)
                        {
                            result.Add(subTask);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "TaskItemConverter: Failed to deserialize subTask object");
                    }
                }
                else if (subTaskElement.ValueKind == JsonValueKind.Number)
                {
                    var invalidValue = subTaskElement.GetInt64();
                    Log.Warning("TaskItemConverter: Skipping invalid subTask (integer ID {Id}) - LLM sent task ID instead of object", invalidValue);
                }
                else if (subTaskElement.ValueKind == JsonValueKind.String)
                {
                    var invalidValue = subTaskElement.GetString();
                    Log.Warning("TaskItemConverter: Skipping invalid subTask (string '{Value}') - LLM sent string instead of object", invalidValue);
                }
                else
                {
                    Log.Warning("TaskItemConverter: Skipping invalid subTask with kind {ValueKind}", subTaskElement.ValueKind);
                }
            }

            return result;
        }

        public override void Write(Utf8JsonWriter writer, TaskItem value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString("id", value.Id);
            writer.WriteString("description", value.Description);

            // Write status as string for better readability and consistency
            var statusStr = value.Status switch
            {
                TaskItemStatus.Completed => "completed",
                TaskItemStatus.InProgress => "in_progress",
                TaskItemStatus.Pending => "pending",
                TaskItemStatus.Blocked => "blocked",
                TaskItemStatus.Cancelled => "cancelled",
                _ => "pending"
            };
            writer.WriteString("status", statusStr);
            writer.WriteNumber("order", value.Order);

            if (!string.IsNullOrEmpty(value.Notes))
            {
                writer.WriteString("notes", value.Notes);
            }

            // Only write subTasks if there are any (avoid empty arrays in output)
            if (value.SubTasks.Count > 0)
            {
                writer.WritePropertyName("subTasks");
                writer.WriteStartArray();
                foreach (var subTask in value.SubTasks)
                {
                    Write(writer, subTask, options);
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }
}
