/*
 * Stores chatbot conversations and their messages through two repositories, and tells the usage
 * service each time a conversation is created. Adding a message writes the message row and then
 * saves the parent conversation's MessageCount and LastMessageOnUtc, so callers must pass the
 * stored conversation entity. Conversation search and the unanswered-question report both count
 * conversations with StoreId 0 as part of every store. The report pairs each fallback reply with
 * the user message just before it, using Id order, and groups the matching questions by their
 * normalized text.
 */
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Data;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// Stores chatbot conversations and their messages.
/// </summary>
public class ChatbotConversationService : IChatbotConversationService
{
    #region Fields

    private readonly IChatbotUsageService _usageService;
    private readonly IRepository<ChatbotConversation> _conversationRepository;
    private readonly IRepository<ChatbotMessage> _messageRepository;

    #endregion

    #region Ctor

    public ChatbotConversationService(
        IChatbotUsageService usageService,
        IRepository<ChatbotConversation> conversationRepository,
        IRepository<ChatbotMessage> messageRepository)
    {
        _usageService = usageService;
        _conversationRepository = conversationRepository;
        _messageRepository = messageRepository;
    }

    #endregion

    #region Conversations

    /// <inheritdoc />
    public virtual async Task<ChatbotConversation?> GetByGuidAsync(Guid conversationGuid)
    {
        // An empty guid returns null without a database query.
        if (conversationGuid == Guid.Empty)
            return null;

        // If several rows share the guid, only the first one returned is used.
        return (await _conversationRepository.GetAllAsync(query =>
            query.Where(conversation => conversation.ConversationGuid == conversationGuid))).FirstOrDefault();
    }

    /// <inheritdoc />
    public virtual async Task<ChatbotConversation?> GetByIdAsync(int conversationId)
    {
        return await _conversationRepository.GetByIdAsync(conversationId, cache => default!);
    }

    /// <inheritdoc />
    public virtual async Task<ChatbotConversation> CreateAsync(int storeId, int customerId, int languageId, string ipAddress)
    {
        // A longer IpAddress keeps only its first 45 characters, so a 50-character value loses its
        // last 5. A null address stays null.
        var conversation = new ChatbotConversation
        {
            ConversationGuid = Guid.NewGuid(),
            StoreId = storeId,
            CustomerId = customerId,
            LanguageId = languageId,
            Status = ChatbotConversationStatus.Open,
            MessageCount = 0,
            IpAddress = ipAddress?.Length > 45 ? ipAddress[..45] : ipAddress,
            CreatedOnUtc = DateTime.UtcNow,
            LastMessageOnUtc = DateTime.UtcNow
        };

        // The row is inserted before the usage counter is raised, so a failed insert is never
        // counted. A failed increment still leaves the conversation stored.
        await _conversationRepository.InsertAsync(conversation);
        await _usageService.IncrementConversationsAsync(storeId);

        return conversation;
    }

    /// <inheritdoc />
    public virtual async Task<ChatbotMessage> AddMessageAsync(
        ChatbotConversation conversation, ChatbotMessageSource source, string text,
        int matchedEntryId = 0, int tokensIn = 0, int tokensOut = 0)
    {
        // A null conversation throws before any row is written.
        ArgumentNullException.ThrowIfNull(conversation);

        // Null text is stored as an empty string. The matched entry and token counts default to 0
        // when the caller omits them.
        var message = new ChatbotMessage
        {
            ConversationId = conversation.Id,
            Source = source,
            Text = text ?? string.Empty,
            MatchedEntryId = matchedEntryId,
            TokensIn = tokensIn,
            TokensOut = tokensOut,
            CreatedOnUtc = DateTime.UtcNow
        };

        await _messageRepository.InsertAsync(message);

        // The count is raised on the passed object and then saved. It stays accurate only if that
        // object holds the current stored values.
        conversation.MessageCount += 1;
        conversation.LastMessageOnUtc = message.CreatedOnUtc;
        await _conversationRepository.UpdateAsync(conversation);

        return message;
    }

