/*
 * Resolves file_path (or path), refuses a file that already exists, creates the missing parent
 * folders and writes the content. After the write has finished, it passes the full path, the mode
 * manager and the task manager to PlanningWorkflowManager.RecordIfArchitectureDocumentAsync. The
 * decision whether the new file counts as a plan is made inside that call, not here, so every
 * successfully created file is offered to it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Creates a new file and its folders; fails if the file exists.
/// A markdown document created in architect mode is recorded as the plan awaiting approval and linked to the current task.
/// </summary>
public class CreateFileTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;
    private readonly ModeManager _modeManager;
    private readonly PlanningWorkflowManager _planningWorkflowManager;
    private readonly TaskManager _taskManager;

    public CreateFileTool(IWorkingDirectoryProvider workingDirectoryProvider, ModeManager modeManager,
        PlanningWorkflowManager planningWorkflowManager, TaskManager taskManager)
    {
        _workingDirectoryProvider = workingDirectoryProvider;
        _modeManager = modeManager;
        _planningWorkflowManager = planningWorkflowManager;
        _taskManager = taskManager;
    }

    public string Name => "create_file";

    public string Description => "Create a new file (fails if the file exists). file_path is relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["file_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path of the new file" },
            ["content"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Content of the file (empty if omitted)" }
        },
        ["required"] = new[] { "file_path" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        // "path" is read only when file_path is absent or null.
        var filePath = (parameters.GetValueOrDefault("file_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "ERROR: file_path is required";
        }

        var fullPath = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, filePath));
        // An existing file is never overwritten. The error returns before any folder is created or
        // any content is written.
        if (File.Exists(fullPath))
        {
            return $"ERROR: File already exists: {filePath}";
        }

        // Omitting content creates an empty file.
        var content = parameters.GetValueOrDefault("content")?.ToString() ?? string.Empty;
        // Creates every missing folder on the way to the file and leaves existing folders alone.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await File.WriteAllTextAsync(fullPath, content);

        // This runs only after the write has completed, and it is skipped if any earlier step
        // returned an error or threw.
        await _planningWorkflowManager.RecordIfArchitectureDocumentAsync(fullPath, _modeManager, _taskManager);

        return $"Created {filePath}";
    }
}
