namespace DralaLio.ViewModels;

/// <summary>
/// Represents the category type for organizing agent context documents.
/// </summary>
public enum AssetCategory
{
    /// <summary>
    /// Markdown (.md) and text (.txt) documents.
    /// </summary>
    Documentation,
    
    /// <summary>
    /// C# (.cs) source files.
    /// </summary>
    SourceCode,
    
    /// <summary>
    /// JSON, YAML, and other configuration files.
    /// </summary>
    Configuration,
    
    /// <summary>
    /// CSV, XML, and other data files.
    /// </summary>
    Data,
    
    /// <summary>
    /// Miscellaneous files not fitting other categories.
    /// </summary>
    Other
}
