/*
 * Deletes chat conversations and their messages once they are older than a retention window, one
 * scope at a time. RunAsync walks the global scope 0 and then each store. For each scope it reads
 * the retention setting, turns it into a UTC cutoff and hands that to PurgeScopeAsync, which
 * removes matching conversations in batches. A failure in one scope is logged and the loop moves
 * on, and a summary entry is written only when something was deleted.
 */
using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;

/// <inheritdoc cref="IChatbotCleanupService"/>
public class ChatbotCleanupService : IChatbotCleanupService
{
    #region Constants

    /// <summary>
    /// Example: 450 expired conversations are purged as 200, 200 and 50, stopping on the short
    /// batch; exactly 400 takes a third query that returns none.
    /// </summary>
    private const int BATCH_SIZE = 200;

    #endregion

    #region Fields

    private readonly ILogger _logger;
    private readonly IRepository<ChatbotConversation> _conversationRepository;
    private readonly IRepository<ChatbotMessage> _messageRepository;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public ChatbotCleanupService(ILogger logger,
        IRepository<ChatbotConversation> conversationRepository,
        IRepository<ChatbotMessage> messageRepository,
        ISettingService settingService,
        IStoreService storeService)
    {
        _logger = logger;
        _conversationRepository = conversationRepository;
        _messageRepository = messageRepository;
        _settingService = settingService;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>Purges one scope's expired conversations in batches; returns how many.</summary>
    private async Task<int> PurgeScopeAsync(int storeId, DateTime cutoffUtc)
    {
        var totalDeleted = 0;

        while (true)
        {
            // Each pass re-queries from the start instead of skipping rows, since the previous
            // batch is already gone. Only rows with this exact StoreId match, so scope 0 covers
            // just the StoreId 0 conversations.
            var expired = await _conversationRepository.GetAllAsync(query =>
                        query.Where(conversation => conversation.StoreId == storeId
                                && conversation.LastMessageOnUtc < cutoffUtc)
                            .OrderBy(conversation => conversation.Id)
                            .Take(BATCH_SIZE));

            if (expired.Count == 0)
            {
                break;
            }

            var ids = expired.Select(conversation => conversation.Id).ToList();

            // The batch's messages go first, so none is left referencing a removed conversation.
            await _messageRepository.DeleteAsync(message => ids.Contains(message.ConversationId));
            await _conversationRepository.DeleteAsync(expired.ToList());

            totalDeleted += expired.Count;

            //a full batch means there may be more waiting; keep purging until one comes back short
            if (expired.Count < BATCH_SIZE)
            {
                break;
            }
        }

        return totalDeleted;
    }

    #endregion

    #region Methods

    /// <inheritdoc cref="IChatbotCleanupService.RunAsync"/>
    public virtual async Task RunAsync()
    {
        //the global scope (store 0 = the default row) plus every registered store
        var scopes = new List<int> { 0 };
        scopes.AddRange((await _storeService.GetAllStoresAsync()).Select(store => store.Id));

        var totalDeleted = 0;

        foreach (var storeId in scopes)
        {
            try
            {
                //each scope chooses its own window — a store override wins, then the global value
                var settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeId);
                // A value of 0 or below falls back to 90 days, and positive values are capped at
                // 3650, so 5000 becomes 3650.
                var retentionDays = settings.ConversationRetentionDays > 0
                    ? Math.Clamp(settings.ConversationRetentionDays, 1, 3650)
                    : 90;

                // A conversation is purged when its last message is strictly earlier than this
                // cutoff.
                var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);

                totalDeleted += await PurgeScopeAsync(storeId, cutoffUtc);
            }
            catch (Exception exception)
            {
                //one scope must not block the rest from being cleaned
                await _logger.ErrorAsync($"SalesChatbot: conversation cleanup failed for store scope {storeId}.", exception);
            }
        }

        if (totalDeleted > 0)
        {
            await _logger.InformationAsync($"SalesChatbot: conversation cleanup purged {totalDeleted} expired conversation(s).");
        }
    }

    #endregion
}
