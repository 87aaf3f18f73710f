namespace Syvanix;

/// <summary>
/// A question the assistant asks the user, with suggested answers, a mode hint and, once answered, the user's answer.
/// </summary>
public class FollowUpQuestion
{
    public string Id { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public List<SuggestedAnswer> SuggestedAnswers { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public bool IsAnswered { get; set; }
    public string? UserAnswer { get; set; }
}

/// <summary>
/// A suggested answer to a follow-up question; choosing it switches to Mode unless that is null.
/// </summary>
public class SuggestedAnswer
{
    public string Text { get; set; } = string.Empty;
    public string? Mode { get; set; }
}
