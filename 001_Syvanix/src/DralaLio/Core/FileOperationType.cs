namespace DralaLio.Core
{
    /// <summary>
    /// Operation types for file operations.
    /// </summary>
    public enum FileOperationType
    {
        Create,
        Edit,
        Write,
        Append,
        Delete
    }
}
