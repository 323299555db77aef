using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SalesChatbot.Models.Public;

/// <summary>
/// Everything the layout widget needs to draw the bubble and open the correct shop. The widget
/// component runs on every storefront page, so this is what has to reach the public side cheaply.
/// </summary>
public record ChatbotWidgetModel : BaseNopModel
{
    #region Properties

    public string BotName { get; set; }
    public string LauncherText { get; set; }
    public string PrimaryColor { get; set; }
    public string PrimaryContrast { get; set; }
    public string AccentLight { get; set; }
    public string AccentDark { get; set; }
    public bool PositionLeft { get; set; }
    /// <summary>
    /// Theme and LauncherEffect are carried as numbers, not names.
    /// </summary>
    public int Theme { get; set; }
    public string AvatarUrl { get; set; }
    /// <summary>
    /// Delays are in whole seconds.
    /// </summary>
    public int AutoOpenDelaySeconds { get; set; }
    public int LauncherEffect { get; set; }
    public int LauncherEffectDelaySeconds { get; set; }
    /// <summary>
    /// The longest message, in characters, that the bubble will let a visitor send.
    /// </summary>
    public int MaxMessageLength { get; set; }
    /// <summary>
    /// The three URLs are endpoint addresses handed to the script, not page links.
    /// </summary>
    public string InitUrl { get; set; }
    public string MessageUrl { get; set; }
    public string LeadUrl { get; set; }

    #endregion
}
