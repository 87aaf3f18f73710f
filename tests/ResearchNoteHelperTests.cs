/*
 * Checks that research notes are read from a JSON array file on disk, and that a path with no file
 * behind it yields an empty sequence instead of an error. The first note fills every field, while
 * the second gives only an id and a claim, so it shows what absent fields come back as. The
 * temporary directory is deleted even when an assertion fails.
 */
using Syvanix;

public class ResearchNoteHelperTests
{
    [Fact]
    public async Task LoadNotesAsync_ReadsNotesFile_AndNoneWhenMissing()
    {
        var dir = Directory.CreateTempSubdirectory("research").FullName;
        try
        {
            var path = Path.Combine(dir, "RESEARCH_NOTES_t1.json");
            // The file has not been written yet, so this call takes the missing-file path.
            Assert.Empty(await ResearchNoteHelper.LoadNotesAsync(path));

            File.WriteAllText(path, """
                [{"Id":"n1","Claim":"Stacking needs aligned frames","SourceUrl":"https://example.org/a","SourceName":"Guide",
                  "Confidence":"confirmed","Category":"technical","Quote":"align first","RelevanceScore":5,"RecordedAt":"2025-01-02T03:04:05Z"},
                 {"Id":"n2","Claim":"Second"}]
                """);
            var notes = (await ResearchNoteHelper.LoadNotesAsync(path)).ToList();

            Assert.Equal(["n1", "n2"], notes.Select(n => n.Id));
            Assert.Equal(("confirmed", "technical", 5, "https://example.org/a"),
                (notes[0].Confidence, notes[0].Category, notes[0].RelevanceScore, notes[0].SourceUrl));
            // The second note has no Quote key, and it reads as an empty string rather than null.
            Assert.Equal("", notes[1].Quote);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
