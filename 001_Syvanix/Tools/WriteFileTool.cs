/*
 * Writes content the model supplies to a file resolved against the working directory, in steps
 * that must stay in order: create missing folders, back up any current file, then overwrite it.
 * After the write, the planning workflow manager gets the path along with the mode and task
 * managers and decides whether the file is recorded as a plan.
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
/// Writes a whole file, creating it and its folders if needed; an existing file is backed up first.
/// A markdown document written in architect mode is recorded as the plan awaiting approval and linked to the current task.
/// </summary>
public class WriteFileTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;
    private readonly ModeManager _modeManager;
    private readonly PlanningWorkflowManager _planningWorkflowManager;
    private readonly TaskManager _taskManager;

    public WriteFileTool(IWorkingDirectoryProvider workingDirectoryProvider, ModeManager modeManager,
        PlanningWorkflowManager planningWorkflowManager, TaskManager taskManager)
    {
        _workingDirectoryProvider = workingDirectoryProvider;
        _modeManager = modeManager;
        _planningWorkflowManager = planningWorkflowManager;
        _taskManager = taskManager;
    }

    public string Name => "write_file";

    public string Description => "Write content to a file, replacing it if it exists. file_path is relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["file_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path of the file to write" },
            ["content"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The whole content of the file" }
        },
        ["required"] = new[] { "file_path", "content" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        var filePath = (parameters.GetValueOrDefault("file_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        var content = parameters.GetValueOrDefault("content")?.ToString();
        // Empty content is allowed and creates or empties the file; only a null content or a blank
        // path is refused.
        if (string.IsNullOrWhiteSpace(filePath) || content == null)
        {
            return "ERROR: file_path and content are required";
        }

        var fullPath = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, filePath));
        // Creates any missing folders along the path, e.g. for "docs/plans/a.md".
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The backup is taken before the write so the previous content survives the overwrite.
        BackupManager.CreateBackup(fullPath, "before_write");
        await File.WriteAllTextAsync(fullPath, content);

        // Runs after the write so a recorded plan refers to the file's new content.
        await _planningWorkflowManager.RecordIfArchitectureDocumentAsync(fullPath, _modeManager, _taskManager);

        // Reports the length in characters, not bytes, and the path as the caller wrote it.
        return $"Wrote {content.Length} characters to {filePath}";
    }
}
