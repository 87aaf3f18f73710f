using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LMKit.Global;
using LMKit.Model;
using LMKit.TextGeneration;
using LMKit.TextGeneration.Chat;
using LMKit.TextGeneration.Sampling;
using Serilog;

namespace Syvanix;

public class LMKitClient
{
    private readonly LM _model;
    private readonly MultiTurnConversation _conversation;
    private readonly ToolRegistry _toolRegistry;
    private readonly string _workingDirectory;
    private readonly string _codingInstructionsPath;
    private readonly string _workingMemoryPath;
    private string _workingMemoryContent;
    private readonly ModeManager _modeManager;
    private readonly ContextManager _contextManager;
    private readonly TaskManager _taskManager;
    private readonly FollowUpManager _followUpManager;

    private const string BaseSystemPrompt = @"You are Syvanix, an AI coding assistant.

Working Directory: {0}

You have tools available - use them directly.

CREATING NEW TOOLS - CRITICAL WORKFLOW:
When you need a tool that doesn't exist, follow these steps IN ORDER:
1. read_file(""Tools/EmptyTool.cs"") - Read the template
2. write_file(""Tools/YourNewTool.cs"", <code>) - Create the new tool
3. reload_tools() - REQUIRED! Compile and load the new tool
4. Call the new tool - Now you can use it

IMPORTANT: You MUST call reload_tools() after creating a new tool, or it won't be available!

Tool naming: lowercase_with_underscores (e.g., ""reverse_string"")
File naming: PascalCase ending in Tool.cs (e.g., ReverseStringTool.cs)
- Tools are C# classes implementing ISyvanixTool interface
- When creating new tools, read existing tools first to follow the pattern
- All tool files must be .cs files in the Tools/ directory
- When reading files, use relative paths from working directory (e.g., Tools/ReadFileTool.cs, not ReadFileTool.cs)

COMMON-SENSE VALIDATION:
- Follow canonical domain rules for well-known tasks (e.g., chess setup, calendars, standard UI behaviors).
- If instructions are ambiguous or conflict with domain rules, ask a follow-up question before proceeding.
- Before finalizing output, do a quick self-check that all constraints and domain rules were satisfied.
- Keep user-facing output focused; avoid exposing internal tool lists unless explicitly requested.

Remember: Quality over speed. It's better to ask for clarification than to write incorrect code.";

    public LMKitClient(string modelPathOrId, ToolRegistry toolRegistry, string workingDirectory, string codingInstructionsPath = "CodingInstructions.md", string workingMemoryPath = "WorkingMemory.md", ModeManager? modeManager = null, ContextManager? contextManager = null, TaskManager? taskManager = null, FollowUpManager? followUpManager = null)
    {
        _toolRegistry = toolRegistry;
        _workingDirectory = workingDirectory;
        _codingInstructionsPath = codingInstructionsPath;
        _workingMemoryPath = workingMemoryPath;
        _modeManager = modeManager ?? new ModeManager("ModeState.json");
        _contextManager = contextManager ?? new ContextManager("Context.json", "Context.md");
        _taskManager = taskManager ?? new TaskManager("Tasks.json");
        _followUpManager = followUpManager ?? new FollowUpManager("FollowUpQuestions.json");
        _workingMemoryContent = LoadWorkingMemory();

        // Set the LM-Kit log level
        Runtime.LogLevel = Runtime.LMKitLogLevel.Warning;

        // Initialize the LM-Kit SDK
        Runtime.Initialize();

        Log.Information("Loading LM-Kit model: {ModelPathOrId}", modelPathOrId);
        
        // Check if it's a local file path
        if (File.Exists(modelPathOrId) || modelPathOrId.StartsWith("file://"))
        {
            _model = new LM(new Uri(modelPathOrId), modelLoadingProgress: (float progress) =>
            {
                if (progress == 1.0f)
                    Log.Information("Model loaded successfully from file");

                return true; // Continue loading
            });
        }
        else
        {
            _model = LM.LoadFromModelID(modelPathOrId, modelLoadingProgress: (float progress) =>
            {
                if (progress == 1.0f)
                    Log.Information("Model loaded successfully from catalog");

                return true; // Continue loading
            });
        }

        // Verify that the model supports tool calling
        if (_model.HasToolCalls)
        {
            Log.Information("Model supports tool calling: YES");
        }
        else
        {
            Log.Warning("Model does NOT support tool calling - tools may not work properly!");
            Log.Warning("Consider using a model that supports function calling (e.g., GPT-OSS, Mistral, Qwen2.5+)");
        }
        
        _conversation = new MultiTurnConversation(_model)
        {
            MaximumCompletionTokens = 4096,
            SamplingMode = new RandomSampling()
            {
                Temperature = 0.8f
            }
        };

        // Configure tool calling behavior
        _conversation.ToolPolicy.Choice = LMKit.Agents.Tools.ToolChoice.Auto;
        _conversation.ToolPolicy.MaxCallsPerTurn = 20;
        
        Log.Information("Tool calling policy configured: Choice=Auto, MaxCallsPerTurn=20");

        // Subscribe to tool invocation events to verify tool calling behavior
        _conversation.BeforeToolInvocation += (sender, e) =>
        {
            Log.Information("🔧 TOOL ABOUT TO BE INVOKED: {EventArgs}", e);
        };

        _conversation.AfterToolInvocation += (sender, e) =>
        {
            Log.Information("✅ TOOL COMPLETED: {EventArgs}", e);
        };

        // Subscribe to text completion events to see internal AI reasoning
        _conversation.AfterTextCompletion += (sender, e) =>
        {
            switch (e.SegmentType)
            {
                case TextSegmentType.Thought:
                    // This is the model's internal reasoning/thinking process
                    Log.Debug("💭 INTERNAL REASONING: {Text}", e.Text);
                    break;
                case TextSegmentType.ToolInvocation:
                    // This is the model's decision to call a tool
                    Log.Information("🔧 TOOL INVOCATION TEXT: {Text}", e.Text);
                    break;
                case TextSegmentType.UserVisible:
                    // This is what gets shown to the user
                    Log.Debug("👤 USER VISIBLE: {Text}", e.Text);
                    break;
            }
        };

        // Build system prompt with coding instructions
        UpdateSystemPrompt();

        Log.Information("LMKitClient initialized with model: {ModelPath}, working directory: {WorkingDirectory}", 
            modelPathOrId, workingDirectory);
        Log.Information("Coding instructions loaded: {HasInstructions}", File.Exists(_codingInstructionsPath));
        Log.Information("Working memory loaded: {MemorySize} characters", _workingMemoryContent.Length);
        Log.Information("Current mode: {CurrentMode}", _modeManager.CurrentMode);
        Log.Information("Context entries: {ContextCount}", _contextManager.Count);
        Log.Information("Tasks: {TaskCount}", _taskManager.Tasks.Count);
    }

