/*
 * Drives LMKitProvider against a model file of JSON reply rules, each matching a message and
 * giving a reply, optionally after calling a tool with given arguments. Every test records
 * ToolActivityNotifier events in order, so assertions check both what the provider returns and the
 * Thinking, Invoked, Completed and Failed steps it reports. Dispose unsubscribes from the static
 * event before disposing the host, since a lingering handler would keep collecting events raised
 * by other tests.
 */
using System.Text.Json;

namespace Syvanix.Tests;

public class LMKitProviderTests : IDisposable
{
    private readonly ToolHost _host = new();
    private readonly List<ToolActivityEvent> _events = [];

    /// <summary>
    /// Subscribing to a static event lets the handler outlive the test, which is why Dispose
    /// removes it.
    /// </summary>
    public LMKitProviderTests() => ToolActivityNotifier.Activity += _events.Add;

    public void Dispose()
    {
        ToolActivityNotifier.Activity -= _events.Add;
        _host.Dispose();
    }

    /// <summary>The provider as MainViewModel creates it, on a model file of reply rules in the working directory.</summary>
    internal static LMKitProvider CreateProvider(ToolHost host, object[] rules, List<ToolCallPattern>? patterns = null)
    {
        // Rules are serialised anonymous objects with match and reply, plus tool and arguments for
        // a tool call; a {result} in the reply is replaced by the tool's result.
        File.WriteAllText(host.PathOf("model.json"), JsonSerializer.Serialize(rules));
        var state = host.PathOf(".syvanix");
        var provider = new LMKitProvider("model.json", host.Registry, host.WorkingDirectory,
            Path.Combine(state, "CodingInstructions.md"), Path.Combine(state, "WorkingMemory.md"), host.ModeManager,
            host.ContextManager, host.TaskProfileManager, host.TaskManager, host.FollowUpManager, host.HistoryManager,
            onDownloadProgress: null, configuredPatterns: patterns ?? []);
        // Tools are registered with the provider, and the provider is set on the registry so a
        // later ReloadTools can register them again.
        provider.RegisterTools();
        host.Registry.SetProvider(provider);
        return provider;
    }

    /// <summary>
    /// Each event becomes ToolName:Type, such as Syvanix:Thinking, so the sequence can be compared
    /// as a list.
    /// </summary>
    private List<string> Activity() => _events.Select(e => $"{e.ToolName}:{e.Type}").ToList();

    private string History() => File.ReadAllText(_host.PathOf(".syvanix/FullConversationHistory.md"));

    [Fact]
    public async Task ChatReply_ShowsTheModelThinkingThenDone_AndIsLogged()
    {
        var provider = CreateProvider(_host, [new { match = "hello", reply = "Hi there" }]);

        Assert.Equal("Hi there", await provider.SendMessageAsync("hello"));
        // The provider reports its own activity under the tool name Syvanix.
        Assert.Equal(["Syvanix:Thinking", "Syvanix:Completed"], Activity());
        Assert.Contains("Hi there", History());
    }

    [Fact]
    public async Task ExchangeAskedWhileAnotherRuns_WaitsForItToEnd()
    {
        var provider = CreateProvider(_host, [new { match = "first", reply = "one" }, new { match = "second", reply = "two" }]);
        var started = false;
        Task<string>? second = null;
        // Starts the second exchange from inside the first exchange's Thinking event, so it is
        // requested while the first is still running.
        void StartSecond(ToolActivityEvent activity)
        {
            // The flag lets only the first Thinking event start a second exchange; the second
            // exchange's own Thinking would otherwise start another.
            if (!started && activity.Type == ToolActivityType.Thinking)
            {
                started = true; // as a handler does on an event the first exchange raises
                second = provider.SendMessageAsync("second");
            }
        }
        ToolActivityNotifier.Activity += StartSecond;
        try
        {
            Assert.Equal("one", await provider.SendMessageAsync("first"));
        }
        finally
        {
            ToolActivityNotifier.Activity -= StartSecond;
        }

        Assert.Equal("two", await second!);
        // The events show the two exchanges one after the other rather than interleaved, which is
        // how the test proves the second waited.
        Assert.Equal(["Syvanix:Thinking", "Syvanix:Completed", "Syvanix:Thinking", "Syvanix:Completed"], Activity());
    }

