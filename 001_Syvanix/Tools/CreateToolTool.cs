/*
 * Derives a PascalCase file name from tool_name and writes the given code to it inside a Tools
 * folder under the working directory. It then reloads all tools through ToolRegistry.Instance.
 * Success is judged by whether any loaded tool's Name equals tool_name exactly. Compilation errors
 * from the reload are appended to the result, whether or not the tool loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Creates a custom tool: writes its C# source to Tools/{PascalCaseName}Tool.cs in the working directory and
/// reloads the tools, reporting whether the new tool loaded or why not.
/// </summary>
public class CreateToolTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public CreateToolTool(IWorkingDirectoryProvider workingDirectoryProvider)
    {
        _workingDirectoryProvider = workingDirectoryProvider;
    }

    public string Name => "create_tool";

    public string Description => "Creates a custom C# tool and loads it. The code is one file with a class implementing ISyvanixTool in namespace Syvanix.Tools, following Tools/EmptyTool.cs.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["tool_name"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The tool's name, lowercase_with_underscores (e.g. reverse_string); the file becomes Tools/ReverseStringTool.cs" },
            ["code"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The complete C# source of the tool" }
        },
        ["required"] = new[] { "tool_name", "code" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var toolName = parameters.GetValueOrDefault("tool_name")?.ToString();
        var code = parameters.GetValueOrDefault("code")?.ToString();
        if (string.IsNullOrWhiteSpace(toolName) || string.IsNullOrWhiteSpace(code))
            return "ERROR: tool_name and code are required";

        // Example: "reverse_string" splits into "reverse" and "string", which become "Reverse" and
        // "String", giving ReverseStringTool.cs. Empty segments from a leading underscore or from
        // "a__b" are dropped. Only the first letter of each part changes, so "get_URL" gives
        // GetURLTool.cs.
        var fileName = string.Concat(toolName.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..])) + "Tool.cs";
        var toolsDirectory = Path.Combine(_workingDirectoryProvider.WorkingDirectory, "Tools");
        // Creates the Tools folder if it is missing, so the write below has a target.
        Directory.CreateDirectory(toolsDirectory);
        // File.WriteAllTextAsync replaces any existing file with the same name.
        await File.WriteAllTextAsync(Path.Combine(toolsDirectory, fileName), code);

        // ReloadTools returns the list of errors; only its count and text are used here.
        var errors = ToolRegistry.Instance.ReloadTools();
        var errorText = errors.Count == 0 ? "" : "\nCompilation errors:\n" + string.Join("\n", errors);
        // If the code compiled but its Name differs from tool_name, the tool counts as not loaded.
        // With no errors, that mismatch is the reason the message gives.
        return ToolRegistry.Instance.Tools.Any(tool => tool.Name == toolName)
            ? $"✓ Tool '{toolName}' written to Tools/{fileName} and loaded{errorText}"
            : $"ERROR: Tool '{toolName}' written to Tools/{fileName} but not loaded{(errors.Count == 0 ? ": no ISyvanixTool in it has that Name" : errorText)}";
    }
}
