/*
 * Exercises the built-in tools end to end through their tool names and aliases: shell commands,
 * task items, modes, remembered context, follow-up questions, reloading, and tool creation. The
 * first class shares one ToolHost, which xUnit creates once for all its tests, so the task, mode,
 * follow-up and context state one test leaves stays visible to later ones. Each call goes through
 * host.RunAsync with name and value pairs and checks the returned text. The tool-creation test
 * builds its own registry in a temporary folder.
 */
using Syvanix;

namespace Syvanix.Tests;

/// <summary>
/// Because the fixture is shared, tests here read state by the ids and names they create themselves
/// rather than assuming an empty host.
/// </summary>
public class CommandAndWorkflowToolsTests(ToolHost host) : IClassFixture<ToolHost>
{
    /// <summary>
    /// The two cases use the "command" and "cmd" argument names; the second shows that stderr lands
    /// in OUTPUT and that a nonzero exit gives FAILED.
    /// </summary>
    [Theory]
    [InlineData("command", "echo hello", "EXIT CODE: 0\nSTATUS: SUCCESS\nOUTPUT:\nhello\n")]
    [InlineData("cmd", "pwd >&2; exit 3", "EXIT CODE: 3\nSTATUS: FAILED\nOUTPUT:\n{0}/sub\n")]
    public async Task CommandReportsExitCodeStatusAndOutput(string argument, string command, string expected)
    {
        // The "cmd" case runs in "sub", so that folder must exist first; the first case ignores
        // it.
        Directory.CreateDirectory(host.PathOf("sub"));

        string result = await host.RunAsync("execute_command", (argument, command), ("working_directory", argument == "cmd" ? "sub" : null));

        // Only the second expected text has {0}, which becomes the host's working directory, e.g.
        // "/tmp/w/sub".
        Assert.Equal(string.Format(expected, host.WorkingDirectory), result);
    }

    [Fact]
    public async Task CommandWaitingForInputGetsTheHooksAnswerUntilItClosesTheInput()
    {
        // The first read gets "Ada"; the null makes the second read fail, so the shell prints
        // "input closed".
        Queue<string?> answers = new(["Ada", null]);
        List<string> prompts = [];
        // The handler is static, so every command run anywhere sees it until the finally block
        // clears it.
        CommandPrompt.Handler = (_, prompt, _, choices) => { prompts.Add($"{prompt} | {string.Join(",", choices)}"); return answers.Dequeue(); };
        try
        {
            // WaitAsync stops the test after 30 seconds if the command hangs waiting for input.
            string result = await host.RunAsync("execute_command", ("command",
                "printf 'Name? [y/n] '; read name; echo \"hi $name\"; printf 'Again? '; read again || echo 'input closed'")).WaitAsync(TimeSpan.FromSeconds(30));

            Assert.StartsWith("EXIT CODE: 0", result);
            Assert.EndsWith("Name? [y/n] hi Ada\nAgain? input closed\n", result);
            // The "[y/n]" in the prompt shows up as choices y and n, while "Again? " offers none.
            Assert.Equal(["Name? [y/n] | y,n", "Again? | "], prompts);
            // A command that reads without a prompt gets its input closed, as without a handler
            Assert.EndsWith("no input\n", await host.RunAsync("execute_command", ("command", "read line || echo 'no input'")).WaitAsync(TimeSpan.FromSeconds(30)));
            // Still 2: the promptless read did not reach the handler.
            Assert.Equal(2, prompts.Count);
        }
        finally
        {
            CommandPrompt.Handler = null;
        }
    }

    [Fact]
    public async Task NewTaskItemsAreReplacedKeepingTheIdsOfPresentItemsAndCompletionEndsTheTask()
    {
        await host.RunAsync("new_task", ("title", "Site"), ("message", "Build a site"), ("todos", "- [ ] Write index.html\n- [ ] Add styles"));
        TaskEntry task = host.TaskManager.CurrentTask!;

        // The first item is matched by id 1; the second has no id and differs in case from "Add
        // styles" yet keeps its id; "Deploy" is new.
        string result = await host.RunAsync("update_todo_list", ("items", new List<object>
        {
            new Dictionary<string, object> { ["id"] = 1, ["description"] = "Write index.html", ["status"] = "completed" },
            new Dictionary<string, object> { ["description"] = "add styles", ["status"] = "in_progress" },
            new Dictionary<string, object> { ["description"] = "Deploy", ["status"] = "blocked" }
        }));

        List<TaskItem> items = host.TaskManager.GetTask(task.Id)!.TaskItems;
        Assert.Equal([task.TaskItems[0].Id, task.TaskItems[1].Id], items.Take(2).Select(i => i.Id));
        Assert.Equal([TaskItemStatus.Completed, TaskItemStatus.InProgress, TaskItemStatus.Blocked], items.Select(i => i.Status));
        // One of the three items is completed, giving "(1/3 completed)".
        Assert.Contains("(1/3 completed)", result);
        // attempt_completion ends the task that new_task made current.
        Assert.StartsWith("✓", await host.RunAsync("attempt_completion", ("result", "Site built")));
        Assert.Equal(Syvanix.TaskStatus.Completed, host.TaskManager.GetTask(task.Id)!.Status);
    }

    [Fact]
    public async Task SwitchModeRefusesAnUnknownMode()
    {
        Assert.StartsWith("✓ Switched to Debug", await host.RunAsync("switch_mode", ("mode", "debug")));

        // The unknown mode is refused and the earlier switch to debug stays in force.
        Assert.StartsWith("ERROR: Unknown mode: plan", await host.RunAsync("switch_mode", ("mode", "plan")));
        Assert.Equal("debug", host.ModeManager.CurrentMode);
    }

