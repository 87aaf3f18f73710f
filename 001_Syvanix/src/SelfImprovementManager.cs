using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Serilog;

namespace Syvanix;

/// <summary>
/// A solution to a learned problem, as the model proposed it.
/// </summary>
public class ProblemSolution
{
    /// <summary>The solution text; empty while none is known.</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}

/// <summary>
/// Pre-flight guidance for an action, drawn from the problems learned for it.
/// </summary>
/// <param name="Confidence">How likely the action is to fail again (0 to 1).</param>
/// <param name="Warning">What went wrong before.</param>
/// <param name="SuggestedAlternatives">The known solutions.</param>
/// <param name="FailureCount">How often the action has failed.</param>
public record ActionGuidance(double Confidence, string Warning, IReadOnlyList<string> SuggestedAlternatives, int FailureCount);

/// <summary>
/// Learns from failures: records them as <see cref="LearnedProblem"/>s in a JSON file under .syvanix,
/// warns before actions that failed before, and asks the model for a solution when a problem recurs.
/// </summary>
public class SelfImprovementManager
{
    /// <summary>Occurrences after which a problem without a solution raises <see cref="RecurringSolutionNeeded"/>.</summary>
    public const int RecurrenceThreshold = 2;

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _problemsPath;
    private readonly List<LearnedProblem> _problems;

    /// <summary>Raised when a problem without a solution has recurred <see cref="RecurrenceThreshold"/> times or more.</summary>
    public event EventHandler<LearnedProblem>? RecurringSolutionNeeded;

    /// <param name="problemsPath">The JSON file of learned problems, e.g. .syvanix/LearnedProblems.json.</param>
    public SelfImprovementManager(string problemsPath)
    {
        _problemsPath = problemsPath;
        _problems = JsonStateFile.Load<List<LearnedProblem>>(problemsPath) ?? [];
        Log.Information("SelfImprovementManager: Loaded {Count} learned problems from {Path}", _problems.Count, problemsPath);
    }

    /// <summary>
    /// Records a failed compilation of a tool source file. The same errors in the same file
    /// (line positions aside) count as a recurrence of one problem.
    /// </summary>
    public async Task RecordCompilationFailureAsync(string sourceFile, string errorMessage, string context)
    {
        var errorHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Regex.Replace(errorMessage, @"\d+", "#"))));
        LearnedProblem problem;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var existing = _problems.FirstOrDefault(p => p.FilePath == sourceFile && p.Signature.ErrorHash == errorHash);
            if (existing != null)
            {
                existing.RecordRecurrence();
                problem = existing;
            }
            else
            {
                var diagnosticIds = Regex.Matches(errorMessage, @"\bCS\d{4}\b").Select(m => m.Value).Distinct().ToList();
                var className = Path.GetFileNameWithoutExtension(sourceFile);
                problem = new LearnedProblem
                {
                    Category = "compilation",
                    Type = diagnosticIds.FirstOrDefault() ?? "CompilationError",
                    Signature = new ProblemSignature { ErrorHash = errorHash, KeyPatterns = diagnosticIds, InvokedConstruct = className },
                    ErrorMessage = errorMessage,
                    Context = context,
                    ToolName = ToolNameFromClassName(className),
                    FilePath = sourceFile
                };
                _problems.Add(problem);
            }
            await JsonStateFile.SaveAsync(_problemsPath, _problems).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        Log.Information("SelfImprovementManager: Compilation failure of {File} recorded ({Count} occurrence(s))", sourceFile, problem.OccurrenceCount);
        if (problem.OccurrenceCount >= RecurrenceThreshold && string.IsNullOrEmpty(problem.Solution.Description))
            RecurringSolutionNeeded?.Invoke(this, problem);
    }

    /// <summary>
    /// Returns guidance for an action on a tool that failed before, or null when it never failed.
    /// </summary>
    /// <param name="actionType">The kind of action, e.g. "ToolCall".</param>
    /// <param name="toolName">The tool's name.</param>
    /// <param name="context">What the action is about to do (for the log).</param>
    public ActionGuidance? GetGuidanceForAction(string actionType, string toolName, string context)
    {
        _lock.Wait();
        try
        {
            var problems = _problems.Where(p => p.ToolName == toolName).OrderBy(p => p.LastEncounteredAt).ToList();
            if (problems.Count == 0)
                return null;

            var failureCount = problems.Sum(p => p.OccurrenceCount);
            Log.Debug("SelfImprovementManager: {ActionType} {ToolName} failed {Count} time(s) before; {Context}", actionType, toolName, failureCount, context);
            return new ActionGuidance(
                1.0 - 1.0 / (failureCount + 1),
                $"{actionType} '{toolName}' has failed {failureCount} time(s); last error: {problems[^1].ErrorMessage}",
                problems.Select(p => p.Solution.Description).Where(s => s.Length > 0).ToList(),
                failureCount);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Asks the model how to solve a learned problem and stores its answer as the solution.
    /// </summary>
    /// <returns>True when the model gave a solution.</returns>
    public async Task<bool> AskLLMForSolutionAsync(string problemId, ILLMProvider provider)
    {
        var problem = _problems.FirstOrDefault(p => p.Id == problemId);
        if (problem == null)
        {
            Log.Warning("SelfImprovementManager: Problem {ProblemId} not found", problemId);
            return false;
        }

        var prompt = $"""
            A problem keeps recurring ({problem.OccurrenceCount} times) and needs a lasting solution.
            Category: {problem.Category}
            Type: {problem.Type}
            Tool: {problem.ToolName}
            File: {problem.FilePath}
            Context: {problem.Context}
            Error:
            {problem.ErrorMessage}

            Explain the cause and give a concrete solution that avoids this problem in future.
            """;
        var answer = await provider.SendMessageAsync(prompt, printOutput: false);
        if (string.IsNullOrWhiteSpace(answer))
            return false;

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            problem.Solution = new ProblemSolution { Description = answer.Trim() };
            await JsonStateFile.SaveAsync(_problemsPath, _problems).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
        Log.Information("SelfImprovementManager: Solution stored for problem {ProblemId}", problemId);
        return true;
    }

    /// <summary>Tool files are named PascalCase ending in Tool.cs for a lowercase_with_underscores tool name.</summary>
    private static string ToolNameFromClassName(string className) =>
        Regex.Replace(Regex.Replace(className, "Tool$", ""), "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
