/*
 * Reads an existing file, finds the first exact occurrence of old_string, backs the file up with
 * the reason "before_edit" and writes the content back with only that occurrence replaced. Every
 * validation and the search happen before the backup. A failed edit therefore leaves neither a
 * backup nor a change.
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
/// Replaces the first occurrence of old_string with new_string in an existing file, after backing it up.
/// </summary>
public class EditFileTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public EditFileTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "edit_file";

    public string Description => "Edit a file with a precise replacement: the first occurrence of old_string becomes new_string. file_path is relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["file_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path of the file to edit" },
            ["old_string"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Exact text to replace" },
            ["new_string"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Replacement text" }
        },
        ["required"] = new[] { "file_path", "old_string", "new_string" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        var filePath = (parameters.GetValueOrDefault("file_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        var oldString = parameters.GetValueOrDefault("old_string")?.ToString();
        var newString = parameters.GetValueOrDefault("new_string")?.ToString();
        // old_string must not be empty, because an empty string would match at index 0. new_string
        // may be empty, so an edit can delete text, but it must be present.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrEmpty(oldString) || newString == null)
        {
            return "ERROR: file_path, old_string and new_string are required";
        }

        var fullPath = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, filePath));
        if (!File.Exists(fullPath))
        {
            return $"ERROR: File not found: {filePath}";
        }

        var content = await File.ReadAllTextAsync(fullPath);
        // The ordinal comparison matches exact characters and case with no culture rules. Only the
        // first match is used; later occurrences stay untouched.
        var index = content.IndexOf(oldString, StringComparison.Ordinal);
        if (index < 0)
        {
            return $"ERROR: old_string not found in {filePath}";
        }

        // The backup is taken only once a match is confirmed, and before the file is overwritten.
        var backupPath = BackupManager.CreateBackup(fullPath, "before_edit");
        // Example: content "a=1;a=1" with old "a=1" and new "a=2" gives index 0. Remove(0, 3)
        // leaves ";a=1", and Insert gives "a=2;a=1".
        await File.WriteAllTextAsync(fullPath, content.Remove(index, oldString.Length).Insert(index, newString));
        return $"Edited {filePath} (backup: {Path.GetFileName(backupPath)})";
    }
}
