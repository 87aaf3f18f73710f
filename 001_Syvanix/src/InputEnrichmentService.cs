/*
 * Judges whether a user's request to the coding assistant is complete. It builds a prompt holding
 * the working directory, the current mode and a file-based tech-stack guess, sends it to the LLM
 * provider, and parses the JSON reply into an InputAnalysisResult. DetectTechStack scans only the
 * top level of the working directory, and its "Unknown" wording flows into the prompt text. When
 * no JSON can be pulled from the reply, deserialization gives null, or an exception is thrown,
 * CreateDefaultResult falls back to keyword matching in QuickDetectTaskType. The same keyword
 * matching also fills in task type and mode when the model leaves them at General and empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Syvanix;

/// <summary>
/// Service that analyzes user input to ensure it's complete and provides suggestions for enrichment
/// </summary>
public class InputEnrichmentService
{
    /// <summary>
    /// Sends the analysis prompt, with one call per AnalyzeInputAsync.
    /// </summary>
    private readonly ILLMProvider _llmProvider;
    /// <summary>
    /// Scanned by DetectTechStack and shown to the model. It is read again on every analysis, so
    /// files added later change the detected stack.
    /// </summary>
    private readonly string _workingDirectory;
    /// <summary>
    /// Supplies the current mode for the prompt; a null CurrentMode is shown as "code".
    /// </summary>
    private readonly ModeManager _modeManager;

    /// <summary>
    /// Arguments are stored without checks. A null mode manager only fails inside
    /// BuildAnalysisPrompt, where AnalyzeInputAsync's catch turns the failure into the default
    /// result.
    /// </summary>
    public InputEnrichmentService(ILLMProvider llmProvider, string workingDirectory, ModeManager modeManager)
    {
        _llmProvider = llmProvider;
        _workingDirectory = workingDirectory;
        _modeManager = modeManager;
    }


    /// <summary>
    /// Detect the tech stack from files in the working directory
    /// </summary>
    private string DetectTechStack()
    {
        // IO failures, such as an unreadable manifest or a denied directory listing, are caught
        // below and reported as an unknown stack so the analysis still proceeds.
        try
        {
            if (!Directory.Exists(_workingDirectory))
            {
                return "Unknown - No project files detected";
            }

            // Only the top level is listed, so a manifest sitting in a subfolder is not seen and
            // detection falls through to the extension checks or to unknown.
            var files = Directory.GetFiles(_workingDirectory, "*.*", SearchOption.TopDirectoryOnly);
            // Files without an extension contribute an empty string. Extensions are lowercased, so
            // ".CS" and ".cs" count alike.
            var extensions = files.Select(f => Path.GetExtension(f)?.ToLowerInvariant() ?? "").Distinct().ToList();
            // Names are lowercased, which is why manifests are compared in lower case below; for
            // example "Cargo.toml" matches "cargo.toml".
            var fileNames = files.Select(f => Path.GetFileName(f)?.ToLowerInvariant() ?? "").ToList();

            // Check for specific project files
            if (fileNames.Any(f => f.EndsWith(".csproj")))
            {
                // Read the .csproj to determine if it's WPF, WinForms, etc.
                var csprojContent = File.ReadAllText(files.First(f => f.EndsWith(".csproj")));
                // Checks run in order and the first hit wins, so a project file mentioning both
                // UseWPF and the Web SDK is reported as WPF.
                if (csprojContent.Contains("UseWPF") || csprojContent.Contains("PresentationCore"))
                {
                    return "WPF application using C# and MVVM pattern";
                }
                else if (csprojContent.Contains("Microsoft.NET.Sdk.Web") || csprojContent.Contains("ASP.NET"))
                {
                    return "ASP.NET Core web application using C#";
                }
                else if (csprojContent.Contains("UseWinForms"))
                {
                    return "Windows Forms application using C#";
                }
                return ".NET application using C#";
            }

            // Reached only when no .csproj exists at the top level, so a folder holding both a
            // .csproj and package.json is reported as .NET.
            if (fileNames.Contains("package.json"))
            {
                var packageJson = File.ReadAllText(Path.Combine(_workingDirectory, "package.json"));
                // Next.js before React: its manifest lists react too
                if (packageJson.Contains("\"next\""))
                    return "Next.js application using React";
                // These are plain substring tests on the whole manifest, so a manifest listing
                // both react and vue reports React.
                if (packageJson.Contains("react"))
                    return "React application using JavaScript/TypeScript";
                if (packageJson.Contains("vue"))
                    return "Vue.js application using JavaScript/TypeScript";
                if (packageJson.Contains("angular"))
                    return "Angular application using TypeScript";
                return "Node.js application using JavaScript/TypeScript";
            }

            // Any one of the three Python markers enters this branch, and manage.py then takes
            // priority over the contents of requirements.txt.
            if (fileNames.Any(f => f == "requirements.txt" || f == "setup.py" || f == "pyproject.toml"))
            {
                if (fileNames.Any(f => f == "manage.py"))
                    return "Django application using Python";
                if (File.Exists(Path.Combine(_workingDirectory, "requirements.txt")))
                {
                    var reqs = File.ReadAllText(Path.Combine(_workingDirectory, "requirements.txt"));
                    // The match is case-sensitive, so "Flask" written with a capital letter falls
                    // through to the generic Python result.
                    if (reqs.Contains("flask"))
                        return "Flask application using Python";
                    if (reqs.Contains("fastapi"))
                        return "FastAPI application using Python";
                }
                return "Python application";
            }

            if (fileNames.Any(f => f == "project.godot"))
            {
                return "Godot game project using GDScript or C#";
            }

            // The Unity result needs both an Assets directory and
            // ProjectSettings/ProjectSettings.asset. With only one of them, detection continues to
            // the later checks.
            if (fileNames.Any(f => f == "Assets") || Directory.Exists(Path.Combine(_workingDirectory, "Assets")))
            {
                if (File.Exists(Path.Combine(_workingDirectory, "ProjectSettings", "ProjectSettings.asset")))
                {
                    return "Unity game project using C#";
                }
            }

            if (fileNames.Any(f => f == "cargo.toml"))
            {
                return "Rust application";
            }

            if (fileNames.Any(f => f == "go.mod"))
            {
                return "Go application";
            }

            if (fileNames.Any(f => f == "pom.xml"))
            {
                return "Java application using Maven";
            }

            if (fileNames.Any(f => f == "build.gradle") || fileNames.Any(f => f == "build.gradle.kts"))
            {
                return "Java/Kotlin application using Gradle";
            }

            // Check for any code files in extensions
            if (extensions.Contains(".cs"))
            {
                // Extension checks come last and are ordered, so a folder with both .cs and .ts
                // files is reported as C#.
                return "C# project";
            }
            else if (extensions.Contains(".ts") || extensions.Contains(".tsx"))
            {
                return "TypeScript project";
            }
            else if (extensions.Contains(".js") || extensions.Contains(".jsx"))
            {
                return "JavaScript project";
            }
            else if (extensions.Contains(".py"))
            {
                return "Python project";
            }
            else if (extensions.Contains(".html") || extensions.Contains(".htm"))
            {
                return "HTML/CSS/JavaScript web project";
            }
            else if (extensions.Contains(".css"))
            {
                return "CSS/web styling project";
            }

            // No recognizable project files found
            return "Unknown - No recognizable project files detected. ASK USER FOR TECH STACK.";
        }
        catch (Exception ex)
        {
            // Only a warning is logged. The returned text keeps the "Unknown" and "ASK USER"
            // markers that BuildAnalysisPrompt tests for.
            Log.Warning(ex, "Error detecting tech stack");
            return "Unknown - Could not detect tech stack. ASK USER FOR TECH STACK.";
        }
    }

    /// <summary>
    /// Analyze user input using the LLM to determine if it needs enrichment
    /// </summary>
    public async Task<InputAnalysisResult> AnalyzeInputAsync(string userInput)
    {
        try
        {
            Log.Information("Analyzing user input for completeness...");

            // Building the prompt also runs DetectTechStack, so each analysis rescans the working
            // directory.
            var analysisPrompt = BuildAnalysisPrompt(userInput);
            // The call cannot be cancelled. A provider exception jumps to the catch below and
            // yields the keyword-based default.
            var response = await _llmProvider.SendMessageAsync(analysisPrompt, CancellationToken.None, printOutput: false);

            // Parse JSON from the response (handle potential markdown code blocks)
            var jsonContent = ExtractJsonFromResponse(response);

            // An empty extraction means the reply had neither a fenced json block nor a brace
            // pair.
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                Log.Warning("Could not extract JSON from enrichment analysis");
                return CreateDefaultResult(userInput);
            }

            // Case-insensitive names let the model's keys bind whatever their casing. The enum
            // converter reads TaskType by name, such as "CodeImplementation", and a name outside
            // the enum makes Deserialize throw, which the catch turns into the default result.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };

            // Yields null when the extracted text is the JSON literal null; malformed JSON throws
            // instead.
            var result = JsonSerializer.Deserialize<InputAnalysisResult>(jsonContent, options);

            if (result != null)
            {
                // Quick detection as fallback if LLM didn't detect task type
                if (result.TaskType == TaskType.General && string.IsNullOrEmpty(result.SuggestedMode))
                {
                    // This override happens only when both fields look unset. For example, a reply
                    // of TaskType General with an empty SuggestedMode for "make a slide deck"
                    // becomes DocumentCreation with mode "work".
                    result.TaskType = QuickDetectTaskType(userInput);
                    result.SuggestedMode = GetSuggestedMode(result.TaskType);
                }

                Log.Information("Task analysis complete: TaskType={TaskType}, SuggestedMode={SuggestedMode}",
                    result.TaskType, result.SuggestedMode);
            }

            // A null deserialization result also falls back to keyword detection.
            return result ?? CreateDefaultResult(userInput);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error analyzing input for enrichment");
            return CreateDefaultResult(userInput);
        }
    }

    /// <summary>
    /// Build the prompt for input analysis
    /// </summary>
    private string BuildAnalysisPrompt(string userInput)
    {
        // Falls back to "code" when no mode is set.
        var currentMode = _modeManager.CurrentMode ?? "code";
        var detectedTechStack = DetectTechStack();

        // Computed only for the log line below. The prompt receives the detected text verbatim and
        // leaves the tech-stack decision to the model.
        var techStackUnknown = detectedTechStack.Contains("Unknown") || detectedTechStack.Contains("ASK USER");

        Log.Information("Tech stack detection: FileBased={FileBased}, WillLetLLMAnalyzePrompt={AnalyzePrompt}",
            detectedTechStack, techStackUnknown);

        // In this verbatim interpolated string, doubled quotes produce literal quotes and doubled
        // braces produce the JSON template's literal braces, while single braces insert the
        // context values. The template's key names are what the case-insensitive deserializer
        // binds to the result's properties.
        return $@"You are analyzing a user request to a coding assistant to determine if it needs clarification.

CURRENT CONTEXT:
- Working Directory: {_workingDirectory}
- Current Mode: {currentMode}
- Detected Tech Stack: {detectedTechStack}

USER REQUEST:
{userInput}

ANALYSIS TASK:
Analyze this request and determine:
1. Is it clear and complete enough to execute? (confidence 0-100)
2. What do you understand the user wants?
3. What assumptions would you need to make?
4. What questions would help make this request better?
5. If auto-enhanced, what would be a better version focusing on quality and correctness?
6. What TYPE of task is this? (code implementation, document creation, research, etc.)
7. What TECH STACK is specified or implied in the user's request? (e.g., ""HTML/CSS/JS"", ""C#/.NET"", ""Python"", ""Unknown"")

CRITICAL TASK TYPE DETECTION:
First, determine the task type by looking for these keywords:
- DOCUMENT CREATION (TaskType: ""DocumentCreation"", SuggestedMode: ""work""): 
  * PowerPoint/presentation/slide deck/pptx
  * Word document/docx/document
  * PDF/report/whitepaper
  * Excel/spreadsheet/xlsx
- CODE IMPLEMENTATION (TaskType: ""CodeImplementation"", SuggestedMode: ""code""):
  * implement/build/create app/develop/program
  * website/web app/API/backend/frontend
  * fix bug/refactor/add feature
- RESEARCH (TaskType: ""Research"", SuggestedMode: ""work""):
  * research/analyze/compare/evaluate/study
  * (but NOT followed by ""and implement"")
- QUESTION (TaskType: ""Question"", SuggestedMode: ""ask""):
  * what is/how does/why/explain/tell me
  * questions ending with ?

CRITICAL TECH STACK REQUIREMENT:
- First, analyze the USER REQUEST to determine if they explicitly mention or clearly imply a technology/framework
- Examples of explicit tech mentions: ""CSS gradients"", ""HTML5 Canvas"", ""React component"", ""Python script"", ""WPF application""
- Examples of implied tech: ""web page"" (HTML/CSS/JS), ""desktop app"" in existing .NET project (WPF/WinForms)
- If the user's request clearly specifies a tech stack, do NOT ask for clarification - proceed with that tech
- Only ask for tech stack clarification if:
  1. The request involves writing code AND
  2. No tech stack is mentioned or implied in the user's request AND
  3. No tech stack was detected from project files
- NEVER assume a tech stack the user didn't mention

IMPORTANT GUIDELINES:
- If confidence >= 80, set NeedsClarification to false
- If confidence < 80, set NeedsClarification to true
- Focus on missing technical details, not general improvements
- For file operations, check if paths and specific changes are clear
- For features, check if requirements, UI, and tests are mentioned
- If the user asks for code but doesn't specify a language/framework AND tech stack is unknown, this is a CRITICAL clarification needed
- **CRITICAL**: If user asks for a document/presentation/PDF, do NOT suggest code implementation!

Respond with ONLY a JSON object in this exact format:
{{
  ""NeedsClarification"": true/false,
  ""Understanding"": ""What I understand you want to do..."",
  ""Assumptions"": [""assumption 1"", ""assumption 2""],
  ""HelpfulQuestions"": [""question 1"", ""question 2""],
  ""EnrichedPrompt"": ""Enhanced version of the request with quality focus..."",
  ""ConfidenceLevel"": 0-100,
  ""TaskType"": ""CodeImplementation"" | ""DocumentCreation"" | ""Research"" | ""Question"" | ""Debugging"" | ""FileOperations"" | ""General"",
  ""OutputFormat"": ""code_files"" | ""powerpoint"" | ""pdf"" | ""word"" | ""markdown"" | ""text"",
  ""SuggestedMode"": ""code"" | ""work"" | ""architect"" | ""ask"" | ""debug"",
  ""DetectedTechStack"": ""The tech stack detected from user's request (e.g., 'HTML/CSS', 'C#/.NET', 'Python') or 'Unknown' if not specified""
}}";
    }

    /// <summary>
    /// Quick detection of task type based on keywords (used as fallback)
    /// </summary>
    public TaskType QuickDetectTaskType(string userInput)
    {
        // The input is lowercased once so every keyword below can be written in lower case. The
        // tests are substring matches, so "code" also hits words like "decode".
        var input = userInput.ToLowerInvariant();

        // Document creation - most specific first
        if (ContainsAny(input, "powerpoint", "presentation", "slide deck", "pptx", ".pptx"))
            return TaskType.DocumentCreation;

        // A docx request that also mentions implement or code is not treated as a document task
        // here and falls through to the later rules.
        if (ContainsAny(input, "word document", "docx", ".docx") && !ContainsAny(input, "implement", "code"))
            return TaskType.DocumentCreation;

        if (ContainsAny(input, "create a pdf", "generate a pdf", "pdf document") && !ContainsAny(input, "from code", "programmatically"))
            return TaskType.DocumentCreation;

        if (ContainsAny(input, "excel spreadsheet", "xlsx", "create a spreadsheet"))
            return TaskType.DocumentCreation;

        // Questions
        if (input.Trim().EndsWith("?") && !ContainsAny(input, "implement", "create", "build"))
            return TaskType.Question;

        if (ContainsAny(input, "what is", "how does", "why does", "explain what", "tell me about") &&
            !ContainsAny(input, "implement", "create", "build", "code"))
            return TaskType.Question;

        // Research
        if (ContainsAny(input, "research", "analyze", "compare") &&
            !ContainsAny(input, "and implement", "then implement", "and build"))
            return TaskType.Research;

        // Debugging
        if (ContainsAny(input, "debug", "fix error", "fix bug", "troubleshoot", "not working", "crashes"))
            return TaskType.Debugging;

        // Code implementation
        if (ContainsAny(input, "implement", "build", "create app", "develop", "code", "program"))
            return TaskType.CodeImplementation;

        // Broad nouns come after the debugging rule, so "debug the web app" is already Debugging
        // before "web app" is checked.
        if (ContainsAny(input, "website", "web app", "api", "backend", "frontend", "application"))
            return TaskType.CodeImplementation;

        if (ContainsAny(input, "refactor", "add feature", "modify code", "update code"))
            return TaskType.CodeImplementation;

        // Reached when nothing matched, e.g. "hello there".
        return TaskType.General;
    }

    /// <summary>
    /// Get suggested mode based on task type
    /// </summary>
    public string GetSuggestedMode(TaskType taskType)
    {
        // Unlisted values, including General, map to "work". Research maps to "research" here.
        return taskType switch
        {
            TaskType.CodeImplementation => "code",
            TaskType.DocumentCreation => "work",
            TaskType.Research => "research",
            TaskType.Question => "ask",
            TaskType.Debugging => "debug",
            TaskType.FileOperations => "work",
            _ => "work" // Default to work mode for general tasks
        };
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test, so callers lowercase the input first. With no
    /// keywords it returns false.
    /// </summary>
    private bool ContainsAny(string input, params string[] keywords)
    {
        return keywords.Any(k => input.Contains(k));
    }

    /// <summary>
    /// Extract JSON from LLM response (handles markdown code blocks)
    /// </summary>
    private string ExtractJsonFromResponse(string response)
    {
        // Try to extract from ```json ... ``` blocks
        var jsonStart = response.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
        if (jsonStart >= 0)
        {
            // Seven is the length of the ```json marker, so the slice starts right after it.
            jsonStart += 7; // Skip past ```json
            // If no closing fence follows, the method falls back to the brace scan over the whole
            // response.
            var jsonEnd = response.IndexOf("```", jsonStart);
            if (jsonEnd > jsonStart)
            {
                return response.Substring(jsonStart, jsonEnd - jsonStart).Trim();
            }
        }

        // Try to extract from { ... } blocks
        var braceStart = response.IndexOf('{');
        // The span runs from the first '{' to the last '}', so "Here: {"A":1} done" yields
        // {"A":1}. A reply holding several objects yields everything from the first to the last.
        var braceEnd = response.LastIndexOf('}');
        if (braceStart >= 0 && braceEnd > braceStart)
        {
            return response.Substring(braceStart, braceEnd - braceStart + 1);
        }

        // Empty rather than null, so the caller's IsNullOrWhiteSpace check routes to the default
        // result.
        return string.Empty;
    }

    /// <summary>
    /// Create a default result when analysis fails
    /// </summary>
    private InputAnalysisResult CreateDefaultResult(string userInput)
    {
        // Use quick detection as fallback
        var taskType = QuickDetectTaskType(userInput);
        // Mode and output format both derive from the same keyword-detected task type.
        var suggestedMode = GetSuggestedMode(taskType);

        Log.Information("CreateDefaultResult: Quick detection - TaskType={TaskType}, SuggestedMode={SuggestedMode}",
            taskType, suggestedMode);

        // Proceeds without asking: NeedsClarification is false, the prompt is passed through
        // unchanged as EnrichedPrompt, and confidence is fixed at 75.
        return new InputAnalysisResult
        {
            NeedsClarification = false,
            Understanding = "Proceeding with your request as stated.",
            Assumptions = Array.Empty<string>(),
            HelpfulQuestions = Array.Empty<string>(),
            EnrichedPrompt = userInput,
            ConfidenceLevel = 75,
            TaskType = taskType,
            OutputFormat = GetOutputFormat(taskType),
            SuggestedMode = suggestedMode
        };
    }

    private string GetOutputFormat(TaskType taskType)
    {
        // Gives fallback output formats. DocumentCreation maps to the generic "document", and
        // anything unlisted maps to "text".
        return taskType switch
        {
            TaskType.CodeImplementation => "code_files",
            TaskType.DocumentCreation => "document",
            TaskType.Research => "markdown",
            TaskType.Question => "markdown",
            TaskType.Debugging => "code_fix",
            TaskType.FileOperations => "files",
            _ => "text"
        };
    }
}
