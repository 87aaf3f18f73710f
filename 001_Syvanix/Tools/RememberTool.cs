using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Adds a note to the working memory (the provider's, else .syvanix/WorkingMemory.md), which the provider puts into
/// its system prompt, and has the provider rebuild that prompt.
/// </summary>
public class RememberTool : ISyvanixTool
{
    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    // Set by ToolRegistry before each call
    private ILLMProvider _llmProvider;

    public RememberTool(IWorkingDirectoryProvider workingDirectoryProvider)
    {
        _workingDirectoryProvider = workingDirectoryProvider;
    }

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
        if (_llmProvider is LLMProviderBase provider)
        {
            await provider.AddToWorkingMemory(content);
            provider.UpdateSystemPrompt();
            return "✓ Stored in working memory";
        }

        var path = Path.Combine(_workingDirectoryProvider.WorkingDirectory, ".syvanix", "WorkingMemory.md");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var memory = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
        if (!string.IsNullOrWhiteSpace(memory))
            memory += "\n\n---\n\n";
        await File.WriteAllTextAsync(path, memory + $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{content}");
        _llmProvider?.UpdateSystemPrompt();
        return "✓ Stored in working memory";
    }
}
