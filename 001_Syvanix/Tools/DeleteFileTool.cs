/*
 * Resolves file_path (or path) against the working directory. A directory there is removed with
 * all its contents and no backup. A file is first passed to BackupManager.CreateBackup with the
 * reason "before_delete" and then deleted. A path that is neither returns an error and changes
 * nothing.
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
/// Deletes a file, after backing it up, or a directory with its contents.
/// </summary>
public class DeleteFileTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public DeleteFileTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "delete_file";

    public string Description => "Delete a file (a backup is kept next to it) or a directory with its contents. file_path is relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["file_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path of the file or directory to delete" }
        },
        ["required"] = new[] { "file_path" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        var filePath = (parameters.GetValueOrDefault("file_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult("ERROR: file_path is required");
        }

        var fullPath = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, filePath));
        // The directory check comes first, so a directory never reaches the backup step and loses
        // its whole tree with no backup.
        if (Directory.Exists(fullPath))
        {
            Directory.Delete(fullPath, recursive: true);
            return Task.FromResult($"Deleted directory {filePath}");
        }

        // Reached only when the path is not a directory, so this covers a path that does not exist
        // at all.
        if (!File.Exists(fullPath))
        {
            return Task.FromResult($"ERROR: File not found: {filePath}");
        }

        // The backup is made before the delete. If CreateBackup throws, the exception leaves the
        // method with the file still in place.
        var backupPath = BackupManager.CreateBackup(fullPath, "before_delete");
        File.Delete(fullPath);
        // Only the backup's file name is reported, not its full path.
        return Task.FromResult($"Deleted {filePath} (backup: {Path.GetFileName(backupPath)})");
    }
}