    /// <inheritdoc />
    public virtual async Task<IList<ChatbotMessage>> GetMessagesAsync(int conversationId)
    {
        // Ascending Id serves as arrival order here and in the unanswered report below.
        return await _messageRepository.GetAllAsync(query =>
            query.Where(message => message.ConversationId == conversationId).OrderBy(message => message.Id));
    }

    /// <inheritdoc />
    public virtual async Task<int> CountRecentUserMessagesAsync(int conversationId, DateTime sinceUtc)
    {
        // The matching rows are loaded and counted in memory. The sinceUtc bound is inclusive.
        var messages = await _messageRepository.GetAllAsync(query =>
            query.Where(message => message.ConversationId == conversationId
                && message.SourceId == (int)ChatbotMessageSource.User
                && message.CreatedOnUtc >= sinceUtc));

        return messages.Count;
    }

    /// <inheritdoc />
    public virtual async Task<IPagedList<ChatbotConversation>> SearchConversationsAsync(
        int storeId, DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // A storeId of zero or less applies no store filter. The date bounds are inclusive, and
        // results come newest activity first.
        return await _conversationRepository.GetAllPagedAsync(query =>
        {
            if (storeId > 0)
            {
                // Conversations opened without a reachable Store id store 0 and would
                // otherwise vanish from every store-scoped view. Include them.
                query = query.Where(conversation => conversation.StoreId == storeId || conversation.StoreId == 0);
            }

            if (createdFromUtc.HasValue)
                query = query.Where(conversation => conversation.CreatedOnUtc >= createdFromUtc.Value);

            if (createdToUtc.HasValue)
                query = query.Where(conversation => conversation.CreatedOnUtc <= createdToUtc.Value);

            return query.OrderByDescending(conversation => conversation.LastMessageOnUtc);
        }, pageIndex, pageSize);
    }

    /// <inheritdoc />
    public virtual async Task DeleteConversationAsync(ChatbotConversation conversation)
    {
        // Messages are deleted before their conversation, so no message is left pointing at a
        // removed conversation.
        ArgumentNullException.ThrowIfNull(conversation);

        var messages = await GetMessagesAsync(conversation.Id);
        await _messageRepository.DeleteAsync(messages.ToList());
        await _conversationRepository.DeleteAsync(conversation);
    }

