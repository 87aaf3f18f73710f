/*
 * Holds the result of analysing a user prompt before acting on it: whether to ask for
 * clarification, confidence, task type and an enriched prompt, defaulting to code_files output and
 * code mode.
 */
namespace Syvanix;

/// <summary>
/// Result from pre-analysis of the user input prompt
/// </summary>
public class InputAnalysisResult
{
    public bool NeedsClarification { get; set; }
    public int ConfidenceLevel { get; set; }
    public TaskType TaskType { get; set; }
    public string Understanding { get; set; } = string.Empty;
    public string[] Assumptions { get; set; } = Array.Empty<string>();
    public string[] HelpfulQuestions { get; set; } = Array.Empty<string>();
    public string EnrichedPrompt { get; set; } = string.Empty;
    public string OutputFormat { get; set; } = "code_files";
    public string SuggestedMode { get; set; } = "code";
}
