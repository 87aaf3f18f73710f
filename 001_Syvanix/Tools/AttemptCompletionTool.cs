/*
 * Checks that result is present and marks the task manager's current task Completed if there is
 * one. It then returns a confirmation that names the task when one exists. With no current task,
 * no status changes, but the summary is still reported as completed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Presents the result of the finished work and marks the current task completed.
/// </summary>
public class AttemptCompletionTool : ISyvanixTool
{
    private readonly TaskManager _taskManager;

    public AttemptCompletionTool(TaskManager taskManager)
    {
        _taskManager = taskManager;
    }

    public string Name => "attempt_completion";

    public string Description => "Completes the current task: presents a summary of the result and marks the task completed.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["result"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Summary of what was done" }
        },
        ["required"] = new[] { "result" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var result = parameters.GetValueOrDefault("result")?.ToString();
        if (string.IsNullOrWhiteSpace(result))
            return "ERROR: result is required";
        // CurrentTask is read once, so the status update and the message refer to the same task.
        var task = _taskManager.CurrentTask;
        if (task != null)
            await _taskManager.UpdateTaskStatusAsync(task.Id, TaskStatus.Completed);
        // Example: a task titled "Fix build" with result "done" gives "✓ Task 'Fix build'
        // completed: done".
        return task == null ? $"✓ Completed: {result}" : $"✓ Task '{task.Title}' completed: {result}";
    }
}
