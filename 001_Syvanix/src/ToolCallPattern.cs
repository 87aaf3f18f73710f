using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syvanix;

/// <summary>
/// A pattern that finds a tool call that a model writes as text (for models without native tool calling).
/// The regex's <see cref="ToolNameGroup"/> holds the tool's name and <see cref="ArgsGroup"/> its arguments,
/// read as a JSON object when <see cref="UsesJsonExtraction"/> is set.
/// </summary>
public class ToolCallPattern
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Regex { get; set; } = "";
    public int ToolNameGroup { get; set; } = 1;
    public bool UsesJsonExtraction { get; set; } = true;
    public int ArgsGroup { get; set; } = 2;

    /// <summary>
    /// The tool calls that the first pattern with a match finds in the text, in order.
    /// </summary>
    public static List<(string ToolName, Dictionary<string, object> Arguments)> FindToolCalls(string text, IEnumerable<ToolCallPattern> patterns)
    {
        foreach (var pattern in patterns.Where(p => !string.IsNullOrWhiteSpace(p.Regex)))
        {
            var calls = new List<(string, Dictionary<string, object>)>();
            foreach (Match match in System.Text.RegularExpressions.Regex.Matches(text, pattern.Regex, RegexOptions.Singleline))
            {
                var arguments = new Dictionary<string, object>();
                var argsText = match.Groups[pattern.ArgsGroup].Value;
                if (pattern.UsesJsonExtraction && !string.IsNullOrWhiteSpace(argsText))
                {
                    try
                    {
                        arguments = LMKitToolAdapter.ConvertJsonElementToDictionary(JsonSerializer.Deserialize<JsonElement>(argsText));
                    }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                    {
                        Serilog.Log.Warning("Tool call pattern {Pattern}: arguments are not a JSON object: {Arguments}", pattern.Name, argsText);
                        continue;
                    }
                }

                calls.Add((match.Groups[pattern.ToolNameGroup].Value.Trim(), arguments));
            }

            if (calls.Count > 0)
            {
                Serilog.Log.Information("Tool call pattern {Pattern} found {Count} tool call(s)", pattern.Name, calls.Count);
                return calls;
            }
        }

        return [];
    }
}
