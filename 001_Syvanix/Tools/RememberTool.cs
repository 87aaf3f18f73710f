using System.Collections.Generic;
using System.Threading.Tasks;
using Syvanix;

namespace Syvanix.Tools;

/// <summary>
/// Adds a note to the provider's working memory, which the provider puts into its system prompt, and has the
/// provider rebuild that prompt.
/// </summary>
public class RememberTool : ISyvanixTool
{
    // Set by ToolRegistry before each call
    private ILLMProvider _llmProvider;

    public string Name => "remember";

    public string Description => "Stores information in the persistent working memory (file structures, patterns, decisions, user preferences).";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["content"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "What to remember" }
        },
        ["required"] = new[] { "content" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var content = parameters.GetValueOrDefault("content")?.ToString();
        if (string.IsNullOrWhiteSpace(content))
            return "ERROR: content is required";

        // The provider keeps the working memory it puts into its system prompt: add the note there.
        var provider = (LLMProviderBase)_llmProvider;
        await provider.AddToWorkingMemory(content);
        provider.UpdateSystemPrompt();
        return "✓ Stored in working memory";
    }
}
