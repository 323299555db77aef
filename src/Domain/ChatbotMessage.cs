using Nop.Core;

namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    /// <summary>
    /// One chat message inside a conversation.
    /// </summary>
    public class ChatbotMessage : BaseEntity
    {
        /// <summary>
        /// Indexed by IX_LS_SCB_Message_Conversation for loading a conversation's messages.
        /// </summary>
        public int ConversationId { get; set; }

        public int SourceId { get; set; }
        /// <summary>
        /// Typed view over SourceId; the cast does no range check, so unknown stored values pass
        /// through as is.
        /// </summary>
        public ChatbotMessageSource Source
        {
            get => (ChatbotMessageSource)SourceId;
            set => SourceId = (int)value;
        }

        public string Text { get; set; }

        /// <summary>
        /// Knowledge entry that produced the bot answer.
        /// </summary>
        public int MatchedEntryId { get; set; }

        public int TokensIn { get; set; }
        public int TokensOut { get; set; }

        public System.DateTime CreatedOnUtc { get; set; }
    }
}
