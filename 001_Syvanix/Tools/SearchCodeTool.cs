/*
 * Scans every file under a directory, recursively, with a regular expression and collects each
 * matching line with its location relative to the working directory. The directory and file-name
 * filter come from the parameters, defaulting to the working directory and all files; a missing
 * pattern or directory is answered with an "ERROR:" string instead of a search.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Searches the files under a directory for lines matching a regular expression; answers "path:line: text" per match.
/// </summary>
public class SearchCodeTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public SearchCodeTool(IWorkingDirectoryProvider workingDirectoryProvider) => _workingDirectoryProvider = workingDirectoryProvider;

    public string Name => "search_code";

    public string Description => "Search for code patterns (regular expressions) in files under a directory, relative to the working directory.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["pattern"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Regular expression to find" },
            ["directory_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Directory to search (the working directory if omitted)" },
            ["file_pattern"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "File name pattern, e.g. *.cs (all files if omitted)" }
        },
        ["required"] = new[] { "pattern" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> parameters)
    {
        var pattern = parameters.GetValueOrDefault("pattern")?.ToString();
        // Only a null or empty pattern is refused; a pattern of spaces is searched for as given.
        if (string.IsNullOrEmpty(pattern))
        {
            return "ERROR: pattern is required";
        }

        // Falls back from directory_path to the alias path, then to ".", which combines to the
        // working directory itself.
        var directoryPath = (parameters.GetValueOrDefault("directory_path") ?? parameters.GetValueOrDefault("path"))?.ToString() ?? ".";
        var workingDirectory = _workingDirectoryProvider.WorkingDirectory;
        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, directoryPath));
        if (!Directory.Exists(fullPath))
        {
            return $"ERROR: Directory not found: {directoryPath}";
        }

        // The pattern is used as given with default options, so matching is case-sensitive.
        var regex = new Regex(pattern);
        var matches = new List<string>();
        var filePattern = parameters.GetValueOrDefault("file_pattern")?.ToString() ?? "*";
        // AllDirectories walks every subfolder; file_pattern is the usual wildcard filter, e.g.
        // "*.cs".
        foreach (var file in Directory.EnumerateFiles(fullPath, filePattern, SearchOption.AllDirectories))
        {
            var lines = await File.ReadAllLinesAsync(file);
            for (var index = 0; index < lines.Length; index++)
            {
                if (regex.IsMatch(lines[index]))
                {
                    // Line numbers are one-based (index 0 reports as 1) and the text is trimmed,
                    // e.g. "src/App.cs:12: var x = 1;", with the path relative to the working
                    // directory even when the search started in a subfolder.
                    matches.Add($"{Path.GetRelativePath(workingDirectory, file)}:{index + 1}: {lines[index].Trim()}");
                }
            }
        }

        // No match yields a sentence naming the pattern and the directory as the caller wrote it,
        // rather than an empty string.
        return matches.Count == 0 ? $"No matches for '{pattern}' in {directoryPath}" : string.Join("\n", matches);
    }
}
