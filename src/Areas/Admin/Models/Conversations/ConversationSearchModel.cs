using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a conversation search model.
/// </summary>
public record ConversationSearchModel : BaseSearchModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the conversations created on or after this date.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Conversation.Search.From")]
    [UIHint("DateNullable")]
    public DateTime? SearchCreatedFrom { get; set; }

    /// <summary>
    /// Gets or sets the conversations created on or before this date.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Conversation.Search.To")]
    [UIHint("DateNullable")]
    public DateTime? SearchCreatedTo { get; set; }

    #endregion
}
