/*
 * Defines the admin view model for a single knowledge entry and a paged list type for these
 * entries. Each entry has editable fields labelled through localized resource keys. It also
 * carries dropdown option collections, plus text fields for showing the category and language by
 * name.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;

public record KnowledgeEntryListModel : BasePagedListModel<KnowledgeEntryModel>
{
}

public record KnowledgeEntryModel : BaseNopEntityModel
{
    /// <summary>
    /// Both option lists start empty, so a view can loop over them before any options are added.
    /// </summary>
    public KnowledgeEntryModel()
    {
        AvailableCategories = new List<SelectListItem>();
        AvailableLanguages = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Question")]
    public string Question { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.AnswerHtml")]
    public string AnswerHtml { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Keywords")]
    public string Keywords { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Synonyms")]
    public string Synonyms { get; set; }

    /// <summary>
    /// Button data stays a raw string here; this model neither parses nor checks its format.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Buttons")]
    public string ButtonsJson { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Category")]
    public int CategoryId { get; set; }
    public IList<SelectListItem> AvailableCategories { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Language")]
    public int LanguageId { get; set; }
    public IList<SelectListItem> AvailableLanguages { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.Knowledge.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    /// <summary>
    /// These are display-only text next to CategoryId and LanguageId; nothing in this model keeps
    /// them matched to those ids.
    /// </summary>
    public string CategoryText { get; set; }
    public string LanguageText { get; set; }
}
