/*
 * Serves the admin pages for browsing, inspecting and deleting stored chatbot conversations. Each
 * list page has a GET action that renders a view from an empty search model, and a POST overload
 * of the same name that takes a filled search model and returns the prepared list model as JSON.
 * The model factory builds every model, and the conversation service loads and deletes records.
 * Reading needs the view-conversations permission, while deleting needs the manage permission.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

/// <summary>
/// Admin area, admin authorization and antiforgery validation apply to every action, so each POST
/// here must carry a valid antiforgery token.
/// </summary>
[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class ChatbotConversationController : BasePluginController
{
    private readonly ChatbotAdminModelFactory _modelFactory;
    private readonly IChatbotConversationService _conversationService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;

    public ChatbotConversationController(
        ChatbotAdminModelFactory modelFactory,
        IChatbotConversationService conversationService,
        ILocalizationService localizationService,
        INotificationService notificationService)
    {
        _modelFactory = modelFactory;
        _conversationService = conversationService;
        _localizationService = localizationService;
        _notificationService = notificationService;
    }

    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> List()
    {
        var model = await _modelFactory.PrepareConversationSearchModelAsync(new ConversationSearchModel());
        return View(SalesChatbotDefaults.AdminView("ChatbotConversation", "List"), model);
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> List(ConversationSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareConversationListModelAsync(searchModel);
        return Json(model);
    }

    /// <summary>
    /// This View(int) overload sits beside the base controller's View helpers; the call below with
    /// a path and a model still resolves to the base method that renders a view.
    /// </summary>
    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> View(int id)
    {
        var conversation = await _conversationService.GetByIdAsync(id);
        // An unknown id sends the user back to the list instead of showing an error.
        if (conversation == null)
        {
            return RedirectToAction("List");
        }

        var model = await _modelFactory.PrepareConversationDetailsModelAsync(conversation);
        return View(SalesChatbotDefaults.AdminView("ChatbotConversation", "View"), model);
    }

    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> Unanswered()
    {
        var model = await _modelFactory.PrepareUnansweredSearchModelAsync(new UnansweredSearchModel());
        return View(SalesChatbotDefaults.AdminView("ChatbotConversation", "Unanswered"), model);
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> Unanswered(UnansweredSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareUnansweredListModelAsync(searchModel);
        return Json(model);
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Delete(int id)
    {
        var conversation = await _conversationService.GetByIdAsync(id);
        // A missing conversation is skipped without a notification, but the redirect to the list
        // still happens.
        if (conversation != null)
        {
            await _conversationService.DeleteConversationAsync(conversation);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Conversation.Deleted"));
        }

        return RedirectToAction("List");
    }
}
