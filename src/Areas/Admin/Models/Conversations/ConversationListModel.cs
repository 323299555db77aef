using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a paged conversation list model.
/// </summary>
public record ConversationListModel : BasePagedListModel<ConversationModel>;
