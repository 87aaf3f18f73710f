/*
 * One file change for the code editor panel to show: the file, what happened to it, its content
 * after the change and when it happened.
 */
namespace DralaLio.Core;

/// <summary>
/// A file change shown by CodeEditorPanel.DisplayFileChange.
/// </summary>
/// <param name="FilePath">Path of the changed file, as the change's source gave it.</param>
/// <param name="ChangeType">Created, modified or deleted; None shows the content without a badge.</param>
/// <param name="Content">The file's text after the change, or null when there is none (as after a delete).</param>
/// <param name="Timestamp">When the change happened.</param>
public record FileChangeEvent(string FilePath, FileChangeDisplayType ChangeType, string? Content, DateTime Timestamp);
