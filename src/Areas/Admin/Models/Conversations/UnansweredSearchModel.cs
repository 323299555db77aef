using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;

/// <summary>
/// Represents an unanswered question search model.
/// </summary>
public record UnansweredSearchModel : BaseSearchModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the questions last asked on or after this date.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Unanswered.Search.From")]
    [UIHint("DateNullable")]
    public DateTime? SearchAskedFrom { get; set; }

    /// <summary>
    /// Gets or sets the questions last asked on or before this date.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Unanswered.Search.To")]
    [UIHint("DateNullable")]
    public DateTime? SearchAskedTo { get; set; }

    #endregion
}
