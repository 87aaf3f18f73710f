/*
 * Unit tests for BackupManager, MarkdownCodeExtractor, HistoryManager and InputHistoryManager,
 * each against a fresh TempDir disposed at the end of the test. Backups are created next to the
 * source file, matching the name pattern code_*.cs.bak, and the short sleeps between backups keep
 * successive backups apart in time so that newest and oldest are well defined.
 */
using Syvanix.Core;

namespace Syvanix.Tests;

public class FilesAndHistoryTests
{
    [Fact]
    public void BackupBeforeEditKeepsNewestAndCleansOld()
    {
        using var dir = new TempDir();
        var file = dir.File("code.cs");
        File.WriteAllText(file, "v1");

        // The second argument is a reason; the call returns the backup's path, whose file holds
        // the content at that moment.
        var first = BackupManager.CreateBackup(file, "r1");
        Assert.Equal("v1", File.ReadAllText(first!));

        string? newest = null;
        foreach (var edit in new[] { "v2", "v3", "v4" })
        {
            Thread.Sleep(20);
            File.WriteAllText(file, edit);
            newest = BackupManager.CreateBackup(file, edit);
        }

        // Four backups were made; only MaxBackupsPerFile remain, the first one is pruned and the
        // newest survives.
        var backups = Directory.GetFiles(dir.Path, "code_*.cs.bak");
        Assert.Equal(BackupManager.MaxBackupsPerFile, backups.Length);
        Assert.Contains(newest, backups);
        Assert.Equal("v4", File.ReadAllText(newest!));
        Assert.DoesNotContain(first, backups);
        // A file that does not exist produces no backup and the call returns null.
        Assert.Null(BackupManager.CreateBackup(dir.File("missing.cs")));
    }

    [Fact]
    public void BackupsOfAFileAreKeptApartFromItsUnderscoreSiblings()
    {
        using var dir = new TempDir();
        var file = dir.File("code.cs");
        // The sibling's name also starts with code_, so a plain prefix match would mistake its
        // backups for backups of code.cs.
        var sibling = dir.File("code_old.cs");
        File.WriteAllText(file, "mine");
        File.WriteAllText(sibling, "theirs");
        var siblingBackups = new[] { "s1", "s2", "s3" }.Select(reason => { Thread.Sleep(20); return BackupManager.CreateBackup(sibling, reason); }).ToList();
        Thread.Sleep(20);
        var own = BackupManager.CreateBackup(file, "r1");

        // Backing up code.cs must not prune the sibling's three backups as if they were its own.
        Assert.All(siblingBackups, backup => Assert.True(File.Exists(backup)));
        Thread.Sleep(20);
        BackupManager.CreateBackup(sibling, "s4");
        // Even after a fourth sibling backup, code.cs lists exactly its single backup.
        Assert.Equal([own], BackupManager.ListBackups(file));
        File.WriteAllText(file, "broken");
        // Restoring puts back the most recent backup's content and reports true.
        Assert.True(BackupManager.RestoreFromBackup(file));
        Assert.Equal("mine", File.ReadAllText(file));
    }

    [Fact]
    public void CodeBlocksAndTheirFileNamesAreExtracted()
    {
        // The first block has only the language js, with its file name in the preceding prose; the
        // second names app.py after the language on the fence line.
        var reply = "Create file `hello.js`:\n```js\nconsole.log(1);\n```\nand\n```python app.py\nprint(2)\n```\n";

        var blocks = MarkdownCodeExtractor.ExtractCodeBlocks(reply);

        Assert.Equal(2, blocks.Count);
        Assert.Equal(("js", "console.log(1);\n"), (blocks[0].Language, blocks[0].Content));
        Assert.Null(blocks[0].FileName);
        // The name is recovered from the backticked hello.js in the text before the block.
        Assert.Equal("hello.js", MarkdownCodeExtractor.InferFileNameFromContext(reply, blocks[0]));
        Assert.Equal("app.py", blocks[1].FileName);
        Assert.True(MarkdownCodeExtractor.ShouldWriteToFile(blocks[1], reply));
    }

    [Fact]
    public async Task InteractionIsLoggedToHistoryFile()
    {
        using var dir = new TempDir();
        var history = new HistoryManager(dir.Path, dir.File("FullConversationHistory.md"), dir.File("FullConversationSummary.md"));

        await history.LogInteractionAsync("build it", "done", toolCalls: "write_file");

        var text = await history.GetAllHistoryAsync();
        // Line endings are normalised so the check holds whatever newline the history file was
        // written with.
        Assert.Contains("### User\nbuild it", text.ReplaceLineEndings("\n"));
        Assert.Contains("### Tool Invocations\nwrite_file", text.ReplaceLineEndings("\n"));
        Assert.Contains("### Syvanix\ndone", text.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void InputHistoryEntriesAreAppendedAndLoaded()
    {
        using var dir = new TempDir();
        var inputs = new InputHistoryManager(dir.Path, "InputHistory.txt");
        Assert.Empty(inputs.LoadHistory());

        inputs.AppendEntry("first");
        inputs.AppendEntry("second");

        Assert.Equal(["first", "second"], new InputHistoryManager(dir.Path, "InputHistory.txt").LoadHistory());
    }
}
