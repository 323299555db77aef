using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents a grouped unanswered question model for administration.
/// </summary>
public record UnansweredQuestionModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the question text.
    /// </summary>
    public string QuestionText { get; set; }

    /// <summary>
    /// Gets or sets how many times the question was asked.
    /// </summary>
    public int TimesAsked { get; set; }

    /// <summary>
    /// Gets or sets the last time the question was asked.
    /// </summary>
    public DateTime LastAskedOn { get; set; }

    #endregion
}
