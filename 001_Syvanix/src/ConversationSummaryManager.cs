/*
 * Collects chat messages and tool activity in memory and turns them into Markdown reports stored
 * through a ContextManager, so that each report type keeps one entry that is replaced each time it
 * is regenerated. Callers add records through RecordMessage and RecordToolActivity, then call
 * GenerateConversationSummaryAsync or GenerateTaskProgressAsync. These build Markdown from the
 * full record lists, delete the previous entry by its stored ID and add the new one. The ID parsed
 * from each add result is kept in a field so the next run knows what to delete.
 * CheckAndLoadExistingSummaryAsync and GenerateInitialContextAsync seed the conversation entry at
 * startup, and one semaphore guards the shared lists and IDs during record and generate calls.
 */
using System.Text;
using Serilog;

namespace Syvanix
{
    /// <summary>
    /// Automatically generates conversation summaries and tool activity reports.
    /// Maintains a continuous rolling conversation history in separate context items
    /// that are replaced each time a new summary or report is generated.
    /// Imports an existing FullConversationSummary.md if it exists.
    /// </summary>
    public class ConversationSummaryManager
    {
        /// <summary>
        /// Store for every entry this class adds or deletes; each add returns a string that the
        /// code splits on its first colon to get the entry ID.
        /// </summary>
        private readonly ContextManager _contextManager;
        /// <summary>
        /// Base directory where the .syvanix folder is looked up; it defaults to "." and is used
        /// only by CheckAndLoadExistingSummaryAsync.
        /// </summary>
        private readonly string _workingDirectory;
        /// <summary>
        /// Single-permit semaphore guarding both lists and the IDs. The record methods take it
        /// synchronously, so they block while a Generate method holds it across its awaits on the
        /// context store.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Messages in arrival order; First and Last supply the reported time range. The shown code
        /// only adds to this list, so each summary covers every message recorded since
        /// construction.
        /// </summary>
        private readonly List<ChatMessageSnapshot> _unsavedMessages = new();
        /// <summary>
        /// Tool activity in arrival order, read by GenerateTaskProgressAsync and
        /// BuildTaskProgressReport; like the message list, it only grows.
        /// </summary>
        private readonly List<ToolActivitySnapshot> _toolActivities = new();
        
        // Context item IDs for rolling updates
        private string? _conversationSummaryId;
        /// <summary>
        /// ID of the current task-progress entry. It stays null until the first progress report is
        /// stored, which makes that first run a create instead of an update.
        /// </summary>
        private string? _taskProgressId;

        // Configuration
        private const int MinMessagesForSummary = 10;
        private const int SummaryIntervalMinutes = 30;

