namespace Syvanix;

/// <summary>
/// One finding recorded during research: a claim, where it came from and how far it can be trusted.
/// Research notes are kept per task as a JSON array (see <see cref="ResearchNoteHelper"/>), with the
/// property names as written here.
/// </summary>
public class ResearchNote
{
    public string Id { get; set; } = string.Empty;
    public string Claim { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string SourceAuthor { get; set; } = string.Empty;
    public string SourceDate { get; set; } = string.Empty;

    /// <summary>"confirmed", "single-source", "disputed" or "speculative".</summary>
    public string Confidence { get; set; } = string.Empty;

    /// <summary>technical, market, timeline, opinion, data, comparison, risk or background.</summary>
    public string Category { get; set; } = string.Empty;

    public string Quote { get; set; } = string.Empty;
    public int RelevanceScore { get; set; }
    public string RecordedAt { get; set; } = string.Empty;
}
