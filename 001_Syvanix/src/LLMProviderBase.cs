using Serilog;

namespace Syvanix;

/// <summary>
/// What the LLM providers share: the system prompt (mode, task, context, coding instructions, working memory),
/// the working memory file with its "## MEMORY UPDATE" sections, tool calls written as text, and one exchange
/// with the model as the UI shows it ("Syvanix" thinking, then done) and the history keeps it.
/// </summary>
public abstract class LLMProviderBase : ILLMProvider
{
    /// <summary>The name under which the model's own activity is shown.</summary>
    protected const string ModelActivityName = "Syvanix";

    protected readonly ToolRegistry _toolRegistry;
    protected readonly string _workingDirectory;
    protected readonly string _codingInstructionsPath;
    protected readonly string _workingMemoryPath;
    protected string _workingMemoryContent;
    protected readonly ModeManager _modeManager;
    protected readonly ContextManager _contextManager;
    protected readonly TaskManager _taskManager;
    protected readonly FollowUpManager _followUpManager;
    protected readonly HistoryManager _historyManager;
    private readonly SemaphoreSlim _exchangeLock = new(1, 1); // one exchange at a time: they share the conversation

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

    protected LLMProviderBase(ToolRegistry toolRegistry, string workingDirectory, string codingInstructionsPath, string workingMemoryPath, ModeManager? modeManager, ContextManager? contextManager, TaskManager? taskManager, FollowUpManager? followUpManager, HistoryManager historyManager)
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
        _historyManager = historyManager;
    }

    public ModeManager ModeManager => _modeManager;
    public ContextManager ContextManager => _contextManager;
    public TaskManager TaskManager => _taskManager;
    public FollowUpManager FollowUpManager => _followUpManager;

    public abstract string ProviderName { get; }

    public abstract Task<string> SendMessageAsync(string message, CancellationToken cancellationToken = default, bool printOutput = true);

    public abstract void UpdateSystemPrompt();

    public abstract void RegisterTools();

    /// <summary>
    /// One exchange with the model, on a freshly built system prompt: shows "Syvanix" thinking before <paramref name="askModel"/> and done (or failed)
    /// after it when <paramref name="printOutput"/> is set, throws <see cref="EmptyLLMResponseException"/> on an
    /// empty reply, cuts the reply's memory update into the working memory and logs the interaction, with the
    /// tool calls run meanwhile, to the history. An exchange asked for while another runs waits for it to end.
    /// </summary>
    protected async Task<string> RunExchangeAsync(string userMessage, bool printOutput, Func<Task<string?>> askModel)
    {
        var toolCalls = new List<ToolActivityEvent>();
        void Record(ToolActivityEvent activity)
        {
            if (activity.ToolName != ModelActivityName && activity.Type is ToolActivityType.Completed or ToolActivityType.Failed)
                toolCalls.Add(activity);
        }

        await _exchangeLock.WaitAsync();
        ToolActivityNotifier.Activity += Record;
        try
        {
            UpdateSystemPrompt(); // the current task, context and memory may have changed since the last exchange
            if (printOutput)
                ToolActivityNotifier.Notify(new ToolActivityEvent(ModelActivityName, ToolActivityType.Thinking));

            var response = await askModel();
            if (string.IsNullOrWhiteSpace(response))
                throw new EmptyLLMResponseException("The model returned an empty response.");

            response = await ProcessMemoryUpdate(response);
            await _historyManager.LogInteractionAsync(userMessage, response,
                string.Join("\n", toolCalls.Select(c => $"- {c.ToolName} {c.Arguments}")),
                string.Join("\n", toolCalls.Select(c => $"- {c.ToolName}: {c.Result ?? c.Error}")));
            if (printOutput)
                ToolActivityNotifier.Notify(new ToolActivityEvent(ModelActivityName, ToolActivityType.AfterExecute));
            return response;
        }
        catch (Exception ex)
        {
            if (printOutput)
                ToolActivityNotifier.Notify(new ToolActivityEvent(ModelActivityName, ToolActivityType.ExecutionFailed, ex.Message));
            throw;
        }
        finally
        {
            ToolActivityNotifier.Activity -= Record;
            _exchangeLock.Release();
        }
    }

    /// <summary>
    /// Runs the tool calls that <paramref name="reply"/> writes as text, found by <paramref name="patterns"/>,
    /// through the tool registry; returns the message that gives the model their results ("Result of TOOL:" and the
    /// result, for each call), or null when the reply has no call.
    /// </summary>
    protected async Task<string?> RunTextToolCallsAsync(string reply, IEnumerable<ToolCallPattern> patterns)
    {
        var results = new List<string>();
        foreach (var (toolName, arguments) in ToolCallPattern.FindToolCalls(reply, patterns))
            results.Add($"Result of {toolName}:\n{await _toolRegistry.ExecuteToolAsync(toolName, arguments!)}");
        return results.Count == 0 ? null : string.Join("\n\n", results);
    }

    protected string BuildSystemPrompt()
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

    protected async Task<string> ProcessMemoryUpdate(string response)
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
        Log.Information("Added user content to working memory: {Size} characters (in the next exchange's prompt)", content.Length);
    }
}
