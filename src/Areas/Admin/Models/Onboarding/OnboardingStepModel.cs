#region

using Nop.Web.Framework.Models;

#endregion

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Onboarding;

/// <summary>
/// One checklist row; Index orders the rows and Done and Optional set how each is drawn.
/// </summary>
public record OnboardingStepModel : BaseNopModel
{
    #region Properties

    public int Index { get; set; }

    public string Title { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// True when the step's condition is met - rendered as a checked row.
    /// </summary>
    public bool Done { get; set; }

    /// <summary>
    /// True for optional steps that are not required to complete the setup.
    /// </summary>
    public bool Optional { get; set; }

    /// <summary>
    /// Admin URL for the step's action button (empty when there is no action).
    /// </summary>
    public string ActionUrl { get; set; }

    /// <summary>
    /// Label for the button that links to ActionUrl.
    /// </summary>
    public string ActionText { get; set; }

    /// <summary>
    /// True only on the knowledge-review step: adds an "I've reviewed it" control.
    /// </summary>
    public bool ShowMarkReviewed { get; set; }

    #endregion
}
