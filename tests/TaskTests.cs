/*
 * Covers the task manager and its to-do model. Tasks with nested markdown checklists are saved to
 * Tasks.json and reloaded from it, and markdown is parsed into items and written back unchanged.
 * Item JSON from the model may give its statuses in several forms. Changed workspace files are
 * detected for auto-completion. NestedTodos marks done items with x, pending items with a space
 * and in-progress items with a dash, and indents each level by two spaces.
 */
using System.Text.Json;
using Syvanix;

namespace Syvanix.Tests;

public class TaskTests : IDisposable
{
    /// <summary>
    /// Five items in all, one of them done: the form, two fields under it, a check under the
    /// username field, and the page styling.
    /// </summary>
    private const string NestedTodos = "- [x] Create the form\n  - [ ] Add username field\n    - [-] Validate it\n  - [ ] Add password field\n- [ ] Style the page\n";

    private readonly string _directory = Directory.CreateTempSubdirectory("syvanix-tasks-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task TaskWithNestedTodos_IsKeptInTasksJson()
    {
        var tasksJsonPath = Path.Combine(_directory, ".syvanix", "Tasks.json");
        var manager = new TaskManager(tasksJsonPath);
        // Before any task exists, the context is this fixed message.
        Assert.Equal("No current active task.", manager.GetCurrentTaskContext());
        var changes = 0;
        manager.TasksChanged += (s, e) => changes++;

        await manager.CreateTaskAsync("Other", "other request", "ask");
        var task = await manager.CreateTaskAsync("Login page", "Create a login page", "code", NestedTodos, "notes", null);
        // The counts include every nesting level: five items, of which one is marked x.
        Assert.Equal(5, task.GetTotalTaskItemCount());
        Assert.Equal(1, task.GetCompletedTaskItemCount());
        Assert.True(await manager.SetCurrentTaskAsync(manager.Tasks[^1].Id));

        var items = manager.CurrentTask!.TaskItems;
        // items[1] is the top-level Style the page item, so completing it raises the completed
        // count from 1 to 2.
        items[1].Status = TaskItemStatus.Completed;
        Assert.True(await manager.UpdateTaskItemsAsync(task.Id, items));
        await manager.UpdateTaskStatusAsync(task.Id, Syvanix.TaskStatus.Failed, "boom");
        await manager.AddTaskErrorAsync(task.Id, "boom");
        // A missing id returns false and, as the count below shows, raises no change event.
        Assert.False(await manager.UpdateTaskItemsAsync("missing", items));
        // Six events: two creates, the switch of current task, the item update, the status update
        // and the error.
        Assert.Equal(6, changes);

        Assert.Contains("\"in_progress\"", File.ReadAllText(tasksJsonPath)); // item statuses as the model writes them
        var reloaded = new TaskManager(tasksJsonPath);
        var current = reloaded.CurrentTask!;
        Assert.Equal(2, reloaded.Tasks.Count);
        Assert.Equal((task.Id, "code", Syvanix.TaskStatus.Failed), (current.Id, current.Mode, current.Status));
        Assert.Equal(["boom"], current.Errors);
        Assert.Equal((5, 2), (current.GetTotalTaskItemCount(), current.GetCompletedTaskItemCount()));
        // The dash mark on the deepest item survives the save as InProgress.
        Assert.Equal(TaskItemStatus.InProgress, current.TaskItems[0].SubTasks[0].SubTasks[0].Status);
        Assert.Contains("- [x] Style the page", current.Todos);
        Assert.Contains("Login page", reloaded.GetCurrentTaskContext());
    }

    [Fact]
    public void MarkdownTodos_ParseToItemsAndBack()
    {
        // Lines that are not checklist entries, here the Plan: header and the trailing note, are
        // skipped, and CRLF line endings are accepted.
        var items = new TaskManager(Path.Combine(_directory, "Tasks.json"))
            .ParseMarkdownToTaskItems("Plan:\r\n" + NestedTodos.Replace("\n", "\r\n") + "not a to-do\n");

        Assert.Equal(["Create the form", "Style the page"], items.Select(i => i.Description));
        // Order is counted from zero within each parent.
        Assert.Equal([0, 1], items[0].SubTasks.Select(i => i.Order));
        // Writing back gives LF endings and exactly the original text, without the skipped lines.
        Assert.Equal(NestedTodos, items.ToMarkdown());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ModelJsonItems_AcceptStringAndNumberStatuses(bool withItemConverter)
    {
        // Statuses arrive as a snake_case string, an enum name, the number 2 and the out-of-range
        // number 99, and the test runs both with and without the item converter.
        const string json = """
            [{"description": "a", "status": "in_progress", "subTasks": [{"description": "b", "status": 2}]},
             {"description": "c", "status": "Blocked"}, {"description": "d", "status": 99}]
            """;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        if (withItemConverter)
        {
            options.Converters.Add(new TaskItemConverter());
        }

        var items = JsonSerializer.Deserialize<List<TaskItem>>(json, options)!;

        // 99 matches no status and falls back to Pending.
        Assert.Equal([TaskItemStatus.InProgress, TaskItemStatus.Blocked, TaskItemStatus.Pending], items.Select(i => i.Status));
        Assert.Equal(TaskItemStatus.Completed, items[0].SubTasks[0].Status);
        // Statuses are written back in the snake_case form.
        Assert.Contains("\"in_progress\"", JsonSerializer.Serialize(items, options));
    }

    [Fact]
    public void ItemConverter_TakesNumberIdsAndSkipsSubTasksThatAreNotObjects()
    {
        var options = new JsonSerializerOptions { Converters = { new TaskItemConverter() } };
        // The numeric id is read as text, and the number and string entries in subTasks are
        // dropped, which leaves only the object.
        var item = JsonSerializer.Deserialize<TaskItem>("""{"id": 7, "description": "a", "subTasks": [2, "x", {"description": "b"}]}""", options)!;

        Assert.Equal("7", item.Id);
        Assert.Equal("b", Assert.Single(item.SubTasks).Description);
    }

    [Fact]
    public void AutoTaskCompletion_SeesChangedFiles()
    {
        File.WriteAllText(Path.Combine(_directory, "index.html"), "<p>");
        Directory.CreateDirectory(Path.Combine(_directory, ".syvanix"));
        // The instance is created after index.html exists, so the rewrite below counts as a
        // change.
        var autoCompletion = new AutoTaskCompletion(_directory);

        File.WriteAllText(Path.Combine(_directory, "index.html"), "<p>login</p>");
        File.WriteAllText(Path.Combine(_directory, ".syvanix", "Tasks.json"), "{}");
        var changedFiles = autoCompletion.DetectChangedFiles();

        // The write under .syvanix is not reported, and the path comes back relative to the
        // directory.
        Assert.Equal(["index.html"], changedFiles);
        Assert.True(autoCompletion.ShouldAutoComplete(new TaskItem { Description = "Create index.html" }, changedFiles));
        // This description names no file, yet it still matches the changed index.html, so matching
        // does not rest on file names alone.
        Assert.True(autoCompletion.ShouldAutoComplete(new TaskItem { Description = "Add the login form" }, changedFiles));
        Assert.False(autoCompletion.ShouldAutoComplete(new TaskItem { Description = "Write README.md" }, changedFiles));
        // With no changed files, nothing auto-completes.
        Assert.False(autoCompletion.ShouldAutoComplete(new TaskItem { Description = "Add the login form" }, []));
    }
}
