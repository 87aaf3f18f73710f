namespace Syvanix;

/// <summary>
/// An LLM back end that chats with the model and runs the registered tools.
/// </summary>
public interface ILLMProvider
{
    string ProviderName { get; }

    /// <summary>Sends a user message and returns the model's final reply.</summary>
    Task<string> SendMessageAsync(string message, CancellationToken cancellationToken = default, bool printOutput = true);

    /// <summary>Rebuilds the system prompt (after a mode switch).</summary>
    void UpdateSystemPrompt();

    /// <summary>Registers the tool registry's tools with the model; may run again after a reload.</summary>
    void RegisterTools();
}

/// <summary>
/// A chat message; Content is text or a list of parts.
/// </summary>
public class LLMMessage
{
    public string Role { get; set; } = "user";
    public object? Content { get; set; }
}

/// <summary>
/// Thrown when the model answers with nothing.
/// </summary>
public class EmptyLLMResponseException(string message) : Exception(message);
