/*
 * Returns a file's whole text to the model, or an "ERROR:" string when the argument is blank or no
 * file is found in either place it looks.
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
/// Reads a file relative to the working directory. A relative path the working directory lacks is read from the
/// program's folder, so the shipped tools (Tools/EmptyTool.cs, Tools/ReadFileTool.cs) can be read as templates.
/// </summary>
public class ReadFileTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public ReadFileTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "read_file";

    public string Description => "Read file contents from disk. file_path is relative to the working directory (e.g. Tools/EmptyTool.cs).";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["file_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path of the file to read" }
        },
        ["required"] = new[] { "file_path" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        // Takes "path" as an alias when "file_path" is absent or null; any value is turned into
        // text with ToString.
        var filePath = (parameters.GetValueOrDefault("file_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "ERROR: file_path is required";
        }

        // Path.Combine ignores the working directory when filePath is rooted, so an absolute path
        // is read as given.
        var fullPath = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, filePath));
        // Only relative paths fall back: e.g. "Tools/EmptyTool.cs" missing from the working
        // directory is looked up beside the program, while a missing absolute path goes straight
        // to the error.
        if (!File.Exists(fullPath) && !Path.IsPathRooted(filePath))
        {
            fullPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, filePath));
        }

        if (!File.Exists(fullPath))
        {
            // The error echoes the path as the caller wrote it, not the resolved one.
            return $"ERROR: File not found: {filePath}";
        }

        return await File.ReadAllTextAsync(fullPath);
    }
}
