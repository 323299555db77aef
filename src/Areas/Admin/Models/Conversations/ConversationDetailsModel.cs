/*
 * Pairs one conversation with its message list for an admin details view; the constructor fills
 * both so neither starts out null.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

public record ConversationDetailsModel : BaseNopModel
{
    public ConversationDetailsModel()
    {
        Conversation = new ConversationModel();
        Messages = new List<ConversationMessageModel>();
    }

    public ConversationModel Conversation { get; set; }
    public IList<ConversationMessageModel> Messages { get; set; }
}
