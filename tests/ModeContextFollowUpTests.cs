/*
 * Tests ModeManager, ContextManager, FollowUpManager and ConversationSummaryManager against files
 * in a per-test temporary directory, mostly under its .syvanix folder. Tests typically change a
 * manager's state and then construct a second instance on the same files to prove the state was
 * persisted and reloads. The follow-up test also shows the hand-off between managers: an answer's
 * suggested mode is returned to the caller, which switches ModeManager itself.
 */
using Syvanix;

namespace Syvanix.Tests;

public class ModeContextFollowUpTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, deleted
    /// recursively in Dispose.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("syvanix-step2-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private string PathOf(string name) => Path.Combine(_directory, ".syvanix", name);

    private ContextManager NewContextManager() => new(PathOf("Context.json"), PathOf("Context.md"));

    [Fact]
    public async Task SwitchedModeIsAnnouncedAndRestoredOnNextStart()
    {
        ModeManager modeManager = new(PathOf("ModeState.json"));
        // A manager with no saved state starts in code mode.
        Assert.Equal("code", modeManager.CurrentMode);
        (string, string)? change = null;
        // The handler receives the old and then the new mode name.
        modeManager.ModeChanged += (oldMode, newMode) => change = (oldMode, newMode);

        string message = await modeManager.SwitchModeAsync("research");

        Assert.Contains("Research", message);
        Assert.Equal(("code", "research"), change);
        ModeManager restarted = new(PathOf("ModeState.json"));
        Assert.Equal("research", restarted.CurrentMode);
        // The restored mode also drives the system prompt, which names the mode in upper case.
        Assert.Contains("RESEARCH", restarted.GetSystemPrompt());
    }

    [Fact]
    public async Task ContextEntriesAreAddedResolvedDeletedAndPersisted()
    {
        ContextManager contextManager = NewContextManager();
        // With no entries the prompt section is this fixed placeholder text.
        Assert.Equal("No context entries available.", contextManager.GetContextForSystemPrompt());

        // AddContextAsync answers a message whose text after the first colon is the new entry's
        // id; splitting with a count of 2 keeps any later colons in the id.
        string kept = (await contextManager.AddContextAsync("Use tabs", ContextCategory.General, ["style"], 7)).Split(':', 2)[1].Trim();
        string resolved = (await contextManager.AddContextAsync("Login bug", ContextCategory.General, null, 9)).Split(':', 2)[1].Trim();
        string deleted = (await contextManager.AddContextAsync("Old note", ContextCategory.General, null, 2)).Split(':', 2)[1].Trim();
        // Resolved entries drop out of the system prompt but stay in Context.md; the deleted entry
        // is gone from the reloaded list.
        await contextManager.MarkAsResolvedAsync(resolved);
        await contextManager.DeleteContextAsync(deleted);

        string prompt = contextManager.GetContextForSystemPrompt();
        Assert.Contains("Use tabs", prompt);
        Assert.DoesNotContain("Login bug", prompt);
        Assert.Contains("Login bug", File.ReadAllText(PathOf("Context.md")));
        List<ContextEntry> reloaded = await NewContextManager().GetEntriesAsync();
        // Reloading keeps insertion order, the kept entry's importance 7 and its single tag style.
        Assert.Equal([kept, resolved], reloaded.Select(e => e.Id));
        Assert.Equal((7, "style", false, true), (reloaded[0].Importance, reloaded[0].Tags.Single(), reloaded[0].IsResolved, reloaded[1].IsResolved));
    }

    [Fact]
    public async Task FollowUpAnswerWithSuggestedModeSwitchesMode()
    {
        FollowUpManager followUpManager = new(Path.Combine(_directory, "FollowUpQuestions.json"));
        ModeManager modeManager = new(PathOf("ModeState.json"));
        FollowUpQuestion? created = null;
        followUpManager.QuestionCreated += (_, question) => created = question;

        // Only the first suggestion carries a mode; the second has none.
        await followUpManager.CreateQuestionAsync("Plan first?", [new SuggestedAnswer { Text = "Yes, plan", Mode = "architect" }, new SuggestedAnswer { Text = "No" }]);
        // The typed answer matches the suggestion "Yes, plan" ignoring case, so architect comes
        // back as the mode change.
        var (success, modeChange, message) = await followUpManager.AnswerActiveQuestionAsync("yes, PLAN");
        // The manager only returns the mode; switching is the caller's job.
        await modeManager.SwitchModeAsync(modeChange!);

        Assert.True(success);
        Assert.Contains("Plan first?", message);
        Assert.Equal("architect", modeManager.CurrentMode);
        // The answer is stored exactly as typed and survives a reload from the JSON file.
        Assert.Equal("yes, PLAN", new FollowUpManager(Path.Combine(_directory, "FollowUpQuestions.json")).GetQuestion(created!.Id)?.UserAnswer);
    }

    [Fact]
    public async Task SummaryAndTaskProgressRollInContextEntries()
    {
        ContextManager contextManager = NewContextManager();
        ConversationSummaryManager summaryManager = new(contextManager, _directory);
        summaryManager.RecordMessage("User", "Build a login page", DateTime.UtcNow);
        summaryManager.RecordToolActivity("write_file", "Completed", DateTime.UtcNow);
        // The failed tool carries a detail message that shows up in the progress entry.
        summaryManager.RecordToolActivity("run_tests", "Failed", DateTime.UtcNow, "2 tests failed");

        await summaryManager.GenerateConversationSummaryAsync();
        await summaryManager.GenerateTaskProgressAsync();
        // Generating progress a second time still leaves a single TaskProgress entry, counting one
        // completed and one failed tool.
        Assert.Equal("✓ Task progress updated (1 completed, 1 failed)", await summaryManager.GenerateTaskProgressAsync());

        List<ContextEntry> entries = await contextManager.GetEntriesAsync();
        Assert.Equal([ContextCategory.ConversationSummary, ContextCategory.TaskProgress], entries.Select(e => e.Category));
        Assert.Contains("Build a login page", entries[0].Content);
        Assert.Contains("**run_tests**: 2 tests failed", entries[1].Content);
        // The progress entry is stored with importance 5.
        Assert.Equal(5, entries[1].Importance);
    }
}
