namespace Syvanix;

/// <summary>
/// The kind of work a user's request asks for, as found by input analysis.
/// </summary>
public enum TaskType
{
    General,
    CodeImplementation,
    DocumentCreation,
    Research,
    Question,
    Debugging,
    FileOperations
}
