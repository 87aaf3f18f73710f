// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): a chat with the model. Each message is
// answered by the model's reply rules (see ReplyRules.cs), calling the tool a rule names.
using LMKit.Agents.Tools;
using LMKit.Model;
using LMKit.TextGeneration.Chat;
using LMKit.TextGeneration.Sampling;

namespace LMKit.TextGeneration;

/// <summary>The answer to a submitted message.</summary>
public sealed record TextGenerationResult(string Completion);

/// <summary>A tool call: the tool, its JSON arguments and, once it has run, its result.</summary>
public sealed record ToolInvocationEventArgs(string ToolName, string Arguments, string? Result = null);

/// <summary>A finished segment of generated text.</summary>
public sealed record AfterTextCompletionEventArgs(TextSegmentType SegmentType, string Text);

/// <summary>A conversation with a model that can call the registered tools.</summary>
public sealed class MultiTurnConversation(LM model)
{
    public int MaximumCompletionTokens { get; set; }
    public RandomSampling SamplingMode { get; set; } = new();
    public string SystemPrompt { get; set; } = "";
    public ToolPolicy ToolPolicy { get; } = new();
    public ToolSet Tools { get; } = new();

    public event EventHandler<ToolInvocationEventArgs>? BeforeToolInvocation;
    public event EventHandler<ToolInvocationEventArgs>? AfterToolInvocation;
    public event EventHandler<AfterTextCompletionEventArgs>? AfterTextCompletion;

    /// <summary>
    /// Answers <paramref name="prompt"/> by the first rule that matches it, calling the rule's tool first when
    /// it names one; with no matching rule the answer repeats the prompt.
    /// </summary>
    public TextGenerationResult Submit(string prompt, CancellationToken cancellationToken = default)
    {
        var rule = ReplyRules.Find(model.Rules, prompt);
        string completion;
        if (rule == null)
            completion = prompt;
        else if (rule.Tool == null)
            completion = rule.FormatReply(null);
        else if (Tools.Find(rule.Tool) is not { } tool)
            completion = rule.FormatReply($"tool '{rule.Tool}' is not registered");
        else
        {
            var arguments = rule.Arguments?.ToJsonString() ?? "{}";
            BeforeToolInvocation?.Invoke(this, new ToolInvocationEventArgs(tool.Name, arguments));
            var result = tool.InvokeAsync(arguments, cancellationToken).GetAwaiter().GetResult();
            AfterToolInvocation?.Invoke(this, new ToolInvocationEventArgs(tool.Name, arguments, result));
            completion = rule.FormatReply(result);
        }
        AfterTextCompletion?.Invoke(this, new AfterTextCompletionEventArgs(TextSegmentType.UserVisible, completion));
        return new TextGenerationResult(completion);
    }

    /// <summary>Forgets the conversation so far. Answers come from the rules alone, so no history is kept.</summary>
    public void ClearHistory() { }
}