    [Fact]
    public async Task RememberedContextIsRecalledByContentOrTag()
    {
        await host.RunAsync("context_remember", ("content", "Use tabs"), ("tags", new List<object> { "style" }), ("importance", 8));
        await host.RunAsync("context_remember", ("content", "Login fails on Safari"), ("category", "TaskProgress"));

        // The query "STYLE" finds the entry by its tag despite the case; with no category given
        // the entry is filed as General.
        Assert.Matches(@"^- \[General\] \w+ \(importance 8, tags: style\): Use tabs$", await host.RunAsync("context_recall", ("query", "STYLE")));
        Assert.Contains("[TaskProgress]", await host.RunAsync("context_recall", ("query", "safari")));
        Assert.StartsWith("No context entries", await host.RunAsync("context_recall", ("query", "python")));
        Assert.StartsWith("ERROR: Unknown category", await host.RunAsync("context_remember", ("content", "x"), ("category", "Misc")));
    }

    [Fact]
    public async Task FollowUpQuestionReturnsTheAnswerOrItsDismissal()
    {
        // The QuestionCreated handler calls whatever respond holds at that moment, so reassigning
        // it changes how later questions are answered.
        Func<FollowUpQuestion, Task> respond = _ => host.FollowUpManager.AnswerActiveQuestionAsync("Blue");
        host.FollowUpManager.QuestionCreated += (_, question) => Task.Run(async () =>
        {
            // The short delay lets the tool begin waiting before the answer or dismissal arrives.
            await Task.Delay(50);
            await respond(question);
        });

        Assert.Equal("User answered: Blue", await host.RunAsync("ask_follow_up", ("question", "Color?"), ("suggested_answers", new List<object> { "Blue", "Red" })));
        Assert.Equal(["Blue", "Red"], host.FollowUpManager.Questions.Single(q => q.Question == "Color?").SuggestedAnswers.Select(a => a.Text));
        // Each way of dismissing the pending "Size?" question must end the call: clearing it,
        // deleting it, clearing all, or creating another question while it waits.
        foreach (Func<FollowUpQuestion, Task> dismiss in new Func<FollowUpQuestion, Task>[]
        {
            _ => host.FollowUpManager.ClearActiveQuestionAsync(),
            question => host.FollowUpManager.DeleteQuestionAsync(question.Id),
            _ => host.FollowUpManager.ClearAllAsync(),
            question => question.Question == "Size?" ? host.FollowUpManager.CreateQuestionAsync("Another question?") : Task.CompletedTask
        })
        {
            respond = dismiss;
            // The ten-second limit turns a dismissal the tool never notices into a failure instead
            // of a hang.
            Assert.Contains("dismissed", await host.RunAsync("ask_followup_question", ("question", "Size?")).WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }

    [Fact]
    public async Task ReloadKeepsTheAliases()
    {
        // After a reload, each alias is called with no arguments and must answer with an "ERROR:"
        // text.
        Assert.StartsWith("✓ Reloaded", await host.RunAsync("reload_tools"));

        foreach (string alias in new[] { "execute_shell", "ask_follow_up", "update_todo_list" })
            Assert.StartsWith("ERROR:", await host.RunAsync(alias));
    }
}

public class CreateToolTests
{
    /// <summary>
    /// The registry compiles the Tools folder of a temporary directory, starting with only the
    /// copied CreateToolTool.cs.
    /// </summary>
    [Fact]
    public async Task CreatedToolIsLoadedOrItsCompilationErrorsReported()
    {
        // Working directory whose Tools folder is the registry's, as when the program runs in its own folder
        using TempDir directory = new();
        Directory.CreateDirectory(directory.File("Tools"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Tools", "CreateToolTool.cs"), directory.File("Tools/CreateToolTool.cs"));
        ToolRegistry registry = new(directory.File("Tools"));
        registry.Compiler.SetWorkingDirectoryProvider(new WorkingDirectoryProvider(directory.Path));
        registry.RegisterTools(registry.Compiler.CompileAndLoadTools());

        // Assigning a string to an int fails with CS0029; the file is still written, and the error
        // names it.
        string failed = await registry.ExecuteToolAsync("create_tool", new() { ["tool_name"] = "broken", ["code"] = "class BrokenTool { int x = \"a\"; }" });
        // Deleting the broken file keeps it out of the Tools folder when say_hi is compiled next.
        File.Delete(directory.File("Tools/BrokenTool.cs"));
        string created = await registry.ExecuteToolAsync("create_tool", new()
        {
            ["tool_name"] = "say_hi",
            ["code"] = """
                using System.Collections.Generic; using System.Threading.Tasks;
                public class SayHiTool : Syvanix.ISyvanixTool
                {
                    public string Name => "say_hi";
                    public string Description => "Says hi";
                    public Dictionary<string, object> GetParametersSchema() => new();
                    public Task<string> ExecuteAsync(Dictionary<string, object> parameters) => Task.FromResult("hi");
                }
                """
        });

        Assert.Matches(@"^ERROR: Tool 'broken' written to Tools/BrokenTool\.cs but not loaded\n.*\n.*BrokenTool\.cs\n.*CS0029", failed);
        Assert.Equal("✓ Tool 'say_hi' written to Tools/SayHiTool.cs and loaded", created);
        // The new tool is reachable by name in the same registry right after creation.
        Assert.Equal("hi", await registry.ExecuteToolAsync("say_hi", new()));
    }
}
