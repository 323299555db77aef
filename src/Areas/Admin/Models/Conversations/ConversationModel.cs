using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a grouped conversation model for the administration grid.
/// </summary>
public record ConversationModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the creation timestamp of the first message.
    /// </summary>
    public DateTime StartedOn { get; set; }

    /// <summary>
    /// Gets or sets the creation timestamp of the most recent message.
    /// </summary>
    public DateTime LastMessageOn { get; set; }

    /// <summary>
    /// Gets or sets the number of messages in the conversation.
    /// </summary>
    public int MessageCount { get; set; }

    /// <summary>
    /// Gets or sets the customer display text.
    /// </summary>
    public string CustomerText { get; set; }

    /// <summary>
    /// Gets or sets the language display text.
    /// </summary>
    public string LanguageText { get; set; }

    #endregion
}
