using System.Text.Json.Serialization;

namespace Syvanix;

/// <summary>
/// Represents a learned problem from a tool execution
/// </summary>
public class LearnedProblem
{
    /// <summary>
    /// Gets or sets the unique identifier for this learned problem (GUID string)
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets the date and time when this learned problem was first created.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the timestamp when this issue was last encountered.
    /// </summary>
    [JsonPropertyName("lastEncounteredAt")]
    public DateTime LastEncounteredAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the count of how many times this specific problem has occurred.
    /// </summary>
    [JsonPropertyName("occurrenceCount")]
    public int OccurrenceCount { get; set; } = 1;

    /// <summary>
    /// Gets or sets the category of the learned problem (e.g., runtime, compilation, linting).
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    /// <summary>
    /// Gets the specific type or code of the error (e.g., "NullReferenceException", "ESLint Error").
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Gets or sets the unique signature for this problem.
    /// </summary>
    [JsonPropertyName("signature")]
    public ProblemSignature Signature { get; set; } = new ProblemSignature();

    /// <summary>
    /// Gets or sets the original error message string associated with this problem.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; } = "";

    /// <summary>
    /// Gets or sets the detailed description of the learned problem, including its cause and preconditions.
    /// </summary>
    [JsonPropertyName("context")]
    public string Context { get; set; } = "";

    /// <summary>
    /// Gets or sets the proposed or implemented solution to the problem.
    /// </summary>
    [JsonPropertyName("solution")]
    public ProblemSolution Solution { get; set; } = new ProblemSolution();

    /// <summary>
    /// Gets or sets the tags associated with this learned problem for categorization.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the name of the tool that generated this problem.
    /// </summary>
    [JsonPropertyName("toolName")]
    public string ToolName { get; set; }

    /// <summary>
    /// Gets or sets the path to the file where this problem occurred.
    /// </summary>
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the problem has been resolved.
    /// </summary>
    [JsonPropertyName("isResolved")]
    public bool IsResolved { get; set; }

    /// <summary>
    /// Gets or sets the user feedback or notes from when this problem occurred.
    /// </summary>
    [JsonPropertyName("userFeedback")]
    public string UserFeedback { get; set; }

    /// <summary>
    /// Gets or sets the LLM model identifier that was used when this problem occurred.
    /// </summary>
    [JsonPropertyName("modelIdentifier")]
    public string ModelIdentifier { get; set; }

    /// <summary>
    /// Increments the occurrence count and updates the last encountered timestamp.
    /// </summary>
    public void RecordRecurrence()
    {
        OccurrenceCount++;
        LastEncounteredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Represents the unique signature of a problem for semantic matching
/// </summary>
public class ProblemSignature
{
    /// <summary>
    /// Gets the hash representing the error message.
    /// </summary>
    [JsonPropertyName("errorHash")]
    public string ErrorHash { get; set; } = "";

    /// <summary>
    /// Gets or sets the key error patterns.
    /// </summary>
    [JsonPropertyName("keyPatterns")]
    public List<string> KeyPatterns { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the name of the construct that triggered the problem (e.g., method name, class name).
    /// </summary>
    [JsonPropertyName("invokedConstruct")]
    public string InvokedConstruct { get; set; }

    /// <summary>
    /// Gets or sets the list of parameter names associated with this problem.
    /// </summary>
    [JsonPropertyName("involvedParameters")]
    public List<string> InvolvedParameters { get; set; } = new List<string>();
}
