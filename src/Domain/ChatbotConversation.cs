/*
 * One chatbot session, identified by ConversationGuid, which the schema migration indexes as
 * unique. Status is stored as the integer StatusId. The Status property casts both ways without
 * checking, so a stored number outside ChatbotConversationStatus comes back as an undefined enum
 * value.
 */
using Nop.Core;

namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    /// <summary>
    /// A chatbot session.
    /// </summary>
    public class ChatbotConversation : BaseEntity
    {
        public System.Guid ConversationGuid { get; set; }

        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int LanguageId { get; set; }

        public int StatusId { get; set; }
        public ChatbotConversationStatus Status
        {
            get => (ChatbotConversationStatus)StatusId;
            set => StatusId = (int)value;
        }

        public int MessageCount { get; set; }
        public string IpAddress { get; set; }

        public System.DateTime CreatedOnUtc { get; set; }
        /// <summary>
        /// Indexed together with StoreId in the schema migration.
        /// </summary>
        public System.DateTime LastMessageOnUtc { get; set; }
    }
}
