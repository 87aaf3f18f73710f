/*
 * One suggestion in InputPanel's completion popup: a tool name after "/" or a context kind after "@".
 */
namespace DralaLio.UI.Controls;

/// <summary>
/// A completion suggestion; ToolName is the text inserted, Description the line shown under it.
/// </summary>
public class AutocompleteItem
{
    public string ToolName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
