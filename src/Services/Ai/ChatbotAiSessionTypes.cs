using System.Collections.Generic;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// One visitor turn handed to the AI seller: the store, the visitor's current message, the
    /// retrieved context blocks and the earlier conversation.
    /// </summary>
    public class ChatbotAiTurnRequest
    {
        /// <summary>
        /// Selects the per-store settings, usage counters, failure streak and notice cooldown.
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Appended to the final user turn of the history sent to the model, or sent as that turn
        /// when history is empty.
        /// </summary>
        public string UserText { get; set; }

        public IList<string> ContextBlocks { get; set; } = [];

        /// <summary>
        /// Earlier (role, text) turns, oldest first; the current visitor message travels in
        /// <see cref="UserText"/>.
        /// </summary>
        public IList<(string Role, string Text)> History { get; set; } = [];
    }

    /// <summary>
    /// Text and the token and cost fields are filled only when Outcome is Success; otherwise they
    /// stay at their defaults.
    /// </summary>
    public class ChatbotAiTurnResult
    {
        public ChatbotAiOutcome Outcome { get; set; }

        public string Text { get; set; }

        public int TokensIn { get; set; }

        public int TokensOut { get; set; }

        /// <summary>
        /// In micro-USD, the same unit the monthly spend cap is compared in.
        /// </summary>
        public long EstimatedCostMicros { get; set; }
    }
}
