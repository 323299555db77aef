using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>One tappable reply button. Action is "postback" (Value is the text to send), "url" (Value is the URL) or "lead" (opens the lead form).</summary>
public class ChatbotButton
{
    public string Label { get; set; }
    /// <summary>
    /// Only "postback", "url" and "lead" are described for Action; the type itself does not restrict
    /// the string.
    /// </summary>
    public string Action { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// One choice offered when the engine asks the shopper to pick between entries.
/// </summary>
public class ChatbotOption
{
    /// <summary>
    /// EntryId is what the shopper's pick refers back to; Question is the text shown for it.
    /// </summary>
    public int EntryId { get; set; }
    public string Question { get; set; }
}

/// <summary>A product card attached to a reply.</summary>
public class ChatbotProductCard
{
    public string Name { get; set; }
    public string PriceText { get; set; }
    public string ImageUrl { get; set; }
    public string Url { get; set; }
}

/// <summary>
/// One scored FAQ entry the matcher was choosing between.
/// </summary>
public class ChatbotCandidate
{
    public int EntryId { get; set; }
    public string Question { get; set; }
    /// <summary>
    /// Scores are decimals from the matcher; this type does not fix their range.
    /// </summary>
    public decimal Score { get; set; }
}

/// <summary>
/// UI-agnostic answer envelope shared by the chatbot engines.
/// </summary>
public class ChatbotEngineResult
{
    public ChatbotReplyBand Band { get; set; }
    /// <summary>
    /// Score of the chosen match, as opposed to the per-entry scores in Candidates.
    /// </summary>
    public decimal Score { get; set; }
    public ChatbotMessageSource Source { get; set; }
    public string AnswerHtml { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// Zero when no FAQ entry matched, matching the default used when messages are stored.
    /// </summary>
    public int MatchedEntryId { get; set; }
    public string MatchedQuestion { get; set; }
    public bool OfferLead { get; set; }

    /// <summary>Optional product cards.</summary>
    public IList<ChatbotProductCard> Products { get; set; } = new List<ChatbotProductCard>();

    /// <summary>Reply buttons.</summary>
    public IList<ChatbotButton> Buttons { get; set; } = new List<ChatbotButton>();

    /// <summary>Choices offered to the shopper.</summary>
    public IList<ChatbotOption> Options { get; set; } = new List<ChatbotOption>();

    /// <summary>
    /// The top scored entries the matcher was choosing between.
    /// </summary>
    public IList<ChatbotCandidate> Candidates { get; set; } = new List<ChatbotCandidate>();

    /// <summary>Token cost of this reply (0 for deterministic fast paths).</summary>
    public int TokensIn { get; set; }
    /// <summary>
    /// Both token counts stay 0 when no cloud call was made, so they can be summed across turns
    /// without filtering.
    /// </summary>
    public int TokensOut { get; set; }

    /// <summary>
    /// Estimated micro-cost of the cloud call.
    /// </summary>
    public long EstimatedCostMicros { get; set; }

    /// <summary>
    /// The mode that actually answered this turn.
    /// </summary>
    public ChatbotOperationMode ModeUsed { get; set; }

    /// <summary>
    /// Outcome of the cloud attempt, if one was made.
    /// </summary>
    public ChatbotAiOutcome? AiAttemptOutcome { get; set; }
}
