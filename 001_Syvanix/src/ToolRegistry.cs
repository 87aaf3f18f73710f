using System.Text.Json;
using System.Reflection;

namespace Syvanix
{
    /// <summary>
    /// Manages all available tools in the system
    /// </summary>
    public class ToolRegistry
    {
        private readonly Dictionary<string, ISyvanixTool> _tools = new();
        private readonly Dictionary<string, string> _toolAliases = new(); // alias -> actual tool name
        private ILLMProvider? _llmProvider;
        private TaskProfileManager? _taskProfileManager;
        private SelfImprovementManager? _selfImprovementManager;
        private TaskManager? _taskManager;
        private HistoryManager? _historyManager;
        private FollowUpManager? _followUpManager;
        private IWorkingDirectoryProvider? _workingDirectoryProvider;
        private readonly string _toolsDirectory;
        private readonly ToolCompiler _toolCompiler;

        /// <summary>
        /// Gets the singleton instance of ToolRegistry.
        /// Set during application initialization.
        /// </summary>
        public static ToolRegistry? Instance { get; private set; }

        /// <summary>
        /// Read-only collection of all registered tools
        /// </summary>
        public IReadOnlyCollection<ISyvanixTool> Tools => _tools.Values;
        
        /// <summary>
        /// Gets the LLM provider instance that is being used
        /// </summary>
        public ILLMProvider? LLMProvider => _llmProvider;
        
        /// <summary>
        /// Gets the ToolCompiler instance used by this registry
        /// </summary>
        public ToolCompiler Compiler => _toolCompiler;
        
        public ToolRegistry(string toolsDirectory)
        {
            _toolsDirectory = toolsDirectory;
            _toolCompiler = new ToolCompiler(toolsDirectory);
            Instance = this; // Set singleton instance
        }
        
