/*
 * A contact captured by the chatbot, tied to a store and a conversation by id; the schema
 * migration indexes StoreId together with CreatedOnUtc. Status is persisted as the integer
 * StatusId, and the Status property casts without checking, so a stored value outside
 * ChatbotLeadStatus comes back as an undefined enum value.
 */
using Nop.Core;

namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    /// <summary>
    /// A contact captured by the chatbot.
    /// </summary>
    public class ChatbotLead : BaseEntity
    {
        public int StoreId { get; set; }
        public int ConversationId { get; set; }

        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Message { get; set; }

        public int StatusId { get; set; }
        public ChatbotLeadStatus Status
        {
            get => (ChatbotLeadStatus)StatusId;
            set => StatusId = (int)value;
        }

        public string IpAddress { get; set; }
        public System.DateTime CreatedOnUtc { get; set; }
    }
}
