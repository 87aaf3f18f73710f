/*
 * Validates the question, turns suggested_answers into SuggestedAnswer objects and hands both,
 * with suggested_mode, to the follow-up manager. It then waits for the user's reply and returns it
 * as text for the model. CreateQuestionAsync is awaited before WaitForAnswerAsync starts, so the
 * question is registered before the wait begins. A cancelled wait is turned into an ordinary
 * result that says the user dismissed the question, so no exception leaves the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Asks the user a follow-up question (the program shows it with its suggested answers) and waits for the answer.
/// Also answers to the name ask_follow_up.
/// </summary>
public class AskFollowupQuestionTool : ISyvanixTool
{
    // Set by ToolRegistry before each call
    private FollowUpManager _followUpManager;

    public string Name => "ask_followup_question";

    public string Description => "Asks the user a clarifying question, optionally with suggested answers, and returns the user's answer.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["question"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The question" },
            ["suggested_answers"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["description"] = "Answers to offer: text, or {text, mode} where mode is the mode to switch to when chosen",
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object> { ["text"] = new Dictionary<string, object> { ["type"] = "string" }, ["mode"] = new Dictionary<string, object> { ["type"] = "string" } }
                }
            },
            ["suggested_mode"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Mode suggested for the answers that name none" }
        },
        ["required"] = new[] { "question" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // A missing or whitespace-only question returns the error before the follow-up manager is
        // touched.
        var question = parameters.GetValueOrDefault("question")?.ToString();
        if (string.IsNullOrWhiteSpace(question))
            return "ERROR: question is required";
        // An item that is a read-only dictionary takes Text from "text" (empty if absent) and Mode
        // from "mode"; any other item, such as a plain string, becomes Text through ToString with
        // no mode. Example: ["Yes", {text: "Plan it", mode: "architect"}] gives two answers, and
        // only the second carries a mode. If the value is absent or is not an IEnumerable<object>
        // (a bare string is not one), answers is null and that null is passed on.
        var answers = (parameters.GetValueOrDefault("suggested_answers") as IEnumerable<object>)?.Select(answer => answer is IReadOnlyDictionary<string, object> fields
            ? new SuggestedAnswer { Text = fields.GetValueOrDefault("text")?.ToString() ?? "", Mode = fields.GetValueOrDefault("mode")?.ToString() }
            : new SuggestedAnswer { Text = answer.ToString() }).ToList();

        // suggested_mode is passed as given, or as null when it is absent.
        await _followUpManager.CreateQuestionAsync(question, answers, parameters.GetValueOrDefault("suggested_mode")?.ToString());
        try
        {
            return $"User answered: {await _followUpManager.WaitForAnswerAsync()}";
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException from the wait ends up here, and the model gets a
            // normal result instead of an exception.
            return "The user dismissed the question without answering.";
        }
    }
}