        /// <summary>
        /// Sets the LLM provider reference for tools that need it
        /// </summary>
        /// <param name="llmProvider">The LLM provider instance</param>
        public void SetProvider(ILLMProvider llmProvider)
        {
            _llmProvider = llmProvider;
            Serilog.Log.Information("ILLMProvider reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the task profile manager reference for tool filtering
        /// </summary>
        /// <param name="taskProfileManager">The task profile manager instance</param>
        public void SetTaskProfileManager(TaskProfileManager taskProfileManager)
        {
            _taskProfileManager = taskProfileManager;
            Serilog.Log.Information("TaskProfileManager reference set in ToolRegistry");
        }
        
        /// <summary>
        /// Sets the mode manager for compiled tools to access mode state
        /// </summary>
        /// <param name="modeManager">The mode manager instance</param>
        public void SetModeManager(ModeManager modeManager)
        {
            _toolCompiler.SetModeManager(modeManager);
            Serilog.Log.Information("ModeManager reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the planning workflow manager for compiled tools
        /// </summary>
        /// <param name="planningWorkflowManager">The planning workflow manager instance</param>
        public void SetPlanningWorkflowManager(PlanningWorkflowManager planningWorkflowManager)
        {
            _toolCompiler.SetPlanningWorkflowManager(planningWorkflowManager);
            Serilog.Log.Information("PlanningWorkflowManager reference set in ToolRegistry");
        }
        
        /// <summary>
        /// Sets the self-improvement manager reference
        /// </summary>
        /// <param name="selfImprovementManager">The self-improvement manager instance</param>
        public void SetSelfImprovementManager(SelfImprovementManager selfImprovementManager)
        {
            _selfImprovementManager = selfImprovementManager;
            _toolCompiler.SetSelfImprovementManager(selfImprovementManager);
            Serilog.Log.Information("SelfImprovementManager reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the task manager reference
        /// </summary>
        /// <param name="taskManager">The task manager instance</param>
        public void SetTaskManager(TaskManager taskManager)
        {
            _taskManager = taskManager;
            _toolCompiler.SetTaskManager(taskManager);
            Serilog.Log.Information("TaskManager reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the history manager reference
        /// </summary>
        /// <param name="historyManager">The history manager instance</param>
        public void SetHistoryManager(HistoryManager historyManager)
        {
            _historyManager = historyManager;
            _toolCompiler.SetHistoryManager(historyManager);
            Serilog.Log.Information("HistoryManager reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the follow-up manager reference
        /// </summary>
        /// <param name="followUpManager">The follow-up manager instance</param>
        public void SetFollowUpManager(FollowUpManager followUpManager)
        {
            _followUpManager = followUpManager;
            _toolCompiler.SetFollowUpManager(followUpManager);
            Serilog.Log.Information("FollowUpManager reference set in ToolRegistry");
        }

        /// <summary>
        /// Sets the working directory provider for path resolution in script tools
        /// </summary>
        /// <param name="workingDirectoryProvider">The working directory provider instance</param>
        public void SetWorkingDirectoryProvider(IWorkingDirectoryProvider workingDirectoryProvider)
        {
            _workingDirectoryProvider = workingDirectoryProvider;
            _toolCompiler.SetWorkingDirectoryProvider(workingDirectoryProvider);
            Serilog.Log.Information("WorkingDirectoryProvider reference set in ToolRegistry");
        }
        
        /// <summary>
        /// Register a new tool
        /// </summary>
        public void RegisterTool(ISyvanixTool tool)
        {
            if (_tools.ContainsKey(tool.Name))
            {
                Serilog.Log.Warning("Tool with name {ToolName} already exists. Overwriting.", tool.Name);
            }
            
            _tools[tool.Name] = tool;
            Serilog.Log.Information("Registered tool: {ToolName}", tool.Name);
            
            // If this is the execute_command tool, register the execute_shell alias
            if (tool.Name == "execute_command")
            {
                RegisterToolAlias("execute_shell", "execute_command");
            }
            // The code names these tools two ways
            if (tool.Name == "ask_followup_question")
                RegisterToolAlias("ask_follow_up", "ask_followup_question");
            if (tool.Name == "update_task_items")
                RegisterToolAlias("update_todo_list", "update_task_items");
        }
        
        /// <summary>
        /// Register a tool alias that points to an existing tool
        /// </summary>
        /// <param name="alias">The alias name to use</param>
        /// <param name="actualToolName">The actual tool name that exists</param>
        public void RegisterToolAlias(string alias, string actualToolName)
        {
            if (!_tools.ContainsKey(actualToolName))
            {
                Serilog.Log.Warning("Cannot create alias '{Alias}' for non-existent tool '{ActualToolName}'", alias, actualToolName);
                return;
            }
            
            if (_toolAliases.ContainsKey(alias))
            {
                Serilog.Log.Warning("Alias '{Alias}' already exists. Overwriting.", alias);
            }
            
            _toolAliases[alias] = actualToolName;
            Serilog.Log.Information("Registered alias '{Alias}' for tool '{ActualToolName}'", alias, actualToolName);
        }
        
        /// <summary>
        /// Register multiple tools at once
        /// </summary>
        public void RegisterTools(IEnumerable<ISyvanixTool> tools)
        {
            foreach (var tool in tools)
            {
                RegisterTool(tool);
            }
        }
        
        /// <summary>
        /// Reload tools from compiled sources
        /// </summary>
        /// <returns>List of error messages if compilation failed</returns>
        public List<string> ReloadTools()
        {
            Serilog.Log.Information("Reloading tools from directory: {ToolsDirectory}", _toolsDirectory);
            
            // First, get the list of all current tool names before clearing
            var originalToolNames = _tools.Keys.ToList();
            
            // Clear existing tools
            _tools.Clear();
            _toolAliases.Clear();
            
            // Recompile and load tools
            var newTools = _toolCompiler.CompileAndLoadTools();
            var compilationErrors = new List<string>(_toolCompiler.CompilationErrors);

            // Also the working directory's Tools folder, where new tools are written, as MainViewModel loads it at start:
            // its tools override same-named ones
            var workspaceToolsDirectory = _workingDirectoryProvider == null ? null : Path.Combine(_workingDirectoryProvider.WorkingDirectory, "Tools");
            if (workspaceToolsDirectory != null && workspaceToolsDirectory != _toolsDirectory && Directory.Exists(workspaceToolsDirectory))
            {
                var workspaceCompiler = new ToolCompiler(workspaceToolsDirectory);
                workspaceCompiler.SetWorkingDirectoryProvider(_workingDirectoryProvider!);
                if (_taskManager != null) workspaceCompiler.SetTaskManager(_taskManager);
                if (_historyManager != null) workspaceCompiler.SetHistoryManager(_historyManager);
                if (_selfImprovementManager != null) workspaceCompiler.SetSelfImprovementManager(_selfImprovementManager);
                if (GlobalRegistry.ModeManager != null) workspaceCompiler.SetModeManager(GlobalRegistry.ModeManager);
                if (GlobalRegistry.PlanningWorkflowManager != null) workspaceCompiler.SetPlanningWorkflowManager(GlobalRegistry.PlanningWorkflowManager);
                var workspaceTools = workspaceCompiler.CompileAndLoadTools();
                compilationErrors.AddRange(workspaceCompiler.CompilationErrors);
                newTools = newTools.Where(tool => workspaceTools.All(workspaceTool => workspaceTool.Name != tool.Name)).Concat(workspaceTools).ToList();
            }
            
            // Filter tools if task profile manager is available
            if (_taskProfileManager != null)
            {
                newTools = _taskProfileManager.FilterTools(newTools).ToList();
            }
            
            // Register all new tools
            foreach (var tool in newTools)
            {
                _tools[tool.Name] = tool;
                Serilog.Log.Information("Registered tool: {ToolName}", tool.Name);
            }
            
            // Register the tool aliases AFTER tools are reloaded
            RegisterToolAlias("execute_shell", "execute_command");
            RegisterToolAlias("ask_follow_up", "ask_followup_question");
            RegisterToolAlias("update_todo_list", "update_task_items");
            
            // Update tools in the LLM provider
            if (_llmProvider != null)
            {
                _llmProvider.RegisterTools();
            }
            
            // Get the new list of all tool names
            var postReloadToolNames = _tools.Keys.ToList();
            
            // Find which tools were added and removed
            var addedTools = postReloadToolNames.Except(originalToolNames).ToList();
            var removedTools = originalToolNames.Except(postReloadToolNames).ToList();
            
            Serilog.Log.Information("Reloaded {Count} tools", _tools.Count);
            
            // Log the changes
            if (addedTools.Any())
            {
                Serilog.Log.Information("Added tools: {Tools}", string.Join(", ", addedTools));
            }
            if (removedTools.Any())
            {
                Serilog.Log.Information("Removed tools: {Tools}", string.Join(", ", removedTools));
            }
            
            return compilationErrors;
        }
        
        /// <summary>
        /// Execute a tool by name with provided parameters
        /// </summary>
        public async Task<string> ExecuteToolAsync(string toolName, Dictionary<string, object?> parameters)
        {
            // First try to find the tool directly
            if (!_tools.TryGetValue(toolName, out var tool))
            {
                // If not found, check if it's an alias
                if (_toolAliases.TryGetValue(toolName, out var actualToolName))
                {
                    if (!_tools.TryGetValue(actualToolName, out tool))
                    {
                        var errorMsg = $"Tool '{toolName}' (alias for '{actualToolName}') not found in registry";
                        Serilog.Log.Error(errorMsg);
                        ToolActivityNotifier.Notify(new ToolActivityEvent(
                            toolName, ToolActivityType.Failed, errorMsg));
                        return errorMsg;
                    }
                }
                else
                {
                    var errorMsg = $"Tool '{toolName}' not found in registry";
                    Serilog.Log.Error(errorMsg);
                    ToolActivityNotifier.Notify(new ToolActivityEvent(
                        toolName, ToolActivityType.Failed, errorMsg));
                    return errorMsg;
                }
            }
            
            try
            {
                // Log the tool call details in JSON format
                var argumentsJson = JsonSerializer.Serialize(parameters);
                Serilog.Log.Information("Executing tool {ToolName} with parameters: {Parameters}", toolName, argumentsJson);

                // Notify listeners
                ToolActivityNotifier.Notify(new ToolActivityEvent(
                    toolName, ToolActivityType.Invoked, Arguments: argumentsJson));
                
                // Special case for built-in remember tool - inject LLMProvider if not already set
                if (toolName == "remember" && _llmProvider != null)
                {
                    // Use reflection to set the private field
                    var field = tool.GetType().GetField("_llmProvider", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        field.SetValue(tool, _llmProvider);
                    }
                }
                
                // Inject SelfImprovementManager for tools that need it
                if (_selfImprovementManager != null)
                {
                    // Try to set SelfImprovementManager if the tool has a field for it
                    var field = tool.GetType().GetField("_selfImprovementManager", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        field.SetValue(tool, _selfImprovementManager);
                    }
                }
                
                // Inject TaskManager for tools that need it
                if (_taskManager != null)
                {
                    var field = tool.GetType().GetField("_taskManager", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        field.SetValue(tool, _taskManager);
                    }
                }

                // Inject HistoryManager for tools that need it
                if (_historyManager != null)
                {
                    var field = tool.GetType().GetField("_historyManager", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        field.SetValue(tool, _historyManager);
                    }
                }
                
                // Inject FollowUpManager for tools that need it
                if (_followUpManager != null)
                {
                    var field = tool.GetType().GetField("_followUpManager", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        field.SetValue(tool, _followUpManager);
                    }
                }
                
                // Consult SelfImprovementManager for pre-flight guidance
                if (_selfImprovementManager != null)
                {
                    var context = $"Tool call with arguments: {argumentsJson}";
                    var guidance = _selfImprovementManager.GetGuidanceForAction("ToolCall", toolName, context);
                    
                    // Log pre-flight warnings
                    if (guidance != null && guidance.Confidence > 0.5)
                    {
                        Serilog.Log.Warning("⚠️ PRE-FLIGHT WARNING: {Warning} (Confidence: {Confidence:P0})", 
                            guidance.Warning, guidance.Confidence);
                        
                        // For very high confidence warnings, also list alternatives
                        if (guidance.Confidence > 0.8)
                        {
                            var alternatives = guidance.SuggestedAlternatives.Any() 
                                ? string.Join(", ", guidance.SuggestedAlternatives) 
                                : "none available";
                            Serilog.Log.Warning("⚠️ STRONG WARNING: This action has failed {FailureCount} times before. Suggested alternatives: {Alternatives}", 
                                guidance.FailureCount, alternatives);
                        }
                    }
                }

                // Execute the tool
                var result = await tool.ExecuteAsync(parameters);

                Serilog.Log.Information("Tool {ToolName} execution completed. Result length: {Length} chars", toolName, result.Length);

                // Determine if the result indicates success or failure
                if (result.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
                {
                    var errorDetail = result.Length > 7 ? result[7..].Trim() : "Unknown error";
                    ToolActivityNotifier.Notify(new ToolActivityEvent(
                        toolName, ToolActivityType.Failed, errorDetail, Arguments: argumentsJson));
                }
                else
                {
                    ToolActivityNotifier.Notify(new ToolActivityEvent(
                        toolName, ToolActivityType.Completed, Arguments: argumentsJson, Result: result));
                }

                return result;
            }
            catch (Exception ex)
            {
                var errorMessage = $"Error executing tool '{toolName}': {ex.Message}";
                Serilog.Log.Error(ex, "Tool execution failed for {ToolName}", toolName);
                ToolActivityNotifier.Notify(new ToolActivityEvent(
                    toolName, ToolActivityType.Failed, ex.Message));
                return errorMessage;
            }
        }
        
    }
}
