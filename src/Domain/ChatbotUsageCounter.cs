using Nop.Core;

namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    /// <summary>
    /// Usage and cost estimate counters per store and period.
    /// </summary>
    public class ChatbotUsageCounter : BaseEntity
    {
        /// <summary>
        /// StoreId and PeriodKey together are unique, so each store has one row per period.
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Key of the counted period.
        /// </summary>
        public string PeriodKey { get; set; }

        public int Conversations { get; set; }
        public int AiMessages { get; set; }
        public long AiTokensIn { get; set; }
        public long AiTokensOut { get; set; }

        /// <summary>
        /// Estimated cost in millionths of the currency unit.
        /// </summary>
        public long EstimatedCostMicros { get; set; }

        public System.DateTime UpdatedOnUtc { get; set; }
    }
}
