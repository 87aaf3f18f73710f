/*
 * Exposes the mode manager's switch as a tool; its description and the schema's allowed values are
 * read from the manager's modes each time they are requested, so they follow the manager's current
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Switches the operating mode (code, architect, ask, debug, ...); an unknown mode is refused.
/// </summary>
public class SwitchModeTool : ISyvanixTool
{
    private readonly ModeManager _modeManager;

    public SwitchModeTool(ModeManager modeManager)
    {
        _modeManager = modeManager;
    }

    public string Name => "switch_mode";

    public string Description => "Switches Syvanix to another mode: " + string.Join(", ", _modeManager.Modes.Values.Select(mode => $"{mode.Slug} ({mode.Description})"));

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["mode"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = _modeManager.Modes.Keys.ToArray(), ["description"] = "The mode to switch to" }
        },
        ["required"] = new[] { "mode" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // A missing mode argument is passed on as an empty string, leaving its rejection to the
        // mode manager.
        var message = await _modeManager.SwitchModeAsync(parameters.GetValueOrDefault("mode")?.ToString() ?? "");
        // The manager marks a refused switch with a leading ✗, which is swapped for the ERROR:
        // prefix, e.g. "✗ Unknown mode" becomes "ERROR: Unknown mode".
        return message.StartsWith('✗') ? "ERROR: " + message[1..].Trim() : message;
    }
}
