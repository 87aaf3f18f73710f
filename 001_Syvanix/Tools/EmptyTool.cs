#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Template for a new tool. Copy it to Tools/&lt;Name&gt;Tool.cs (PascalCase ending in Tool.cs), rename the class,
/// set Name (lowercase_with_underscores), Description and the parameters, write ExecuteAsync, then call reload_tools().
/// Each tool file is compiled alone, so it cannot use another tool's classes.
/// Constructor parameters of these types are injected: TaskManager, HistoryManager, ModeManager,
/// PlanningWorkflowManager, IWorkingDirectoryProvider, SkillLoader. The registry also sets the private fields
/// _taskManager, _historyManager, _followUpManager and _selfImprovementManager when a tool declares them.
/// Resolve relative paths against IWorkingDirectoryProvider.WorkingDirectory; start a failure result with "ERROR:".
/// </summary>
public class EmptyTool : ISyvanixTool
{
    public string Name => "empty_tool";

    public string Description => "Template for new tools: returns its input unchanged.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["input"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Text to return" }
        },
        ["required"] = new[] { "input" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        var input = parameters.GetValueOrDefault("input")?.ToString();
        if (input == null)
        {
            return Task.FromResult("ERROR: input is required");
        }

        return Task.FromResult(input);
    }
}
