/*
 * Exercises the manager that records compilation failures of tool sources in a JSON file, counts
 * repeats and turns them into guidance for later tool calls. A failure seen twice raises
 * RecurringSolutionNeeded once. A model answer for that problem is then stored and offered as an
 * alternative. New managers built on the same path show that both the counts and the solutions
 * persist. A scripted provider stands in for the model and keeps the prompt it was sent.
 */
using Syvanix;

namespace Syvanix.Tests;

public class SelfImprovementTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syvanix-self-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the same fixed answer for every message and keeps the last message in Prompt, so a
    /// test can check what the manager asked.
    /// </summary>
    private sealed class AnsweringProvider(string answer) : ILLMProvider
    {
        public string? Prompt;
        public string ProviderName => "test";
        public Task<string> SendMessageAsync(string message, CancellationToken cancellationToken = default, bool printOutput = true)
        {
            Prompt = message;
            return Task.FromResult(answer);
        }
        public void UpdateSystemPrompt() { }
        public void RegisterTools() { }
    }

    private string ProblemsPath => Path.Combine(_dir, ".syvanix", "LearnedProblems.json");

    [Fact]
    public async Task RecurringCompilationFailureRaisesEventAndGivesGuidance()
    {
        var manager = new SelfImprovementManager(ProblemsPath);
        var raised = new List<LearnedProblem>();
        manager.RecurringSolutionNeeded += (_, problem) => raised.Add(problem);
        var source = Path.Combine(_dir, "Tools", "ReverseStringTool.cs");

        // The two messages differ only in their position, yet the second counts as the same
        // problem, so the location is not part of what identifies it.
        await manager.RecordCompilationFailureAsync(source, "CS0103: The name 'x' does not exist at (3,5)", "Compiling tool");
        Assert.Empty(raised);
        // The source file ReverseStringTool.cs is looked up as the tool reverse_string, and a
        // single failure gives a confidence of 0.5.
        Assert.Equal(0.5, manager.GetGuidanceForAction("ToolCall", "reverse_string", "")!.Confidence);

        await manager.RecordCompilationFailureAsync(source, "CS0103: The name 'x' does not exist at (7,9)", "Compiling tool");
        var problem = Assert.Single(raised);
        Assert.Equal((2, "CS0103"), (problem.OccurrenceCount, problem.Type));

        // A fresh manager on the same file reports two failures and a higher confidence, so the
        // counts were saved to disk.
        var guidance = new SelfImprovementManager(ProblemsPath).GetGuidanceForAction("ToolCall", "reverse_string", "");
        Assert.Equal(2, guidance!.FailureCount);
        Assert.True(guidance.Confidence > 0.5);
        Assert.Empty(guidance.SuggestedAlternatives);
        // A tool with no recorded failures gets null rather than empty guidance.
        Assert.Null(manager.GetGuidanceForAction("ToolCall", "read_file", ""));
    }

    [Fact]
    public async Task SolutionFromModelIsStoredAndSuggested()
    {
        var manager = new SelfImprovementManager(ProblemsPath);
        LearnedProblem? problem = null;
        manager.RecurringSolutionNeeded += (_, p) => problem = p;
        var source = Path.Combine(_dir, "Tools", "ReadFileTool.cs");
        for (var i = 0; i < 2; i++)
            await manager.RecordCompilationFailureAsync(source, "CS0246: type 'Foo' not found", "Compiling tool");

        var provider = new AnsweringProvider("Add the missing using directive.");
        // problem was set by the event handler when the second failure was recorded.
        Assert.True(await manager.AskLLMForSolutionAsync(problem!.Id, provider));
        Assert.Contains("CS0246: type 'Foo' not found", provider.Prompt);
        // An unknown id and a blank answer both return false, and the reload below shows that the
        // blank answer did not replace the stored one.
        Assert.False(await manager.AskLLMForSolutionAsync("unknown", provider));
        Assert.False(await manager.AskLLMForSolutionAsync(problem.Id, new AnsweringProvider(" ")));

        var reloaded = new SelfImprovementManager(ProblemsPath);
        Assert.Equal(["Add the missing using directive."], reloaded.GetGuidanceForAction("ToolCall", "read_file", "")!.SuggestedAlternatives);

        problem = null;
        // Once a solution is stored, a further occurrence of the same failure does not raise the
        // event again.
        await reloaded.RecordCompilationFailureAsync(source, "CS0246: type 'Foo' not found", "Compiling tool");
        Assert.Null(problem);
    }
}
