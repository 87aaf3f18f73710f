namespace Syvanix;

/// <summary>
/// A tool the LLM can call. Tools are C# classes compiled at run time by <see cref="ToolCompiler"/>.
/// </summary>
public interface ISyvanixTool
{
    /// <summary>Snake_case name the LLM calls the tool by.</summary>
    string Name { get; }

    /// <summary>What the tool does, shown to the LLM.</summary>
    string Description { get; }

    /// <summary>JSON schema of the tool's parameters.</summary>
    Dictionary<string, object> GetParametersSchema();

    /// <summary>Runs the tool. A result starting with "ERROR:" marks a failure.</summary>
    Task<string> ExecuteAsync(Dictionary<string, object?> parameters);
}
