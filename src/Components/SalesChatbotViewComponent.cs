/*
 * Renders the storefront chat widget for the current store. It loads the store's
 * SalesChatbotSettings and returns empty content when the bot is disabled or the current route is
 * excluded; otherwise it fills a ChatbotWidgetModel for a fixed Razor view. The brand colour
 * passes through SafeColor first. Only that normalized value feeds the contrast and accent
 * helpers, which parse it with ParseHex and score it with the shared WCAG luminance function. Text
 * defaults come from localization resources, numeric settings are clamped, and endpoint URLs come
 * from named routes.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Models.Public;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Web.Framework.Components;

namespace Nop.Plugin.Misc.SalesChatbot.Components;

public class SalesChatbotViewComponent : NopViewComponent
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly IPictureService _pictureService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    #endregion

    #region Ctor

    public SalesChatbotViewComponent(
        ILocalizationService localizationService,
        IPictureService pictureService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _localizationService = localizationService;
        _pictureService = pictureService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    #endregion

    #region Methods

    /// <summary>Relative luminance (WCAG) of an 0-255 sRGB channel triple.</summary>
    private static double Luminance(double r, double g, double b)
    {
        // Linearizes one channel. For example, 37 gives 37/255 ≈ 0.145, which is above the 0.03928
        // knee, so the result is ((0.145+0.055)/1.055)^2.4 ≈ 0.0185.
        static double Channel(double value)
        {
            var normalized = value / 255;
            return normalized <= 0.03928 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        // For #2563eb (37, 99, 235) the weighted sum is about 0.153.
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }

    /// <summary>
    /// Text colour for panels and launcher on the brand colour: dark text on light colours,
    /// white text otherwise.
    /// </summary>
    private static string ComputeContrast(string hexColor)
    {
        var (r, g, b) = ParseHex(hexColor);
        // The 0.4 cut-off picks the text colour: #2563eb scores about 0.153 and gets white, while
        // #ffffff scores 1 and gets the dark tone.
        return Luminance(r, g, b) > 0.4 ? "#111827" : "#ffffff";
    }

    /// <summary>
    /// A readable text/accent tone derived from the brand colour. It keeps the brand colour as its
    /// starting point and lifts or deepens it just enough to clear roughly 4.5:1 against the widget
    /// panel, so bubble and offer text stays legible on both light and dark themes.
    /// </summary>
    private static string ComputeAccent(string hexColor, bool darkBackground)
    {
        static double Ratio(double first, double second)
        {
            var lighter = Math.Max(first, second);
            var darker = Math.Min(first, second);
            // The 0.05 offsets keep the ratio finite when a luminance is 0, so results run from 1
            // (equal colours) to 21 (black on white).
            return (lighter + 0.05) / (darker + 0.05);
        }

        var (r, g, b) = ParseHex(hexColor);
        var red = (double)r;
        var green = (double)g;
        var blue = (double)b;
        // These fixed triples are the dark and light panel colours the accent is measured against;
        // the light panel's luminance is about 0.908.
        var panelLuminance = darkBackground ? Luminance(42, 49, 64) : Luminance(241, 245, 249);

        // Step toward white (dark theme) or black (light theme) until the floor contrast is met.
        for (var step = 0; step < 24 && Ratio(Luminance(red, green, blue), panelLuminance) < 4.5; step++)
        {
            // The loop ends once the ratio reaches 4.5 or after 24 steps, whichever comes first.
            // On the light panel #2563eb already scores about 4.72, so it returns unchanged. On
            // the dark panel it scores about 2.52, so each step closes 12% of the gap to 255; on
            // the first pass red 37 becomes about 63.
            if (darkBackground)
            {
                red += (255 - red) * 0.12;
                green += (255 - green) * 0.12;
                blue += (255 - blue) * 0.12;
            }
            else
            {
                // Scaling every channel by 0.88 darkens toward black while keeping the channels'
                // proportions, so the hue stays near the brand colour.
                red *= 0.88;
                green *= 0.88;
                blue *= 0.88;
            }
        }

        // Both branches move channels toward 0 or 255 without passing them, so each rounded
        // channel formats as two lowercase hex digits.
        return $"#{(int)Math.Round(red):x2}{(int)Math.Round(green):x2}{(int)Math.Round(blue):x2}";
    }

    private static (int Red, int Green, int Blue) ParseHex(string hexColor)
    {
        try
        {
            var hex = (hexColor ?? string.Empty).TrimStart('#');
            if (hex.Length == 6)
            {
                // Convert.ToInt32 with base 16 throws on non-hex characters. The empty catch
                // swallows that, so the default below is returned.
                return (Convert.ToInt32(hex[..2], 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }
        }
        catch
        {
        }

        // These are the channels of #2563eb, the same default SafeColor returns, so the two
        // fallbacks agree.
        return (37, 99, 235);
    }

    /// <summary>Guard against junk in the colour setting before it is injected into style/script.</summary>
    private static string SafeColor(string hexColor)
    {
        var color = (hexColor ?? string.Empty).Trim();
        // After trimming, only '#' plus six hex digits of either case is accepted: '#ABCDEF'
        // becomes '#abcdef', while '2563eb', '#abc' or null get the default.
        if (color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit))
            return color.ToLowerInvariant();

        return "#2563eb";
    }

    private bool ShouldRender(SalesChatbotSettings settings)
    {
        // The controller name is lower-cased so matching ignores case. A missing route value
        // becomes empty and matches none of the names below.
        var controller = (ViewContext.RouteData?.Values["controller"] as string ?? string.Empty).ToLowerInvariant();

        // Checkout controllers are hidden either by HideOnCheckout or by ShowOnPages 1. Under
        // ShowOnPages 2 the next rule hides them too. Any other ShowOnPages value shows the widget
        // on every remaining page.
        if ((controller == "checkout" || controller == "onepagecheckout") &&
            (settings.HideOnCheckout || settings.ShowOnPages == 1))
            return false;

        if (settings.ShowOnPages == 2)
            return controller == "home" ||
                   controller == "catalog" ||
                   controller == "product";

        return true;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(store.Id);

        if (!settings.Enabled || !ShouldRender(settings))
            return Content(string.Empty);

        var primaryColor = SafeColor(settings.PrimaryColor);

        // Delays are kept within 0-120 seconds and the effect within 0-7, and a non-positive
        // MaxMessageLength becomes 1000. The avatar URL stays empty unless AvatarMode is 1 and a
        // picture id is set, and is requested at 96 pixels.
        var model = new ChatbotWidgetModel
        {
            BotName = string.IsNullOrWhiteSpace(settings.BotName)
                ? await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Widget.BotNameDefault")
                : settings.BotName,
            LauncherText = string.IsNullOrWhiteSpace(settings.LauncherText)
                ? await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Widget.LauncherTextDefault")
                : settings.LauncherText,
            PrimaryColor = primaryColor,
            PrimaryContrast = ComputeContrast(primaryColor),
            AccentLight = ComputeAccent(primaryColor, false),
            AccentDark = ComputeAccent(primaryColor, true),
            PositionLeft = settings.Position == 1,
            Theme = settings.Theme,
            AvatarUrl = settings.AvatarMode == 1 && settings.AvatarPictureId > 0
                ? await _pictureService.GetPictureUrlAsync(settings.AvatarPictureId, targetSize: 96)
                : string.Empty,
            AutoOpenDelaySeconds = Math.Clamp(settings.AutoOpenDelaySeconds, 0, 120),
            LauncherEffect = Math.Clamp(settings.LauncherEffect, 0, 7),
            LauncherEffectDelaySeconds = Math.Clamp(settings.LauncherEffectDelaySeconds, 0, 120),
            MaxMessageLength = settings.MaxMessageLength > 0 ? settings.MaxMessageLength : 1000,
            InitUrl = Url.RouteUrl("Nop.Plugin.Misc.SalesChatbot.Init")!,
            MessageUrl = Url.RouteUrl("Nop.Plugin.Misc.SalesChatbot.Message")!,
            LeadUrl = Url.RouteUrl("Nop.Plugin.Misc.SalesChatbot.Lead")!
        };

        return View("~/Plugins/Misc.SalesChatbot/Views/Shared/Components/SalesChatbot/Default.cshtml", model);
    }

    #endregion
}
