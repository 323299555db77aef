/*
 * Serves the admin pages for chatbot leads. It renders the list page, returns grid data as JSON,
 * changes a lead's status, deletes a lead and exports leads as a CSV download. Viewing, status
 * changes and export need the ViewConversations permission, while deletion needs Manage. List
 * views are built by the model factory. Lookups and writes go through the lead service, and
 * success messages are shown through the notification service with localized text.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Leads;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

/// <summary>
/// Limits every action to the admin area and to authorized admins. It also validates the
/// antiforgery token on POST actions.
/// </summary>
[Area("Admin")]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class ChatbotLeadController : BasePluginController
{
    private readonly ChatbotAdminModelFactory _modelFactory;
    private readonly IChatbotLeadService _leadService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;

    public ChatbotLeadController(
        ChatbotAdminModelFactory modelFactory,
        IChatbotLeadService leadService,
        ILocalizationService localizationService,
        INotificationService notificationService)
    {
        _modelFactory = modelFactory;
        _leadService = leadService;
        _localizationService = localizationService;
        _notificationService = notificationService;
    }

    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> List()
    {
        // The GET builds the page from an empty search model, and the grid then loads its rows
        // through the POST overload below.
        var model = await _modelFactory.PrepareLeadSearchModelAsync(new LeadSearchModel());
        return View(SalesChatbotDefaults.AdminView("ChatbotLead", "List"), model);
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> List(LeadSearchModel searchModel)
    {
        var model = await _modelFactory.PrepareLeadListModelAsync(searchModel);
        return Json(model);
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> SetStatus(int id, int statusId)
    {
        var lead = await _leadService.GetLeadByIdAsync(id);
        // An unknown id, or a statusId outside ChatbotLeadStatus (for example 99), leaves the lead
        // unchanged and shows no notification. The same empty JSON is returned either way, so the
        // caller cannot tell success from a no-op.
        if (lead is not null && Enum.IsDefined(typeof(ChatbotLeadStatus), statusId))
        {
            lead.StatusId = statusId;
            await _leadService.UpdateLeadAsync(lead);
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Lead.Updated"));
        }

        return new NullJsonResult();
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Delete(int id)
    {
        // A missing lead is not treated as an error: nothing is deleted, no notification appears,
        // and the response is the same empty JSON.
        var lead = await _leadService.GetLeadByIdAsync(id);
        if (lead is not null)
        {
            await _leadService.DeleteLeadAsync(lead);
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Lead.Deleted"));
        }

        return new NullJsonResult();
    }

    [CheckPermission("Misc.SalesChatbot.ViewConversations")]
    public async Task<IActionResult> ExportCsv()
    {
        var leads = await _leadService.SearchLeadsAsync(0, null, null, 0, int.MaxValue);
        var sb = new StringBuilder();
        // The column order here must match the argument order of AppendJoin below.
        sb.AppendLine("Id,CreatedOnUtc,Name,Email,Phone,Status,Message,ConversationId");
        foreach (var lead in leads)
        {
            // Ids and dates use the invariant culture, with dates in the round-trip "O" format.
            // Null Phone and Message become empty strings before escaping, and Status is written
            // as the enum name.
            sb.AppendJoin(',',
                lead.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                lead.CreatedOnUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ChatbotCsv.EscapeUntrusted(lead.Name),
                ChatbotCsv.EscapeUntrusted(lead.Email),
                ChatbotCsv.EscapeUntrusted(lead.Phone ?? string.Empty),
                lead.Status.ToString(),
                ChatbotCsv.EscapeUntrusted(lead.Message ?? string.Empty),
                lead.ConversationId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // AppendJoin adds no line ending, so each row is ended here.
            sb.AppendLine();
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark.
        return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", "sales-chatbot-leads.csv");
    }
}
