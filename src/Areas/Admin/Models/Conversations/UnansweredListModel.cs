using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a paged unanswered question list model.
/// </summary>
public record UnansweredListModel : BasePagedListModel<UnansweredQuestionModel>;
