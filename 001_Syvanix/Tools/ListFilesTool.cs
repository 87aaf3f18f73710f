/*
 * Resolves directory_path (or path, defaulting to ".") against the working directory. It lists the
 * directory's entries, either the top level or the whole tree, and renders each one relative to
 * the working directory rather than the listed directory. Directories get a trailing "/". The
 * lines are sorted with the default string ordering and joined one per line, and an empty
 * directory gets a short message instead.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Lists the files and directories in a directory, as paths relative to the working directory; directories end in "/".
/// </summary>
public class ListFilesTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public ListFilesTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "list_files";

    public string Description => "List files and directories. directory_path is relative to the working directory (the working directory itself if omitted).";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["directory_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Directory to list" },
            ["recursive"] = new Dictionary<string, object> { ["type"] = "boolean", ["description"] = "Also list subdirectories' contents" }
        },
        ["required"] = Array.Empty<string>()
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        // With neither directory_path nor path, "." lists the working directory itself.
        var directoryPath = (parameters.GetValueOrDefault("directory_path") ?? parameters.GetValueOrDefault("path"))?.ToString() ?? ".";
        // Only text that bool.TryParse reads as true turns recursion on, such as "true", or "True"
        // from a boolean. A missing or unparsable value means top level only.
        var recursive = bool.TryParse(parameters.GetValueOrDefault("recursive")?.ToString(), out var flag) && flag;
        var workingDirectory = _workingDirectoryProvider.WorkingDirectory;
        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, directoryPath));
        if (!Directory.Exists(fullPath))
        {
            return Task.FromResult($"ERROR: Directory not found: {directoryPath}");
        }

        // Paths are relative to the working directory. For example, listing "src" gives
        // "src/main.cs", not "main.cs". Each entry is checked with Directory.Exists to decide
        // whether it gets the "/" suffix.
        var entries = Directory.GetFileSystemEntries(fullPath, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Select(entry => Path.GetRelativePath(workingDirectory, entry) + (Directory.Exists(entry) ? "/" : string.Empty))
            .Order()
            .ToList();
        // The empty message uses the path as it was given.
        return Task.FromResult(entries.Count == 0 ? $"{directoryPath} is empty" : string.Join("\n", entries));
    }
}
