// Stand-in for the LM-Kit SDK (LM-Kit.NET is not served by NuGet): tools a conversation can call.
namespace LMKit.Agents.Tools;

/// <summary>A tool the model can call with JSON arguments.</summary>
public interface ITool
{
    string Name { get; }
    string Description { get; }
    string InputSchema { get; }
    Task<string> InvokeAsync(string arguments, CancellationToken cancellationToken);
}

/// <summary>Whether the model may call tools.</summary>
public enum ToolChoice { Auto }

/// <summary>How a conversation calls tools.</summary>
public sealed class ToolPolicy
{
    public ToolChoice Choice { get; set; } = ToolChoice.Auto;
    public int MaxCallsPerTurn { get; set; }
}

/// <summary>The tools registered with a conversation, by name; registering a name again replaces the tool.</summary>
public sealed class ToolSet
{
    private readonly Dictionary<string, ITool> _tools = [];

    public void Register(ITool tool) => _tools[tool.Name] = tool;

    internal ITool? Find(string name) => _tools.GetValueOrDefault(name);
}
