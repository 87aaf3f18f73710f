/*
 * Change kinds that the editor panel turns into colored badges and status text.
 */
namespace DralaLio.Core;

/// <summary>
/// Type of file change operation for display purposes.
/// </summary>
public enum FileChangeDisplayType
{
    None,
    Created,
    Modified,
    Deleted
}
