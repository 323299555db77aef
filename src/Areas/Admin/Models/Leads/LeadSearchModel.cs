/*
 * Carries the filter values for searching leads in admin: free-text keywords and a numeric status
 * id. The constructor creates an empty status option list so a view can bind to it at once.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Leads;

public record LeadSearchModel : BaseSearchModel
{
    public LeadSearchModel()
    {
        AvailableStatuses = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Lead.Search.Keywords")]
    public string SearchKeywords { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Lead.Search.Status")]
    public int SearchStatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }
}
