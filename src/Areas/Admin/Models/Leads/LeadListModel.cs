using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Leads;

/// <summary>
/// Paged grid model for the leads inbox; rows are LeadModel records.
/// </summary>
public record LeadListModel : BasePagedListModel<LeadModel> { }

/// <summary>
/// One inbox row: the lead's contact fields together with the customer's message.
/// </summary>
public record LeadModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Starts empty so the status select renders even when no statuses are added.
    /// </summary>
    public LeadModel()
    {
        AvailableStatuses = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    public string Name { get; set; }

    public string Email { get; set; }

    public string Phone { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// The lead's status as its raw int, so the list's inline select can
    /// round-trip the value to the server unchanged.
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Display form of StatusId, shown when the row is not being edited.
    /// </summary>
    public string StatusText { get; set; }

    /// <summary>
    /// The linked conversation's id.
    /// </summary>
    public int ConversationId { get; set; }

    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Options for the inline status select; values are status ids matching StatusId.
    /// </summary>
    public IList<SelectListItem> AvailableStatuses { get; set; }

    #endregion
}
