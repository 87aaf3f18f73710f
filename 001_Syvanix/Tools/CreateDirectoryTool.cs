/*
 * Resolves directory_path (or path) against the working directory and creates it with
 * Directory.CreateDirectory, which also creates any missing parents and succeeds if the directory
 * already exists.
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
/// Creates a directory and any missing parent directories.
/// </summary>
public class CreateDirectoryTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public CreateDirectoryTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "create_directory";

    public string Description => "Create a new directory, with any missing parents. directory_path is relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["directory_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Directory to create" }
        },
        ["required"] = new[] { "directory_path" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        // "path" is an alias that is read only when directory_path is absent or null.
        var directoryPath = (parameters.GetValueOrDefault("directory_path") ?? parameters.GetValueOrDefault("path"))?.ToString();
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return Task.FromResult("ERROR: directory_path is required");
        }

        // GetFullPath collapses ".." segments. For example, "src/../out" under working directory
        // /w becomes /w/out. A rooted directory_path replaces the working directory in
        // Path.Combine. An exception from CreateDirectory propagates instead of becoming an
        // "ERROR:" result.
        Directory.CreateDirectory(Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, directoryPath)));
        // The message repeats the path as it was given, not the resolved full path.
        return Task.FromResult($"Created directory {directoryPath}");
    }
}
