/*
 * Exercises the shipped file tools end to end by invoking them by name through the shared ToolHost
 * fixture, which supplies RunAsync, PathOf and the managers. Tools answer with a text result whose
 * leading word (Wrote, Edited, Created, Deleted or ERROR:) the tests check, and side effects are
 * checked on disk or through BackupManager. Because xUnit shares one fixture across the class,
 * each test uses its own relative paths so files from one test do not collide with another's.
 */
using Syvanix.Core;

namespace Syvanix.Tests;

/// <summary>The shipped file tools, compiled by ToolCompiler and run through ToolRegistry in a temporary working directory.</summary>
public class FileToolsTests(ToolHost host) : IClassFixture<ToolHost>
{
    [Theory]
    [InlineData("file_path")]
    [InlineData("path")]
    public async Task WrittenFileIsReadBack(string pathKey)
    {
        // Nesting the key name in the path keeps the two theory cases from writing the same file
        // in the shared working directory.
        var file = $"src/{pathKey}/notes.txt";

        // Both path key spellings must be accepted by write_file and read_file, and the embedded
        // newline must survive the round trip.
        Assert.StartsWith("Wrote", await host.RunAsync("write_file", (pathKey, file), ("content", "first\nsecond")));

        Assert.Equal("first\nsecond", await host.RunAsync("read_file", (pathKey, file)));
        // A missing file comes back as an ERROR: result string rather than an exception.
        Assert.StartsWith("ERROR:", await host.RunAsync("read_file", ("file_path", "src/missing.txt")));
    }

    [Fact]
    public async Task TemplateIsReadableFromTheWorkingDirectory()
    {
        // The template is not on disk in the working directory, so read_file must resolve it
        // without a plain file there.
        Assert.False(File.Exists(host.PathOf("Tools/EmptyTool.cs")));

        Assert.Contains(": ISyvanixTool", await host.RunAsync("read_file", ("file_path", "Tools/EmptyTool.cs")));
    }

    [Fact]
    public async Task EditReplacesTheFirstOccurrenceAfterABackup()
    {
        // Two occurrences of "= 1" let the test tell first-only replacement from replace-all.
        File.WriteAllText(host.PathOf("edit.cs"), "int a = 1; int b = 1;");

        var result = await host.RunAsync("edit_file", ("file_path", "edit.cs"), ("old_string", "= 1"), ("new_string", "= 2"));

        Assert.StartsWith("Edited", result);
        Assert.Equal("int a = 2; int b = 1;", File.ReadAllText(host.PathOf("edit.cs")));
        // The backup holds the content from before the edit, so the backup has to be taken before
        // the write.
        Assert.Equal("int a = 1; int b = 1;", File.ReadAllText(BackupManager.GetMostRecentBackup(host.PathOf("edit.cs"))!));
        // An old_string that does not occur in the file yields an ERROR: result.
        Assert.StartsWith("ERROR:", await host.RunAsync("edit_file", ("file_path", "edit.cs"), ("old_string", "= 3"), ("new_string", "")));
    }

    [Fact]
    public async Task CreateFileRefusesAnExistingFile()
    {
        // The first create succeeds; a second call on the same path must fail and leave the
        // original content untouched.
        Assert.StartsWith("Created", await host.RunAsync("create_file", ("file_path", "new/once.txt"), ("content", "one")));

        Assert.StartsWith("ERROR:", await host.RunAsync("create_file", ("file_path", "new/once.txt"), ("content", "two")));
        Assert.Equal("one", File.ReadAllText(host.PathOf("new/once.txt")));
    }

    [Fact]
    public async Task DirectoryIsCreatedListedAndItsFileDeletedWithABackup()
    {
        // The intermediate listed directory is created too, since the next line writes into it
        // directly.
        await host.RunAsync("create_directory", ("directory_path", "listed/inner"));
        File.WriteAllText(host.PathOf("listed/top.txt"), "top");

        // Entries are relative to the working directory, separated by newlines, with directories
        // marked by a trailing slash; here the directory comes before the file.
        Assert.Equal("listed/inner/\nlisted/top.txt", await host.RunAsync("list_files", ("directory_path", "listed")));
        Assert.StartsWith("Deleted", await host.RunAsync("delete_file", ("file_path", "listed/top.txt")));
        Assert.False(File.Exists(host.PathOf("listed/top.txt")));
        Assert.Equal("top", File.ReadAllText(BackupManager.GetMostRecentBackup(host.PathOf("listed/top.txt"))!));
        // Listing a directory that does not exist answers ERROR:.
        Assert.StartsWith("ERROR:", await host.RunAsync("list_files", ("directory_path", "nowhere")));
    }

    [Fact]
    public async Task SearchAnswersMatchingLinesWithTheirPlace()
    {
        Directory.CreateDirectory(host.PathOf("search"));
        File.WriteAllText(host.PathOf("search/a.cs"), "class A\n{\n    void Run() { }\n}");
        File.WriteAllText(host.PathOf("search/b.txt"), "void Run");

        // The pattern is a regular expression and file_pattern a glob, so b.txt is excluded by
        // *.cs (its text also lacks the parenthesis the regex needs).
        var result = await host.RunAsync("search_code", ("pattern", @"void \w+\("), ("path", "search"), ("file_pattern", "*.cs"));

        Assert.Equal("search/a.cs:3: void Run() { }", result);
    }

    [Fact]
    public async Task MarkdownWrittenInArchitectModeIsRecordedAsThePlan()
    {
        // A task exists in architect mode so the written plan can be recorded against it.
        var task = await host.TaskManager.CreateTaskAsync("Design", "Design the app", "architect");
        await host.ModeManager.SwitchModeAsync("architect");
        try
        {
            await host.RunAsync("write_file", ("file_path", "docs/ARCHITECTURE.md"), ("content", "# Plan"));
            await host.RunAsync("write_file", ("file_path", "docs/notes.txt"), ("content", "not a plan"));
        }
        finally
        {
            // Switching back in finally keeps the shared fixture in code mode for the other tests
            // even if a write throws.
            await host.ModeManager.SwitchModeAsync("code");
        }

        var planPath = host.PathOf("docs/ARCHITECTURE.md");
        // Only the markdown file counts as the plan; notes.txt changes neither the plan path nor
        // the artifact list.
        Assert.True(host.PlanningWorkflowManager.IsPlanReadyForApproval);
        Assert.Equal(planPath, host.PlanningWorkflowManager.CurrentState.PlanFilePath);
        Assert.Equal([planPath], host.TaskManager.GetTask(task.Id)!.ArchitectureArtifacts);
    }
}
