/*
 * Stores chatbot leads through the repository and, after each insert, tries to queue an HTML email
 * to the store owner. InsertLeadAsync sets the creation time, inserts the row, then calls
 * NotifyOwnerAsync. That method loads the lead's store settings, checks an hourly per-store
 * ceiling with CountRecentLeadsByStoreAsync, picks a sending account, resolves a language, and
 * builds a localized, HTML-encoded body before enqueuing it. The remaining methods are plain
 * updates, deletes, paged search, and counts by IP, by conversation or by store, over the same
 * repository.
 */
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;

using System.Net;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// Persists CRM leads and owns the owner-notification email path.
/// </summary>
public class ChatbotLeadService : IChatbotLeadService
{
    #region Fields

    private readonly IEmailAccountService _emailAccountService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IQueuedEmailService _queuedEmailService;
    private readonly IRepository<ChatbotLead> _leadRepository;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly LocalizationSettings _localizationSettings;

    #endregion

    #region Ctor

    public ChatbotLeadService(
        IEmailAccountService emailAccountService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IQueuedEmailService queuedEmailService,
        IRepository<ChatbotLead> leadRepository,
        ISettingService settingService,
        IStoreService storeService,
        LocalizationSettings localizationSettings)
    {
        _emailAccountService = emailAccountService;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _queuedEmailService = queuedEmailService;
        _leadRepository = leadRepository;
        _settingService = settingService;
        _storeService = storeService;
        _localizationSettings = localizationSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Queues an owner notification for a captured lead.
    /// </summary>
    /// <remarks>
    /// Enqueued rather than sent inline so a slow SMTP handshake never holds up the conversation.
    /// Notification failure must never lose the lead itself: the row is already stored, and any
    /// error here is only logged.
    ///
    /// Delivery is withheld above a per-store hourly ceiling of leads; the lead is still kept, and
    /// the condition is logged so it is visible rather than silent.
    /// </remarks>
    /// <param name="lead">The lead that was stored</param>
    private async Task NotifyOwnerAsync(ChatbotLead lead)
    {
        try
        {
            var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(lead.StoreId);

            // With notifications turned off, the method returns before the hourly count query
            // runs.
            if (!settings.NotifyLeadByEmail)
                return;

            // The lead is already inserted when this runs, so the count includes it. Sixteen leads
            // in the past hour, this one included, gives 16 > 15 and suppresses the email; with
            // fifteen the email is still queued.
            if (await CountRecentLeadsByStoreAsync(lead.StoreId, DateTime.UtcNow.AddHours(-1)) > 15)
            {
                await _logger.WarningAsync(
                    $"SalesChatbot: lead notification suppressed — more than 15 leads in the last hour (store {lead.StoreId}). Leads are still being stored.");

                return;
            }

            // The queued email must come from an account that can actually send.
            var emailAccounts = await _emailAccountService.GetAllEmailAccountsAsync();
            // Only the first account returned is used. When there is none, nothing is queued and
            // nothing is logged.
            var emailAccount = emailAccounts.FirstOrDefault();
            if (emailAccount is null)
                return;

            // The recipient is the trimmed configured address, or the sending account's own
            // address when that setting is blank.
            var toEmail = !string.IsNullOrWhiteSpace(settings.LeadNotificationEmail)
                ? settings.LeadNotificationEmail.Trim()
                : emailAccount.Email;

            var languageId = settings.LeadNotificationLanguageId;
            // A configured id of 0 or less means "use the admin default". Any id that then fails
            // to resolve falls back to the first language listed, or to 0 when no language exists.
            if (languageId <= 0)
                languageId = _localizationSettings.DefaultAdminLanguageId;

            // Fall back when the configured language no longer exists.
            if (await _languageService.GetLanguageByIdAsync(languageId) is null)
            {
                var languages = await _languageService.GetAllLanguagesAsync();
                languageId = languages.FirstOrDefault()?.Id ?? 0;
            }

            var store = await _storeService.GetStoreByIdAsync(lead.StoreId);
            // A missing store yields an empty name in both the subject and the footer.
            var storeName = store?.Name ?? string.Empty;

            // Every resource key is prefixed with the plugin's namespace and looked up in the
            // language resolved above.
            Task<string> L(string key) => _localizationService.GetResourceAsync($"Plugins.Misc.SalesChatbot.{key}", languageId);

            // The subject is not HTML-encoded because it never enters the body. Placeholder {0}
            // receives the store name and {1} the lead name. A resource whose placeholders do not
            // fit these arguments makes string.Format throw, and the catch below logs that error.
            var subject = string.Format(await L("Lead.Email.Subject"), storeName, lead.Name);
            var heading = WebUtility.HtmlEncode(await L("Lead.Email.Heading"));
            var nameLabel = WebUtility.HtmlEncode(await L("Lead.Email.Name"));
            var nameValue = WebUtility.HtmlEncode(lead.Name);
            var emailLabel = WebUtility.HtmlEncode(await L("Lead.Email.EmailLabel"));
            var emailValue = WebUtility.HtmlEncode(lead.Email);

            // The phone and message rows are left out entirely when blank. Their labels and values
            // are encoded separately, like the name and email rows.
            var phoneRow = string.IsNullOrWhiteSpace(lead.Phone)
                ? string.Empty
                : "<p><strong>" + WebUtility.HtmlEncode(await L("Lead.Email.Phone")) + ":</strong> " + WebUtility.HtmlEncode(lead.Phone) + "</p>";

            var messageRow = string.IsNullOrWhiteSpace(lead.Message)
                ? string.Empty
                : "<p><strong>" + WebUtility.HtmlEncode(await L("Lead.Email.Message")) + ":</strong><br />" + WebUtility.HtmlEncode(lead.Message) + "</p>";

            // The footer is formatted with the store name first and encoded afterwards, so the
            // encoding covers both the resource text and the name.
            var footerText = await L("Lead.Email.Footer");

            // The notification is HTML, so each value is encoded once for the mail client's
            // HTML renderer.
            var body =
                $"<h2>{heading}</h2>" +
                $"<p><strong>{nameLabel}:</strong> {nameValue}</p>" +
                $"<p><strong>{emailLabel}:</strong> {emailValue}</p>" +
                $"{phoneRow}{messageRow}" +
                $"<p>{WebUtility.HtmlEncode(string.Format(footerText, storeName))}</p>";

            // EmailAccountId ties the queued item to the same account whose address fills From.
            await _queuedEmailService.InsertQueuedEmailAsync(new QueuedEmail
            {
                PriorityId = (int)QueuedEmailPriority.High,
                From = emailAccount.Email,
                FromName = emailAccount.DisplayName,
                To = toEmail,
                ToName = string.Empty,
                Subject = subject,
                Body = body,
                CreatedOnUtc = DateTime.UtcNow,
                EmailAccountId = emailAccount.Id
            });
        }
        catch (Exception exception)
        {
            // Every failure from the settings load through the enqueue ends here. InsertLeadAsync
            // therefore returns normally with the lead already stored.
            await _logger.ErrorAsync("SalesChatbot: failed to queue the lead notification email.", exception);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Inserts a lead and notifies the owner. The caller-supplied
    /// <see cref="ChatbotLead.CreatedOnUtc"/> is overwritten with the current time.
    /// </summary>
    public virtual async Task InsertLeadAsync(ChatbotLead lead)
    {
        ArgumentNullException.ThrowIfNull(lead);

        // Setting the server UTC time before the insert keeps the stored timestamp consistent with
        // the one-hour windows used by the count methods.
        lead.CreatedOnUtc = DateTime.UtcNow;

        await _leadRepository.InsertAsync(lead);

        // Awaited after the insert, so a lead is never notified without having been stored first.
        await NotifyOwnerAsync(lead);
    }

    public virtual async Task<ChatbotLead> GetLeadByIdAsync(int leadId)
    {
        return await _leadRepository.GetByIdAsync(leadId, cache => default!, useShortTermCache: false);
    }

    public virtual async Task UpdateLeadAsync(ChatbotLead lead)
    {
        ArgumentNullException.ThrowIfNull(lead);

        await _leadRepository.UpdateAsync(lead);
    }

    public virtual async Task DeleteLeadAsync(ChatbotLead lead)
    {
        ArgumentNullException.ThrowIfNull(lead);

        await _leadRepository.DeleteAsync(lead);
    }

    public virtual async Task<IPagedList<ChatbotLead>> SearchLeadsAsync(
        int storeId,
        int? statusId = null,
        string keywords = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        return await _leadRepository.GetAllPagedAsync(query =>
        {
            // Leads with store 0 are visible in every store.
            if (storeId > 0)
                query = query.Where(lead => lead.StoreId == storeId || lead.StoreId == 0);

            if (statusId.HasValue)
                query = query.Where(lead => lead.StatusId == statusId.Value);

            if (!string.IsNullOrWhiteSpace(keywords))
                query = query.Where(lead => lead.Name.Contains(keywords) || lead.Email.Contains(keywords));

            // Newest first. With the default pageSize of int.MaxValue, all matches come back in
            // one page.
            return query.OrderByDescending(lead => lead.CreatedOnUtc);
        }, pageIndex, pageSize);
    }

    public virtual async Task<int> CountRecentLeadsByIpAsync(string ipAddress, DateTime sinceUtc)
    {
        // A blank IP returns 0 without querying, so leads stored without an IP never add to any IP
        // count.
        if (string.IsNullOrWhiteSpace(ipAddress))
            return 0;

        // Matching rows are loaded and then counted, so the work grows with the number of leads in
        // the window.
        var leads = await _leadRepository.GetAllAsync(query => query
            .Where(lead => lead.IpAddress == ipAddress && lead.CreatedOnUtc >= sinceUtc));

        return leads.Count;
    }

    public virtual async Task<int> CountLeadsByConversationAsync(int conversationId)
    {
        // Ids of 0 or less return 0 without touching the repository.
        if (conversationId <= 0)
            return 0;

        var leads = await _leadRepository.GetAllAsync(query => query
            .Where(lead => lead.ConversationId == conversationId));

        return leads.Count;
    }

    public virtual async Task<int> CountRecentLeadsByStoreAsync(int storeId, DateTime sinceUtc)
    {
        // Unlike the IP count, this has no guard. Store 0 counts only leads stored with store 0,
        // and NotifyOwnerAsync calls it with a window of one hour.
        var leads = await _leadRepository.GetAllAsync(query => query
            .Where(lead => lead.StoreId == storeId && lead.CreatedOnUtc >= sinceUtc));

        return leads.Count;
    }

    #endregion
}
