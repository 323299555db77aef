namespace Nop.Plugin.Misc.SalesChatbot;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class SalesChatbotDefaults
{
    /// <summary>
    /// Plugin system name
    /// </summary>
    public const string SystemName = "Misc.SalesChatbot";

    /// <summary>
    /// Locale resource prefix
    /// </summary>
    public const string LocalePrefix = "Plugins.Misc.SalesChatbot";

    /// <summary>
    /// Permission locale resource prefix
    /// </summary>
    public const string PermissionLocalePrefix = "Security.Permission.Misc.SalesChatbot";

    /// <summary>
    /// Enum locale resource prefix
    /// </summary>
    public const string EnumLocalePrefix = "Enums.Nop.Plugin.Misc.SalesChatbot";

    /// <summary>
    /// Base path of the admin views
    /// </summary>
    public const string AdminViewPath = "~/Plugins/Misc.SalesChatbot/Areas/Admin/Views";

    /// <summary>
    /// Widget view location
    /// </summary>
    public const string WidgetViewPath = "~/Plugins/Misc.SalesChatbot/Views/Shared/Components/SalesChatbot/Default.cshtml";

    /// <summary>
    /// Route names
    /// </summary>
    public const string InitRouteName = "Nop.Plugin.Misc.SalesChatbot.Init";
    /// <summary>
    /// Route names are registered as endpoint names, so each must be unique within the application.
    /// </summary>
    public const string MessageRouteName = "Nop.Plugin.Misc.SalesChatbot.Message";
    public const string LeadRouteName = "Nop.Plugin.Misc.SalesChatbot.Lead";

    /// <summary>
    /// Public anonymous endpoints (relative to the application path)
    /// </summary>
    public const string InitPath = "saleschatbot/init";
    /// <summary>
    /// Paths carry no leading slash because they are resolved relative to the application path,
    /// which keeps them valid when the store runs under a virtual directory.
    /// </summary>
    public const string MessagePath = "saleschatbot/message";
    public const string LeadPath = "saleschatbot/lead";

    /// <summary>
    /// Chat endpoint rate limit policy
    /// </summary>
    public const string ChatRateLimitPolicyName = "sales-chatbot-chat";
    /// <summary>
    /// Per-minute permit count for the chat policy; it covers both the init and message endpoints.
    /// </summary>
    public const int ChatRateLimitPermitPerMinute = 60;

    /// <summary>
    /// Lead endpoint rate limit policy
    /// </summary>
    public const string LeadRateLimitPolicyName = "sales-chatbot-lead";
    /// <summary>
    /// Lead capture gets a much tighter limit than chat, at 5 per minute against 60.
    /// </summary>
    public const int LeadRateLimitPermitPerMinute = 5;

    /// <summary>
    /// Lead-capture throttles beyond the endpoint limiter
    /// </summary>
    public const int MaxLeadsPerConversation = 2;
    /// <summary>
    /// A lead submitted sooner than this many seconds after the conversation began is refused.
    /// </summary>
    public const int LeadMinSecondsAfterConversationStart = 3;
    /// <summary>
    /// Caps how many leads the same email address may produce within one hour across all
    /// conversations.
    /// </summary>
    public const int LeadEmailFloodCapPerHour = 15;

    /// <summary>
    /// Whole-request size limit for the public endpoints
    /// </summary>
    public const int PublicRequestSizeLimitBytes = 64 * 1024;

    /// <summary>
    /// IHttpClientFactory name for the AI client
    /// </summary>
    public const string AiHttpClientName = "sales-chatbot-ai";

    /// <summary>
    /// Default timeout for a conversational answer and the allowed [Min, Max] range
    /// </summary>
    public const int AiTimeoutSeconds = 10;
    /// <summary>
    /// A configured timeout is clamped to this range, so 1 becomes 3 and 120 becomes 60.
    /// </summary>
    public const int AiTimeoutMinSeconds = 3;
    public const int AiTimeoutMaxSeconds = 60;

    /// <summary>
    /// API endpoints
    /// </summary>
    public const string AnthropicMessagesUrl = "https://api.anthropic.com/v1/messages";
    /// <summary>
    /// Sent as the anthropic-version request header; the API requires it on every call.
    /// </summary>
    public const string AnthropicApiVersion = "2023-06-01";
    /// <summary>
    /// Base URL only; endpoint paths such as chat completions are appended to it.
    /// </summary>
    public const string OpenAiDefaultBaseUrl = "https://api.openai.com/v1";

    /// <summary>
    /// Retrieval size per turn (top-6 knowledge, top-5 products)
    /// </summary>
    public const int AiContextKnowledgeCount = 6;
    /// <summary>
    /// These counts set how much retrieved material goes into the AI context on each turn, which
    /// drives prompt size and cost.
    /// </summary>
    public const int AiContextProductCount = 5;

    /// <summary>
    /// Maximum number of product cards and disambiguation options rendered
    /// </summary>
    public const int MaxProductCards = 4;
    /// <summary>
    /// Retrieval returns 5 products but at most 4 cards are shown.
    /// </summary>
    public const int MaxDisambiguationOptions = 4;

    /// <summary>
    /// Per-store knowledge corpus cache key; <see cref="KnowledgeCachePrefix"/> carries the shared prefix
    /// </summary>
    public const string KnowledgeCacheKey = "Nop.plugin.saleschatbot.knowledge.{0}-{1}";
    /// <summary>
    /// Must stay equal to the literal start of KnowledgeCacheKey so prefix removal clears every
    /// store's entry.
    /// </summary>
    public const string KnowledgeCachePrefix = "Nop.plugin.saleschatbot.knowledge.";

    /// <summary>
    /// Cleanup schedule task (daily)
    /// </summary>
    public const string CleanupTaskName = "Sales Chatbot conversation cleanup";
    public const string CleanupTaskType = "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot";
    /// <summary>
    /// 86400 seconds is 24 hours.
    /// </summary>
    public const int CleanupTaskPeriodSeconds = 86400;

    /// <summary>
    /// License validation schedule task (every 6 hours)
    /// </summary>
    public const string HeartbeatTaskName = "Sales Chatbot license validation";
    public const string HeartbeatTaskType = "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesChatbot";
    /// <summary>
    /// 21600 seconds is 6 hours.
    /// </summary>
    public const int HeartbeatTaskPeriodSeconds = 21600;

    /// <summary>
    /// Conversation session timeout: after this much inactivity a new inbound message starts a fresh conversation
    /// </summary>
    public const int ConversationSessionTimeoutMinutes = 30;

    /// <summary>
    /// Builds the full path of an admin view
    /// </summary>
    public static string AdminView(string controller, string view)
        => $"{AdminViewPath}/{controller}/{view}.cshtml";
}
