using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// Quota accounting over pre-aggregated counters, so no query ever scans history.
/// </summary>
public class ChatbotUsageService : IChatbotUsageService
{
    #region Fields

    private readonly IRepository<ChatbotUsageCounter> _counterRepository;

    #endregion

    #region Ctor

    public ChatbotUsageService(IRepository<ChatbotUsageCounter> counterRepository)
    {
        _counterRepository = counterRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Keys use UTC, so days and months roll over at UTC midnight rather than store-local time. The
    /// month key has seven characters and the day key ten, so both kinds of row share one table
    /// without colliding.
    /// </summary>
    private static string CurrentPeriodKey() => DateTime.UtcNow.ToString("yyyy-MM");

    private static string CurrentDayKey() => DateTime.UtcNow.ToString("yyyy-MM-dd");

    private async Task<ChatbotUsageCounter> GetCounterAsync(int storeId, string periodKey)
    {
        var counters = await _counterRepository.GetAllAsync(query => query
            .Where(counter => counter.StoreId == storeId && counter.PeriodKey == periodKey));

        return counters.FirstOrDefault();
    }

    /// <summary>
    /// Read-modify-write with insert-or-update. The check-then-write is not atomic, so two writers
    /// racing on the first write of a period could both try to insert; when the insert fails, the
    /// row is re-read and the change is applied as an update instead.
    /// </summary>
    private async Task MutateCounterAsync(int storeId, string periodKey, Action<ChatbotUsageCounter> apply)
    {
        var counter = await GetCounterAsync(storeId, periodKey);

        if (counter is null)
        {
            // apply runs on the new row before the insert. If the insert fails, that row is
            // discarded and apply runs on the re-read row instead, so the change counts once.
            counter = new ChatbotUsageCounter { StoreId = storeId, PeriodKey = periodKey, UpdatedOnUtc = DateTime.UtcNow };
            apply(counter);

            try
            {
                await _counterRepository.InsertAsync(counter);
                return;
            }
            catch
            {
                // Lost the race: another writer created the row between our read and our insert.
                counter = await GetCounterAsync(storeId, periodKey);
                // If the re-read still finds no row, this change is not recorded.
                if (counter is null)
                    return;
            }
        }

        apply(counter);
        counter.UpdatedOnUtc = DateTime.UtcNow;

        await _counterRepository.UpdateAsync(counter);
    }

    #endregion

    #region Methods

    public virtual async Task<int> GetConversationsThisMonthAsync(int storeId)
    {
        var counter = await GetCounterAsync(storeId, CurrentPeriodKey());

        // No row yet for the month means zero.
        return counter?.Conversations ?? 0;
    }

    public virtual async Task IncrementConversationsAsync(int storeId)
    {
        await MutateCounterAsync(storeId, CurrentPeriodKey(), counter => counter.Conversations++);
    }

    public virtual async Task<(int aiMessagesToday, long estimatedCostMicrosThisMonth)> GetAiUsageAsync(int storeId)
    {
        var day = await GetCounterAsync(storeId, CurrentDayKey());
        var month = await GetCounterAsync(storeId, CurrentPeriodKey());

        return (day?.AiMessages ?? 0, month?.EstimatedCostMicros ?? 0);
    }

    public virtual async Task RecordAiUsageAsync(int storeId, int tokensIn, int tokensOut, long costMicros)
    {
        // The day row carries only the message count used for the daily limit. Tokens and cost
        // accumulate on the month row alone.
        await MutateCounterAsync(storeId, CurrentDayKey(), counter => counter.AiMessages++);

        await MutateCounterAsync(storeId, CurrentPeriodKey(), counter =>
        {
            // The month row counts messages too, so it holds a monthly total alongside the day
            // rows.
            counter.AiMessages++;
            counter.AiTokensIn += tokensIn;
            counter.AiTokensOut += tokensOut;
            counter.EstimatedCostMicros += costMicros;
        });
    }

    #endregion
}
