/*
 * Keeps a chat history with an Ollama server and runs the model's tool calls between requests. The
 * constructor sets up the HTTP client, the model's capability profile, the message pipeline and
 * the system prompt. It then starts InitializeAsync in the background, which checks /api/tags and,
 * when the model is absent, streams /api/pull progress to both reporting hooks. SendMessageAsync
 * appends to the shared _messages list and calls ChatAsync repeatedly, feeding tool results back
 * either as "tool" messages (native) or as "user" messages (text calls). SendMessageAsync does not
 * wait for InitializationTask.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Serilog;

namespace Syvanix;

/// <summary>
/// Chats with a model served by Ollama over its HTTP API (/api/tags, /api/pull, /api/chat). Initialisation pulls
/// the model when the server does not have it, reporting the progress through <see cref="ProgressCallback"/> and
/// <see cref="ModelDownloadProgress"/>. Tool calls come natively from the API or, when the model has no native tool
/// calling, written as text in the reply.
/// </summary>
public class OllamaProvider : LLMProviderBase
{
    /// <summary>One report of a model download: the status text (e.g. "pulling 3a7f0c12e4b5 45% 1.2 GB / 2.6 GB 12.0 MB/s 1m30s").</summary>
    public record ModelDownloadProgressEventArgs(string ModelName, string Status, bool IsComplete, bool IsError);

    /// <summary>Raised for each line of progress while a model is pulled.</summary>
    public static event EventHandler<ModelDownloadProgressEventArgs>? ModelDownloadProgress;

    /// <summary>Called for each line of progress while a model is pulled: model name, status, complete, error.</summary>
    public static Action<string, string, bool, bool>? ProgressCallback { get; set; }

    /// <summary>Rounds of tool calls one message may take before the model's reply is taken as it is.</summary>
    private const int MaxToolRounds = 20;

    /// <summary>How a model without native tool calling is told to write a call, and how the call is found.</summary>
    private const string TextToolCallFormat = """<tool_call>{"name": "<tool name>", "arguments": {<arguments as JSON>}}</tool_call>""";
    /// <summary>
    /// The first group captures the tool name and the second the argument object; for example,
    /// &lt;tool_call&gt;{"name": "read_file", "arguments": {"path": "a.txt"}}&lt;/tool_call&gt;
    /// gives read_file and {"path": "a.txt"}. The lazy object match keeps extending until the
    /// closing braces and tag follow, so nested braces in the arguments still match.
    /// </summary>
    private static readonly ToolCallPattern[] TextToolCallPatterns =
    [
        new() { Name = "tool_call tag", Regex = @"<tool_call>\s*\{\s*""name""\s*:\s*""([^""]+)""\s*,\s*""arguments""\s*:\s*(\{.*?\})\s*\}\s*</tool_call>" }
    ];

    private readonly HttpClient _http;
    private readonly string _model;
    private readonly bool _supportsNativeToolCalling;
    private readonly ModelCapabilityProfile _capabilities;
    private readonly ModelInfo _modelInfo;
    private readonly MessageTransformationPipeline _pipeline = new();
    /// <summary>
    /// Index 0 is always the system message, whose content UpdateSystemPrompt rewrites in place;
    /// every later turn, answer and tool result is appended after it, and this class removes none.
    /// </summary>
    private readonly List<JsonObject> _messages = [new() { ["role"] = "system", ["content"] = "" }];
    /// <summary>
    /// Stays empty until RegisterTools runs; ChatAsync sends it only for native tool calling.
    /// </summary>
    private JsonArray _tools = [];

    public OllamaProvider(string endpoint, string model, ToolRegistry toolRegistry, string workingDirectory,
        string codingInstructionsPath, string workingMemoryPath, ModeManager modeManager, ContextManager contextManager,
        TaskProfileManager taskProfileManager, TaskManager taskManager, FollowUpManager followUpManager, HistoryManager historyManager,
        SelfImprovementManager? selfImprovementManager, bool supportsNativeToolCalling)
        : base(toolRegistry, workingDirectory, codingInstructionsPath, workingMemoryPath, modeManager, contextManager, taskManager, followUpManager, historyManager)
    {
        // The task profile needs nothing here: the tool registry holds only the tools it lets through.
        _http = new HttpClient { BaseAddress = new Uri(endpoint.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(10) };
        _model = model;
        _supportsNativeToolCalling = supportsNativeToolCalling;

        var capabilityManager = new ModelCapabilityManager();
        _capabilities = capabilityManager.GetProfile(model);
        var (isNotRecommended, warning, alternatives) = capabilityManager.GetModelWarning(model);
        if (isNotRecommended)
            Log.Warning("Ollama: {Warning} Alternatives: {Alternatives}", warning, string.Join(", ", alternatives ?? []));
        Log.Information("Ollama: model {Model}, prompt tier {Tier}, native tool calling {Native}", model, capabilityManager.GetPromptTier(model), supportsNativeToolCalling);
        _modelInfo = new ModelInfo { ProviderId = _capabilities.Provider, ModelId = model, SupportsToolCalling = supportsNativeToolCalling };
        _pipeline.Add(new EmptyMessageFilterTransformer());

        SelfImprovementManager = selfImprovementManager ?? new SelfImprovementManager(Path.Combine(workingDirectory, ".syvanix", "LearnedProblems.json"));
        toolRegistry.SetSelfImprovementManager(SelfImprovementManager);

        UpdateSystemPrompt();
        // Failures of the availability check or the pull surface as a faulted InitializationTask,
        // not as a constructor exception.
        InitializationTask = Task.Run(InitializeAsync);
    }

    public override string ProviderName => "Ollama";

    /// <summary>Learns from failed tool actions; handed on to the tool registry and its compiler.</summary>
    public SelfImprovementManager SelfImprovementManager { get; }

    /// <summary>Completes when the server has the model (after pulling it when it had not); faults when it cannot.</summary>
    public Task InitializationTask { get; }

    public override Task<string> SendMessageAsync(string message, CancellationToken cancellationToken = default, bool printOutput = true)
        => RunExchangeAsync(message, printOutput, async () =>
        {
            // The user turn is recorded before any request, so it stays in the history even if a
            // request then throws.
            _messages.Add(new JsonObject { ["role"] = "user", ["content"] = message });
            var reply = "";
            for (var round = 0; round < MaxToolRounds; round++)
            {
                var answer = await ChatAsync(cancellationToken);
                // The answer is stored with any tool_calls it carries, so on the next request the
                // model sees its own calls ahead of their results.
                _messages.Add(answer);
                reply = (string?)answer["content"] ?? "";
                if (_supportsNativeToolCalling)
                {
                    // A missing or empty tool_calls array means the model is done, and its content
                    // is the final reply.
                    if (answer["tool_calls"] is not JsonArray { Count: > 0 } calls)
                        return reply;
                    foreach (var call in calls)
                    {
                        var name = (string?)call?["function"]?["name"] ?? "";
                        // The argument object is converted through a JsonElement into the
                        // dictionary the registry takes; arguments that are not an object, such as
                        // a JSON string, give an empty dictionary.
                        var arguments = call?["function"]?["arguments"] is JsonObject json
                            ? LMKitToolAdapter.ConvertJsonElementToDictionary(JsonSerializer.SerializeToElement(json))
                            : [];
                        var result = await _toolRegistry.ExecuteToolAsync(name, arguments!);
                        // Results are appended in the order of the calls, each tagged with its
                        // tool's name.
                        _messages.Add(new JsonObject { ["role"] = "tool", ["content"] = result, ["tool_name"] = name });
                    }
                }
                else
                {
                    // A null result means no call was found in the reply, so the reply is final;
                    // otherwise the results go back as a user message.
                    if (await RunTextToolCallsAsync(reply, TextToolCallPatterns) is not { } results)
                        return reply;
                    _messages.Add(new JsonObject { ["role"] = "user", ["content"] = results });
                }
            }
            // After the last round, the tool results of that round are in the history, but the
            // model is not asked again, and the reply it last gave is returned.
            Log.Warning("Ollama: the model still called tools after {Rounds} rounds; its last reply is taken", MaxToolRounds);
            return reply;
        });

    public override void UpdateSystemPrompt()
    {
        var prompt = new StringBuilder(BuildSystemPrompt());
        if (!_supportsNativeToolCalling)
        {
            // Text-mode models learn the call format and each tool's schema from the prompt
            // itself, because no tools array is sent to them.
            prompt.AppendLine().AppendLine("# TOOLS").AppendLine($"To call a tool, write on a line of its own: {TextToolCallFormat}");
            prompt.AppendLine("The tool's result comes back in the next message. The tools:");
            foreach (var tool in _toolRegistry.Tools)
                prompt.AppendLine($"- {tool.Name}: {tool.Description} Parameters: {JsonSerializer.Serialize(tool.GetParametersSchema())}");
        }
        // The prompt is only logged as too long, never cut.
        if (prompt.Length > _capabilities.MaxSystemPromptLength)
            Log.Warning("Ollama: system prompt of {Length} characters exceeds the {Max} recommended for {Model}", prompt.Length, _capabilities.MaxSystemPromptLength, _model);
        _messages[0]["content"] = prompt.ToString();
    }

    public override void RegisterTools()
    {
        // Builds the function-tool shape Ollama's chat API takes: a name, a description and the
        // JSON schema of the parameters.
        _tools = new JsonArray(_toolRegistry.Tools.Select(tool => (JsonNode)new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = tool.Name, ["description"] = tool.Description, ["parameters"] = JsonSerializer.SerializeToNode(tool.GetParametersSchema())
            }
        }).ToArray());
        // Rebuilt so that the text-mode tool list in the prompt matches the registry.
        UpdateSystemPrompt();
        Log.Information("Ollama: {Count} tools registered", _tools.Count);
    }

    private async Task InitializeAsync()
    {
        using var tagsResponse = await _http.GetAsync("api/tags");
        await EnsureSuccessAsync(tagsResponse);
        var tags = JsonNode.Parse(await tagsResponse.Content.ReadAsStringAsync());
        // A bare name also matches its ":latest" tag: "llama3" is found as "llama3:latest", while
        // "llama3:8b" must appear exactly.
        if (tags?["models"] is JsonArray models && models.Any(m => (string?)m?["name"] is { } name && (name == _model || name == _model + ":latest")))
        {
            Log.Information("Ollama: model {Model} is available at {Endpoint}", _model, _http.BaseAddress);
            return;
        }

        Log.Information("Ollama: pulling model {Model}", _model);
        var request = new JsonObject { ["model"] = _model, ["stream"] = true };
        using var pullResponse = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Post, "api/pull") { Content = Json(request) }, HttpCompletionOption.ResponseHeadersRead);
        await EnsureSuccessAsync(pullResponse);
        using var reader = new StreamReader(await pullResponse.Content.ReadAsStreamAsync());
        // The first completed count and time seen for each layer digest, the basis for that
        // layer's average speed.
        var layerStarts = new Dictionary<string, (long Completed, TimeSpan Time)>();
        var clock = Stopwatch.StartNew();
        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var progress = JsonNode.Parse(line)!;
            if ((string?)progress["error"] is { } error)
            {
                ReportProgress(error, isComplete: false, isError: true);
                throw Failure($"Pulling {_model} from Ollama failed: {error}", progress);
            }

            var status = (string?)progress["status"] ?? "";
            // Only lines with a positive total and a digest get percentage, size, speed and time
            // left; other status lines pass through as they are.
            if ((long?)progress["total"] is > 0 and var total && (string?)progress["digest"] is { } digest)
            {
                var completed = (long?)progress["completed"] ?? 0;
                // A layer first seen at 0 bytes after 2 s and later at 50,000,000 of 100,000,000
                // after 7 s gives 10,000,000 B/s and "50% 50.0 MB / 100.0 MB 10.0 MB/s 5s". The
                // Math.Max guards the zero interval of a layer's first line, whose speed of 0
                // omits the speed part.
                var start = layerStarts.TryGetValue(digest, out var known) ? known : layerStarts[digest] = (completed, clock.Elapsed);
                var speed = (completed - start.Completed) / Math.Max((clock.Elapsed - start.Time).TotalSeconds, 0.001);
                status = $"{status} {completed * 100 / total}% {Size(completed)} / {Size(total)}"
                    + (speed > 0 ? $" {Size(speed)}/s {Duration(TimeSpan.FromSeconds((total - completed) / speed))}" : "");
            }
            // The pull's final "success" status is reported as complete.
            ReportProgress(status, isComplete: status == "success", isError: false);
        }
        Log.Information("Ollama: model {Model} pulled", _model);
    }

    private async Task<JsonObject> ChatAsync(CancellationToken cancellationToken)
    {
        var request = new JsonObject
        {
            ["model"] = _model,
            ["messages"] = new JsonArray(_messages.Select(Sanitize).OfType<JsonNode>().ToArray()),
            ["stream"] = false,
            ["options"] = new JsonObject { ["num_ctx"] = _capabilities.MaxEffectiveContextTokens }
        };
        if (_supportsNativeToolCalling && _tools.Count > 0)
            request["tools"] = _tools.DeepClone();

        using var response = await _http.PostAsync("api/chat", Json(request), cancellationToken);
        await EnsureSuccessAsync(response);
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // The cloned message is detached from the response body, so it can be added to _messages;
        // a body without a message gives an empty object, read as an empty reply.
        return body?["message"]?.DeepClone() as JsonObject ?? [];
    }

    /// <summary>A copy of the message as the pipeline sanitises it for this model; null when it is to be left out.</summary>
    private JsonObject? Sanitize(JsonObject message)
    {
        var sanitized = _pipeline.Apply(new LLMMessage { Role = (string?)message["role"] ?? "", Content = (string?)message["content"] }, _modelInfo);
        // A message the pipeline drops is still kept when it carries tool_calls, with empty
        // content, so the tool results that follow it keep their call.
        if (sanitized is null && message["tool_calls"] is null)
            return null;
        var copy = (JsonObject)message.DeepClone();
        copy["content"] = sanitized?.Content?.ToString() ?? "";
        return copy;
    }

    private void ReportProgress(string status, bool isComplete, bool isError)
    {
        ProgressCallback?.Invoke(_model, status, isComplete, isError);
        ModelDownloadProgress?.Invoke(this, new ModelDownloadProgressEventArgs(_model, status, isComplete, isError));
    }

    private static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>Throws for an error status: the status code and Ollama's error text in the message.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        var text = await response.Content.ReadAsStringAsync();
        JsonNode? body = null;
        try { body = JsonNode.Parse(text); } catch (JsonException) { }
        // A body that is not JSON, or lacks an error field, is quoted as raw text.
        var error = (body as JsonObject)?["error"]?.ToString() ?? text;
        throw Failure($"Ollama answered {(int)response.StatusCode} {response.ReasonPhrase}: {error}", body);
    }

    /// <summary>An error; a sign-in link that Ollama gives (as when a cloud model needs the user signed in) goes in Data["ActionUrl"].</summary>
    private static InvalidOperationException Failure(string message, JsonNode? body)
    {
        var exception = new InvalidOperationException(message);
        // Ollama's signin_url is preferred; otherwise the first http or https URL in the message
        // text is used, and with neither, no action is attached.
        var url = (body as JsonObject)?["signin_url"]?.ToString() ?? Regex.Match(message, @"https?://\S+").Value;
        if (!string.IsNullOrEmpty(url))
        {
            exception.Data["ActionUrl"] = url;
            exception.Data["ActionButtonText"] = "Sign in to Ollama";
        }
        return exception;
    }

    private static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        // Uses decimal steps of 1000 and stops at TB, e.g. 2,600,000,000 bytes give "2.6 GB"; the
        // invariant culture keeps the decimal point a dot.
        for (; bytes >= 1000 && unit < units.Length - 1; unit++)
            bytes /= 1000;
        return string.Create(CultureInfo.InvariantCulture, $"{bytes:0.0} {units[unit]}");
    }

    /// <summary>
    /// Hours appear only from one hour up, e.g. 5,430 s give "1h30m30s" and 90 s give "1m30s".
    /// </summary>
    private static string Duration(TimeSpan time) => time.TotalHours >= 1 ? $"{(int)time.TotalHours}h{time.Minutes}m{time.Seconds}s"
        : time.TotalMinutes >= 1 ? $"{time.Minutes}m{time.Seconds}s" : $"{time.Seconds}s";
}
