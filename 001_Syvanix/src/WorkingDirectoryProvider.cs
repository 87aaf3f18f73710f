using System.IO;

namespace Syvanix;

/// <summary>
/// Default implementation of IWorkingDirectoryProvider
/// </summary>
public class WorkingDirectoryProvider : IWorkingDirectoryProvider
{
    public string WorkingDirectory { get; }

    public WorkingDirectoryProvider(string workingDirectory)
    {
        WorkingDirectory = Path.GetFullPath(workingDirectory);
    }
}

/// <summary>
/// Provider that reads from environment variables for shell integration use case
/// </summary>
public class DefaultWorkingDirectoryProvider : IWorkingDirectoryProvider
{
    public string WorkingDirectory =>
        Environment.GetEnvironmentVariable("SYVANIX_WORKING_DIRECTORY")
        ?? Directory.GetCurrentDirectory();
}
