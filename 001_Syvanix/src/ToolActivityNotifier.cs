namespace Syvanix;

/// <summary>
/// Kinds of tool activity. The UI names are aliases of the core names.
/// </summary>
public enum ToolActivityType
{
    Invoked,
    Completed,
    Failed,
    Thinking,
    BeforeExecute = Invoked,
    AfterExecute = Completed,
    ExecutionFailed = Failed
}

/// <summary>
/// One tool activity: which tool, what happened, its error, its arguments as JSON and its result.
/// </summary>
public record ToolActivityEvent(
    string ToolName,
    ToolActivityType Type,
    string? Error = null,
    string? Arguments = null,
    string? Result = null)
{
    /// <summary>The error text of a failure, or other detail text.</summary>
    public string? Details => Error;

    /// <summary>The tool's arguments as JSON.</summary>
    public string? ArgumentsJson => Arguments;
}

/// <summary>
/// Broadcasts tool activity from the core to whoever listens (the UI).
/// </summary>
public static class ToolActivityNotifier
{
    public static event Action<ToolActivityEvent>? Activity;

    public static void Notify(ToolActivityEvent activity) => Activity?.Invoke(activity);
}
