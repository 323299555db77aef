/*
 * Builds the view models for the sales chatbot's admin pages: configuration with license state,
 * knowledge entries, conversations and transcripts, unanswered questions, leads and an onboarding
 * checklist. Each public method fills dropdowns with labels resolved through ResourceAsync, which
 * adds the plugin key prefix, and may query a service and map rows through PrepareToGridAsync.
 * Grid pages are 1-based in the search models and become 0-based indexes for the services. Filter
 * dropdowns reserve value 0 for "All", so real choices are shifted or numbered by position and
 * decoded again in the matching list method. The factory keeps no state beyond its injected
 * services.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Conversations;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Leads;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Web.Framework.Models.Extensions;

namespace Nop.Plugin.Misc.SalesChatbot.Factories;

/// <summary>
/// Prepares admin-facing models for the Chatbot plugin.
/// Localized labels for enum options are resolved here so the views stay free of hardcoded text.
/// </summary>
public class ChatbotAdminModelFactory
{
    #region Fields

    /// <summary>
    /// Each service is assigned once in the constructor and only read afterwards.
    /// </summary>
    private readonly IChatbotConversationService _conversationService;
    private readonly IChatbotLeadService _leadService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public ChatbotAdminModelFactory(
        IChatbotConversationService conversationService,
        IChatbotLeadService leadService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IKnowledgeBaseService knowledgeBaseService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ISalesChatbotLicenseService licenseService,
        ISettingService settingService)
    {
        _conversationService = conversationService;
        _leadService = leadService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _knowledgeBaseService = knowledgeBaseService;
        _languageService = languageService;
        _localizationService = localizationService;
        _licenseService = licenseService;
        _settingService = settingService;
    }

    #endregion

    #region Configuration

    /// <summary>
    /// Prepares the configuration model with all static option lists and the license state.
    /// </summary>
    public virtual async Task<Areas.Admin.Models.Configuration.ConfigurationModel> PrepareConfigurationModelAsync(
        Areas.Admin.Models.Configuration.ConfigurationModel model,
        int storeScope,
        int usageStoreId)
    {
        model.ActiveStoreScopeConfiguration = storeScope;

        // Each pair is a stored setting value and a label suffix, so (2, "Dark") becomes an option
        // with value "2" and the text of "Plugins.Misc.SalesChatbot.Option.Theme.Dark".
        model.AvailableSensitivities = await BuildOptionsAsync("Sensitivity",
            (0, "Low"), (1, "Medium"), (2, "High"));
        model.AvailablePositions = await BuildOptionsAsync("Position",
            (0, "Right"), (1, "Left"));
        model.AvailableThemes = await BuildOptionsAsync("Theme",
            (0, "Auto"), (1, "Light"), (2, "Dark"));
        model.AvailableAvatarModes = await BuildOptionsAsync("AvatarMode",
            (0, "Default"), (1, "Upload"));
        model.AvailableShowOnPages = await BuildOptionsAsync("ShowOnPages",
            (0, "All"), (1, "AllButCheckout"), (2, "Catalog"));
        model.AvailableLauncherEffects = await BuildOptionsAsync("LauncherEffect",
            (0, "None"), (1, "NewMessage"), (2, "Pulse"), (3, "Halo"), (4, "Breathing"), (5, "Bounce"), (6, "Wiggle"), (7, "Ripple"));
        model.AvailableOperationModes = await BuildOptionsAsync("OperationMode",
            (0, "RulesOnly"), (1, "Mixed"), (2, "AiFirst"));
        model.AvailableAiProviders = await BuildOptionsAsync("AiProvider",
            (0, "Claude"), (1, "OpenAiCompatible"));
        model.AvailableAiTones = await BuildOptionsAsync("AiTone",
            (0, "Friendly"), (1, "Formal"));
        model.AvailableSpendCapActions = await BuildOptionsAsync("SpendCapAction",
            (0, "Degrade"), (1, "Pause"));

        // The "0" item comes first and stands for the default choice, ahead of the real language
        // ids.
        model.AvailableLanguages.Add(new SelectListItem(
            await ResourceAsync("Fields.LeadNotificationLanguageId.Default"), "0"));

        // The arguments ask for hidden languages too and apply no store filter, so every language
        // can be picked.
        foreach (var language in await _languageService.GetAllLanguagesAsync(true, 0))
        {
            model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));
        }

        // License status for the configuration card.
        var status = await _licenseService.GetStatusAsync();
        // Conversation usage is counted for usageStoreId, while knowledge usage and the settings
        // below use storeScope; the two can differ.
        var (conversationsUsed, conversationsQuota) = await _licenseService.GetTrialConversationUsageAsync(usageStoreId);
        var (knowledgeUsed, knowledgeQuota) = await _licenseService.GetTrialKnowledgeUsageAsync(storeScope);
        // The settings only supply the purchase address, and a null, empty or whitespace value
        // falls back to the fixed default.
        var licenseSettings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeScope);
        // IsLicensed needs both a valid status and a signed license, so a valid trial alone is not
        // shown as licensed. Missing dates stay null through ?., and online timestamps get a
        // literal UTC suffix.
        model.License = new Areas.Admin.Models.Configuration.LicenseStatusModel
        {
            IsLicensed = status.IsValid && status.HasSignedLicense,
            IsTrialActive = status.IsTrial,
            IsInGracePeriod = status.IsInGracePeriod,
            LicensedDomains = string.Join(", ", status.LicensedDomains),
            LicensedTo = status.LicensedTo,
            IsPerpetual = status.IsPerpetual,
            ExpiresAt = status.ExpiresAtUtc?.ToString("yyyy-MM-dd"),
            CurrentHost = status.CurrentHost,
            PurchaseUrl = string.IsNullOrWhiteSpace(licenseSettings.LicensePurchaseUrl) ? "https://vendor.example" : licenseSettings.LicensePurchaseUrl,
            TrialConversationsUsed = conversationsUsed,
            TrialConversationsQuota = conversationsQuota,
            TrialKnowledgeUsed = knowledgeUsed,
            TrialKnowledgeQuota = knowledgeQuota,
            ShowOnlineValidation = SalesChatbotLicenseDefaults.EnforcementOn,
            OnlineStatus = status.OnlineStatus,
            IsRevokedOnline = status.IsRevokedOnline,
            IsOnlineObservation = status.IsOnlineObservation,
            OnlineReceivedAt = status.OnlineReceivedAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            OnlineLastAttempt = status.OnlineLastAttemptAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            OnlineLastError = status.OnlineLastError
        };

        return model;
    }

    #endregion

    #region Knowledge

    /// <summary>
    /// Prepares the knowledge search model with filter options.
    /// </summary>
    public virtual async Task<KnowledgeEntrySearchModel> PrepareKnowledgeSearchModelAsync(
        KnowledgeEntrySearchModel searchModel)
    {
        // The same "All" item, value 0, goes into both the category and the active filter lists.
        var all = new SelectListItem(await ResourceAsync("Option.All"), "0");
        searchModel.AvailableCategories.Add(all);

        foreach (var option in await BuildCategoryOptionsAsync())
        {
            // Category values are shifted up by one so that 0 can mean "All" while General (0)
            // stays selectable: General becomes "1" and Shipping (10) becomes "11".
            // PrepareKnowledgeListModelAsync subtracts the one again.
            searchModel.AvailableCategories.Add(new SelectListItem(option.Text, (int.Parse(option.Value) + 1).ToString()));
        }

        // Yes is 1 and No is 2, which the switch in PrepareKnowledgeListModelAsync turns into true
        // and false.
        searchModel.AvailableActiveOptions.Add(all);
        searchModel.AvailableActiveOptions.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Admin.Common.Yes"), "1"));
        searchModel.AvailableActiveOptions.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Admin.Common.No"), "2"));

        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Prepares the paged list of knowledge entries.
    /// </summary>
    public virtual async Task<KnowledgeEntryListModel> PrepareKnowledgeListModelAsync(
        KnowledgeEntrySearchModel searchModel)
    {
        // This undoes the +1 shift from the search model: 11 gives 10 (Shipping), 1 gives 0
        // (General), and 0 or less gives null, meaning no category filter.
        int? categoryId = searchModel.SearchCategoryId > 0 ? searchModel.SearchCategoryId - 1 : null;
        // Any value other than 1 or 2, including the "All" value 0, leaves the active filter off.
        bool? active = searchModel.SearchActiveId switch
        {
            1 => true,
            2 => false,
            _ => null
        };

        // The grid's 1-based page becomes a 0-based index, so page 1 is index 0.
        var entries = await _knowledgeBaseService.SearchEntriesAsync(0,
            keywords: searchModel.SearchKeywords,
            categoryId: categoryId,
            active: active,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Language names are looked up once per request, so mapping each row needs only a
        // dictionary read instead of a service call.
        var languages = (await _languageService.GetAllLanguagesAsync(true, 0))
            .ToDictionary(language => language.Id, language => language.Name);

        var allLanguagesText = await ResourceAsync("Knowledge.Fields.Language.All");

        // Rows are mapped lazily inside the factory lambda that PrepareToGridAsync calls. An entry
        // with LanguageId 0, or with an id not in the dictionary, shows the "all languages" label.
        return await new KnowledgeEntryListModel().PrepareToGridAsync(searchModel, entries, () =>
            entries.SelectAwait(async entry => new KnowledgeEntryModel
            {
                Id = entry.Id,
                Question = entry.Question,
                CategoryId = entry.CategoryId,
                CategoryText = await CategoryTextAsync(entry.CategoryId),
                LanguageId = entry.LanguageId,
                LanguageText = entry.LanguageId > 0 && languages.TryGetValue(entry.LanguageId, out var name) ? name : allLanguagesText,
                Active = entry.Active,
                DisplayOrder = entry.DisplayOrder
            }));
    }

    /// <summary>
    /// Prepares the knowledge editor model, hydrating it from an existing entry when provided.
    /// </summary>
    public virtual async Task<KnowledgeEntryModel> PrepareKnowledgeEntryModelAsync(
        KnowledgeEntryModel model,
        ChatbotKnowledgeEntry entry)
    {
        // A model that is passed in wins over the entry, so values already on it are kept and only
        // the option lists below are refilled.
        if (entry != null && model == null)
        {
            // Keywords and synonyms are stored as JSON arrays and shown as comma text, for example
            // ["ship","delivery"] becomes "ship, delivery".
            model = new KnowledgeEntryModel
            {
                Id = entry.Id,
                Question = entry.Question,
                AnswerHtml = entry.AnswerHtml,
                Keywords = JsonArrayToCommaText(entry.KeywordsJson),
                Synonyms = JsonArrayToCommaText(entry.SynonymsJson),
                ButtonsJson = entry.ButtonsJson,
                CategoryId = entry.CategoryId,
                LanguageId = entry.LanguageId,
                Active = entry.Active,
                DisplayOrder = entry.DisplayOrder
            };
        }

        // With neither a model nor an entry, a blank model starts out active.
        model ??= new KnowledgeEntryModel { Active = true };

        // Here categories keep their raw values (General is "0"), unlike the search filter, which
        // shifts them by one.
        model.AvailableCategories = await BuildCategoryOptionsAsync();
        // Language "0" marks an entry that applies to all languages.
        model.AvailableLanguages.Add(new SelectListItem(await ResourceAsync("Knowledge.Fields.Language.All"), "0"));

        foreach (var language in await _languageService.GetAllLanguagesAsync(true, 0))
        {
            model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));
        }

        return model;
    }

    #endregion

    #region Conversations

    /// <summary>
    /// Prepares the conversation search model.
    /// </summary>
    public virtual Task<ConversationSearchModel> PrepareConversationSearchModelAsync(ConversationSearchModel searchModel)
    {
        // Nothing here is asynchronous, so the model is returned as an already completed task.
        searchModel.SetGridPageSize();
        return Task.FromResult(searchModel);
    }

    /// <summary>
    /// Prepares the paged list of chatbot conversations.
    /// </summary>
    public virtual async Task<ConversationListModel> PrepareConversationListModelAsync(ConversationSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // The from date is read in the current user's time zone and turned into UTC.
        DateTime? createdFrom = searchModel.SearchCreatedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.SearchCreatedFrom.Value, timeZone)
            : null;

        // One day is added to the to date before conversion, so choosing day D gives a bound at
        // the midnight that starts D+1, and the whole of day D falls below it.
        DateTime? createdTo = searchModel.SearchCreatedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.SearchCreatedTo.Value.AddDays(1), timeZone)
            : null;

        var conversations = await _conversationService.SearchConversationsAsync(0,
            createdFromUtc: createdFrom,
            createdToUtc: createdTo,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Each row goes through PrepareConversationRowAsync, which can make one customer lookup
        // and one language lookup per conversation.
        return await new ConversationListModel().PrepareToGridAsync(searchModel, conversations, () =>
            conversations.SelectAwait(async conversation => await PrepareConversationRowAsync(conversation)));
    }

    /// <summary>
    /// Prepares one conversation row.
    /// </summary>
    public virtual async Task<ConversationModel> PrepareConversationRowAsync(ChatbotConversation conversation)
    {
        // The anonymous label stays unless CustomerId is positive, the customer exists and its
        // Email is non-null; an empty email string replaces it, because ?? only checks for null.
        var customerText = await ResourceAsync("Conversation.Anonymous");

        if (conversation.CustomerId > 0)
        {
            var customer = await _customerService.GetCustomerByIdAsync(conversation.CustomerId);

            if (customer != null)
            {
                customerText = customer.Email ?? customerText;
            }
        }

        // LanguageId 0 skips the lookup, and an unknown language gives an empty name.
        var language = conversation.LanguageId > 0
            ? await _languageService.GetLanguageByIdAsync(conversation.LanguageId)
            : null;

        return new ConversationModel
        {
            Id = conversation.Id,
            StartedOn = await _dateTimeHelper.ConvertToUserTimeAsync(conversation.CreatedOnUtc, DateTimeKind.Utc),
            LastMessageOn = await _dateTimeHelper.ConvertToUserTimeAsync(conversation.LastMessageOnUtc, DateTimeKind.Utc),
            MessageCount = conversation.MessageCount,
            CustomerText = customerText,
            LanguageText = language?.Name ?? string.Empty
        };
    }

    /// <summary>
    /// Prepares the conversation transcript model.
    /// </summary>
    public virtual async Task<ConversationDetailsModel> PrepareConversationDetailsModelAsync(ChatbotConversation conversation)
    {
        // The transcript header reuses the grid row, so it shows the same customer and language
        // text as the grid.
        var model = new ConversationDetailsModel
        {
            Conversation = await PrepareConversationRowAsync(conversation)
        };

        // Settings are loaded for the conversation's own store, so the cost estimate uses that
        // store's AI model and pricing JSON.
        var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(conversation.StoreId);
        // The format string gets tokens in as {0}, tokens out as {1} and the cost as {2}.
        var usageFormat = await ResourceAsync("Conversation.AiUsage");

        foreach (var message in await _conversationService.GetMessagesAsync(conversation.Id))
        {
            var aiUsageText = string.Empty;

            // Only AI messages with at least one token counted get usage text; all other messages
            // keep an empty string.
            if (message.Source == ChatbotMessageSource.Ai && (message.TokensIn > 0 || message.TokensOut > 0))
            {
                var micros = ChatbotAiPricing.EstimateCostMicros(settings.AiModelId, message.TokensIn, message.TokensOut, settings.AiPricingJson);
                // The estimate is in millionths, so dividing by 1,000,000 gives whole units shown
                // to four places. For example, 1,234,567 micros becomes "1.2346", formatted with
                // the current culture's decimal separator.
                aiUsageText = string.Format(usageFormat, message.TokensIn, message.TokensOut, (micros / 1_000_000m).ToString("0.0000"));
            }

            // Only messages from rules are flagged as HTML, so user and AI text stay plain.
            model.Messages.Add(new ConversationMessageModel
            {
                IsUser = message.Source == ChatbotMessageSource.User,
                IsHtml = message.Source == ChatbotMessageSource.Rule,
                Text = message.Text,
                SourceText = await SourceTextAsync(message.Source),
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(message.CreatedOnUtc, DateTimeKind.Utc),
                AiUsageText = aiUsageText
            });
        }

        return model;
    }

    /// <summary>
    /// Prepares the unanswered-questions search model.
    /// </summary>
    public virtual Task<UnansweredSearchModel> PrepareUnansweredSearchModelAsync(UnansweredSearchModel searchModel)
    {
        // As with conversations, only the page size needs setting, so a completed task is
        // returned.
        searchModel.SetGridPageSize();
        return Task.FromResult(searchModel);
    }

    /// <summary>
    /// Prepares the unanswered-questions grid.
    /// </summary>
    public virtual async Task<UnansweredListModel> PrepareUnansweredListModelAsync(UnansweredSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // Asked-on dates are converted the same way as conversation dates, with a day added to the
        // upper bound so the chosen last day is included.
        DateTime? createdFrom = searchModel.SearchAskedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.SearchAskedFrom.Value, timeZone)
            : null;

        DateTime? createdTo = searchModel.SearchAskedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.SearchAskedTo.Value.AddDays(1), timeZone)
            : null;

        // The full set of groups is loaded and the grid is paged in memory.
        var groups = await _conversationService.GetUnansweredGroupsAsync(0, createdFrom, createdTo);
        // PagedList slices the complete list in memory, with Page - 1 as the 0-based index.
        var pagedGroups = new PagedList<ChatbotUnansweredGroup>(groups, searchModel.Page - 1, searchModel.PageSize);

        return await new UnansweredListModel().PrepareToGridAsync(searchModel, pagedGroups, () =>
            pagedGroups.SelectAwait(async group => new UnansweredQuestionModel
            {
                QuestionText = group.QuestionText,
                TimesAsked = group.TimesAsked,
                LastAskedOn = await _dateTimeHelper.ConvertToUserTimeAsync(group.LastAskedOnUtc, DateTimeKind.Utc)
            }));
    }

    #endregion

    #region Leads

    /// <summary>
    /// Prepares the lead search model with filter options.
    /// </summary>
    public virtual async Task<LeadSearchModel> PrepareLeadSearchModelAsync(LeadSearchModel searchModel)
    {
        // Filter values 1 to 3 are positions, not enum values. The switch in
        // PrepareLeadListModelAsync maps them back, so the dropdown works whatever numbers the
        // enum uses.
        searchModel.AvailableStatuses.Add(new SelectListItem(await ResourceAsync("Option.All"), "0"));
        searchModel.AvailableStatuses.Add(new SelectListItem(await LeadStatusTextAsync((int)ChatbotLeadStatus.New), "1"));
        searchModel.AvailableStatuses.Add(new SelectListItem(await LeadStatusTextAsync((int)ChatbotLeadStatus.Contacted), "2"));
        searchModel.AvailableStatuses.Add(new SelectListItem(await LeadStatusTextAsync((int)ChatbotLeadStatus.Closed), "3"));

        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Prepares the paged list of leads.
    /// </summary>
    public virtual async Task<LeadListModel> PrepareLeadListModelAsync(LeadSearchModel searchModel)
    {
        // 0 or any value outside 1 to 3 gives null, so leads of every status are returned.
        int? statusId = searchModel.SearchStatusId switch
        {
            1 => (int)ChatbotLeadStatus.New,
            2 => (int)ChatbotLeadStatus.Contacted,
            3 => (int)ChatbotLeadStatus.Closed,
            _ => null
        };

        var leads = await _leadService.SearchLeadsAsync(0,
            statusId: statusId,
            keywords: searchModel.SearchKeywords,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // StatusText goes through LeadStatusTextAsync, so a status id not defined in the enum is
        // shown with the New label.
        return await new LeadListModel().PrepareToGridAsync(searchModel, leads, () =>
            leads.SelectAwait(async lead => new LeadModel
            {
                Id = lead.Id,
                Name = lead.Name,
                Email = lead.Email,
                Phone = lead.Phone,
                Message = lead.Message,
                StatusId = lead.StatusId,
                StatusText = await LeadStatusTextAsync(lead.StatusId),
                ConversationId = lead.ConversationId,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(lead.CreatedOnUtc, DateTimeKind.Utc)
            }));
    }

    #endregion

    #region Onboarding

    /// <summary>
    /// Prepares the guided setup / welcome card shown above the configuration form.
    /// </summary>
    public virtual async Task<Areas.Admin.Models.Onboarding.OnboardingModel> PrepareOnboardingModelAsync(
        ChatbotSetupStatus status,
        string configureUrl,
        string knowledgeUrl)
    {
        // The trial counters are copied straight from the setup status already computed by the
        // caller.
        var model = new Areas.Admin.Models.Onboarding.OnboardingModel
        {
            UsableNow = status.UsableNow,
            IsTrialActive = status.IsTrialActive,
            TrialConversationsUsed = status.TrialConversationsUsed,
            TrialConversationsQuota = status.TrialConversationsQuota
        };

        // Steps 1 and 2 are required and steps 3 to 5 are optional. Steps 1, 3, 4 and 5 append a
        // fragment that points at a section of the configuration page. Step 2 offers "mark
        // reviewed" only while the knowledge is not yet reviewed.
        await AddStepAsync(1, "1", status.WidgetActive, false, configureUrl + "#scb-general");
        await AddStepAsync(2, "2", status.KnowledgeReviewed, false, knowledgeUrl, showMarkReviewed: !status.KnowledgeReviewed);
        await AddStepAsync(3, "3", status.AppearanceTouched, true, configureUrl + "#scb-appearance");
        await AddStepAsync(4, "4", status.AiConnected, true, configureUrl + "#scb-ai");
        await AddStepAsync(5, "5", status.LeadCaptureReady, true, configureUrl + "#scb-notifications");

        return model;

        // The local function appends to the captured model in call order, and key picks the
        // Onboarding.Step{key} resources. withAction defaults to true, and no call here changes
        // it.
        async Task AddStepAsync(int index, string key, bool done, bool optional, string actionUrl,
            bool showMarkReviewed = false, bool withAction = true)
        {
            model.Steps.Add(new Areas.Admin.Models.Onboarding.OnboardingStepModel
            {
                Index = index,
                Title = await ResourceAsync($"Onboarding.Step{key}.Title"),
                Text = await ResourceAsync($"Onboarding.Step{key}.Text"),
                Done = done,
                Optional = optional,
                ActionText = withAction ? await ResourceAsync($"Onboarding.Step{key}.Action") : string.Empty,
                ActionUrl = withAction ? actionUrl : string.Empty,
                ShowMarkReviewed = showMarkReviewed
            });
        }
    }

    #endregion

    #region Localization helpers

    /// <summary>Resolves a plugin resource string by its short key.</summary>
    private async Task<string> ResourceAsync(string shortKey)
    {
        // Short keys become full resource names, so "Option.All" is looked up as
        // "Plugins.Misc.SalesChatbot.Option.All".
        return await _localizationService.GetResourceAsync($"Plugins.Misc.SalesChatbot.{shortKey}");
    }

    /// <summary>Builds select options from value/label-key pairs, localizing each label.</summary>
    private async Task<IList<SelectListItem>> BuildOptionsAsync(string prefix, params (int Value, string Key)[] options)
    {
        // Options keep the order in which they are passed, which is the order the dropdown shows.
        var items = new List<SelectListItem>();
        foreach (var (value, key) in options)
        {
            items.Add(new SelectListItem(await ResourceAsync($"Option.{prefix}.{key}"), value.ToString()));
        }

        return items;
    }

    /// <summary>Builds the shared entry category options.</summary>
    private async Task<IList<SelectListItem>> BuildCategoryOptionsAsync()
    {
        // These numbers are the values stored in an entry's CategoryId, spaced ten apart. The
        // knowledge search filter shows each one plus one.
        return await BuildOptionsAsync("Category",
            (0, "General"),
            (10, "Shipping"),
            (20, "Payments"),
            (30, "Returns"),
            (40, "Orders"),
            (50, "Billing"),
            (60, "Products"),
            (70, "Contact"),
            (80, "Hours"));
    }

    /// <summary>Resolves the localized label for an entry category.</summary>
    private async Task<string> CategoryTextAsync(int categoryId)
    {
        // A category id that is not defined in ChatbotEntryCategory is shown with the General
        // label instead of failing.
        var key = Enum.IsDefined(typeof(ChatbotEntryCategory), categoryId)
            ? ((ChatbotEntryCategory)categoryId).ToString()
            : ChatbotEntryCategory.General.ToString();

        return await ResourceAsync($"Option.Category.{key}");
    }

    /// <summary>Resolves the localized label for a message source.</summary>
    private async Task<string> SourceTextAsync(ChatbotMessageSource source)
    {
        // The enum member name becomes part of the key, for example "Conversation.Source.Ai".
        return await ResourceAsync($"Conversation.Source.{source}");
    }

    /// <summary>Resolves the localized label for a lead status.</summary>
    private async Task<string> LeadStatusTextAsync(int statusId)
    {
        // A status id not defined in ChatbotLeadStatus falls back to the New label.
        var key = Enum.IsDefined(typeof(ChatbotLeadStatus), statusId)
            ? ((ChatbotLeadStatus)statusId).ToString()
            : ChatbotLeadStatus.New.ToString();

        return await ResourceAsync($"Option.LeadStatus.{key}");
    }

    /// <summary>Converts a JSON string array to a comma separated editor value.</summary>
    private static string JsonArrayToCommaText(string? json)
    {
        // Null, empty or whitespace JSON gives an empty editor value.
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            // The JSON literal null deserializes to null and gives an empty string. Malformed
            // JSON, or an array with non-string items such as [1,2], throws and is caught below,
            // also giving an empty string.
            var values = System.Text.Json.JsonSerializer.Deserialize<string[]>(json);
            return values == null ? string.Empty : string.Join(", ", values);
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion
}