    /// <inheritdoc />
    public virtual async Task<IList<ChatbotUnansweredGroup>> GetUnansweredGroupsAsync(
        int storeId, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        // 1. The fallback messages define what counts as unanswered.
        var fallbacks = await _messageRepository.GetAllAsync(query =>
        {
            // Only fallback replies count as unanswered. Both date bounds are inclusive.
            query = query.Where(message => message.SourceId == (int)ChatbotMessageSource.Fallback);

            if (fromUtc.HasValue)
                query = query.Where(message => message.CreatedOnUtc >= fromUtc.Value);

            if (toUtc.HasValue)
                query = query.Where(message => message.CreatedOnUtc <= toUtc.Value);

            // Only the newest 3000 fallbacks by Id are read, so over a long range the older ones
            // do not appear in the report.
            return query.OrderByDescending(message => message.Id).Take(3000);
        });

        if (fallbacks.Count == 0)
            return new List<ChatbotUnansweredGroup>();

        // The same conversation can hold many fallbacks, so ids are de-duplicated before any
        // lookup.
        var conversationIds = fallbacks.Select(message => message.ConversationId).Distinct().ToList();

        // 2. Scope to the store. There is no StoreId on the message itself, only on
        //    the conversation, so this is a join done on the client. Conversation ids
        //    go up in chunks.
        if (storeId > 0)
        {
            var storeConversationIds = new HashSet<int>();
            // Ids are sent in groups of 500 so the Contains list in each query stays bounded.
            foreach (var chunk in conversationIds.Chunk(500))
            {
                foreach (var conversation in await _conversationRepository.GetAllAsync(query =>
                    query.Where(conversation => chunk.Contains(conversation.Id)
                        && (conversation.StoreId == storeId || conversation.StoreId == 0))))
                {
                    storeConversationIds.Add(conversation.Id);
                }
            }

            fallbacks = fallbacks.Where(message => storeConversationIds.Contains(message.ConversationId)).ToList();
            // From here on, only conversations that passed the store check are searched for user
            // messages.
            conversationIds = storeConversationIds.ToList();
            if (fallbacks.Count == 0)
                return new List<ChatbotUnansweredGroup>();
        }

        // 3. Pull those conversations' user messages once, then pair each fallback
        //    with the user message that immediately preceded it.
        var userMessagesByConversation = new Dictionary<int, List<ChatbotMessage>>();
        // User messages are not date-filtered, because the question behind a fallback inside the
        // range may have been asked before fromUtc.
        foreach (var chunk in conversationIds.Chunk(500))
        {
            foreach (var message in await _messageRepository.GetAllAsync(query =>
                query.Where(message => chunk.Contains(message.ConversationId)
                    && message.SourceId == (int)ChatbotMessageSource.User)))
            {
                if (!userMessagesByConversation.TryGetValue(message.ConversationId, out var list))
                    userMessagesByConversation[message.ConversationId] = list = new List<ChatbotMessage>();

                list.Add(message);
            }
        }

        // The scan below stops at the first Id not lower than the fallback's, so each list must be
        // in ascending order.
        foreach (var list in userMessagesByConversation.Values)
            list.Sort((left, right) => left.Id.CompareTo(right.Id));

        // 4. Group by normalized question so "Do you ship to Orel?" and "do you
        //    ship to Orel" accumulate into one row.
        var groups = new Dictionary<string, ChatbotUnansweredGroup>(StringComparer.Ordinal);
        // Fallbacks run oldest first, so the QuestionText that remains in a group comes from the
        // most recent occurrence.
        foreach (var fallback in fallbacks.OrderBy(message => message.Id))
        {
            if (!userMessagesByConversation.TryGetValue(fallback.ConversationId, out var userMessages))
                continue;

            // With user message Ids 10, 14 and 20 and a fallback Id of 17, the scan stops at 20
            // and asked is 14.
            ChatbotMessage? asked = null;
            foreach (var message in userMessages)
            {
                if (message.Id >= fallback.Id)
                    break;

                asked = message;
            }

            // A fallback with no earlier user message, or with a blank question, is skipped.
            if (asked == null || string.IsNullOrWhiteSpace(asked.Text))
                continue;

            // The tokens are joined by single spaces to form the grouping key. If tokenizing
            // yields nothing, the folded text is used instead, and if that is also empty the entry
            // is dropped.
            var normalized = string.Join(' ', ChatbotTextNormalizer.Tokenize(asked.Text));
            if (normalized.Length == 0)
                normalized = ChatbotTextNormalizer.Fold(asked.Text);
            if (normalized.Length == 0)
                continue;

            // The grouping key is never truncated, but the shown question is cut to 300
            // characters.
            var displayQuestion = asked.Text.Trim();
            if (displayQuestion.Length > 300)
                displayQuestion = displayQuestion[..300];

            if (groups.TryGetValue(normalized, out var group))
            {
                group.TimesAsked++;
                group.QuestionText = displayQuestion;
                // LastAskedOnUtc keeps the latest fallback time, even if timestamps do not follow
                // Id order.
                if (fallback.CreatedOnUtc > group.LastAskedOnUtc)
                    group.LastAskedOnUtc = fallback.CreatedOnUtc;
            }
            else
            {
                groups[normalized] = new ChatbotUnansweredGroup
                {
                    QuestionText = displayQuestion,
                    TimesAsked = 1,
                    LastAskedOnUtc = fallback.CreatedOnUtc
                };
            }
        }

        // The most-asked questions come first, and ties go to the one asked most recently.
        return groups.Values
            .OrderByDescending(group => group.TimesAsked)
            .ThenByDescending(group => group.LastAskedOnUtc)
            .ToList();
    }

    #endregion
}
