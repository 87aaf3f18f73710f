/*
 * Lets the model rebuild the tool registry and reports, in one line, how many tools are loaded
 * afterwards and their names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Recompiles and reloads the tools, so a tool just written or changed can be called; reports compilation errors.
/// </summary>
public class ReloadToolsTool : ISyvanixTool
{
    public string Name => "reload_tools";

    public string Description => "Recompiles and reloads all tools. Call it after writing or changing a tool in Tools/; reports compilation errors.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>()
    };

    public Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // Uses the registry's static Instance rather than an injected one.
        var registry = ToolRegistry.Instance;
        var errors = registry.ReloadTools();
        var loaded = $"Reloaded {registry.Tools.Count} tools: {string.Join(", ", registry.Tools.Select(tool => tool.Name))}";
        // The loaded list is reported even when compilation failed; the errors follow it one per
        // line, and the "ERROR:" prefix marks the call as failed.
        return Task.FromResult(errors.Count == 0 ? $"✓ {loaded}" : $"ERROR: {loaded}\nCompilation errors:\n{string.Join("\n", errors)}");
    }
}
