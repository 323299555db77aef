/*
 * Holds the filter inputs for searching knowledge entries in admin; the constructor creates empty
 * option lists for the category and active-state dropdowns.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;

public record KnowledgeEntrySearchModel : BaseSearchModel
{
    public KnowledgeEntrySearchModel()
    {
        AvailableCategories = new List<SelectListItem>();
        AvailableActiveOptions = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Search.Keywords")]
    public string SearchKeywords { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Search.Category")]
    public int SearchCategoryId { get; set; }
    public IList<SelectListItem> AvailableCategories { get; set; }

    /// <summary>
    /// Stored as an int, not a bool, so it holds whichever numeric value the selected
    /// AvailableActiveOptions entry carries.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Search.Active")]
    public int SearchActiveId { get; set; }
    public IList<SelectListItem> AvailableActiveOptions { get; set; }
}
