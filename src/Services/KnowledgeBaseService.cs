/*
 * Reads and writes the chatbot's knowledge entries through one repository, and caches only
 * GetActiveEntriesAsync. That method stores each store and language pair under a key that starts
 * with a shared prefix. Insert, update and delete change the repository first and then clear that
 * whole prefix, so the next read reloads from the database. The search, question lookup, count and
 * by-id reads go straight to the repository.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <inheritdoc cref="IKnowledgeBaseService"/>
public class KnowledgeBaseService : IKnowledgeBaseService
{
    private readonly IRepository<ChatbotKnowledgeEntry> _entryRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public KnowledgeBaseService(IRepository<ChatbotKnowledgeEntry> entryRepository,
        IStaticCacheManager staticCacheManager)
    {
        _entryRepository = entryRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    /// <summary>
    /// The prefix begins every key that GetActiveEntriesAsync builds, so one call drops every store
    /// and language combination.
    /// </summary>
    private async Task InvalidateCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync("Nop.plugin.saleschatbot.knowledge.");
    }

    #endregion

    #region Methods

    /// <inheritdoc cref="IKnowledgeBaseService.GetActiveEntriesAsync"/>
    public virtual async Task<IList<ChatbotKnowledgeEntry>> GetActiveEntriesAsync(int storeId, int languageId)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            new CacheKey(string.Format("Nop.plugin.saleschatbot.knowledge.{0}-{1}", storeId, languageId)));

        // Example: store 2, language 1 caches under suffix 2-1 and returns active entries with
        // StoreId 2 or 0 and LanguageId 1 or 0, ordered by DisplayOrder and then Id.
        return await _staticCacheManager.GetAsync(cacheKey, async () =>
            (await _entryRepository.GetAllAsync(query =>
                query.Where(entry => entry.Active
                    && (entry.StoreId == storeId || entry.StoreId == 0)
                    && (entry.LanguageId == languageId || entry.LanguageId == 0))
                    .OrderBy(entry => entry.DisplayOrder)
                    .ThenBy(entry => entry.Id))).ToList());
    }

    /// <inheritdoc cref="IKnowledgeBaseService.SearchEntriesAsync"/>
    public virtual async Task<IPagedList<ChatbotKnowledgeEntry>> SearchEntriesAsync(int storeId, string keywords = null,
        int? categoryId = null, bool? active = null, int? languageId = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // A storeId of 0 skips the store filter, while a positive one also keeps StoreId 0 rows;
        // languageId matches exactly, with no fallback to 0.
        return await _entryRepository.GetAllPagedAsync(query =>
        {
            if (storeId > 0)
            {
                query = query.Where(entry => entry.StoreId == storeId || entry.StoreId == 0);
            }

            if (!string.IsNullOrWhiteSpace(keywords))
            {
                // Matches substrings of the question and of the raw JSON text, not of parsed
                // keyword values.
                query = query.Where(entry => entry.Question.Contains(keywords)
                    || entry.KeywordsJson.Contains(keywords)
                    || entry.SynonymsJson.Contains(keywords));
            }

            if (categoryId.HasValue)
            {
                query = query.Where(entry => entry.CategoryId == categoryId.Value);
            }

            if (active.HasValue)
            {
                query = query.Where(entry => entry.Active == active.Value);
            }

            if (languageId.HasValue)
            {
                query = query.Where(entry => entry.LanguageId == languageId.Value);
            }

            return query.OrderBy(entry => entry.DisplayOrder).ThenBy(entry => entry.Id);
        }, pageIndex, pageSize);
    }

    /// <inheritdoc cref="IKnowledgeBaseService.GetEntryByIdAsync"/>
    public virtual async Task<ChatbotKnowledgeEntry> GetEntryByIdAsync(int entryId)
    {
        // The cache-key callback returns default, so no cache key is supplied for this lookup.
        return await _entryRepository.GetByIdAsync(entryId, cache => default);
    }

    /// <inheritdoc cref="IKnowledgeBaseService.FindByQuestionAsync"/>
    public virtual async Task<ChatbotKnowledgeEntry> FindByQuestionAsync(string question, int languageId, int storeId)
    {
        // Blank or whitespace-only input returns null without running a query.
        if (string.IsNullOrWhiteSpace(question))
        {
            return null;
        }

        // Only the input is trimmed; Question, LanguageId and StoreId must all match exactly, so a
        // shared 0 entry is found only when 0 is passed.
        var normalized = question.Trim();

        return (await _entryRepository.GetAllAsync(query =>
                query.Where(entry => entry.Question == normalized
                    && entry.LanguageId == languageId
                    && entry.StoreId == storeId)))
            .FirstOrDefault();
    }

    /// <inheritdoc cref="IKnowledgeBaseService.CountActiveEntriesAsync"/>
    public virtual async Task<int> CountActiveEntriesAsync(int storeId)
    {
        // Counts active rows for the store plus StoreId 0 rows, in any language.
        return (await _entryRepository.GetAllAsync(query =>
            query.Where(entry => entry.Active && (entry.StoreId == storeId || entry.StoreId == 0)))).Count;
    }

    /// <inheritdoc cref="IKnowledgeBaseService.InsertEntryAsync"/>
    public virtual async Task InsertEntryAsync(ChatbotKnowledgeEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A new entry starts with equal created and updated stamps.
        entry.CreatedOnUtc = DateTime.UtcNow;
        entry.UpdatedOnUtc = entry.CreatedOnUtc;

        await _entryRepository.InsertAsync(entry);
        await InvalidateCacheAsync();
    }

    /// <inheritdoc cref="IKnowledgeBaseService.UpdateEntryAsync"/>
    public virtual async Task UpdateEntryAsync(ChatbotKnowledgeEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Only UpdatedOnUtc is restamped; CreatedOnUtc stays as the passed entity holds it.
        entry.UpdatedOnUtc = DateTime.UtcNow;

        await _entryRepository.UpdateAsync(entry);
        await InvalidateCacheAsync();
    }

    /// <inheritdoc cref="IKnowledgeBaseService.DeleteEntryAsync"/>
    public virtual async Task DeleteEntryAsync(ChatbotKnowledgeEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await _entryRepository.DeleteAsync(entry);
        await InvalidateCacheAsync();
    }

    #endregion
}