        /// <summary>
        /// Check if .syvanix/FullConversationSummary.md exists and import it as initial context.
        /// </summary>
        public async Task CheckAndLoadExistingSummaryAsync()
        {
            // Only this one path is checked; when the file is missing the method returns without
            // adding anything and leaves the conversation ID unchanged.
            var syvanixDir = Path.Combine(_workingDirectory, ".syvanix");
            var summaryPath = Path.Combine(syvanixDir, "FullConversationSummary.md");
            
            if (File.Exists(summaryPath))
            {
                // Any failure inside, including a failed read or an add result with no colon, is
                // logged as a warning and swallowed, so startup continues without an entry.
                try
                {
                    var summaryContent = await File.ReadAllTextAsync(summaryPath);
                    // A file holding only whitespace is not imported, which leaves the ID null and
                    // lets the fallback block below create the starter entry instead.
                    if (!string.IsNullOrWhiteSpace(summaryContent))
                    {
                        // Import as initial context
                        var tags = new List<string> { "auto-generated", "conversation", "existing-history", "imported" };
                        var metadata = new Dictionary<string, string>
                        {
                            ["SourceFile"] = "FullConversationHistory.md",
                            ["ImportedAt"] = DateTime.UtcNow.ToString("o")
                        };

                        // Importance 6 is the highest value this class passes; the other entries
                        // use 4 or 5.
                        var result = await _contextManager.AddContextAsync(
                            summaryContent,
                            ContextCategory.ConversationSummary,
                            tags,
                            importance: 6,
                            metadata: metadata);

                        // Store the ID so we can continue updating in rolling style
                        var idParts = result.Split(':', 2);
                        // Splitting with a limit of two keeps any later colons in the ID: a result
                        // of "prefix: abc:1" gives " abc:1", which is trimmed to "abc:1".
                        _conversationSummaryId = idParts[1].Trim();

                        Log.Information("Imported existing conversation summary from {Path}", summaryPath);
                    }

                    // If nothing was imported and no messages were tracked yet, create initial context
                    if (_conversationSummaryId == null && _unsavedMessages.Count == 0)
                    {
                        // Reached with a null ID only when the file exists but is blank, because a
                        // non-blank file either sets the ID above or throws; the block is also
                        // skipped once any message has been recorded.
                        var sb = new StringBuilder();
                        sb.AppendLine("# PROJECT CONTEXT");
                        sb.AppendLine();
                        sb.AppendLine($"Session started at: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                        sb.AppendLine();
                        sb.AppendLine("This rolling context tracks:");
                        sb.AppendLine("- What you are building/working on in this project");
                        sb.AppendLine("- Conversation summaries (messages, tool usage)");
                        sb.AppendLine("- Task progress (completed/failed tool calls)");
                        sb.AppendLine();
                        sb.AppendLine("This context will be automatically updated as you work.");
                        sb.AppendLine();
                        // This line is the only difference from the text
                        // GenerateInitialContextAsync builds.
                        sb.AppendLine("Note: No conversation messages tracked yet.");

                        var tags = new List<string> { "auto-generated", "session-start", "rolling" };
                        var metadata = new Dictionary<string, string>
                        {
                            ["SessionStart"] = DateTime.UtcNow.ToString("o"),
                            ["SessionWorkingDirectory"] = Directory.GetCurrentDirectory()
                        };

                        var result = await _contextManager.AddContextAsync(
                            sb.ToString(),
                            ContextCategory.ConversationSummary,
                            tags,
                            importance: 5,
                            metadata: metadata);

                        var idParts = result.Split(':', 2);
                        _conversationSummaryId = idParts[1].Trim();

                        Log.Information("Generated initial rolling context entry (no tracked messages yet)");
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception together with the path and returns normally, so callers
                    // cannot tell an import failure from a missing file.
                    Log.Warning(ex, "Failed to load/import conversation summary from {Path}", summaryPath);
                }
            }
        }
        
        /// <summary>
        /// Does no I/O; call CheckAndLoadExistingSummaryAsync or GenerateInitialContextAsync
        /// afterwards to seed the conversation entry.
        /// </summary>
        public ConversationSummaryManager(ContextManager contextManager, string workingDirectory = ".")
        {
            _contextManager = contextManager;
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Record a message for inclusion in the next conversation summary.
        /// </summary>
        public void RecordMessage(string type, string content, DateTime timestamp)
        {
            // Blocking Wait rather than WaitAsync, so the calling thread stalls until any Generate
            // call in progress releases the lock.
            _lock.Wait();
            try
            {
                // The timestamp comes from the caller, not the clock, so the reported time range
                // follows the values passed in and the order they arrive.
                _unsavedMessages.Add(new ChatMessageSnapshot
                {
                    Type = type,
                    Content = content,
                    Timestamp = timestamp
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Record tool activity for task progress tracking.
        /// </summary>
        public void RecordToolActivity(string toolName, string status, DateTime timestamp, string? details = null)
        {
            _lock.Wait();
            try
            {
                // Status is later compared to the exact strings "Completed" and "Failed"; any
                // other value counts toward the call total but toward neither tally.
                _toolActivities.Add(new ToolActivitySnapshot
                {
                    ToolName = toolName,
                    Status = status,
                    Timestamp = timestamp,
                    Details = details
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Generate a conversation summary from recent messages and store it in the knowledge base.
        /// This will update the existing rolling conversation summary.
        /// </summary>
        public async Task<string> GenerateConversationSummaryAsync()
        {
            // The lock is held for the whole generate cycle, including the awaited delete and add,
            // so records arriving meanwhile wait and the ID field cannot change mid-update.
            await _lock.WaitAsync();
            try
            {
                // This guard is needed because BuildConversationSummary and the TimeRange metadata
                // call First and Last, which throw on an empty list.
                if (_unsavedMessages.Count == 0)
                {
                    return "No messages to summarize.";
                }

                // Build summary content from unsaved messages
                var summaryContent = BuildConversationSummary();

                // Check if we already have a summary entry
                var isUpdate = _conversationSummaryId != null;
                // The delete runs before the add, so between the two calls the store holds no
                // conversation entry; after the add, the new ID replaces the old one.
                if (isUpdate)
                {
                    // Update existing summary
                    await _contextManager.DeleteContextAsync(_conversationSummaryId).ConfigureAwait(false);
                }

                // Create new/updated summary
                var tags = new List<string> { "auto-generated", "conversation", "rolling" };
                // Example: three messages at 09:00, 09:05 and 09:20 give MessageCount "3" and a
                // TimeRange from 09:00 to 09:20 in yyyy-MM-dd HH:mm form. Updated is added only
                // when an old entry was replaced.
                var metadata = new Dictionary<string, string>
                {
                    ["MessageCount"] = _unsavedMessages.Count.ToString(),
                    ["TimeRange"] = $"{_unsavedMessages.First().Timestamp:yyyy-MM-dd HH:mm} - {_unsavedMessages.Last().Timestamp:yyyy-MM-dd HH:mm}"
                };
                if (isUpdate)
                {
                    metadata["Updated"] = DateTime.UtcNow.ToString("o");
                }

                var result = await _contextManager.AddContextAsync(
                    summaryContent,
                    ContextCategory.ConversationSummary,
                    tags,
                    importance: 4,
                    metadata: metadata).ConfigureAwait(false);

                // Extract the ID from result
                var idParts = result.Split(':', 2);
                // Keeping the new ID is what lets the next call delete this entry rather than
                // leave a second one beside it.
                _conversationSummaryId = idParts[1].Trim();

                if (isUpdate)
                {
                    Log.Information("Updated rolling conversation summary with {Count} messages", _unsavedMessages.Count);

                    // The return text reuses the metadata strings, so the message matches what was
                    // stored.
                    return $"✓ Conversation summary updated ({metadata["MessageCount"]} messages, {metadata["TimeRange"]})";
                }

                Log.Information("Created rolling conversation summary with {Count} messages", _unsavedMessages.Count);

                return $"✓ Conversation summary created ({metadata["MessageCount"]} messages, {metadata["TimeRange"]})";
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Generate a task progress report and store it in the knowledge base.
        /// This will update the existing rolling task progress report.
        /// </summary>
        public async Task<string> GenerateTaskProgressAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Same guard as the conversation summary: the report builder and the TimeRange
                // below call First and Last.
                if (_toolActivities.Count == 0)
                {
                    return "No tool activity to track.";
                }

                var progressReport = BuildTaskProgressReport();

                // These counts are computed again inside BuildTaskProgressReport; both use exact,
                // case-sensitive status matches.
                var completed = _toolActivities.Count(a => a.Status == "Completed");
                var failed = _toolActivities.Count(a => a.Status == "Failed");

                // Check if we already have a progress entry
                var isUpdate = _taskProgressId != null;
                // Same delete-then-add replacement as the conversation summary, keyed by the
                // separate progress ID.
                if (isUpdate)
                {
                    // Update existing progress
                    await _contextManager.DeleteContextAsync(_taskProgressId).ConfigureAwait(false);
                }

                // Create new/updated progress
                var tags = new List<string> { "auto-generated", "task-progress", "rolling" };
                // Example: five calls with statuses Completed, Completed, Failed, Running and
                // Completed give ToolCallCount 5, Completed 3 and Failed 1; the Running call
                // appears in the total only.
                var metadata = new Dictionary<string, string>
                {
                    ["ToolCallCount"] = _toolActivities.Count.ToString(),
                    ["Completed"] = completed.ToString(),
                    ["Failed"] = failed.ToString(),
                    ["TimeRange"] = $"{_toolActivities.First().Timestamp:yyyy-MM-dd HH:mm} - {_toolActivities.Last().Timestamp:yyyy-MM-dd HH:mm}"
                };
                if (isUpdate)
                {
                    metadata["Updated"] = DateTime.UtcNow.ToString("o");
                }

                var result = await _contextManager.AddContextAsync(
                    progressReport,
                    ContextCategory.TaskProgress,
                    tags,
                    importance: 5,
                    metadata: metadata).ConfigureAwait(false);

                // Extract the ID from result
                var idParts = result.Split(':', 2);
                _taskProgressId = idParts[1].Trim();

                if (isUpdate)
                {
                    // ToolCallCount is logged from the metadata string rather than from the list
                    // count.
                    Log.Information("Updated rolling task progress report with {Count} tool calls (completed: {Completed}, failed: {Failed})", metadata["ToolCallCount"], completed, failed);

                    return $"✓ Task progress updated ({completed} completed, {failed} failed)";
                }

                Log.Information("Created rolling task progress report with {Count} tool calls (completed: {Completed}, failed: {Failed})", metadata["ToolCallCount"], completed, failed);

                return $"✓ Task progress created ({completed} completed, {failed} failed)";
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Generate initial context entry at session start.
        /// Creates the first entries when the application starts.
        /// </summary>
        public async Task<string> GenerateInitialContextAsync()
        {
            // Takes no lock and does not look at the existing ID; it adds a fresh entry and points
            // _conversationSummaryId at it, so the next conversation summary deletes this entry.
            var sb = new StringBuilder();
            sb.AppendLine("# PROJECT CONTEXT");
            sb.AppendLine();
            sb.AppendLine($"Session started at: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine();
            sb.AppendLine("This rolling context tracks:");
            sb.AppendLine("- What you are building/working on in this project");
            sb.AppendLine("- Conversation summaries (messages, tool usage)");
            sb.AppendLine("- Task progress (completed/failed tool calls)");
            sb.AppendLine();
            sb.AppendLine("This context will be automatically updated as you work.");
            sb.AppendLine();

            var tags = new List<string> { "auto-generated", "session-start", "rolling" };
            // SessionWorkingDirectory is the process's current directory, which may differ from
            // the workingDirectory given to the constructor.
            var metadata = new Dictionary<string, string>
            {
                ["SessionStart"] = DateTime.UtcNow.ToString("o"),
                ["SessionWorkingDirectory"] = Directory.GetCurrentDirectory()
            };

            var result = await _contextManager.AddContextAsync(
                sb.ToString(),
                ContextCategory.ConversationSummary,
                tags,
                importance: 5,
                metadata: metadata);

            // Extract the ID from result
            var idParts = result.Split(':', 2);
            _conversationSummaryId = idParts[1].Trim();

            Log.Information("Generated initial rolling context entry");

            return "✓ Project context initialized";
        }

        /// <summary>
        /// Build a conversation summary from unsaved messages.
        /// </summary>
        private string BuildConversationSummary()
        {
            // The caller must ensure the message list is non-empty, because First and Last are
            // read unconditionally.
            var sb = new StringBuilder();
            
            sb.AppendLine("# CONVERSATION SUMMARY");
            sb.AppendLine();
            sb.AppendLine($"**Time Range:** {_unsavedMessages.First().Timestamp:yyyy-MM-dd HH:mm} - {_unsavedMessages.Last().Timestamp:yyyy-MM-dd HH:mm}");
            sb.AppendLine($"**Messages:** {_unsavedMessages.Count}");
            sb.AppendLine();

            // Group by message type
            var userMessages = _unsavedMessages.Where(m => m.Type == "User").ToList();
            // Type matching is exact and case-sensitive; messages of any other type count toward
            // the total above but appear in no section.
            var assistantMessages = _unsavedMessages.Where(m => m.Type == "Assistant").ToList();
            var toolMessages = _unsavedMessages.Where(m => m.Type == "ToolCall" || m.Type == "ToolResult").ToList();

            if (userMessages.Count > 0)
            {
                sb.AppendLine("## User Actions");
                sb.AppendLine();
                // Only the first three in recording order are shown, each cut to 100 characters,
                // and the rest are counted: five user messages give three lines plus "... and 2
                // more user actions".
                foreach (var msg in userMessages.Take(3))
                {
                    sb.AppendLine($"- {Truncate(msg.Content, 100)}");
                }
                if (userMessages.Count > 3)
                {
                    sb.AppendLine($"- ... and {userMessages.Count - 3} more user actions");
                }
                sb.AppendLine();
            }

            if (assistantMessages.Count > 0)
            {
                sb.AppendLine("## Assistant Responses");
                sb.AppendLine();
                foreach (var msg in assistantMessages.Take(3))
                {
                    sb.AppendLine($"- {Truncate(msg.Content, 100)}");
                }
                if (assistantMessages.Count > 3)
                {
                    sb.AppendLine($"- ... and {assistantMessages.Count - 3} more responses");
                }
                sb.AppendLine();
            }

            if (toolMessages.Count > 0)
            {
                sb.AppendLine("## Tools Used");
                sb.AppendLine();
                // Distinct names keep first-seen order, so ToolCall and ToolResult messages that
                // parse to the same name yield one line.
                var toolNames = toolMessages
                    .Select(m => ExtractToolName(m.Content))
                    .Distinct()
                    .ToList();
                
                foreach (var toolName in toolNames)
                {
                    sb.AppendLine($"- {toolName}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("*This summary was automatically generated from the recent conversation.*");

            return sb.ToString();
        }

        /// <summary>
        /// Build a task progress report from tool activities.
        /// </summary>
        private string BuildTaskProgressReport()
        {
            // Same precondition as the conversation builder: the activity list must be non-empty
            // before First and Last are read.
            var sb = new StringBuilder();
            
            sb.AppendLine("# TASK PROGRESS");
            sb.AppendLine();
            sb.AppendLine($"**Time Range:** {_toolActivities.First().Timestamp:yyyy-MM-dd HH:mm} - {_toolActivities.Last().Timestamp:yyyy-MM-dd HH:mm}");
            sb.AppendLine($"**Tool Calls:** {_toolActivities.Count}");
            sb.AppendLine();

            // Summary statistics
            var completed = _toolActivities.Count(a => a.Status == "Completed");
            var failed = _toolActivities.Count(a => a.Status == "Failed");

            sb.AppendLine("## Summary");
            sb.AppendLine();
            sb.AppendLine($"- ✅ Completed: {completed}");
            sb.AppendLine($"- ❌ Failed: {failed}");
            sb.AppendLine();

            // Group by tool
            var toolGroups = _toolActivities
                .GroupBy(a => a.ToolName)
                .OrderByDescending(g => g.Count())
                .ToList();

            // Always true here, because the only caller returns early on an empty list. Groups are
            // sorted most-used first, and ties keep first-seen order.
            if (toolGroups.Count > 0)
            {
                sb.AppendLine("## Tools Used");
                sb.AppendLine();
                
                // MinMessagesForSummary (10) is reused here as the cap on listed tools, so an
                // eleventh distinct tool is left out of this section but still counted in the
                // totals above.
                foreach (var group in toolGroups.Take(MinMessagesForSummary))
                {
                    var groupCompleted = group.Count(a => a.Status == "Completed");
                    var groupFailed = group.Count(a => a.Status == "Failed");
                    
                    sb.AppendLine($"- **{group.Key}**: {group.Count()} calls (completed: {groupCompleted}, failed: {groupFailed})");
                }
                sb.AppendLine();
            }

            // Recent failures
            var failures = _toolActivities.Where(a => a.Status == "Failed").ToList();
            // Failures are listed in recording order, so the first five are shown; for example,
            // seven failures give five lines plus "... and 2 more issues".
            if (failures.Count > 0)
            {
                sb.AppendLine("## Issues Encountered");
                sb.AppendLine();
                
                foreach (var failure in failures.Take(5))
                {
                    // Null Details, the default when RecordToolActivity gets no details, prints a
                    // fixed placeholder.
                    sb.AppendLine($"- **{failure.ToolName}**: {failure.Details ?? "No details available"}");
                }
                
                if (failures.Count > 5)
                {
                    sb.AppendLine($"- ... and {failures.Count - 5} more issues");
                }
                sb.AppendLine();
            }

            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("*This progress report was automatically generated from tool activity.*");

            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Longer text is cut to maxLength - 3
        /// characters plus "...", so 150 characters with maxLength 100 become 97 characters plus
        /// the ellipsis, exactly 100.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength - 3) + "...";
        }

        private static string ExtractToolName(string content)
        {
            // The name is the text between the first "Tool Call: " marker and the next newline,
            // capped at 50 characters: "Tool Call: read_file\nargs" gives "read_file".
            if (content.Contains("Tool Call: "))
            {
                var start = content.IndexOf("Tool Call: ") + "Tool Call: ".Length;
                var end = content.IndexOf('\n', start);
                // IndexOf returns -1 when no newline follows, and end equals start when the
                // newline comes right after the marker; both cases fall through to the fallback.
                if (end > 0 && end > start)
                {
                    return content.Substring(start, Math.Min(end - start, 50));
                }
            }
            // Fallback for content without the marker or without a usable newline: every marker
            // occurrence is removed, whitespace is trimmed and the rest is truncated to 50
            // characters behind a fixed prefix.
            return "#F: " + Truncate(content.Replace("Tool Call: ", "").Trim(), 50);
        }
    }

    /// <summary>
    /// Internal representation of a captured chat message.
    /// </summary>
    internal class ChatMessageSnapshot
    {
        /// <summary>
        /// The defaults keep Type and Content non-null; RecordMessage sets all three properties,
        /// including Timestamp.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Internal representation of a captured tool activity.
    /// </summary>
    internal class ToolActivitySnapshot
    {
        /// <summary>
        /// Status holds free text matched against "Completed" and "Failed" by the report builders;
        /// Details stays null unless a caller supplies it.
        /// </summary>
        public string ToolName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string? Details { get; set; }
    }
}
