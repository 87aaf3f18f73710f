using System.Text;
using System.Text.Json.Serialization;
using Serilog;

namespace Syvanix;

/// <summary>
/// Kinds of context entry, kept by name in Context.json.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ContextCategory>))]
public enum ContextCategory
{
    General,
    ConversationSummary,
    TaskProgress,
    Specification
}

/// <summary>
/// One piece of remembered context: its content, category, tags, importance (0-10) and whether it is resolved.
/// </summary>
public class ContextEntry
{
    public string Id { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public ContextCategory Category { get; set; }
    public List<string> Tags { get; set; } = [];
    public int Importance { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsResolved { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
}

/// <summary>
/// Keeps the context entries the assistant remembers. Entries persist in Context.json and are written
/// readable to Context.md; the unresolved ones go into the system prompt.
/// </summary>
public class ContextManager
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _contextJsonPath;
    private readonly string _contextMdPath;
    private readonly List<ContextEntry> _entries = [];

    /// <summary>
    /// The number of stored entries.
    /// </summary>
    public int Count => _entries.Count;

    public ContextManager(string contextJsonPath, string contextMdPath)
    {
        _contextJsonPath = contextJsonPath;
        _contextMdPath = contextMdPath;
        _entries.AddRange(JsonStateFile.Load<List<ContextEntry>>(_contextJsonPath) ?? []);
        Log.Information("Loaded {Count} context entries from {Path}", _entries.Count, _contextJsonPath);
    }

    /// <summary>
    /// Adds an entry and returns a confirmation whose part after ':' is the new entry's id.
    /// </summary>
    public async Task<string> AddContextAsync(string content, ContextCategory category, List<string>? tags, int importance,
        Dictionary<string, string>? metadata = null)
    {
        ContextEntry entry = new()
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Content = content,
            Category = category,
            Tags = tags ?? [],
            Importance = importance,
            CreatedAt = DateTime.UtcNow,
            Metadata = metadata ?? []
        };
        await UpdateAsync(() => _entries.Add(entry));
        Log.Information("Added context entry {Id} ({Category})", entry.Id, category);
        return $"✓ Context entry added with ID: {entry.Id}";
    }

    /// <summary>
    /// Deletes the entry with the given id.
    /// </summary>
    public Task DeleteContextAsync(string id) => UpdateAsync(() => _entries.RemoveAll(e => e.Id == id));

    /// <summary>
    /// Marks the entry with the given id as resolved, which keeps it out of the system prompt.
    /// </summary>
    public Task MarkAsResolvedAsync(string id) => UpdateAsync(() => _entries.FindAll(e => e.Id == id).ForEach(e => e.IsResolved = true));

    /// <summary>
    /// A snapshot of all entries.
    /// </summary>
    public async Task<List<ContextEntry>> GetEntriesAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            return _entries.ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The unresolved entries, most important first, as text for the system prompt.
    /// </summary>
    public string GetContextForSystemPrompt()
    {
        _lock.Wait();
        try
        {
            List<ContextEntry> open = _entries.Where(e => !e.IsResolved).OrderByDescending(e => e.Importance).ToList();
            return open.Count == 0 ? "No context entries available." : Format("# CONTEXT ENTRIES", open);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task UpdateAsync(Action change)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            change();
            await JsonStateFile.SaveAsync(_contextJsonPath, _entries).ConfigureAwait(false);
            await File.WriteAllTextAsync(_contextMdPath, Format("# Context", _entries)).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static string Format(string heading, IEnumerable<ContextEntry> entries)
    {
        StringBuilder text = new();
        text.AppendLine(heading);
        foreach (ContextEntry entry in entries)
        {
            text.AppendLine();
            text.AppendLine($"## [{entry.Category}] {entry.Id} (importance {entry.Importance}{(entry.IsResolved ? ", resolved" : "")}, {entry.CreatedAt:yyyy-MM-dd HH:mm} UTC)");
            if (entry.Tags.Count > 0)
            {
                text.AppendLine($"Tags: {string.Join(", ", entry.Tags)}");
            }
            text.AppendLine(entry.Content.Trim());
        }
        return text.ToString();
    }
}
