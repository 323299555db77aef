#region

using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

#endregion

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Test;

/// <summary>
/// Admin model for the chatbot tester page, carrying the configured settings plus the language
/// choices offered to the tester.
/// </summary>
public record ChatbotTestModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Strings and lists start non-null so the view can render a model that was never filled.
    /// </summary>
    public ChatbotTestModel()
    {
        BotName = string.Empty;
        AvailableModes = new List<SelectListItem>();
        AvailableLanguages = new List<SelectListItem>();
        // The enabled languages are passed to the widget as a JSON literal.
        // Empty array when the shop has none enabled.
        LanguagesJson = "[]";
    }

    #endregion

    #region Properties

    public bool Enabled { get; set; }

    public string BotName { get; set; }

    /// <summary>
    /// Stored as an int so it matches the Value of an entry in AvailableModes.
    /// </summary>
    public int ConfiguredMode { get; set; }

    public bool LeadCaptureEnabled { get; set; }

    public IList<SelectListItem> AvailableModes { get; set; }

    /// <summary>
    /// Enabled languages offered to choose the tester's conversation language from.
    /// </summary>
    public IList<SelectListItem> AvailableLanguages { get; set; }

    /// <summary>
    /// The shop's default language, preselected in the tester.
    /// </summary>
    public int DefaultLanguageId { get; set; }

    /// <summary>
    /// The shop's enabled languages as a JSON literal, embedded by the widget.
    /// "[]" when none are enabled.
    /// </summary>
    public string LanguagesJson { get; set; }
    #endregion
}
