using Serilog;

namespace Syvanix;

/// <summary>
/// Handles persistent storage of user input history.
/// </summary>
public class InputHistoryManager
{
    private readonly string _historyPath;

    /// <summary>
    /// Initializes a new instance of the InputHistoryManager class.
    /// </summary>
    /// <param name="workingDirectory">The working directory where the history file is stored.</param>
    /// <param name="historyFileName">The name of the history file.</param>
    public InputHistoryManager(string workingDirectory, string historyFileName)
    {
        _historyPath = Path.Combine(workingDirectory, historyFileName);
    }

    /// <summary>
    /// Loads the input history from the persistent storage file.
    /// </summary>
    /// <returns>A list of user input history, or an empty list if the file doesn't exist or an error occurs.</returns>
    public List<string> LoadHistory()
    {
        try
        {
            if (!File.Exists(_historyPath))
                return new List<string>();

            return new List<string>(File.ReadAllLines(_historyPath));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load input history");
            return new List<string>();
        }
    }

    /// <summary>
    /// Appends a new entry to the input history file.
    /// </summary>
    /// <param name="entry">The input string to append to the history.</param>
    public void AppendEntry(string entry)
    {
        try
        {
            File.AppendAllLines(_historyPath, new[] { entry });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to append input history entry");
        }
    }
}
