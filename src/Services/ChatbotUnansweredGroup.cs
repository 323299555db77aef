namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// An unanswered question and how often it was asked.
/// </summary>
public class ChatbotUnansweredGroup
{
    /// <summary>The question text</summary>
    public string QuestionText { get; set; }

    /// <summary>Occurrences of this question</summary>
    public int TimesAsked { get; set; }

    /// <summary>When this question was last seen</summary>
    public DateTime LastAskedOnUtc { get; set; }
}
