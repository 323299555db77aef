using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a single message within a conversation transcript for display.
/// </summary>
public record ConversationMessageModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets a value indicating whether the message was written by the customer.
    /// </summary>
    public bool IsUser { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the message text contains rich formatting output.
    /// </summary>
    public bool IsHtml { get; set; }

    /// <summary>
    /// Gets or sets the formatted message text shown to the administrator.
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Gets or sets the localized name of the message source.
    /// </summary>
    public string SourceText { get; set; }

    /// <summary>
    /// Gets or sets the creation timestamp.
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Gets or sets the AI usage text configured for the answer.
    /// </summary>
    public string AiUsageText { get; set; }

    #endregion
}
