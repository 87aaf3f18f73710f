using LMKit.Agents.Tools;
using Serilog;
using System.Text.Json;

namespace Syvanix
{
    /// <summary>
    /// Adapter that wraps an ISyvanixTool to work with LM-Kit's ITool interface.
    /// This allows our tools to be registered directly with an agent.
    /// </summary>
    public class LMKitToolAdapter : ITool
    {
        private readonly ISyvanixTool _tool;
        private readonly ToolRegistry _toolRegistry;

        public LMKitToolAdapter(ISyvanixTool tool, ToolRegistry toolRegistry)
        {
            _tool = tool;
            _toolRegistry = toolRegistry;
        }

        /// <summary>
        /// Gets the tool name.
        /// </summary>
        public string Name => _tool.Name;

        /// <summary>
        /// Gets the tool description.
        /// </summary>
        public string Description => _tool.Description;

        /// <summary>
        /// Gets the tool input schema.
        /// </summary>
        public string InputSchema => JsonSerializer.Serialize(_tool.GetParametersSchema());

        /// <summary>
        /// Invokes the tool.
        /// </summary>
        /// <param name="arguments">Tool arguments as JSON string.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Tool result as JSON string.</returns>
        public async Task<string> InvokeAsync(string arguments, CancellationToken cancellationToken)
        {
            try
            {
                Log.Information("🔧 TOOL INVOKED: {ToolName} with arguments: {Arguments}", Name, arguments);

                // Parse arguments
                Dictionary<string, object> parsedArguments;
                if (string.IsNullOrWhiteSpace(arguments) || arguments == "{}")
                {
                    parsedArguments = new Dictionary<string, object>();
                }
                else
                {
                    var jsonDoc = JsonSerializer.Deserialize<JsonElement>(arguments);
                    parsedArguments = ConvertJsonElementToDictionary(jsonDoc);
                }

                // Execute tool using the registry, which notifies its activity (invoked, completed with the result, failed)
                var result = await _toolRegistry.ExecuteToolAsync(Name, parsedArguments);

                Log.Information("✅ TOOL COMPLETED: {ToolName} returned: {Result}", Name, result?.Substring(0, Math.Min(200, result?.Length ?? 0)));

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing tool {ToolName}", Name);

                // Notify tool failed
                ToolActivityNotifier.Notify(new ToolActivityEvent(Name, ToolActivityType.Failed, Error: ex.Message));

                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Converts a JsonElement to a dictionary.
        /// </summary>
        internal static Dictionary<string, object> ConvertJsonElementToDictionary(JsonElement element)
        {
            var dict = new Dictionary<string, object>();
            
            foreach (var property in element.EnumerateObject())
            {
                dict[property.Name] = ConvertJsonElement(property.Value);
            }
            
            return dict;
        }

        /// <summary>
        /// Converts a JsonElement to a .NET object.
        /// </summary>
        private static object ConvertJsonElement(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.TryGetInt32(out var intValue) ? (object)intValue : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null!,
                JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToList(),
                JsonValueKind.Object => ConvertJsonElementToDictionary(element),
                _ => element.ToString()
            };
        }
    }
}
