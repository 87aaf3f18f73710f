/*
 * Keeps follow-up questions in memory, keyed by Id, and saves them to one JSON file as a list. It
 * also tracks at most one active question whose answer another caller can await.
 * CreateQuestionAsync saves a new question, makes it active and installs a fresh answer
 * TaskCompletionSource. AnswerActiveQuestionAsync marks the question answered, saves, completes
 * that source and clears the active slot, while the dismiss paths cancel the source instead. Every
 * public member that touches the dictionary takes the same single-slot semaphore, some with Wait
 * and some with WaitAsync. The private save and dismiss helpers expect the caller to hold it
 * already.
 */
using System.Text;
using System.Text.Json;
using Serilog;

namespace Syvanix;

/// <summary>
/// Manages follow-up questions with concurrent access and persistent storage.
/// Ensures thread-safe operations for questions created by the LLM and answered by the user.
/// </summary>
public class FollowUpManager
{
    /// <summary>
    /// Binary semaphore (initial and maximum count 1) guarding the dictionary, the active question
    /// and the answer source. SemaphoreSlim is not reentrant, so code holding it may call only the
    /// unlocked helpers, never another public member of this class.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _questionsJsonPath;
    /// <summary>
    /// Writes go in by key, so if a loaded file holds two entries with the same Id, the later one
    /// wins.
    /// </summary>
    private readonly Dictionary<string, FollowUpQuestion> _questions;
    private FollowUpQuestion? _activeQuestion;
    /// <summary>
    /// Source that WaitForAnswerAsync awaits. It is completed with the answer text, cancelled when
    /// a newer question replaces it or the question is dismissed, and null when no wait is pending.
    /// </summary>
    private TaskCompletionSource<string>? _answerCompletionSource;

    /// <summary>
    /// Raised synchronously inside CreateQuestionAsync while the lock is still held, so a handler
    /// must not call back into a member that takes the lock.
    /// </summary>
    public event EventHandler<FollowUpQuestion>? QuestionCreated;

    /// <summary>
    /// The question currently waiting for an answer, if any
    /// </summary>
    public FollowUpQuestion? ActiveQuestion => _activeQuestion;

