// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): the reply rules that the stand-in
// "model" file holds. Not part of the real SDK; the Ollama stand-in answers by the same rules.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LMKit.Model;

/// <summary>
/// One rule of a stand-in model file: when <see cref="Match"/> finds the user's message, the model answers
/// <see cref="Reply"/>, after calling <see cref="Tool"/> with <see cref="Arguments"/> when a tool is named.
/// </summary>
public sealed class ReplyRule
{
    [JsonPropertyName("match")] public string Match { get; set; } = "";
    [JsonPropertyName("reply")] public string Reply { get; set; } = "";
    [JsonPropertyName("tool")] public string? Tool { get; set; }
    [JsonPropertyName("arguments")] public JsonObject? Arguments { get; set; }
    /// <summary>The model the Ollama stand-in lists for this rule (optional).</summary>
    [JsonPropertyName("model")] public string? Model { get; set; }

    /// <summary>The reply with {result} replaced by the tool's result.</summary>
    public string FormatReply(string? toolResult) => Reply.Replace("{result}", toolResult ?? "");
}

/// <summary>
/// Loads a rule file (a JSON array of <see cref="ReplyRule"/>) and finds the rule for a message.
/// </summary>
public static class ReplyRules
{
    public static List<ReplyRule> Load(string path)
        => JsonSerializer.Deserialize<List<ReplyRule>>(File.ReadAllText(path)) ?? [];

    /// <summary>The first rule whose pattern finds the message, or null.</summary>
    public static ReplyRule? Find(IEnumerable<ReplyRule> rules, string message)
        => rules.FirstOrDefault(r => Regex.IsMatch(message, r.Match));
}