    public ModeManager ModeManager => _modeManager;
    public ContextManager ContextManager => _contextManager;
    public TaskManager TaskManager => _taskManager;
    public FollowUpManager FollowUpManager => _followUpManager;

    public async Task<string> SendMessageAsync(string userMessage, CancellationToken cancellationToken = default)
    {
        string enhancedMessage = userMessage +
            " (Note: If you need functionality you don't have, prefer using the create_tool tool to create a custom C# tool rather than invoking Python or other external scripts.)";
        
        Log.Information("Sending message: {Message}", userMessage);
        
        try
        {
            // Run the blocking Submit call on a background thread with 10-minute timeout
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            
            var result = await Task.Run(() => 
                _conversation.Submit(enhancedMessage, cancellationToken: default), 
                linkedCts.Token);
            var response = result.Completion ?? "No response generated";

            Log.Information("Received response: {Length} characters", response.Length);
            
            // Check if the response contains memory updates
            response = await ProcessMemoryUpdate(response);
            
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log.Warning("Message processing was cancelled by user");
            return "Error: Request was cancelled.";
        }
        catch (OperationCanceledException)
        {
            Log.Error("Message processing timed out after 10 minutes");
            return "Error: The request timed out. The model took too long to respond. Try simplifying your request or breaking it into smaller steps.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during message processing");
            return $"Error: {ex.Message}";
        }
    }

    public void ClearHistory()
    {
        _conversation.ClearHistory();
        UpdateSystemPrompt(); // Reapply system prompt after clearing
        Log.Information("Chat history cleared (system prompt, mode, context, and memory preserved)");
    }

    public void UpdateSystemPrompt()
    {
        _conversation.SystemPrompt = BuildSystemPrompt();
        Log.Information("System prompt updated with mode: {Mode}, context entries: {Count}, task: {HasTask}", 
            _modeManager.CurrentMode, _contextManager.Count, _taskManager.CurrentTask != null);
    }

    private string BuildSystemPrompt()
    {
        var promptBuilder = new System.Text.StringBuilder();
        
        // Add mode-specific prompt first
        promptBuilder.AppendLine(_modeManager.GetSystemPrompt());
        promptBuilder.AppendLine();
        
        // Add base system prompt
        promptBuilder.AppendLine(string.Format(BaseSystemPrompt, _workingDirectory));
        
        // Add task context if there's a current task
        var taskContext = _taskManager.GetCurrentTaskContext();
        if (!string.IsNullOrWhiteSpace(taskContext) && taskContext != "No current active task.")
        {
            promptBuilder.AppendLine();
            promptBuilder.AppendLine(taskContext);
        }
        
        // Add context from memory entries
        var memoryContext = _contextManager.GetContextForSystemPrompt();
        if (!string.IsNullOrWhiteSpace(memoryContext) && memoryContext != "No context entries available.")
        {
            promptBuilder.AppendLine();
            promptBuilder.AppendLine(memoryContext);
        }
        
        // Add custom coding instructions if the file exists
        if (File.Exists(_codingInstructionsPath))
        {
            try
            {
                var codingInstructions = File.ReadAllText(_codingInstructionsPath);
                promptBuilder.AppendLine();
                promptBuilder.AppendLine("# CUSTOM CODING INSTRUCTIONS");
                promptBuilder.AppendLine("The following are project-specific coding instructions and guidelines:");
                promptBuilder.AppendLine();
                promptBuilder.AppendLine(codingInstructions);
                
                Log.Information("Loaded custom coding instructions from {Path}", _codingInstructionsPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load coding instructions from {Path}", _codingInstructionsPath);
            }
        }

        // Add working memory if it exists
        if (!string.IsNullOrWhiteSpace(_workingMemoryContent))
        {
            promptBuilder.AppendLine();
            promptBuilder.AppendLine("# WORKING MEMORY");
            promptBuilder.AppendLine("The following is your persistent working memory from previous interactions:");
            promptBuilder.AppendLine();
            promptBuilder.AppendLine(_workingMemoryContent);
        }
        
        // Add memory update instructions
        promptBuilder.AppendLine();
        promptBuilder.AppendLine("# MEMORY MANAGEMENT");
        promptBuilder.AppendLine("After each interaction, update your working memory with important context, decisions, patterns discovered, and any information that would be valuable in future interactions.");
        promptBuilder.AppendLine("Include: file structures discovered, coding patterns used, decisions made, problems encountered and solutions, user preferences.");
        promptBuilder.AppendLine("At the end of your response, include a section: '## MEMORY UPDATE' followed by the new memory content to add/update.");
        
        // Add context management instructions
        promptBuilder.AppendLine();
        promptBuilder.AppendLine("# CONTEXT MANAGEMENT");
        promptBuilder.AppendLine("Use the context_remember and context_recall tools to persist and retrieve important information.");
        promptBuilder.AppendLine("Record failures and user feedback using context_remember to avoid repeating mistakes in future interactions.");
        promptBuilder.AppendLine("Use ask_followup_question when you need clarification from the user.");
        promptBuilder.AppendLine("Use new_task to create focused tasks with their own context when working on complex projects.");
        
        return promptBuilder.ToString();
    }

    private string LoadWorkingMemory()
    {
        if (!File.Exists(_workingMemoryPath))
        {
            Log.Information("Working memory file not found at {Path}, starting with empty memory", _workingMemoryPath);
            return string.Empty;
        }

        try
        {
            var content = File.ReadAllText(_workingMemoryPath);
            Log.Information("Loaded working memory from {Path}: {Size} characters", _workingMemoryPath, content.Length);
            return content;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load working memory from {Path}", _workingMemoryPath);
            return string.Empty;
        }
    }

    private async Task SaveWorkingMemory(string content)
    {
        try
        {
            await File.WriteAllTextAsync(_workingMemoryPath, content);
            _workingMemoryContent = content;
            Log.Information("Saved working memory to {Path}: {Size} characters", _workingMemoryPath, content.Length);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save working memory to {Path}", _workingMemoryPath);
        }
    }

    private async Task<string> ProcessMemoryUpdate(string response)
    {
        const string memoryUpdateMarker = "## MEMORY UPDATE";
        
        // Find the memory update section
        var memoryUpdateIndex = response.IndexOf(memoryUpdateMarker, StringComparison.OrdinalIgnoreCase);
        
        if (memoryUpdateIndex >= 0)
        {
            // Extract the memory update content
            var cleanResponse = response.Substring(0, memoryUpdateIndex).Trim();
            var memoryUpdate = response.Substring(memoryUpdateIndex + memoryUpdateMarker.Length).Trim();
            
            if (!string.IsNullOrWhiteSpace(memoryUpdate))
            {
                // Append timestamp and update to memory
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var newMemory = _workingMemoryContent;
                
                if (!string.IsNullOrWhiteSpace(newMemory))
                {
                    newMemory += "\n\n---\n\n";
                }
                
                newMemory += $"[{timestamp}]\n{memoryUpdate}";
                
                await SaveWorkingMemory(newMemory);
                Log.Information("Working memory updated with {Size} new characters", memoryUpdate.Length);
                
                // Note: Updated memory will be available on next conversation/restart
                Log.Debug("Working memory updated - will be available after conversation restart");
            }
            
            return cleanResponse;
        }
        
        return response;
    }

    public async Task AddToWorkingMemory(string content)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var newMemory = _workingMemoryContent;
        
        if (!string.IsNullOrWhiteSpace(newMemory))
        {
            newMemory += "\n\n---\n\n";
        }
        
        newMemory += $"[{timestamp}] (User-provided context)\n{content}";
        
        await SaveWorkingMemory(newMemory);
        Log.Information("Added user content to working memory: {Size} characters (will be available after restart)", content.Length);
    }

    public void RegisterTools()
    {
        foreach (var tool in _toolRegistry.Tools)
        {
            var lmKitTool = new LMKitToolAdapter(tool, _toolRegistry);
            _conversation.Tools.Register(lmKitTool);
            Log.Information("Registered tool with LM-Kit: {ToolName}", tool.Name);
        }
    }
}
