using Serilog;

namespace Syvanix;

public static class TaskItemExtensions
{
    /// <summary>
    /// Converts a list of task items to markdown format
    /// </summary>
    /// <param name="items">The task items to convert</param>
    /// <returns>Markdown formatted representation of the tasks</returns>
    public static string ToMarkdown(this List<TaskItem> items)
    {
        Log.Debug("TaskItemExtensions.ToMarkdown: Converting {Count} task items to markdown", items.Count);

        var sb = new System.Text.StringBuilder();
        foreach (var item in items.OrderBy(t => t.Order))
        {
            sb.Append(item.ToMarkdown(0));
        }
        var result = sb.ToString();

        Log.Debug("TaskItemExtensions.ToMarkdown: Generated markdown with length {Length}", result.Length);
        return result;
    }
}
