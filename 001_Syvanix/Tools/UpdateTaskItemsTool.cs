using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Replaces the current task's to-do items with the given list, from markdown or from JSON items. An item with
/// the id or description of a present item keeps that item's id, so the program follows it. Also answers to the
/// name update_todo_list.
/// </summary>
public class UpdateTaskItemsTool : ISyvanixTool
{
    /// <summary>
    /// Shared options whose TaskItemConverter handles the items' JSON form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new TaskItemConverter() } };

    private readonly TaskManager _taskManager;

    public UpdateTaskItemsTool(TaskManager taskManager)
    {
        _taskManager = taskManager;
    }

    public string Name => "update_task_items";

    public string Description => "Replaces the current task's to-do list (add, remove, reorder items or change their status). Give the whole list, as todos markdown or as items.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["todos"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The list in markdown: \"- [x] done\", \"- [-] in progress\", \"- [ ] pending\", nested by two spaces" },
            ["items"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["description"] = "The list as items (instead of todos)",
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["id"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["description"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["status"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new[] { "pending", "in_progress", "completed", "blocked", "cancelled" } },
                        ["notes"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["subTasks"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "object" } }
                    },
                    ["required"] = new[] { "description", "status" }
                }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var task = _taskManager.CurrentTask;
        if (task == null)
            return "ERROR: No current task; create one with new_task";

        List<TaskItem> items;
        if (parameters.GetValueOrDefault("items") is { } value)
        {
            // The value may arrive as a raw JSON string or as an already parsed object; the latter
            // is serialized back to JSON so both go through the same deserialization.
            var json = value as string ?? JsonSerializer.Serialize(value);
            items = JsonSerializer.Deserialize<List<TaskItem>>(json, JsonOptions).Where(item => item != null).ToList();
        }
        else if (parameters.GetValueOrDefault("todos")?.ToString() is { } todos)
            items = _taskManager.ParseMarkdownToTaskItems(todos);
        else
            return "ERROR: Give the list as todos (markdown) or items";

        // Flattens the present tree, parents and subtasks in order, into one list of candidates
        // for matching.
        var present = task.TaskItems.SelectMany(item => item.GetAllTasksInOrder()).ToList();
        // New items are flattened the same way, so a subtask can match a present item at any
        // level.
        foreach (var item in items.SelectMany(item => item.GetAllTasksInOrder()))
        {
            // An id match is tried first; failing that, descriptions are compared ignoring case,
            // with the new one trimmed, e.g. " Write tests" matches "write tests".
            var same = present.FirstOrDefault(old => old.Id == item.Id)
                ?? present.FirstOrDefault(old => old.Description.Equals(item.Description.Trim(), StringComparison.OrdinalIgnoreCase));
            if (same == null)
                continue;
            (item.Id, item.CreatedAt) = (same.Id, same.CreatedAt);
            // Removing the matched item stops two new items from claiming the same present one, so
            // a second duplicate keeps its own id.
            present.Remove(same);
        }

        await _taskManager.UpdateTaskItemsAsync(task.Id, items);
        var updated = _taskManager.GetTask(task.Id);
        return $"✓ Task items of '{task.Title}' updated ({updated.GetCompletedTaskItemCount()}/{updated.GetTotalTaskItemCount()} completed):\n{updated.Todos}";
    }
}
