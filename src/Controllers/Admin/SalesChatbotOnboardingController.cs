/*
 * Serves the admin onboarding page for the chatbot plugin to administrators holding the
 * Misc.SalesChatbot.Manage permission. Index asks the setup-status service for the store's
 * progress and hands it to the model factory, together with links to the configuration page and
 * the knowledge list. MarkKnowledgeReviewed stores a review timestamp in the plugin settings, then
 * redirects back to Index.
 */
#nullable enable
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Onboarding;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class SalesChatbotOnboardingController : BasePluginController
{
    #region Fields

    private readonly ChatbotAdminModelFactory _modelFactory;
    private readonly IChatbotSetupStatusService _setupStatusService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    #endregion

    #region Ctor

    public SalesChatbotOnboardingController(
        ChatbotAdminModelFactory modelFactory,
        IChatbotSetupStatusService setupStatusService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _modelFactory = modelFactory;
        _setupStatusService = setupStatusService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    #endregion

    #region Methods

    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Index()
    {
        // With no store selected the scope is 0; the status (trial counters included, kept under
        // the real store id) is then read for the current store.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var setupStatus = await _setupStatusService.GetSetupStatusAsync(
            storeScope > 0 ? storeScope : (await _storeContext.GetCurrentStoreAsync()).Id);

        // Both links are built with Url.Action, and the null-forgiving operator takes for granted
        // that each resolves to a URL.
        var model = await _modelFactory.PrepareOnboardingModelAsync(
            setupStatus,
            Url.Action("Configure", "SalesChatbotConfiguration")!,
            Url.Action("List", "ChatbotKnowledge")!);

        return View(SalesChatbotDefaults.AdminView("SalesChatbotOnboarding", "Index"), model);
    }

    [CheckPermission("Misc.SalesChatbot.Manage")]
    [HttpPost]
    public async Task<IActionResult> MarkKnowledgeReviewed()
    {
        // Unlike Index, this saves under the raw scope. With no store selected (0), the timestamp
        // is written as the value shared by all stores rather than for the current store.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeScope);
        // The round-trip "O" format gives ISO 8601 text ending in Z, which parses back to the same
        // UTC instant.
        settings.KbReviewedUtc = DateTime.UtcNow.ToString("O");
        // Only this one property is saved, so the other settings in the object are left as stored.
        await _settingService.SaveSettingAsync(settings, s => s.KbReviewedUtc, storeScope);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Onboarding.Step2.Reviewed"));

        // Redirecting after the POST means a browser refresh reloads Index instead of resubmitting
        // the form.
        return RedirectToAction(nameof(Index));
    }

    #endregion
}
