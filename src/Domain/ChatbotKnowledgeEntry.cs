using Nop.Core;

namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    /// <summary>
    /// Knowledge base entry: a question the bot can answer, how to find it and the answer to send back.
    /// </summary>
    public class ChatbotKnowledgeEntry : BaseEntity
    {
        public string Question { get; set; }

        /// <summary>
        /// HTML answer sent back to the customer.
        /// </summary>
        public string AnswerHtml { get; set; }

        /// <summary>
        /// Keywords as JSON.
        /// </summary>
        public string KeywordsJson { get; set; }

        /// <summary>
        /// Synonyms as JSON.
        /// </summary>
        public string SynonymsJson { get; set; }

        /// <summary>
        /// Buttons as JSON.
        /// </summary>
        public string ButtonsJson { get; set; }

        public int CategoryId { get; set; }
        /// <summary>
        /// Typed view over CategoryId; the cast is unchecked, so a stored number with no enum
        /// member still reads back as that raw value.
        /// </summary>
        public ChatbotEntryCategory Category
        {
            get => (ChatbotEntryCategory)CategoryId;
            set => CategoryId = (int)value;
        }

        /// <summary>
        /// Seeded entries get 0 here when no Spanish language exists, and the English copy gets the
        /// English language id otherwise.
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// Linked product / category / topic.
        /// </summary>
        public int LinkedProductId { get; set; }
        public int LinkedCategoryId { get; set; }
        public int LinkedTopicId { get; set; }

        public bool Active { get; set; }
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Seeded entries are stored with 0 here.
        /// </summary>
        public int StoreId { get; set; }

        public System.DateTime CreatedOnUtc { get; set; }
        public System.DateTime UpdatedOnUtc { get; set; }
    }
}