    /// <summary>
    /// Snapshot of all stored questions
    /// </summary>
    public IReadOnlyList<FollowUpQuestion> Questions
    {
        get
        {
            // Copies the values into a new list under the lock, so later dictionary edits don't
            // change what the caller holds; the question objects themselves are still shared.
            _lock.Wait();
            try
            {
                return _questions.Values.ToList();
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    public FollowUpManager(string questionsJsonPath = "FollowUpQuestions.json")
    {
        _questionsJsonPath = questionsJsonPath;
        _questions = new Dictionary<string, FollowUpQuestion>();
        // Runs without the lock because the constructor finishes before any other member can be
        // reached.
        LoadQuestionsSync();
    }

    private void LoadQuestionsSync()
    {
        if (File.Exists(_questionsJsonPath))
        {
            try
            {
                string json = File.ReadAllText(_questionsJsonPath);
                // Case-insensitive names let the camelCase output of SaveQuestionsAsync read back
                // in, and comments in a hand-edited file are skipped instead of failing the parse.
                List<FollowUpQuestion>? loaded = JsonSerializer.Deserialize<List<FollowUpQuestion>>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip
                    });

                // A file holding the JSON literal null deserializes to null, leaving the store
                // empty with no log entry.
                if (loaded != null)
                {
                    foreach (FollowUpQuestion q in loaded)
                    {
                        _questions[q.Id] = q;
                    }

                    Log.Information("Loaded {Count} follow-up questions from {Path}", loaded.Count, _questionsJsonPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load follow-up questions from {Path}, starting with empty list", _questionsJsonPath);
                // Any read or parse failure leaves the dictionary empty and passes the path to
                // JsonStateFile.KeepUnreadable; the next save writes the in-memory list to that
                // same path.
                JsonStateFile.KeepUnreadable(_questionsJsonPath);
            }
        }
        else
        {
            Log.Information("Follow-up questions file not found at {Path}, starting with empty list", _questionsJsonPath);
        }
    }

    /// <summary>
    /// Same load as LoadQuestionsSync, but under the lock and merged into the current dictionary:
    /// file entries replace stored questions with the same Id, and all others stay.
    /// </summary>
    private async Task LoadQuestionsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (File.Exists(_questionsJsonPath))
            {
                try
                {
                    string json = await File.ReadAllTextAsync(_questionsJsonPath);
                    List<FollowUpQuestion>? loaded = JsonSerializer.Deserialize<List<FollowUpQuestion>>(
                        json,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            ReadCommentHandling = JsonCommentHandling.Skip
                        });

                    if (loaded != null)
                    {
                        foreach (FollowUpQuestion q in loaded)
                        {
                            _questions[q.Id] = q;
                        }

                        Log.Information("Loaded {Count} follow-up questions from {Path}", loaded.Count, _questionsJsonPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to load follow-up questions from {Path}, starting with empty list", _questionsJsonPath);
                    JsonStateFile.KeepUnreadable(_questionsJsonPath);
                }
            }
            else
            {
                Log.Information("Follow-up questions file not found at {Path}, starting with empty list", _questionsJsonPath);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Replaces the file with the whole dictionary as an indented camelCase JSON array. It takes no
    /// lock itself, so callers must hold it, and a write exception propagates to them.
    /// </summary>
    private async Task SaveQuestionsAsync()
    {
        List<FollowUpQuestion> questions = _questions.Values.ToList();
        string json = JsonSerializer.Serialize(questions, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        await File.WriteAllTextAsync(_questionsJsonPath, json);
        Log.Information("Saved {Count} follow-up questions to {Path}", questions.Count, _questionsJsonPath);
    }

    /// <summary>
    /// Gets all active (unanswered) questions
    /// </summary>
    public async Task<List<FollowUpQuestion>> GetAllActiveQuestionsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // ToList runs before the lock is released; a deferred query would otherwise enumerate
            // the dictionary after release.
            return _questions.Values.AsEnumerable().Where(q => !q.IsAnswered).ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets all answered questions
    /// </summary>
    public async Task<List<FollowUpQuestion>> GetAllAnsweredQuestionsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return _questions.Values.AsEnumerable().Where(q => q.IsAnswered).ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets the most recent questions (most recent first)
    /// </summary>
    public async Task<List<FollowUpQuestion>> GetRecentQuestionsAsync(int count = 10)
    {
        await _lock.WaitAsync();
        try
        {
            // Newest first by CreatedAt. Take returns fewer items when fewer exist, and none for a
            // zero or negative count.
            return _questions.Values.AsEnumerable()
                .OrderByDescending(q => q.CreatedAt)
                .Take(count)
                .ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets questions by mode hint
    /// </summary>
    public async Task<List<FollowUpQuestion>> GetRecentQuestionsByModeAsync(string mode, int count = 10)
    {
        await _lock.WaitAsync();
        try
        {
            // Exact, case-sensitive match on Mode. Questions created without a mode hint store an
            // empty string, so passing "" selects them.
            return _questions.Values.AsEnumerable()
                .Where(q => q.Mode == mode)
                .OrderByDescending(q => q.CreatedAt)
                .Take(count)
                .ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets question statistics
    /// </summary>
    public async Task<Dictionary<string, int>> GetQuestionStatisticsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // Example: three questions, one answered, carrying 2, 0 and 1 suggestions give Total
            // 3, Active 2, Answered 1, TotalSuggestions 3.
            return new Dictionary<string, int>
            {
                ["Total"] = _questions.Count,
                ["Active"] = _questions.Values.Count(q => !q.IsAnswered),
                ["Answered"] = _questions.Values.Count(q => q.IsAnswered),
                ["TotalSuggestions"] = _questions.Values.Sum(q => q.SuggestedAnswers.Count)
            };
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Creates a new follow-up question
    /// </summary>
    public async Task<FollowUpQuestion> CreateQuestionAsync(
        string question,
        List<SuggestedAnswer>? suggestedAnswers = null,
        string? suggestedMode = null)
    {
        await _lock.WaitAsync();
        try
        {
            // A fresh GUID string keys each question. A null mode becomes "" and null suggestions
            // an empty list, so later code reads both without null checks.
            FollowUpQuestion followUpQuestion = new()
            {
                Id = Guid.NewGuid().ToString(),
                Question = question,
                Mode = suggestedMode ?? "",
                SuggestedAnswers = suggestedAnswers ?? [],
                CreatedAt = DateTime.UtcNow,
                IsAnswered = false
            };

            _questions[followUpQuestion.Id] = followUpQuestion;
            // The save runs before the question becomes active. A failed write therefore leaves it
            // in memory but not active, with no event raised.
            await SaveQuestionsAsync();

            _activeQuestion = followUpQuestion;
            // The previous waiter is cancelled before the new source is installed, so a pending
            // WaitForAnswerAsync on the superseded question ends with a cancellation exception.
            _answerCompletionSource?.TrySetCanceled();
            _answerCompletionSource = new TaskCompletionSource<string>();

            Log.Information("Created follow-up question: {Id}", followUpQuestion.Id);
            QuestionCreated?.Invoke(this, followUpQuestion);

            return followUpQuestion;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Waits for the user to answer the active question
    /// </summary>
    public async Task<string> WaitForAnswerAsync()
    {
        // Call after CreateQuestionAsync. Before it, or after an answer or dismissal, the field is
        // null and this throws.
        if (_answerCompletionSource == null)
        {
            throw new InvalidOperationException("No active question waiting for an answer");
        }

        // Wait indefinitely for user input (no timeout - user can take as long as needed)
        return await _answerCompletionSource.Task;
    }

    /// <summary>
    /// Gets a specific question by ID
    /// </summary>
    public FollowUpQuestion? GetQuestion(string questionId)
    {
        _lock.Wait();
        try
        {
            // Returns null for an unknown Id. The synchronous Wait blocks the calling thread while
            // another member holds the lock.
            _questions.TryGetValue(questionId, out FollowUpQuestion? question);
            return question;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sets the active question (loads it as the current question to answer)
    /// </summary>
    public async Task<string> SetActiveQuestionAsync(string questionId)
    {
        await _lock.WaitAsync();
        try
        {
            // Only moves the active pointer. It leaves the question's answered state and the
            // answer source as they are.
            if (!_questions.ContainsKey(questionId))
            {
                return $"✗ Question not found: {questionId}";
            }

            _activeQuestion = _questions[questionId];
            Log.Information("Set active question: {Id}", questionId);
            return "✓ Active question set";
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Answers the active question with the user's response
    /// Returns a tuple: (success, modeChange, message)
    /// </summary>
    public async Task<(bool success, string? modeChange, string message)> AnswerActiveQuestionAsync(string answer)
    {
        await _lock.WaitAsync();
        try
        {
            // Returns a failure tuple instead of throwing, so nothing is saved and no waiter is
            // touched.
            if (_activeQuestion == null)
            {
                return (false, null, "✗ No active question to answer");
            }

            string? newMode = null;

            // Check if the answer matches any suggested answer
            SuggestedAnswer? matchedSuggestion = _activeQuestion.SuggestedAnswers.FirstOrDefault(
                sa => sa.Text.Equals(answer, StringComparison.OrdinalIgnoreCase));

            // Matching ignores case but needs the whole text, and a custom answer leaves newMode
            // null even if the question has a hint. Example: suggestion "Yes" with Mode null on a
            // question with Mode "plan" makes the answer "yes" yield "plan"; with question Mode ""
            // it yields null.
            if (matchedSuggestion != null)
            {
                // Fallback: use the question-level mode hint
                newMode = matchedSuggestion.Mode ?? (string.IsNullOrEmpty(_activeQuestion.Mode) ? null : _activeQuestion.Mode);
            }

            // Mark as answered
            _activeQuestion.IsAnswered = true;
            // Answering a question that was already answered, reached through
            // SetActiveQuestionAsync, overwrites its earlier UserAnswer.
            _activeQuestion.UserAnswer = answer;

            // Saving before the waiter is completed means the answer is on disk by the time
            // WaitForAnswerAsync returns.
            await SaveQuestionsAsync();

            Log.Information("Answered active question: {Id} with answer: {Answer}", _activeQuestion.Id, answer);

            // Notify waiters that answer has been received
            _answerCompletionSource?.SetResult(answer);
            // With the field null, WaitForAnswerAsync throws until the next CreateQuestionAsync
            // installs a new source.
            _answerCompletionSource = null;

            FollowUpQuestion answeredQuestion = _activeQuestion;
            _activeQuestion = null;

            string confirmMessage = $"✓ Question answered: {answeredQuestion.Question}";
            // Example: newMode "plan" appends a blank line and "Mode switch recommended: plan" to
            // the confirmation.
            if (newMode != null)
            {
                confirmMessage += $"\n\nMode switch recommended: {newMode}";
            }

            return (true, newMode, confirmMessage);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets the active question for display
    /// </summary>
    public string FormatActiveQuestionForDisplay()
    {
        _lock.Wait();
        try
        {
            if (_activeQuestion == null)
            {
                return "No active question.";
            }

            StringBuilder formatted = new();
            formatted.AppendLine("QUESTION:");
            formatted.AppendLine();
            formatted.AppendLine(_activeQuestion.Question);
            formatted.AppendLine();

            if (_activeQuestion.SuggestedAnswers.Count > 0)
            {
                formatted.AppendLine("SUGGESTED ANSWERS:");
                formatted.AppendLine();
                // Suggestions are numbered from 1. Example: "Refactor" with Mode "code" at index 0
                // prints "  1. Refactor [Switch to code mode]".
                for (int i = 0; i < _activeQuestion.SuggestedAnswers.Count; i++)
                {
                    SuggestedAnswer answer = _activeQuestion.SuggestedAnswers[i];
                    string modeHint = answer.Mode != null ? $" [Switch to {answer.Mode} mode]" : "";
                    formatted.AppendLine($"  {i + 1}. {answer.Text}{modeHint}");
                }
                formatted.AppendLine();
            }

            formatted.AppendLine("(You can also provide a custom answer)");
            formatted.AppendLine();

            return formatted.ToString();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clears the active question without answering
    /// </summary>
    public async Task<string> ClearActiveQuestionAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (_activeQuestion == null)
            {
                return "✓ No active question to clear";
            }

            DismissActiveQuestion();
            Log.Information("Cleared active question");
            return "✓ Active question cleared";
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clears the active question and ends the wait for its answer, which then reads as dismissed. Called under the lock.
    /// </summary>
    private void DismissActiveQuestion()
    {
        _activeQuestion = null;
        // TrySetCanceled does nothing on a source that is already completed or cancelled, so
        // dismissing twice raises no exception.
        _answerCompletionSource?.TrySetCanceled();
        _answerCompletionSource = null;
    }

    /// <summary>
    /// Lists all questions with optional filtering
    /// </summary>
    public string ListQuestions(bool? answeredFilter = null)
    {
        _lock.Wait();
        try
        {
            IEnumerable<FollowUpQuestion> filtered = _questions.Values.AsEnumerable();

            // A null filter lists everything; true keeps only answered questions and false only
            // pending ones.
            if (answeredFilter.HasValue)
            {
                filtered = filtered.Where(q => q.IsAnswered == answeredFilter.Value);
            }

            List<FollowUpQuestion> sorted = filtered.OrderByDescending(q => q.CreatedAt).ToList();

            if (sorted.Count == 0)
            {
                return "No questions found.";
            }

            StringBuilder result = new();
            result.AppendLine($"Follow-up Questions ({sorted.Count}):");
            result.AppendLine();

            foreach (FollowUpQuestion question in sorted)
            {
                // Marks the active question by comparing Ids. With no active question the right
                // side is null, and no generated Id matches it.
                string activeMarker = question.Id == _activeQuestion?.Id ? " <- *active*" : "";
                string status = question.IsAnswered ? "[ANSWERED]" : "[PENDING]";

                result.AppendLine($"  {status} {question.Question}{activeMarker}");
                result.AppendLine($"    ID: {question.Id}");
                // CreatedAt is printed as stored, which is UTC for questions made by
                // CreateQuestionAsync.
                result.AppendLine($"    Created: {question.CreatedAt:yyyy-MM-dd HH:mm:ss}");

                if (!string.IsNullOrWhiteSpace(question.UserAnswer))
                {
                    result.AppendLine($"    Answer: {question.UserAnswer}");
                }

                result.AppendLine();
            }

            return result.ToString();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes a question
    /// </summary>
    public async Task<string> DeleteQuestionAsync(string questionId)
    {
        await _lock.WaitAsync();
        try
        {
            if (!_questions.ContainsKey(questionId))
            {
                return $"✗ Question not found: {questionId}";
            }

            _questions.Remove(questionId);

            // If it was the active question, clear it and end the wait for its answer
            if (_activeQuestion?.Id == questionId)
            {
                DismissActiveQuestion();
            }

            // The save follows the removal and dismissal, so a failing write still leaves the
            // question gone from memory and its waiter cancelled.
            await SaveQuestionsAsync();
            Log.Information("Deleted follow-up question: {Id}", questionId);
            return "✓ Deleted question";
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clears all questions
    /// </summary>
    public async Task<string> ClearAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // Read before clearing so the message reports how many questions were removed.
            int count = _questions.Count;
            _questions.Clear();
            // Dismissing also cancels any pending WaitForAnswerAsync.
            DismissActiveQuestion();

            await SaveQuestionsAsync();
            Log.Warning("Cleared all {Count} follow-up questions", count);
            return $"✓ Cleared all {count} follow-up questions.";
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets statistics about follow-up questions
    /// </summary>
    public Dictionary<string, object> GetStatistics()
    {
        _lock.Wait();
        try
        {
            // Unlike GetQuestionStatisticsAsync, this waits synchronously and returns boxed
            // values. It reports whether a question is active and how many carry suggestions, not
            // the total number of suggestions.
            return new Dictionary<string, object>
            {
                ["TotalQuestions"] = _questions.Count,
                ["Answered"] = _questions.Values.Count(q => q.IsAnswered),
                ["Pending"] = _questions.Values.Count(q => !q.IsAnswered),
                ["HasActiveQuestion"] = _activeQuestion != null,
                ["WithSuggestedAnswers"] = _questions.Values.Count(q => q.SuggestedAnswers.Count > 0)
            };
        }
        finally
        {
            _lock.Release();
        }
    }
}
