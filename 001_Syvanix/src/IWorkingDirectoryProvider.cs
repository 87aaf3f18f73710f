namespace Syvanix;

/// <summary>
/// Supplies the directory that tools resolve relative paths against.
/// </summary>
public interface IWorkingDirectoryProvider
{
    string WorkingDirectory { get; }
}
