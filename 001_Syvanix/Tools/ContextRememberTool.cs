/*
 * Validates content and parses the category by name, defaulting to General. It turns tags given as
 * a comma-separated string or as an array into a list, and reads importance with a default of 5.
 * All four values then go to ContextManager.AddContextAsync, whose returned string becomes this
 * tool's result unchanged. Any validation failure returns an "ERROR:" text before anything is
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Stores a context entry (a fact, decision, failure or user feedback) that goes into the system prompt
/// until it is resolved.
/// </summary>
public class ContextRememberTool : ISyvanixTool
{
    public string Name => "context_remember";

    public string Description => "Remembers a piece of context (facts, decisions, failures, user feedback) across interactions; it is shown in the system prompt.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["content"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "What to remember" },
            ["category"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = Enum.GetNames<ContextCategory>(), ["description"] = "Kind of entry (default General)" },
            ["tags"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" }, ["description"] = "Tags to recall the entry by" },
            ["importance"] = new Dictionary<string, object> { ["type"] = "integer", ["description"] = "0-10, higher comes first (default 5)" }
        },
        ["required"] = new[] { "content" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var content = parameters.GetValueOrDefault("content")?.ToString();
        if (string.IsNullOrWhiteSpace(content))
            return "ERROR: content is required";
        // When category is absent, the name of General is used, so the parse below always has text
        // to work on.
        var categoryName = parameters.GetValueOrDefault("category")?.ToString() ?? nameof(ContextCategory.General);
        // Matching ignores case, so a lowercase member name is accepted. An unknown name returns
        // an error that lists every valid name.
        if (!Enum.TryParse(categoryName, ignoreCase: true, out ContextCategory category))
            return $"ERROR: Unknown category '{categoryName}'. Known: {string.Join(", ", Enum.GetNames<ContextCategory>())}";
        // Example: "db, api,," splits into ["db", "api"], because empty parts are dropped and each
        // part is trimmed. Array items are converted with ToString. An absent value or any other
        // type gives null tags, and that null is passed on.
        var tags = parameters.GetValueOrDefault("tags") switch
        {
            string text => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            IEnumerable<object> list => list.Select(tag => tag.ToString()).ToList(),
            _ => null
        };
        // Any text that parses as an integer is passed on as it is. A missing value, or one that
        // does not parse such as "high" or "7.5", gives 5.
        var importance = int.TryParse(parameters.GetValueOrDefault("importance")?.ToString(), out var value) ? value : 5;

        return await GlobalRegistry.ContextManager.AddContextAsync(content, category, tags, importance);
    }
}
