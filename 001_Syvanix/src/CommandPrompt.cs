namespace Syvanix;

/// <summary>
/// Answers a command that waits for input: gets the command, the prompt text (the output's last line), the
/// command's whole output so far and the answers the prompt offers (e.g. "y", "n" from "[y/n]"); returns the
/// line to type, or null to close the command's input.
/// </summary>
public delegate string? CommandPromptHandler(string command, string promptText, string fullOutput, string[] suggestedResponses);

/// <summary>
/// The hook through which execute_command asks the program to answer an interactive prompt of a running
/// command. The core does not reference WPF: the program sets <see cref="Handler"/> (it opens CommandPromptDialog).
/// </summary>
public static class CommandPrompt
{
    /// <summary>
    /// Called on the tool's thread, not the UI thread. Null (the default): commands get no input, as before.
    /// </summary>
    public static CommandPromptHandler? Handler { get; set; }
}