    [Fact]
    public async Task ModelToolCall_WritesTheFile_AndShowsEachStepOnceWithTheResult()
    {
        var provider = CreateProvider(_host, [new { match = "save", tool = "write_file", reply = "Saved: {result}",
            arguments = new { file_path = "notes/hello.txt", content = "Hello" } }]);
        _host.Registry.ReloadTools(); // registers the tools with the provider again

        var reply = await provider.SendMessageAsync("save a note");

        Assert.Equal("Hello", File.ReadAllText(_host.PathOf("notes/hello.txt")));
        Assert.Equal(["Syvanix:Thinking", "write_file:Invoked", "write_file:Completed", "Syvanix:Completed"], Activity());
        // Index 2 is the write_file Completed event, which carries the call's arguments JSON and
        // the tool's result.
        var completed = _events[2];
        Assert.Contains("notes/hello.txt", completed.ArgumentsJson);
        // The rule's {result} placeholder is filled with the tool's result text.
        Assert.Equal($"Saved: {completed.Result}", reply);
        Assert.Contains("write_file", History());
    }

    [Fact]
    public async Task MemoryUpdate_IsSavedToWorkingMemory_AndCutFromTheReply_KeepingRememberedNotes()
    {
        var provider = CreateProvider(_host, [new { match = "tabs", reply = "Noted.\n## MEMORY UPDATE\nThe user prefers tabs." },
            new { match = "xunit", tool = "remember", arguments = new { content = "Project uses xunit" }, reply = "{result}" }]);

        // The remember tool stores a note in working memory first, and the later memory update
        // must keep it rather than overwrite it.
        await provider.SendMessageAsync("note: xunit");
        // Everything from the ## MEMORY UPDATE heading on is cut from the reply and trimmed,
        // leaving "Noted.".
        Assert.Equal("Noted.", await provider.SendMessageAsync("I like tabs"));
        var memory = File.ReadAllText(_host.PathOf(".syvanix/WorkingMemory.md"));
        Assert.Contains("Project uses xunit", memory);
        Assert.Contains("The user prefers tabs.", memory);
    }

    [Fact]
    public async Task ToolCallWrittenAsText_IsFoundByAPattern_AndItsResultGoesBackToTheModel()
    {
        // The regex captures the tool name in group 1 and a JSON object in group 2 from text the
        // model writes instead of a native call.
        var pattern = new ToolCallPattern { Name = "tagged", Regex = @"<tool_call>\s*(\w+)\s*(\{.*?\})\s*</tool_call>" };
        var provider = CreateProvider(_host, [
            new { match = "^Result of write_file", reply = "File written." },
            new { match = "save", reply = """<tool_call>write_file {"file_path": "a.txt", "content": "A"}</tool_call>""" }],
            [pattern]);

        // The final answer is the reply to the follow-up message carrying the tool's result, not
        // the save rule's tool_call text.
        Assert.Equal("File written.", await provider.SendMessageAsync("save a"));
        Assert.Equal("A", File.ReadAllText(_host.PathOf("a.txt")));
    }

    [Fact]
    public async Task EmptyReply_Throws_AndShowsTheModelFailed()
    {
        var provider = CreateProvider(_host, [new { match = "hello", reply = "" }]);

        // An empty model reply throws EmptyLLMResponseException and is reported as Failed instead
        // of Completed.
        await Assert.ThrowsAsync<EmptyLLMResponseException>(() => provider.SendMessageAsync("hello"));
        Assert.Equal(["Syvanix:Thinking", "Syvanix:Failed"], Activity());
    }
}
