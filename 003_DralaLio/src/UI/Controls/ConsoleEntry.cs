/*
 * One shell command the assistant ran, as MainViewModel records it in ConsoleEntries.
 */
namespace DralaLio.UI.Controls;

/// <summary>
/// A command run by the execute_command tool, with where it ran, what it printed and whether it succeeded.
/// </summary>
public class ConsoleEntry
{
    public string Command { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string Output { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// True or false when the output states an exit code or status; null when it does not tell.
    /// </summary>
    public bool? IsSuccess { get; set; }
}
