/*
 * Validates the title and takes the mode from the parameters or, when absent, from
 * ModeManager.CurrentMode. It passes the title, the message (defaulting to the title), the mode
 * and the raw to-do markdown to TaskManager.CreateTaskAsync. The result reports the new task's
 * title, id, mode and item count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Creates a focused task with its own to-dos and makes it the current task.
/// </summary>
public class NewTaskTool : ISyvanixTool
{
    private readonly TaskManager _taskManager;
    private readonly ModeManager _modeManager;

    public NewTaskTool(TaskManager taskManager, ModeManager modeManager)
    {
        _taskManager = taskManager;
        _modeManager = modeManager;
    }

    public string Name => "new_task";

    public string Description => "Creates a new task with its own context and to-do list and makes it the current task.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["title"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Short title" },
            ["message"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "What the task is to achieve" },
            ["mode"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Mode the task runs in (default: the current mode)" },
            ["todos"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "To-do list in markdown, one \"- [ ] item\" a line, nested by two spaces" }
        },
        ["required"] = new[] { "title", "message" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var title = parameters.GetValueOrDefault("title")?.ToString();
        if (string.IsNullOrWhiteSpace(title))
            return "ERROR: title is required";
        // The mode is not checked against known modes here; any given string is passed on.
        var mode = parameters.GetValueOrDefault("mode")?.ToString() ?? _modeManager.CurrentMode;

        var task = await _taskManager.CreateTaskAsync(title, parameters.GetValueOrDefault("message")?.ToString() ?? title, mode,
            parameters.GetValueOrDefault("todos")?.ToString());
        return $"✓ Created task '{task.Title}' ({task.Id}) in {mode} mode with {task.GetTotalTaskItemCount()} items; it is now the current task.";
    }
}
