/*
 * Classifies each user message with a language model and turns the answer into a new task, a
 * change to the current task, or nothing. ProcessUserInputAlwaysAsync builds the prompt, and
 * AnalyzeWithLLM sends it with retries, pulls a JSON object out of the reply and deserializes it
 * into TaskAnalysisResult. The action string in that result selects the branch, and TaskManager
 * performs the create or update. When the model gives no usable answer or an exception escapes
 * before a task is touched, a fallback task is built from the raw input with
 * GenerateTitleFromInput and GenerateFirstTaskItem. The current mode comes from the optional
 * ModeManager, defaulting to "architect", and it decides both the task's mode and whether initial
 * items are written.
 */
using LMKit.Agents;
using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace Syvanix
{
    /// <summary>
    /// Service for analyzing user input and extracting tasks automatically.
    /// Uses LLM analysis to identify actionable tasks and create appropriate task entries.
    /// </summary>
    public class TaskExtractionService
    {
        /// <summary>
        /// Provider used for the single classification call per message; AnalyzeWithLLM is its only
        /// user here.
        /// </summary>
        private readonly ILLMProvider _llmProvider;
        /// <summary>
        /// Receives every create and update and supplies CurrentTask, which decides whether a
        /// modify request can be applied.
        /// </summary>
        private readonly TaskManager _taskManager;
        /// <summary>
        /// Optional; when absent, every mode lookup resolves to "architect", so new tasks start
        /// without items.
        /// </summary>
        private readonly ModeManager? _modeManager;

        public TaskExtractionService(ILLMProvider llmProvider, TaskManager taskManager, ModeManager? modeManager = null)
        {
            _llmProvider = llmProvider;
            _taskManager = taskManager;
            _modeManager = modeManager;
        }

        /// <summary>
        /// Gets the current mode or defaults to "architect" with logging.
        /// </summary>
        private string GetCurrentModeOrDefault()
        {
            // A null manager and a null CurrentMode both give "architect", so the architect-only
            // rules below apply by default.
            var mode = _modeManager?.CurrentMode ?? "architect";
            Log.Information("DIAGNOSTIC: GetCurrentModeOrDefault - Current mode is '{CurrentMode}'", mode);
            return mode;
        }

        /// <summary>
        /// ALWAYS analyzes user input to determine if it's a new task or modification to existing task.
        /// Every input gets analyzed.
        /// Returns true if a task was created.
        /// </summary>
        public async Task<bool> ProcessUserInputAlwaysAsync(string userInput)
        {
            // Set once the input has created a task (true) or is modifying the current one (false): a later failure adds no fallback task
            bool? handled = null;
            // Any exception in the body reaches the catch below, which either returns the recorded
            // outcome or creates a fallback task.
            try
            {
                Log.Information("DIAGNOSTIC: ProcessUserInputAlwaysAsync - Starting. Current mode: '{CurrentMode}'", 
                    GetCurrentModeOrDefault());
                Log.Information("Processing user input for task list creation/modification...");
                
                // Only this prompt is sent; its "action" values match the TaskAnalysisAction
                // constants compared below.
                var analysisPrompt = BuildAlwaysAnalysisPrompt(userInput);
                Log.Information("DIAGNOSTIC: Sending analysis prompt to LLM. Prompt length: {Length} chars", analysisPrompt.Length);
                Log.Debug("DIAGNOSTIC: Analysis prompt content:\n{Prompt}", analysisPrompt);
                
                // Null here covers an empty or JSON-free reply after all attempts, a JSON parse
                // error, and failure on the last attempt.
                var analysisResult = await AnalyzeWithLLM(analysisPrompt);
                
                // Handled stays null on this path, so an exception inside this fallback creation
                // reaches the catch and attempts a second fallback task.
                if (analysisResult == null)
                {
                    Log.Warning("DIAGNOSTIC: LLM analysis returned null - using current mode as fallback");
                    // Fallback: create a new task with CURRENT mode
                    // For architect mode, task items will be created after plan approval
                    var currentModeFallback = GetCurrentModeOrDefault();
                    // Example: in "code" mode, an input of 150 characters becomes one item "- [ ]
                    // " followed by its first 100 characters and "..."; in "architect" mode no
                    // items are passed.
                    await _taskManager.CreateTaskAsync(
                        GenerateTitleFromInput(userInput),
                        userInput,
                        currentModeFallback,
                        currentModeFallback == "architect" ? null : "- [ ] " + GenerateFirstTaskItem(userInput),
                        null, null);
                    return true;
                }

                Log.Information("DIAGNOSTIC: LLM analysis result - Action='{Action}', SuggestedMode='{SuggestedMode}', Title='{Title}'",
                    analysisResult.Action,
                    analysisResult.SuggestedMode ?? "null",
                    analysisResult.Title);
                Log.Debug("DIAGNOSTIC: Full LLM analysis result - Todos: {Todos}, Notes: {Notes}", 
                    analysisResult.Todos ?? "null",
                    analysisResult.Notes ?? "null");

                // Check the action type from LLM response
                if (analysisResult.Action == TaskAnalysisAction.CreateNew)
                {
                    // Use CURRENT mode if user is in architect mode, otherwise use LLM suggestion
                    var currentMode = GetCurrentModeOrDefault();

                    string taskMode;
                    // Worked cases: current "architect" with suggestion "code" gives "architect";
                    // current "architect" with "research" gives "research"; current "code" with a
                    // null suggestion gives "code"; current "code" with "architect" gives
                    // "architect".
                    if (currentMode == "architect" && analysisResult.SuggestedMode != "research")
                    {
                        // OVERRIDE: When user is in architect mode, new tasks should go to architect mode
                        // UNLESS the user is asking for research first (research mode takes precedence for pre-implementation research)
                        taskMode = "architect";
                        Log.Information("DIAGNOSTIC: CreateNew task - OVERRIDING LLM suggestion '{SuggestedMode}' to '{ArchitectMode}' because current mode is architect (architect-first workflow)",
                            analysisResult.SuggestedMode ?? "null", "architect");
                    }
                    else
                    {
                        // Use LLM suggestion, falling back to current mode
                        taskMode = analysisResult.SuggestedMode ?? currentMode;
                        Log.Information("DIAGNOSTIC: CreateNew task - using mode='{TaskMode}' (LLM suggested: '{SuggestedMode}')",
                            taskMode, analysisResult.SuggestedMode ?? "null");
                    }
                    
                    // Prepare task items - for architect mode, don't include ToDos
                    string? todosForItems = analysisResult.Todos;
                    // Tests the chosen mode rather than the current one, so a model suggestion of
                    // "architect" from another mode also drops the items.
                    if (taskMode == "architect")
                    {
                        // Architect mode: Don't include ToDos in initial task items
                        // Task items will be created after plan approval
                        Log.Information("DIAGNOSTIC: Architect mode - NOT creating task items yet. Task items will be created after plan approval.");
                        todosForItems = null; // Don't pass ToDos to CreateTaskAsync
                    }
                    
                    // The model's title is passed as returned, with no fallback to
                    // GenerateTitleFromInput as the modify branch has.
                    var task = await _taskManager.CreateTaskAsync(
                        analysisResult.Title,
                        userInput,
                        taskMode,
                        todosForItems,
                        analysisResult.Notes,
                        null);
                    // Set right after creation so that an exception in the logging below returns
                    // true instead of adding a duplicate fallback task.
                    handled = true;
                    
                    // Log the task items that were created/parsed
                    if (!string.IsNullOrWhiteSpace(analysisResult.Todos))
                    {
                        var parsedItems = _taskManager.ParseMarkdownToTaskItems(analysisResult.Todos);
                        Log.Information("TaskExtractionService: Parsed {Count} task items from analysis result", 
                            parsedItems.Count);
                    }
                    
                    Log.Information("Created new task from user input: {TaskId} - {Title} with {TaskCount} task items", 
                        task.Id, task.Title, task.GetTotalTaskItemCount());
                    return true;
                }
                else if (analysisResult.Action == TaskAnalysisAction.ModifyExisting)
                {
                    var currentTask = _taskManager.CurrentTask;
                    // Without a current task, a modify answer becomes a creation, so short
                    // follow-ups still produce a tracked task.
                    if (currentTask == null)
                    {
                        Log.Warning("DIAGNOSTIC: No current task to modify - creating new task with current mode");
                        // Safety: if no current task exists, CREATE one instead of treating as conversation
                        // This prevents prompts like "do it" or "next" from being silently ignored
                        var createFromModifyMode = analysisResult.SuggestedMode ?? GetCurrentModeOrDefault();
                        await _taskManager.CreateTaskAsync(
                            analysisResult.Title ?? GenerateTitleFromInput(userInput),
                            userInput,
                            createFromModifyMode,
                            analysisResult.Todos,
                            analysisResult.Notes,
                            null);
                        return true;
                    }

                    // Parse the task items from the LLM's modified ToDos
                    handled = false;
                    var modifiedItems = _taskManager.ParseMarkdownToTaskItems(analysisResult.Todos);
                    Log.Information("TaskExtractionService: Updating task items for task {TaskId}", currentTask.Id);
                    
                    // Update the task items for the current task
                    var updateResult = await _taskManager.UpdateTaskItemsAsync(currentTask.Id, modifiedItems);
                    Log.Information("TaskExtractionService: Update task items result: {Result}", updateResult);
                    
                    // Also update notes if provided
                    if (!string.IsNullOrWhiteSpace(analysisResult.Notes))
                    {
                        // Notes accumulate on the task object, separated by a blank line: existing
                        // "A" plus new "B" gives "A\n\nB"; blank existing notes are replaced
                        // outright.
                        currentTask.Notes = string.IsNullOrWhiteSpace(currentTask.Notes)
                            ? analysisResult.Notes
                            : currentTask.Notes + "\n\n" + analysisResult.Notes;
                    }
                    
                    Log.Information("Modified current task {TaskId} with {TaskCount} task items", 
                        currentTask.Id, currentTask.TaskItems.Count);
                    return false; // Modified existing, not created new
                }
                else // AddToConversation
                {
                    // Reached for "add_to_conversation" and for any other action string, including
                    // empty or differently cased values.
                    Log.Information("DIAGNOSTIC: LLM classified as AddToConversation - no task modification needed");
                    // Regular conversation - no task modification needed
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DIAGNOSTIC: Exception in ProcessUserInputAlwaysAsync - {ExceptionType}: {Message}",
                    ex.GetType().Name, ex.Message);
                Log.Error("DIAGNOSTIC: Stack trace: {StackTrace}", ex.StackTrace);
                // Returns true once a task was created and false once a modify started, so a late
                // failure never adds a fallback task.
                if (handled.HasValue)
                    return handled.Value;

                // Fallback: Create a basic task with CURRENT mode
                var currentMode = GetCurrentModeOrDefault();
                Log.Information("DIAGNOSTIC: Creating fallback task with current mode='{FallbackMode}'", currentMode);

                // For architect mode, don't create task items initially
                // Task items will be created after plan approval
                string? fallbackTodos = null;
                // Mirrors the null-analysis fallback: non-architect modes get one pending item
                // from the input, while architect mode gets none.
                if (currentMode != "architect")
                {
                    fallbackTodos = "- [ ] " + GenerateFirstTaskItem(userInput);
                }
                else
                {
                    Log.Information("DIAGNOSTIC: Fallback - Architect mode - NOT creating task items yet. Task items will be created after plan approval.");
                }

                await _taskManager.CreateTaskAsync(
                    GenerateTitleFromInput(userInput),
                    userInput,
                    currentMode,
                    fallbackTodos,
                    null, null);
                return true;
            }
        }

        /// <summary>
        /// Builds a prompt for the LLM to analyze user input and extract tasks.
        /// </summary>
        private string BuildTaskAnalysisPrompt(string userInput)
        {
            // In this verbatim interpolated string, doubled braces emit literal JSON braces and
            // doubled quotes emit a quote; only {userInput} is substituted.
            return $@"Analyze the following user request and determine if it contains one or more actionable tasks that should be tracked.

User Request:
---
{userInput}
---

Instructions:
1. Determine if this request contains actionable work items (coding tasks, research, implementation, debugging, etc.)
2. If it DOES contain actionable tasks:
   - Create a concise title for the overall task (max 60 characters)
   - Break down the work into specific subtasks
   - Suggest the most appropriate mode: code, architect, ask, debug, orchestrator, review, or research
   - Format the response as a JSON object

3. If it does NOT contain actionable tasks (e.g., casual conversation, questions, greetings):
   - Return a JSON object indicating no tasks

Response Format (JSON):
{{
    ""hasTasks"": true/false,
    ""title"": ""Brief task title"",
    ""suggestedMode"": ""code/architect/ask/debug/orchestrator/review/research"",
    ""todos"": ""- [ ] Task 1\n- [ ] Task 2\n- [ ] Task 3"",
    ""notes"": ""Optional additional context""
}}

Examples:

Example 1 - User: ""Create a login page with username and password fields""
{{
    ""hasTasks"": true,
    ""title"": ""Create Login Page"",
    ""suggestedMode"": ""code"",
    ""todos"": ""- [ ] Create HTML structure for login form\n- [ ] Add username input field\n- [ ] Add password input field\n- [ ] Style the login page\n- [ ] Add form validation"",
    ""notes"": ""User wants a simple login page with basic fields""
}}

Example 2 - User: ""What is the weather today? ""
{{
    ""hasTasks"": false,
    ""title"": null,
    ""suggestedMode"": null,
    ""todos"": null,
    ""notes"": null
}}

Respond ONLY with the JSON object, no additional text.";
        }

        /// <summary>
        /// Builds a prompt for ALWAYS analyzing user input to determine if it's a new task or modification.
        /// Every input gets analyzed.
        /// </summary>
        private string BuildAlwaysAnalysisPrompt(string userInput)
        {
            // Response keys match TaskAnalysisResult properties through case-insensitive
            // deserialization; the escaping rules of the other prompt apply here as well.
            return $@"Analyze the following user request and determine what action to take.

User Request:
---
{userInput}
---

Instructions:
You MUST ALWAYS determine one of these three actions:

1. **CreateNew** - If the user is requesting NEW work that should be tracked as a separate task
   - Example: ""Create a login page"" ""Build a REST API"" ""Implement caching""

2. **ModifyExisting** - If the user wants to modify, extend, or refine the CURRENT task's work items
   - Example: ""Add error handling"" ""Fix the bug in the database connection"" ""Refactor the auth code""
   - Use this when the input extends or modifies what's being worked on

3. **AddToConversation** - If the user is just having a conversation or asking questions
   - Example: ""What is the weather?"" ""How does X work?"" ""Thanks for the help""

For CreateNew or ModifyExisting:
- Break down the work into specific task items
- Suggest the most appropriate mode: code, architect, ask, debug, orchestrator, review, work, OR research
- Support nested sub-tasks by using indentation (2 spaces per level)

CRITICAL - MODE SELECTION BASED ON TASK TYPE:
- ""code"" mode: For implementing code, building apps, writing scripts
- ""architect"" mode: For creating architecture documents BEFORE code implementation
- ""work"" mode: For document creation (PowerPoint, PDF, Word), presentations, file operations
- ""ask"" mode: For answering questions, explaining concepts
- ""debug"" mode: For fixing bugs, troubleshooting issues
- ""review"" mode: For code reviews, analyzing changes
- ""research"" mode: For systematic research and information gathering — when the user wants to investigate a topic by searching the web, reading sources, and producing a cited research report

IMPORTANT: If user asks for a PRESENTATION, POWERPOINT, PDF, or DOCUMENT:
- Use ""work"" mode, NOT ""code"" mode
- Do NOT create code implementation tasks
- Focus on document creation tasks

CRITICAL PRIORITY — RESEARCH MODE DETECTION:
If the user's request contains words like RESEARCH, INVESTIGATE, ANALYSE, EXPLORE, FIND INFORMATION, LOOK INTO, or STUDY:
- Use ""research"" mode, NOT ""architect"" mode and NOT ""work"" mode
- This rule applies even when the same message ALSO asks to implement or build something afterwards
- ""Research X then implement Y"" → suggestedMode = ""research""  (research comes first; implementation follows in a later task)
- ""Research X like Z and then build Y"" → suggestedMode = ""research""
- Research mode performs systematic web research with source tracking and citations
- NEVER use ""architect"" mode for a request that starts with researching — architect mode is for designing software architecture AFTER research is done

For ModifyExisting:
- Create updated task items that extend/refine the current task
- Keep existing completed items as completed
- Add new items with appropriate status

Response Format (JSON):
{{
  ""action"": ""create_new"" / ""modify_existing"" / ""add_to_conversation"",
  ""title"": ""Brief task title (for create_new)"",
  ""suggestedMode"": ""code/architect/ask/debug/orchestrator/review/work/research"",
  ""todos"": ""- [ ] Task 1\n- [ ] Task 2\n  - [ ] Nested subtask"",
  ""notes"": ""Optional additional context""
}}

Examples:

Example 1 - CreateNew: ""Create a login page""
{{
  ""action"": ""create_new"",
  ""title"": ""Create Login Page"",
  ""suggestedMode"": ""code"",
  ""todos"": ""- [ ] Create HTML structure for login form\n- [ ] Add username input field\n- [ ] Add password input field\n  - [ ] Add show/hide password toggle\n- [ ] Style the login page\n- [ ] Add form validation"",
  ""notes"": ""User wants a simple login page with basic fields""
}}

Example 2 - CreateNew: ""Create a PowerPoint about 2D physics engines""
{{
  ""action"": ""create_new"",
  ""title"": ""Create PowerPoint on 2D Physics Engines"",
  ""suggestedMode"": ""work"",
  ""todos"": ""- [ ] Outline presentation structure\n- [ ] Create slide deck with python-pptx\n- [ ] Add content about Matter.js, Box2D.js, Cannon.js\n- [ ] Include code examples and diagrams\n- [ ] Generate final PPTX file"",
  ""notes"": ""User wants a PowerPoint presentation - this is a document creation task, NOT code implementation""
}}

Example 2b - CreateNew: ""Research the best JavaScript physics engines""
{{
  ""action"": ""create_new"",
  ""title"": ""Research JavaScript Physics Engines"",
  ""suggestedMode"": ""research"",
  ""todos"": ""- [ ] Scope the research question\n- [ ] Search for JavaScript physics engine options\n- [ ] Read and record findings from top sources\n- [ ] Compare engines (performance, features, popularity)\n- [ ] Check for gaps\n- [ ] Create research report"",
  ""notes"": ""User wants systematic research with source citations - use research mode, NOT work mode""
}}

Example 2c - CreateNew: ""Please research macro photography focus stacking, like that implemented by Helicon Focus, and then implement a macro photography focus stacker as a C# console app.""
{{
  ""action"": ""create_new"",
  ""title"": ""Research Macro Photography Focus Stacking"",
  ""suggestedMode"": ""research"",
  ""todos"": ""- [ ] Scope the research question\n- [ ] Search for focus stacking algorithms (depth-map, pyramid, wavelet)\n- [ ] Study Helicon Focus approach and similar tools\n- [ ] Record findings with citations\n- [ ] Create research report"",
  ""notes"": ""User wants to RESEARCH first and implement second. The FIRST task is research — use research mode. The implementation (architect → code) will follow after the research report is delivered. DO NOT use architect mode here.""
}}

Example 3 - ModifyExisting: ""Add password strength validation""
{{
  ""action"": ""modify_existing"",
  ""title"": null,
  ""suggestedMode"": ""code"",
  ""todos"": ""- [x] Create HTML structure for login form\n- [x] Add username input field\n- [x] Add password input field\n- [ ] Add password strength validation\n  - [ ] Implement strength checker\n  - [ ] Show strength indicator\n  - [ ] Add strength requirements"",
  ""notes"": ""Adding password validation to existing login page""
}}

Example 3 - AddToConversation: ""What is OAuth? ""
{{
  ""action"": ""add_to_conversation"",
  ""title"": null,
  ""suggestedMode"": null,
  ""todos"": null,
  ""notes"": null
}}

Respond ONLY with the JSON object, no additional text.";
        }

        /// <summary>
        /// Sends analysis prompt to LLM and parses the response.
        /// </summary>
        private async Task<TaskAnalysisResult?> AnalyzeWithLLM(string prompt)
        {
            // Two retries give at most three attempts, with a one-second pause before the second
            // and third.
            const int maxRetries = 2;
            int attempt = 0;

            while (attempt <= maxRetries)
            {
                try
                {
                    // The pause runs at the start of a retry, so the first attempt is never
                    // delayed.
                    if (attempt > 0)
                    {
                        Log.Information("DIAGNOSTIC: AnalyzeWithLLM - Retry attempt {Attempt}/{MaxRetries} after {Delay}ms delay",
                            attempt, maxRetries, 1000);
                        await Task.Delay(1000); // 1 second delay between retries
                    }

                    Log.Information("DIAGNOSTIC: AnalyzeWithLLM - Sending prompt to LLM...");
                    // A null response flows on; ExtractJsonFromResponse turns it into an empty
                    // string, which counts as "no JSON".
                    var response = await _llmProvider.SendMessageAsync(prompt, default, true);
                    Log.Information("DIAGNOSTIC: AnalyzeWithLLM - LLM response received, length: {Length} chars", response?.Length ?? 0);
                    Log.Debug("DIAGNOSTIC: AnalyzeWithLLM - Raw LLM response:\n{Response}", response);
                    
                    // Try to extract JSON from the response
                    var jsonStr = ExtractJsonFromResponse(response);
                    // The increment and continue skip the shared increment at the loop's end, so
                    // each attempt still advances the counter once.
                    if (string.IsNullOrWhiteSpace(jsonStr))
                    {
                        Log.Warning("DIAGNOSTIC: AnalyzeWithLLM - Could not extract JSON from LLM response");
                        if (attempt < maxRetries)
                        {
                            attempt++;
                            continue; // Retry
                        }
                        return null;
                    }

                    Log.Information("DIAGNOSTIC: AnalyzeWithLLM - Extracted JSON length: {Length} chars", jsonStr.Length);
                    Log.Debug("DIAGNOSTIC: AnalyzeWithLLM - Extracted JSON:\n{Json}", jsonStr);

                    // Parse the JSON response
                    var result = System.Text.Json.JsonSerializer.Deserialize<TaskAnalysisResult>(jsonStr, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    if (result != null && !string.IsNullOrWhiteSpace(result.Todos))
                    {
                        result.TaskCount = result.Todos.Split('\n').Count(line => line.Trim().StartsWith("- ["));
                    }

                    Log.Information("DIAGNOSTIC: AnalyzeWithLLM - Parsed result: Action='{Action}', SuggestedMode='{Mode}', Title='{Title}'",
                        result?.Action ?? "null",
                        result?.SuggestedMode ?? "null",
                        result?.Title ?? "null");
                    
                    return result;
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("503") || ex.Message.Contains("Service Unavailable"))
                {
                    // The filter matches on message text; an InvalidOperationException without it
                    // falls to the general catch, which retries the same way.
                    Log.Warning("DIAGNOSTIC: AnalyzeWithLLM - LLM service temporarily unavailable (attempt {Attempt}/{MaxRetries})", 
                        attempt + 1, maxRetries + 1);
                    
                    // On the last attempt this returns null; otherwise control drops to the shared
                    // increment and the next iteration pauses first.
                    if (attempt >= maxRetries)
                    {
                        Log.Error("DIAGNOSTIC: AnalyzeWithLLM - Max retries exceeded for service unavailability");
                        return null; // Final attempt failed
                    }
                    // Continue to next retry attempt
                }
                catch (System.Text.Json.JsonException jsonEx)
                {
                    // A reply that holds a JSON-like block but fails to deserialize ends the
                    // analysis at once, with no further attempts.
                    Log.Error(jsonEx, "DIAGNOSTIC: AnalyzeWithLLM - JSON parsing error: {Message}", jsonEx.Message);
                    Log.Error("DIAGNOSTIC: AnalyzeWithLLM - JSON parsing failed at path: {Path}", jsonEx.Path);
                    return null; // JSON parsing errors are not retryable
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "DIAGNOSTIC: AnalyzeWithLLM - Exception: {ExceptionType}: {Message}",
                        ex.GetType().Name, ex.Message);
                    Log.Error("DIAGNOSTIC: AnalyzeWithLLM - Stack trace: {StackTrace}", ex.StackTrace);
                    
                    // Any other failure is retried until the third attempt, then reported as null.
                    if (attempt >= maxRetries)
                    {
                        return null; // Final attempt failed
                    }
                    // Continue to next retry attempt
                }
                
                // Reached only after the two retryable catch blocks; successful paths return and
                // the no-JSON path has already incremented.
                attempt++;
            }

            return null; // No more retries
        }

        /// <summary>
        /// Extracts JSON object from LLM response.
        /// </summary>
        private string ExtractJsonFromResponse(string response)
        {
            // The empty result is treated by the caller the same as a reply without JSON.
            if (string.IsNullOrWhiteSpace(response))
            {
                return string.Empty;
            }

            // Try to find JSON between ```json and ``` or just find { ... }
            var jsonPattern = @"```(?:json)?\s*([\s\S]*?)```";
            // A fenced block takes precedence over bare braces, and only the first fence counts;
            // its content is trimmed but not checked to be JSON. Example: "```json\n{...}\n```"
            // yields "{...}", while a fence tagged with another language keeps that tag in the
            // captured text.
            var match = System.Text.RegularExpressions.Regex.Match(response, jsonPattern);
            
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }

            // Look for { ... } pattern
            var openBrace = response.IndexOf('{');
            // Brace scanning starts at the first '{' in the reply and counts every brace
            // character, including any inside string values.
            if (openBrace >= 0)
            {
                var braceCount = 0;
                var closeBrace = -1;
                for (int i = openBrace; i < response.Length; i++)
                {
                    if (response[i] == '{') braceCount++;
                    else if (response[i] == '}')
                    {
                        braceCount--;
                        // Example: "Here: {\"a\":{\"b\":1}} ok" counts 1, 2, 1, 0 and stops at the
                        // second '}', returning "{\"a\":{\"b\":1}}".
                        if (braceCount == 0)
                        {
                            closeBrace = i;
                            break;
                        }
                    }
                }

                // Stays at -1 when the braces never balance, so an unterminated object returns the
                // empty string.
                if (closeBrace > openBrace)
                {
                    return response.Substring(openBrace, closeBrace - openBrace + 1);
                }
            }

            Log.Warning("DIAGNOSTIC: ExtractJsonFromResponse - No valid JSON found in response (length: {Length})", 
                response.Length);
            return string.Empty;
        }

        /// <summary>
        /// Generates a title from user input as fallback.
        /// </summary>
        private string GenerateTitleFromInput(string input)
        {
            // Take first sentence or first 50 chars
            var firstPeriod = input.IndexOf('.');
            // Limits the search for a sentence end to the first 50 characters.
            var maxLength = Math.Min(input.Length, 50);
            
            // A period at index 0 is ignored. Example: "Fix login. Then deploy" has its period at
            // 9 and yields "Fix login".
            if (firstPeriod > 0 && firstPeriod <= maxLength)
            {
                return input.Substring(0, firstPeriod).Trim();
            }

            // Short input with no early period is returned whole; empty input yields an empty
            // title.
            if (input.Length <= 50)
            {
                return input.Trim();
            }

            // Example: an 80-character input without a period in range becomes its first 50
            // characters, trimmed, plus "...".
            return input.Substring(0, 50).Trim() + "...";
        }

        /// <summary>
        /// Generates a first todo item from user input as fallback.
        /// </summary>
        private string GenerateFirstTaskItem(string input)
        {
            // Simply return the user input as the first todo
            if (input.Length <= 100)
            {
                // Input of at most 100 characters becomes the item text unchanged; longer input is
                // cut to 100 characters plus "...".
                return input;
            }
            return input.Substring(0, 100) + "...";
        }

        /// <summary>
        /// Result of task analysis from LLM.
        /// </summary>
        private class TaskAnalysisResult
        {
            /// <summary>
            /// Defaults to empty when the JSON has no action field, which routes the input to the
            /// conversation branch.
            /// </summary>
            public string Action { get; set; } = string.Empty;  // "create_new", "modify_existing", or "add_to_conversation"
            public string? Title { get; set; }
            /// <summary>
            /// Compared against literal mode names such as "architect" and "research"; a null value
            /// falls back to the current mode in each branch that uses it.
            /// </summary>
            public string? SuggestedMode { get; set; }
            /// <summary>
            /// Markdown checklist text that TaskManager parses; it is null for conversation
            /// answers.
            /// </summary>
            public string? Todos { get; set; }
            public string? Notes { get; set; }
            public int TaskCount { get; set; }
        }

        /// <summary>
        /// Constants for task analysis actions.
        /// </summary>
        private static class TaskAnalysisAction
        {
            /// <summary>
            /// Matched by ordinal equality against the model's action string, so the prompt's
            /// response format must use these exact spellings.
            /// </summary>
            public const string CreateNew = "create_new";
            public const string ModifyExisting = "modify_existing";
            public const string AddToConversation = "add_to_conversation";
        }
    }
}
