/*
 * Keeps a markdown conversation log and a separately stored summary on disk. The constructor reads
 * any existing summary into memory. LogInteractionAsync appends one section per exchange to the
 * history file, and UpdateSummaryAsync replaces both the cached summary and its file. Every method
 * catches and logs its own exceptions; the two readers return an "Error:" string instead.
 */
using System.Text;
using Serilog;

namespace Syvanix;

/// <summary>
/// Manages conversation history and summaries
/// </summary>
public class HistoryManager
{
    /// <summary>
    /// Empty until a summary file is loaded or UpdateSummaryAsync runs; ConversationSummary exposes
    /// this cached copy, not the file.
    /// </summary>
    private string _conversationSummary = string.Empty;
    private readonly string _historyPath;
    private readonly string _summaryPath;
    private readonly string _workingDirectory;

    public HistoryManager(string workingDirectory, string historyPath, string summaryPath)
    {
        _workingDirectory = workingDirectory;
        _historyPath = historyPath;
        _summaryPath = summaryPath;
        LoadSummary();
    }

    public string ConversationSummary => _conversationSummary;
    public bool ManualUpdateInvoked { get; set; } = false;

    private void LoadSummary()
    {
        try
        {
            if (File.Exists(_summaryPath))
            {
                _conversationSummary = File.ReadAllText(_summaryPath);
                Log.Information("Loaded conversation summary from {SummaryPath}", _summaryPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load conversation summary");
        }
    }

    public async Task LogInteractionAsync(
        string userPrompt,
        string llmResponse,
        string toolCalls = "",
        string toolResults = "")
    {
        try
        {
            var entry = new StringBuilder();
            // Timestamps use local time. Tool sections appear only for non-empty strings, so a
            // plain exchange yields the User and Syvanix headings followed by a --- separator.
            entry.AppendLine($"## Interaction - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            entry.AppendLine();
            entry.AppendLine("### User");
            entry.AppendLine(userPrompt);
            entry.AppendLine();

            if (!string.IsNullOrEmpty(toolCalls))
            {
                entry.AppendLine("### Tool Invocations");
                entry.AppendLine(toolCalls);
                entry.AppendLine();
            }

            if (!string.IsNullOrEmpty(toolResults))
            {
                entry.AppendLine("### Tool Results");
                entry.AppendLine(toolResults);
                entry.AppendLine();
            }

            entry.AppendLine("### Syvanix");
            entry.AppendLine(llmResponse);
            entry.AppendLine();
            entry.AppendLine("---");
            entry.AppendLine();

            // AppendAllTextAsync creates the file when it is absent, so the first interaction
            // starts the log.
            await File.AppendAllTextAsync(_historyPath, entry.ToString());
            Log.Information("Logged interaction to {HistoryPath}", _historyPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to log interaction to history");
        }
    }

    public async Task UpdateSummaryAsync(string newSummary)
    {
        try
        {
            // The cache is set before the write, so if the write fails ConversationSummary already
            // holds the new text while the file keeps the old one.
            _conversationSummary = newSummary;
            await File.WriteAllTextAsync(_summaryPath, newSummary);
            Log.Information("Updated conversation summary at {SummaryPath}", _summaryPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update conversation summary");
        }
    }

    public async Task<string> GetAllHistoryAsync()
    {
        try
        {
            if (File.Exists(_historyPath))
            {
                return await File.ReadAllTextAsync(_historyPath);
            }
            return "No history found.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read conversation history");
            return $"Error: {ex.Message}";
        }
    }

    public async Task<string> GetSummaryAsync()
    {
        try
        {
            if (File.Exists(_summaryPath))
            {
                // Rereads the file instead of returning the cached summary, so the result reflects
                // disk contents.
                return await File.ReadAllTextAsync(_summaryPath);
            }
            return "No summary found.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read conversation summary");
            return $"Error: {ex.Message}";
        }
    }
}
