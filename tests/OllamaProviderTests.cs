/*
 * Runs OllamaProvider against a local Ollama-compatible server process, built from the
 * stubs/Ollama project, that answers from a rules file and treats the model fresh as not yet
 * pulled. OllamaServer is an xUnit class fixture, so one server process serves every test in the
 * class while each test builds its own ToolHost and provider. Providers are readied in the
 * application's order: construct, wait on InitializationTask, register tools, then set the
 * provider on the registry. The tests cover pulling with progress, capability profiles, failed
 * initialisation, native and text tool calls, and how HTTP errors surface.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace Syvanix.Tests;

/// <summary>The Ollama stand-in (stubs/Ollama, built with the tests) on a free loopback port; "fresh" starts unpulled.</summary>
public sealed class OllamaServer : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly Process _process;

    public string Endpoint { get; }

    public OllamaServer()
    {
        // Each rule matches a message prefix for one model and replies, calls write_file natively,
        // or writes the call as tagged JSON text; silence gives an empty reply.
        var rules = _dir.File("rules.json");
        File.WriteAllText(rules, """
            [
              {"match": "^native write", "tool": "write_file", "arguments": {"file_path": "native.txt", "content": "native"}, "reply": "Done", "model": "tiny"},
              {"match": "^text write", "reply": "Writing.\n<tool_call>{\"name\": \"write_file\", \"arguments\": {\"file_path\": \"text.txt\", \"content\": \"text\"}}</tool_call>", "model": "tiny"},
              {"match": "^Result of write_file", "reply": "Done", "model": "tiny"},
              {"match": "^silence", "reply": "", "model": "tiny"},
              {"match": "^hello", "reply": "Hi", "model": "fresh"}
            ]
            """);
        // Walks up from the test binaries to the folder holding the solution file, then assumes
        // the server's build output uses the same two trailing folder names as the tests' own
        // output.
        var binaries = new DirectoryInfo(AppContext.BaseDirectory);
        var repository = binaries;
        while (!File.Exists(Path.Combine(repository.FullName, "Syvanix.slnx")))
            repository = repository.Parent!;
        var server = Path.Combine(repository.FullName, "stubs", "Ollama", "bin", binaries.Parent!.Name, binaries.Name, "Ollama.dll");
        var port = ModelDownloaderTests.FreePort();
        Endpoint = $"http://127.0.0.1:{port}";
        // --missing fresh makes that model absent at start so the pull path can be exercised.
        _process = Process.Start(new ProcessStartInfo("dotnet", [server, "--rules", rules, "--port", port.ToString(), "--missing", "fresh"])
            { RedirectStandardOutput = true })!;
        // Reading standard output asynchronously keeps the redirected pipe drained so the server
        // does not block on a full buffer.
        _process.BeginOutputReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls /api/tags every 200 ms for up to 30 seconds; if the server never answers, the
        // constructor still returns and tests fail on their own requests.
        while (!Ready(http) && DateTime.UtcNow < deadline)
            Thread.Sleep(200);
    }

    private bool Ready(HttpClient http)
    {
        // Blocking on Result wraps connection failures in AggregateException, which is read as not
        // ready yet.
        try { return http.GetAsync(Endpoint + "/api/tags").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public void Dispose()
    {
        // Killing the whole process tree also ends any child process the dotnet host started.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit(10_000);
        _dir.Dispose();
    }
}

public class OllamaProviderTests(OllamaServer server) : IClassFixture<OllamaServer>
{
    /// <summary>An OllamaProvider made as MainViewModel makes it.</summary>
    private static OllamaProvider Create(ToolHost host, string endpoint, string model, bool supportsNativeToolCalling) => new(
        endpoint: endpoint, model: model, toolRegistry: host.Registry, workingDirectory: host.WorkingDirectory,
        codingInstructionsPath: host.PathOf(".syvanix/CodingInstructions.md"), workingMemoryPath: host.PathOf(".syvanix/WorkingMemory.md"),
        modeManager: host.ModeManager, contextManager: host.ContextManager, taskProfileManager: host.TaskProfileManager,
        taskManager: host.TaskManager, followUpManager: host.FollowUpManager, historyManager: host.HistoryManager,
        selfImprovementManager: null, supportsNativeToolCalling: supportsNativeToolCalling);

    /// <summary>An OllamaProvider made and readied as MainViewModel does: initialised, tools registered, set on the registry.</summary>
    private static OllamaProvider Ready(ToolHost host, string endpoint, string model, bool supportsNativeToolCalling)
    {
        var provider = Create(host, endpoint, model, supportsNativeToolCalling);
        // Blocks until initialisation, including any model pull, finishes or 30 seconds pass, so
        // tools are registered on a ready provider.
        provider.InitializationTask.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        provider.RegisterTools();
        host.Registry.SetProvider(provider);
        return provider;
    }

    [Fact]
    public async Task AMissingModelIsPulledWithProgressThenFoundAndChattedWith()
    {
        using var host = new ToolHost();
        var reports = new List<(string Status, bool IsComplete, bool IsError)>();
        var events = 0;
        // Counts ModelDownloadProgress events so they can be compared with the number of callback
        // reports.
        EventHandler<OllamaProvider.ModelDownloadProgressEventArgs> onEvent = (_, _) => events++;
        OllamaProvider.ProgressCallback = (_, status, isComplete, isError) => reports.Add((status, isComplete, isError));
        OllamaProvider.ModelDownloadProgress += onEvent;
        try
        {
            Ready(host, server.Endpoint, "fresh", true);
            // Progress text carries a percentage and byte sizes, and the final report is success
            // with IsComplete set and no error.
            Assert.Contains(reports, r => r.Status.Contains("100%") && r.Status.Contains(" B / "));
            Assert.Equal(("success", true, false), reports[^1]);
            Assert.Equal(reports.Count, events);

            reports.Clear();
            // A second provider on the now-pulled model finds it at once, so no progress is
            // reported.
            var provider = Ready(host, server.Endpoint, "fresh", true);
            Assert.Empty(reports);
            Assert.Equal("Hi", await provider.SendMessageAsync("hello"));
        }
        finally
        {
            OllamaProvider.ProgressCallback = null;
            OllamaProvider.ModelDownloadProgress -= onEvent;
        }
    }

    [Fact]
    public void AnUnlistedTagOfAListedFamilyGetsTheProfileOfItsOwnSize()
    {
        var capabilities = new ModelCapabilityManager();

        // An unlisted tag falls back to the listed profile of the same family and size: the 8b
        // instruct quantised tag gets llama3.1:8b.
        Assert.Equal("llama3.1:8b", capabilities.GetProfile("llama3.1:8b-instruct-q4_0").ModelIdentifier);
        // The tuple from GetModelWarning has an isNotRecommended flag, which is set for
        // qwen3.5:4b.
        Assert.True(capabilities.GetModelWarning("qwen3.5:4b").isNotRecommended);
    }

    [Fact]
    public async Task AModelTheServerCannotPullFailsInitialisation()
    {
        using var host = new ToolHost();
        var reports = new List<bool>();
        OllamaProvider.ProgressCallback = (_, _, _, isError) => reports.Add(isError);
        try
        {
            var provider = Create(host, server.Endpoint, "unknown", true);
            // Initialisation fails with InvalidOperationException carrying the server's pull
            // error, and progress receives exactly one report, flagged as an error.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.InitializationTask.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains("file does not exist", error.Message);
            Assert.Equal([true], reports);
        }
        finally
        {
            OllamaProvider.ProgressCallback = null;
        }
    }

    [Theory]
    [InlineData(true, "native write", "native.txt", "native")]
    [InlineData(false, "text write", "text.txt", "text")]
    public async Task ToolCallsRunThroughTheRegistryUntilThePlainAnswer(bool supportsNativeToolCalling, string message, string file, string content)
    {
        using var host = new ToolHost();
        // The true case uses native tool calls; the false case makes the provider parse the tagged
        // JSON in the reply text, and both end on the rule answering Result of write_file.
        var provider = Ready(host, server.Endpoint, "tiny", supportsNativeToolCalling);

        Assert.Equal("Done", await provider.SendMessageAsync(message));
        Assert.Equal(content, File.ReadAllText(host.PathOf(file)));
        // The silence rule's empty reply surfaces as EmptyLLMResponseException.
        await Assert.ThrowsAsync<EmptyLLMResponseException>(() => provider.SendMessageAsync("silence"));
    }

    [Theory]
    [InlineData(503, """{"error": "Service Unavailable"}""", null)]
    [InlineData(401, """{"error": "You need to be signed in to Ollama to run Cloud models.\n\nTo sign in, navigate to:\nhttps://ollama.example/connect?key=1"}""", "https://ollama.example/connect?key=1")]
    public async Task ChatErrorsComeAsTheCallersExpectThem(int status, string body, string? actionUrl)
    {
        using var host = new ToolHost();
        var port = ModelDownloaderTests.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // Answers every path except /api/chat with a model list naming m:cloud, so initialisation
        // finds the model; /api/chat gets the status and body under test.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var chat = context.Request.Url!.AbsolutePath == "/api/chat";
                context.Response.StatusCode = chat ? status : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(chat ? body : """{"models": [{"name": "m:cloud"}]}"""));
                context.Response.Close();
            }
        });
        var provider = Ready(host, $"http://127.0.0.1:{port}", "m:cloud", true);

        // Chat failures surface as InvalidOperationException whose message includes the status
        // code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendMessageAsync("hello"));
        Assert.Contains(status.ToString(), error.Message);
        // A sign-in link in the error text is put into the exception's Data under ActionUrl;
        // without one that entry is null.
        Assert.Equal(actionUrl, error.Data["ActionUrl"]);
    }
}
