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

/// <summary>
/// The LM-Kit provider: a conversation with a local model that calls the registered tools, natively or written
/// as text that the configured <see cref="ToolCallPattern"/>s find.
/// </summary>
public class LMKitProvider : LLMProviderBase
{
    private readonly LM _model;
    private readonly MultiTurnConversation _conversation;
    private readonly List<ToolCallPattern> _configuredPatterns;

    public LMKitProvider(string modelPathOrId, ToolRegistry toolRegistry, string workingDirectory, string codingInstructionsPath, string workingMemoryPath, ModeManager? modeManager, ContextManager? contextManager, TaskProfileManager? taskProfileManager, TaskManager? taskManager, FollowUpManager? followUpManager, HistoryManager historyManager, Func<float, bool>? onDownloadProgress = null, List<ToolCallPattern>? configuredPatterns = null)
        : base(toolRegistry, workingDirectory, codingInstructionsPath, workingMemoryPath, modeManager, contextManager, taskManager, followUpManager, historyManager)
    {
        // The task profile needs nothing here: the tool registry holds only the tools it lets through.
        _configuredPatterns = configuredPatterns ?? [];

        // Set the LM-Kit log level
        Runtime.LogLevel = Runtime.LMKitLogLevel.Warning;

        // Initialize the LM-Kit SDK
        Runtime.Initialize();

        Log.Information("Loading LM-Kit model: {ModelPathOrId}", modelPathOrId);
        
        // A relative model file's path is taken from the current directory (where MainViewModel checked it), else
        // from the working directory
        if (File.Exists(modelPathOrId))
            modelPathOrId = Path.GetFullPath(modelPathOrId);
        else if (!modelPathOrId.StartsWith("file://") && File.Exists(Path.Combine(workingDirectory, modelPathOrId)))
            modelPathOrId = Path.GetFullPath(Path.Combine(workingDirectory, modelPathOrId));

        // Check if it's a local file path
        if (File.Exists(modelPathOrId) || modelPathOrId.StartsWith("file://"))
        {
            _model = new LM(new Uri(modelPathOrId), modelLoadingProgress: (float progress) =>
            {
                if (progress == 1.0f)
                    Log.Information("Model loaded successfully from file");

                return onDownloadProgress?.Invoke(progress) ?? true; // Continue loading
            });
        }
        else
        {
            _model = LM.LoadFromModelID(modelPathOrId, modelLoadingProgress: (float progress) =>
            {
                if (progress == 1.0f)
                    Log.Information("Model loaded successfully from catalog");

                return onDownloadProgress?.Invoke(progress) ?? true; // Continue loading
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

        Log.Information("LMKitProvider initialized with model: {ModelPath}, working directory: {WorkingDirectory}", 
            modelPathOrId, workingDirectory);
        Log.Information("Coding instructions loaded: {HasInstructions}", File.Exists(_codingInstructionsPath));
        Log.Information("Working memory loaded: {MemorySize} characters", _workingMemoryContent.Length);
        Log.Information("Current mode: {CurrentMode}", _modeManager.CurrentMode);
        Log.Information("Context entries: {ContextCount}", _contextManager.Count);
        Log.Information("Tasks: {TaskCount}", _taskManager.Tasks.Count);
    }

    public override string ProviderName => "LMKit";

    public override Task<string> SendMessageAsync(string userMessage, CancellationToken cancellationToken = default, bool printOutput = true)
        => RunExchangeAsync(userMessage, printOutput, () => AskModelAsync(userMessage, cancellationToken));

    private async Task<string?> AskModelAsync(string userMessage, CancellationToken cancellationToken)
    {
        string enhancedMessage = userMessage +
            " (Note: If you need functionality you don't have, prefer using the create_tool tool to create a custom C# tool rather than invoking Python or other external scripts.)";
        
        Log.Information("Sending message: {Message}", userMessage);
        
        try
        {
            // Run the blocking Submit call on a background thread with 10-minute timeout
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            
            Task<string?> Submit(string message) => Task.Run(() =>
                (string?)_conversation.Submit(message, cancellationToken: linkedCts.Token).Completion,
                linkedCts.Token);
            var response = await Submit(enhancedMessage);

            // Run the tool calls the model writes as text and give it their results, while it writes more
            for (var round = 0; round < _conversation.ToolPolicy.MaxCallsPerTurn && response != null; round++)
            {
                if (await RunTextToolCallsAsync(response, _configuredPatterns) is not { } toolResults)
                    break;
                response = await Submit(toolResults);
            }

            Log.Information("Received response: {Length} characters", response?.Length ?? 0);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log.Warning("Message processing was cancelled by user");
            throw;
        }
        catch (OperationCanceledException)
        {
            Log.Error("Message processing timed out after 10 minutes");
            throw new TimeoutException("The request timed out. The model took too long to respond. Try simplifying your request or breaking it into smaller steps.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during message processing");
            throw;
        }
    }

    public void ClearHistory()
    {
        _conversation.ClearHistory();
        UpdateSystemPrompt(); // Reapply system prompt after clearing
        Log.Information("Chat history cleared (system prompt, mode, context, and memory preserved)");
    }

    public override void UpdateSystemPrompt()
    {
        _conversation.SystemPrompt = BuildSystemPrompt();
        Log.Information("System prompt updated with mode: {Mode}, context entries: {Count}, task: {HasTask}", 
            _modeManager.CurrentMode, _contextManager.Count, _taskManager.CurrentTask != null);
    }

    public override void RegisterTools()
    {
        foreach (var tool in _toolRegistry.Tools)
        {
            var lmKitTool = new LMKitToolAdapter(tool, _toolRegistry);
            _conversation.Tools.Register(lmKitTool);
            Log.Information("Registered tool with LM-Kit: {ToolName}", tool.Name);
        }
    }
}