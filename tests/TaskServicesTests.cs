/*
 * Drives three services that call the model through a scripted provider built on the shared
 * ToolHost, where each entry pairs a pattern to find in the prompt with the reply to give. Input
 * enrichment turns a fenced JSON verdict into a clarification result. Task extraction turns a JSON
 * action into a stored task whose items come from a markdown to-do list. The executor runs each
 * item and marks the task blocked when one reply is empty.
 */
namespace Syvanix.Tests;

public class TaskServicesTests : IDisposable
{
    private readonly ToolHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task InputEnrichment_AsksForClarification_WhenTheModelSaysSo()
    {
        // The reply wraps the JSON object in a json code fence on a single line, so the service
        // must find the object inside the fence.
        var provider = LMKitProviderTests.CreateProvider(_host, [new { match = "analyzing a user request", reply =
            """```json {"NeedsClarification": true, "ConfidenceLevel": 40, "TaskType": "CodeImplementation", "HelpfulQuestions": ["Which language?"]} ```""" }]);

        var result = await new InputEnrichmentService(provider, _host.WorkingDirectory, _host.ModeManager).AnalyzeInputAsync("make an app");

        Assert.True(result.NeedsClarification);
        Assert.Equal(["Which language?"], result.HelpfulQuestions);
        Assert.Equal(TaskType.CodeImplementation, result.TaskType);
    }

    [Fact]
    public async Task TaskExtraction_CreatesTheTaskWithItems_FromTheModelsJson()
    {
        var provider = LMKitProviderTests.CreateProvider(_host, [new { match = "determine what action to take", reply =
            """{"action": "create_new", "title": "Login page", "suggestedMode": "code", "todos": "- [ ] Create the form\n- [ ] Style it"}""" }]);

        Assert.True(await new TaskExtractionService(provider, _host.TaskManager, _host.ModeManager).ProcessUserInputAlwaysAsync("Create a login page"));

        var task = Assert.Single(_host.TaskManager.Tasks);
        Assert.Equal(("Login page", "code"), (task.Title, task.Mode));
        Assert.Equal(["Create the form", "Style it"], task.TaskItems.Select(i => i.Description));
    }

    [Fact]
    public async Task TaskExecutor_RunsEachItem_AndBlocksTheOneTheModelFails()
    {
        // The first pattern escapes its asterisks, so patterns are regular expressions; it comes
        // ahead of the general entry so that the Break it item gets the empty reply.
        var provider = LMKitProviderTests.CreateProvider(_host, [
            new { match = @"Description:\*\* Break it", reply = "" },
            new { match = "TASK EXECUTION", reply = "Item done." }]);
        var task = await _host.TaskManager.CreateTaskAsync("Build", "Build it", "code", "- [ ] Write code\n- [ ] Break it", null, null);

        var result = await new TaskExecutor(_host.TaskManager, provider, _host.ContextManager, _host.ModeManager).ExecuteTaskAsync(task.Id);

        Assert.Contains("Item done.", result);
        var executed = _host.TaskManager.GetTask(task.Id)!;
        // An empty reply blocks only its own item, yet one blocked item leaves the whole task
        // Blocked.
        Assert.Equal([TaskItemStatus.Completed, TaskItemStatus.Blocked], executed.TaskItems.Select(i => i.Status));
        Assert.Equal(TaskStatus.Blocked, executed.Status);
    }
}
