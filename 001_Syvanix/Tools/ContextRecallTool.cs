/*
 * Loads every entry from GlobalRegistry.ContextManager and keeps those whose content or any tag
 * contains the query, ignoring case. It sorts the matches by importance, highest first, and
 * renders each one as a single bulleted line. If nothing matches, it returns a message instead of
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Recalls the stored context entries whose content or tags match a query, most important first.
/// </summary>
public class ContextRecallTool : ISyvanixTool
{
    public string Name => "context_recall";

    public string Description => "Recalls remembered context entries whose content or tags contain the query (all entries without a query).";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["query"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Text or tag to look for" }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // A missing query becomes the empty string, and every string contains it, so every entry
        // matches through its content.
        var query = parameters.GetValueOrDefault("query")?.ToString() ?? "";
        var entries = (await GlobalRegistry.ContextManager.GetEntriesAsync())
            .Where(entry => entry.Content.Contains(query, StringComparison.OrdinalIgnoreCase)
                || entry.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(entry => entry.Importance)
            .ToList();
        if (entries.Count == 0)
            return $"No context entries match '{query}'.";

        // Example line: "- [Decision] abc (importance 7, resolved, tags: db, api): Use SQLite".
        // The resolved marker and the tags part are left out when they do not apply.
        return string.Join("\n", entries.Select(entry =>
            $"- [{entry.Category}] {entry.Id} (importance {entry.Importance}{(entry.IsResolved ? ", resolved" : "")}" +
            $"{(entry.Tags.Count > 0 ? ", tags: " + string.Join(", ", entry.Tags) : "")}): {entry.Content}"));
    }
}
