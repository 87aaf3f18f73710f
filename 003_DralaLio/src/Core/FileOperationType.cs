namespace DralaLio.Core;

/// <summary>
/// Types of file operations that can be performed by the agent.
/// </summary>
public enum FileOperationType
{
    /// <summary>
    /// Create a new file (fails if file exists).
    /// </summary>
    Create,

    /// <summary>
    /// Replace first occurrence of old_string with new_string in existing file.
    /// </summary>
    Edit,

    /// <summary>
    /// Overwrite entire file content (creates if not exists).
    /// </summary>
    Write,

    /// <summary>
    /// Append content to end of existing file.
    /// </summary>
    Append,

    /// <summary>
    /// Delete the specified file.
    /// </summary>
    Delete
}
