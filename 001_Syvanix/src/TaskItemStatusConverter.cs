/*
 * Reads and writes TaskItemStatus values in JSON while tolerating several input shapes. A string
 * token is lowercased and stripped of underscores and hyphens, then matched against the five known
 * names, and anything else goes to ParseFallback, which tries Enum.TryParse and otherwise yields
 * Pending. A numeric token is accepted only if it is a defined enum value, and any other token
 * type also yields Pending. Write emits a lowercase string, with InProgress written as
 * "in_progress", which Read maps back after normalization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Syvanix;

/// <summary>
/// Custom JSON converter for TaskItemStatus that handles both string and numeric representations
/// This is necessary because LLMs can generate status values in various formats
/// </summary>
public class TaskItemStatusConverter : JsonConverter<TaskItemStatus>
{
    public override TaskItemStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();
            // Blank or whitespace-only strings become Pending instead of failing deserialization.
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                Log.Warning("TaskItemStatusConverter: Received null or empty status value, defaulting to Pending");
                return TaskItemStatus.Pending;
            }

            // Normalize the string value: lowercase and remove underscores/hyphens
            var normalized = stringValue.ToLowerInvariant().Replace("_", "").Replace("-", "");
            
            Log.Debug("TaskItemStatusConverter: Converting status value '{Original}' (normalized: '{Normalized}')", 
                stringValue, normalized);

            // For example, "In-Progress" and "IN_PROGRESS" both normalize to "inprogress" and map
            // to InProgress.
            var result = normalized switch
            {
                "completed" => TaskItemStatus.Completed,
                "inprogress" => TaskItemStatus.InProgress,
                "pending" => TaskItemStatus.Pending,
                "blocked" => TaskItemStatus.Blocked,
                "cancelled" => TaskItemStatus.Cancelled,
                _ => ParseFallback(stringValue)
            };

            Log.Debug("TaskItemStatusConverter: Converted '{Original}' to {Status}", stringValue, result);
            return result;
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws for numbers that do not fit an Int32, such as 1.5, so only whole
            // numbers reach the checks below.
            var numericValue = reader.GetInt32();
            Log.Debug("TaskItemStatusConverter: Converting numeric status value {Value}", numericValue);

            // A plain cast would accept any integer, so undefined values such as 99 are turned
            // into Pending here instead.
            if (Enum.IsDefined(typeof(TaskItemStatus), numericValue))
            {
                return (TaskItemStatus)numericValue;
            }
            
            Log.Warning("TaskItemStatusConverter: Invalid numeric status value {Value}, defaulting to Pending", numericValue);
            return TaskItemStatus.Pending;
        }

        Log.Warning("TaskItemStatusConverter: Unexpected token type {TokenType}, defaulting to Pending", reader.TokenType);
        return TaskItemStatus.Pending;
    }

    public override void Write(Utf8JsonWriter writer, TaskItemStatus value, JsonSerializerOptions options)
    {
        // The discard arm catches undefined enum values, which are written as "pending".
        var stringValue = value switch
        {
            TaskItemStatus.Completed => "completed",
            TaskItemStatus.InProgress => "in_progress",
            TaskItemStatus.Pending => "pending",
            TaskItemStatus.Blocked => "blocked",
            TaskItemStatus.Cancelled => "cancelled",
            _ => "pending"
        };
        writer.WriteStringValue(stringValue);
    }

    private static TaskItemStatus ParseFallback(string value)
    {
        try
        {
            // Enum.IsDefined is needed because TryParse accepts numeric strings such as "42" even
            // when no member has that value.
            if (Enum.TryParse<TaskItemStatus>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
            {
                Log.Debug("TaskItemStatusConverter: Successfully parsed '{Value}' using Enum.TryParse", value);
                return parsed;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TaskItemStatusConverter: Failed to parse status value '{Value}'", value);
        }

        Log.Warning("TaskItemStatusConverter: Could not parse status value '{Value}', defaulting to Pending", value);
        return TaskItemStatus.Pending;
    }
}
