/*
 * One file in the assets panel, with what MainViewModel knew when it found it: size, creation
 * time, and the task and mode current at the time.
 */
using System.IO;

namespace DralaLio.ViewModels;

/// <summary>
/// A file of the working folder shown in the assets panel.
/// </summary>
public class AssetViewModel
{
    public AssetViewModel(string filePath, AssetCategory category, DateTime creationTime, long length, string? taskId, string mode)
    {
        FilePath = filePath;
        Category = category;
        CreationTime = creationTime;
        Length = length;
        TaskId = taskId;
        Mode = mode;
    }

    public string FilePath { get; }
    public AssetCategory Category { get; }
    public DateTime CreationTime { get; }
    /// <summary>
    /// Size in bytes when the file was found.
    /// </summary>
    public long Length { get; }
    public string? TaskId { get; }
    public string Mode { get; }

    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// The extension including its dot, e.g. ".md"; empty when the name has none.
    /// </summary>
    public string FileExtension => Path.GetExtension(FilePath);

    /// <summary>
    /// Size for display: "512 B", "1.5 KB", "2.3 MB", "1.1 GB".
    /// </summary>
    public string FormattedSize => Length switch
    {
        < 1024 => $"{Length} B",
        < 1024 * 1024 => $"{Length / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024 => $"{Length / (1024.0 * 1024):0.#} MB",
        _ => $"{Length / (1024.0 * 1024 * 1024):0.#} GB"
    };
}
