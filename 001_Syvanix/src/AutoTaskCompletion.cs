using System.Text.RegularExpressions;

namespace Syvanix;

/// <summary>
/// Detects the work a model actually did on a task item: takes a snapshot of the files in the working
/// directory when created, and after the model's turn lists the files created, changed or deleted since.
/// Folders whose names start with "." (.syvanix with Tasks.json, .git, …) are not watched.
/// </summary>
public class AutoTaskCompletion
{
    // A file name with an extension, e.g. "index.html"
    private static readonly Regex FileNamePattern = new(@"\b[\w-]+\.[A-Za-z][A-Za-z0-9]{0,4}\b");

    private readonly string _workingDirectory;
    private readonly Dictionary<string, (DateTime LastWriteTimeUtc, long Length)> _snapshot;

    public AutoTaskCompletion(string workingDirectory)
    {
        _workingDirectory = workingDirectory;
        _snapshot = TakeSnapshot();
    }

    /// <summary>
    /// Lists the files (relative to the working directory) created, changed or deleted since the snapshot.
    /// </summary>
    public List<string> DetectChangedFiles()
    {
        var current = TakeSnapshot();
        return current.Where(file => !_snapshot.TryGetValue(file.Key, out var before) || before != file.Value)
            .Select(file => file.Key)
            .Concat(_snapshot.Keys.Where(path => !current.ContainsKey(path)))
            .ToList();
    }

    /// <summary>
    /// Whether the changed files show the item done: an item that names files is done when one of them
    /// changed; an item that names none is done when any file changed.
    /// </summary>
    public bool ShouldAutoComplete(TaskItem item, List<string> changedFiles)
    {
        if (changedFiles.Count == 0)
        {
            return false;
        }

        return changedFiles.Any(file => item.Description.Contains(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
            || !FileNamePattern.IsMatch(item.Description);
    }

    private Dictionary<string, (DateTime LastWriteTimeUtc, long Length)> TakeSnapshot()
    {
        var snapshot = new Dictionary<string, (DateTime, long)>();
        if (!Directory.Exists(_workingDirectory))
        {
            return snapshot;
        }

        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (var file in new DirectoryInfo(_workingDirectory).EnumerateFiles("*", options))
        {
            var relativePath = Path.GetRelativePath(_workingDirectory, file.FullName);
            if (!relativePath.Split(Path.DirectorySeparatorChar)[..^1].Any(folder => folder.StartsWith('.')))
            {
                snapshot[relativePath] = (file.LastWriteTimeUtc, file.Length);
            }
        }
        return snapshot;
    }
}
