/*
 * Answers one shopper chat message for a store by scoring active knowledge-base entries against
 * the message tokens and picking a reply: an automatic rule answer, a catalog product list, a list
 * of entries to choose from, an AI answer, or a fallback text. EvaluateAsync wraps
 * EvaluateCoreAsync, which loads the store's settings, stops early on empty or filtered messages,
 * ranks entries and compares the top score with thresholds chosen by the sensitivity setting.
 * Product cards come from catalog searches built from the message tokens minus intent words and,
 * when an entry won, minus that entry's terms. AI turns get context blocks with store, knowledge
 * and catalog facts plus a trimmed history; when the AI fails, the rule-based paths continue.
 * PreviewAiAsync runs the AI with the same context but with no history and no filtering.
 */
using System.Text;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

public class ChatbotEngineService : IChatbotEngineService
{
	/// <summary>
	/// Maps EngineSensitivity to the (auto, disambiguation) score thresholds. Higher keys lower
	/// both thresholds, so more messages get a direct answer. Any value not in the map uses key 1.
	/// Example: at sensitivity 0 a score of 0.7 is below the 0.8 auto threshold but above 0.55, so
	/// it produces options. At sensitivity 2 the same score is answered directly.
	/// </summary>
	private static readonly IReadOnlyDictionary<int, (decimal AutoThreshold, decimal DisambiguationThreshold)> _thresholds = new Dictionary<int, (decimal, decimal)>
	{
		[0] = (0.8m, 0.55m),
		[1] = (0.65m, 0.4m),
		[2] = (0.5m, 0.3m)
	};

	/// <summary>
	/// Spanish and English words that signal a product question. They are compared ordinally
	/// against tokens from ChatbotTextNormalizer.Tokenize, so they only match tokens produced in
	/// this exact form. The set serves two purposes: it decides whether to run a catalog search,
	/// and its words are removed from the search query.
	/// </summary>
	private static readonly HashSet<string> _productIntentWords = new HashSet<string>(StringComparer.Ordinal)
	{
		"tienen", "tiene", "busco", "buscando", "precio", "precios", "hay", "venden", "vende", "vendes", "quiero", "necesito", "cuesta", "cuestan", "manejan", "maneja", "existencia", "disponible", "disponibles", "catalogo", "producto", "productos", "comprar",
		"have", "looking", "price", "prices", "sell", "want", "need", "cost", "costs", "stock", "available", "product", "products", "buy", "carry", "find"
	};

	private readonly IChatbotAiService _aiService;
	private readonly ICurrencyService _currencyService;
	private readonly IKnowledgeBaseService _knowledgeBaseService;
	private readonly ILocalizationService _localizationService;
	private readonly ILogger _logger;
	private readonly IPictureService _pictureService;
	private readonly IPriceCalculationService _priceCalculationService;
	private readonly IPriceFormatter _priceFormatter;
	private readonly IProductService _productService;
	private readonly ISettingService _settingService;
	private readonly IStoreContext _storeContext;
	private readonly IUrlRecordService _urlRecordService;
	private readonly IWorkContext _workContext;

	public ChatbotEngineService(IChatbotAiService aiService, ICurrencyService currencyService, IKnowledgeBaseService knowledgeBaseService, ILocalizationService localizationService, ILogger logger, IPictureService pictureService, IPriceCalculationService priceCalculationService, IPriceFormatter priceFormatter, IProductService productService, ISettingService settingService, IStoreContext storeContext, IUrlRecordService urlRecordService, IWorkContext workContext)
	{
		_aiService = aiService;
		_currencyService = currencyService;
		_knowledgeBaseService = knowledgeBaseService;
		_localizationService = localizationService;
		_logger = logger;
		_pictureService = pictureService;
		_priceCalculationService = priceCalculationService;
		_priceFormatter = priceFormatter;
		_productService = productService;
		_settingService = settingService;
		_storeContext = storeContext;
		_urlRecordService = urlRecordService;
		_workContext = workContext;
	}

	private async Task<string> ResourceAsync(string shortKey, int languageId)
	{
		// Prefixes the widget resource namespace, so "Fallback.Empty" is looked up as
		// "Plugins.Misc.SalesChatbot.Widget.Fallback.Empty".
		return await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Widget." + shortKey, languageId);
	}

	private static IList<string> ParseStringArray(string? json)
	{
		// Null, blank, malformed or JSON-null input all yield an empty array, so callers can
		// concatenate keyword and synonym lists without checks.
		if (string.IsNullOrWhiteSpace(json))
		{
			return Array.Empty<string>();
		}
		try
		{
			return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	/// <summary>
	/// Turns an entry's ButtonsJson into at most five buttons; any parse error yields an empty
	/// list. Buttons with a blank label are dropped. Labels are trimmed and cut to 30 characters.
	/// The action is matched case-insensitively: a null or unknown action becomes "postback".
	/// </summary>
	internal static IList<ChatbotButton> ParseButtons(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return new List<ChatbotButton>();
		}
		try
		{
			return (JsonSerializer.Deserialize<List<ChatbotButton>>(json, new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				})
				?? new List<ChatbotButton>())
				.Where((ChatbotButton button) => !string.IsNullOrWhiteSpace(button.Label))
				.Select((ChatbotButton button) =>
				{
					string label = button.Label.Trim();
					if (label.Length > 30)
					{
						label = label[..30];
					}
					string action = (button.Action ?? "postback").Trim().ToLowerInvariant() switch
					{
						"url" => "url",
						"lead" => "lead",
						_ => "postback"
					};
					string value = button.Value?.Trim() ?? string.Empty;
					// A url button whose value fails IsSafeHref is kept but turned into a postback
					// with an empty value. This way the link never reaches the widget while the
					// label still shows.
					if (action == "url" && !ChatbotHtmlSanitizer.IsSafeHref(value))
					{
						action = "postback";
						value = string.Empty;
					}
					return new ChatbotButton
					{
						Label = label,
						Action = action,
						Value = value
					};
				}).Take(5).ToList();
		}
		catch
		{
			return new List<ChatbotButton>();
		}
	}

	/// <summary>
	/// Returns a score from 0 to 1. Folded keywords and synonyms are deduplicated. Any multi-word
	/// term, or the folded question itself, found as a phrase in the message scores 1.0 at once.
	/// Otherwise one matching single-word term gives 0.55 + 0.3 × 0.5 = 0.70, and two or more give
	/// 0.85. Example: one keyword hit plus 2 of 4 question tokens matched gives 0.70 + 0.1 × 2/4 =
	/// 0.75.
	/// </summary>
	private static decimal ScoreEntry(ChatbotKnowledgeEntry entry, IList<string> messageTokens)
	{
		List<string> terms = (from term in ParseStringArray(entry.KeywordsJson).Concat(ParseStringArray(entry.SynonymsJson))
			select ChatbotTextNormalizer.Fold(term)
			into term where term.Length > 0
			select term).Distinct().ToList();
		List<string> phrases = terms.Where((string term) => term.Contains(' ')).ToList();
		phrases.Add(ChatbotTextNormalizer.Fold(entry.Question));
		foreach (string phrase in phrases)
		{
			if (ChatbotTextNormalizer.ContainsPhrase(messageTokens, phrase))
			{
				return 1.0m;
			}
		}
		List<string> singleWordTerms = terms.Where((string term) => !term.Contains(' ')).ToList();
		int matchedKeywordCount = singleWordTerms.Count((string keyword) => messageTokens.Any((string token) => ChatbotTextNormalizer.TokenMatches(token, keyword)));
		decimal score = 0.0m;
		if (matchedKeywordCount > 0)
		{
			score = 0.55m + 0.3m * Math.Min(1.0m, matchedKeywordCount / 2m);
		}
		// The question-token bonus is only added on top of a keyword hit, so an entry with no
		// matching keyword keeps a score of 0 even if its question words appear in the message.
		if (score > 0m)
		{
			IList<string> questionTokens = ChatbotTextNormalizer.Tokenize(entry.Question);
			if (questionTokens.Count > 0)
			{
				int matchedQuestionTokenCount = questionTokens.Count((string questionToken) => messageTokens.Any((string token) => ChatbotTextNormalizer.TokenMatches(token, questionToken)));
				score += 0.1m * matchedQuestionTokenCount / questionTokens.Count;
			}
		}
		return Math.Min(1.0m, score);
	}

	private async Task<bool> IsFilteredAsync(IList<string> messageTokens, SalesChatbotSettings settings, int languageId)
	{
		// Store-level filter words take precedence. When they are blank, the localized default
		// list for the language is used, and an empty result there disables filtering.
		string filterWords = settings.ContentFilterWords;
		if (string.IsNullOrWhiteSpace(filterWords))
		{
			filterWords = await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Engine.DefaultFilterWords", languageId, logIfNotFound: false, defaultValue: string.Empty, returnEmptyIfNotFound: true);
		}
		if (string.IsNullOrWhiteSpace(filterWords))
		{
			return false;
		}
		// Entries are split on newlines and commas, trimmed and folded; entries of one character
		// or fewer are discarded. A message is blocked when any single token equals a blocked
		// entry exactly.
		HashSet<string> blocked = new HashSet<string>((from word in filterWords.Split(new char[3] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select((string word) => ChatbotTextNormalizer.Fold(word))
			where word.Length > 1
			select word), StringComparer.Ordinal);
		return messageTokens.Any((string token) => blocked.Contains(token));
	}

	/// <summary>
	/// Leaves the tokens that describe what to search for. Intent words are always removed. When a
	/// winning entry is given, every token of its keywords and synonyms is also removed. Example:
	/// "busco zapatos rojos" with a winner keyword "zapatos" leaves ["rojos"].
	/// </summary>
	private static IList<string> BuildResidualQueryTokens(IList<string> messageTokens, ChatbotKnowledgeEntry? winner)
	{
		HashSet<string> excludedTokens = new HashSet<string>(_productIntentWords, StringComparer.Ordinal);
		if (winner != null)
		{
			foreach (string term in ParseStringArray(winner.KeywordsJson).Concat(ParseStringArray(winner.SynonymsJson)))
			{
				foreach (string termToken in ChatbotTextNormalizer.Tokenize(term))
				{
					excludedTokens.Add(termToken);
				}
			}
		}
		return messageTokens.Where((string token) => !excludedTokens.Contains(token)).ToList();
	}

	/// <summary>
	/// Collects up to maxCount distinct products, matched by product id. Searches cover
	/// individually visible products in the store by keyword, SKU and manufacturer part number, but
	/// not descriptions or tags. An empty token list returns an empty list without searching.
	/// </summary>
	private async Task<IList<Product>> FindProductsAsync(IList<string> queryTokens, int storeId, int languageId, int maxCount)
	{
		List<Product> found = new List<Product>();
		if (queryTokens.Count == 0)
		{
			return found;
		}
		// The local function appends to the shared found list and stops once maxCount is reached,
		// so later searches can only fill the remaining slots.
		async Task SearchAsync(string keywords)
		{
			if (found.Count >= maxCount || string.IsNullOrWhiteSpace(keywords))
			{
				return;
			}
			foreach (Product product in await _productService.SearchProductsAsync(0, maxCount, null, null, storeId, 0, 0, null, visibleIndividuallyOnly: true, excludeFeaturedProducts: false, null, null, 0, keywords, searchDescriptions: false, searchManufacturerPartNumber: true, searchSku: true, searchProductTags: false, languageId))
			{
				if (found.Count >= maxCount)
				{
					break;
				}
				if (found.All((Product existing) => existing.Id != product.Id))
				{
					found.Add(product);
				}
			}
		}
		await SearchAsync(string.Join(' ', queryTokens));
		// When the phrase search finds nothing, each token is searched on its own, longest first,
		// so the more specific words fill the slots before short ones.
		if (found.Count == 0 && queryTokens.Count > 1)
		{
			foreach (string token in queryTokens.OrderByDescending((string token) => token.Length))
			{
				await SearchAsync(token);
			}
		}
		return found;
	}

	/// <summary>
	/// Call-for-price products return the localized label. Non-simple products return an empty
	/// string, which callers treat as having no price. Otherwise the discounted final price for the
	/// current customer and store is converted from the primary store currency to the working
	/// currency and then formatted.
	/// </summary>
	private async Task<string> FormatPriceAsync(Product product, int languageId)
	{
		if (product.CallForPrice)
		{
			return await ResourceAsync("Products.CallForPrice", languageId);
		}
		if (product.ProductType != ProductType.SimpleProduct)
		{
			return string.Empty;
		}
		Customer customer = await _workContext.GetCurrentCustomerAsync();
		Store store = await _storeContext.GetCurrentStoreAsync();
		Currency currency = await _workContext.GetWorkingCurrencyAsync();
		decimal price = (await _priceCalculationService.GetFinalPriceAsync(product, customer, store, 0m, includeDiscounts: true)).finalPrice;
		decimal amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);
		return await _priceFormatter.FormatPriceAsync(amount);
	}

	/// <summary>
	/// Builds up to MaxProductCards cards. Each card has a URL of "/" plus the SE name, the first
	/// product picture at size 200 (empty when the product has none), and the price text.
	/// </summary>
	private async Task<IList<ChatbotProductCard>> SearchProductCardsAsync(IList<string> queryTokens, int storeId, int languageId)
	{
		List<ChatbotProductCard> cards = new List<ChatbotProductCard>();
		foreach (Product product in await FindProductsAsync(queryTokens, storeId, languageId, SalesChatbotDefaults.MaxProductCards))
		{
			string seName = await _urlRecordService.GetSeNameAsync(product);
			Picture? picture = (await _pictureService.GetPicturesByProductIdAsync(product.Id, 1)).FirstOrDefault();
			cards.Add(new ChatbotProductCard
			{
				Name = product.Name,
				Url = "/" + seName,
				ImageUrl = ((picture != null) ? await _pictureService.GetPictureUrlAsync(picture.Id, 200) : string.Empty),
				PriceText = await FormatPriceAsync(product, languageId)
			});
		}
		return cards;
	}

	/// <summary>
	/// Returns the blocks in order: store, knowledge, catalog. The store block is always present;
	/// the other two are added only when they have content. The block headings carry instructions
	/// for the model. Catalog products are searched with the residual tokens and no winner, so
	/// entry keywords stay in the query.
	/// </summary>
	private async Task<IList<string>> BuildAiContextBlocksAsync(IList<string> messageTokens, IList<(ChatbotKnowledgeEntry Entry, decimal Score)> scored, int storeId, int languageId)
	{
		List<string> blocks = new List<string>();
		Store store = await _storeContext.GetCurrentStoreAsync();
		Currency currency = await _workContext.GetWorkingCurrencyAsync();
		Language language = await _workContext.GetWorkingLanguageAsync();
		StringBuilder storeBlock = new StringBuilder("=== STORE ===");
		storeBlock.Append($"\nName: {store?.Name}");
		storeBlock.Append($"\nCurrency: {currency?.CurrencyCode}");
		storeBlock.Append($"\nCustomer language: {language?.Name}");
		blocks.Add(storeBlock.ToString());
		List<ChatbotKnowledgeEntry> contextEntries = (from candidate in scored
			select candidate.Entry).Take(SalesChatbotDefaults.AiContextKnowledgeCount).ToList();
		// When no entry scored above zero, the first entries by display order are sent instead, so
		// the model still gets some store facts.
		if (contextEntries.Count == 0)
		{
			contextEntries = (await _knowledgeBaseService.GetActiveEntriesAsync(storeId, languageId)).OrderBy((ChatbotKnowledgeEntry entry) => entry.DisplayOrder).Take(SalesChatbotDefaults.AiContextKnowledgeCount).ToList();
		}
		if (contextEntries.Count > 0)
		{
			StringBuilder knowledgeBlock = new StringBuilder("=== KNOWLEDGE BASE (answer only from these facts) ===");
			foreach (ChatbotKnowledgeEntry entry in contextEntries)
			{
				knowledgeBlock.Append($"\nQ: {entry.Question}");
				knowledgeBlock.Append($"\nA: {ChatbotAiPrompt.StripTags(entry.AnswerHtml)}");
			}
			blocks.Add(knowledgeBlock.ToString());
		}
		IList<Product> products = await FindProductsAsync(BuildResidualQueryTokens(messageTokens, null), storeId, languageId, SalesChatbotDefaults.AiContextProductCount);
		if (products.Count > 0)
		{
			StringBuilder catalogBlock = new StringBuilder("=== CATALOG (repeat prices and availability verbatim; never invent them) ===");
			foreach (Product product in products)
			{
				string seName = await _urlRecordService.GetSeNameAsync(product);
				string priceText = await FormatPriceAsync(product, languageId);
				string description = ChatbotAiPrompt.StripTags(product.ShortDescription);
				// Short descriptions are cut to 200 characters after tags are stripped, which
				// limits the size of the prompt per product.
				if (description.Length > 200)
				{
					description = description[..200];
				}
				catalogBlock.Append($"\n- {product.Name}");
				if (!string.IsNullOrWhiteSpace(priceText))
				{
					catalogBlock.Append(" | price: " + priceText);
				}
				if (!string.IsNullOrWhiteSpace(description))
				{
					catalogBlock.Append(" | " + description);
				}
				catalogBlock.Append(" | url: /" + seName);
			}
			blocks.Add(catalogBlock.ToString());
		}
		return blocks;
	}

	private async Task<(ChatbotEngineResult? Result, ChatbotAiOutcome Outcome)> TryAiAnswerAsync(string text, IList<string> messageTokens, IList<(ChatbotKnowledgeEntry Entry, decimal Score)> scored, IList<(string Role, string Text)>? history, IList<ChatbotProductCard>? cards, int storeId, int languageId, SalesChatbotSettings settings, bool offerLead)
	{
		IList<string> contextBlocks = await BuildAiContextBlocksAsync(messageTokens, scored, storeId, languageId);
		// The history limit is clamped to 0–20. For example, a setting of 50 sends at most 20
		// turns, and a negative setting sends none. Blank turns are removed before the last turns
		// are kept.
		int limit = Math.Clamp(settings.AiMaxTurnsHistory, 0, 20);
		List<(string Role, string Text)> safeHistory = (from turn in history ?? new List<(string, string)>()
			where !string.IsNullOrWhiteSpace(turn.Text)
			select turn).TakeLast(limit).ToList();
		ChatbotAiTurnResult chatbotAiTurnResult = await _aiService.TryAnswerAsync(new ChatbotAiTurnRequest
		{
			StoreId = storeId,
			UserText = text,
			ContextBlocks = contextBlocks,
			History = safeHistory
		});
		// A non-success outcome returns a null result but still passes back the outcome, so
		// callers can record it and continue with the rule-based paths.
		if (chatbotAiTurnResult.Outcome != ChatbotAiOutcome.Success)
		{
			return (Result: null, Outcome: chatbotAiTurnResult.Outcome);
		}
		// A successful AI reply is always in the Fallback band with source Ai. It carries the
		// supplied product cards (an empty list when null), the lead flag, and the token and cost
		// figures from the provider.
		return (Result: new ChatbotEngineResult
		{
			Band = ChatbotReplyBand.Fallback,
			Source = ChatbotMessageSource.Ai,
			Text = chatbotAiTurnResult.Text,
			Products = (cards ?? new List<ChatbotProductCard>()),
			OfferLead = offerLead,
			TokensIn = chatbotAiTurnResult.TokensIn,
			TokensOut = chatbotAiTurnResult.TokensOut,
			EstimatedCostMicros = chatbotAiTurnResult.EstimatedCostMicros,
			AiAttemptOutcome = ChatbotAiOutcome.Success
		}, Outcome: ChatbotAiOutcome.Success);
	}

	/// <summary>
	/// Turns any exception from the core evaluation into a logged error and a localized error
	/// fallback that offers lead capture.
	/// </summary>
	public virtual async Task<ChatbotEngineResult> EvaluateAsync(string text, int storeId, int languageId, IList<(string Role, string Text)>? history = null, ChatbotOperationMode? modeOverride = null)
	{
		try
		{
			return await EvaluateCoreAsync(text, storeId, languageId, history, modeOverride);
		}
		catch (Exception exception)
		{
			await _logger.ErrorAsync("SalesChatbot: engine evaluation failed; degrading to fallback.", exception);
			return new ChatbotEngineResult
			{
				Band = ChatbotReplyBand.Fallback,
				Source = ChatbotMessageSource.Fallback,
				Text = await ResourceAsync("Fallback.Error", languageId),
				OfferLead = true
			};
		}
	}

	/// <summary>
	/// Admin-style AI check: it scores entries and builds context the same way as the core
	/// evaluation, but it skips settings, mode, filtering and history. Any exception becomes a
	/// ProviderError outcome.
	/// </summary>
	public virtual async Task<ChatbotAiTurnResult> PreviewAiAsync(string text, int storeId, int languageId)
	{
		try
		{
			IList<string> messageTokens = ChatbotTextNormalizer.Tokenize(text ?? string.Empty);
			IList<ChatbotKnowledgeEntry> entries = await _knowledgeBaseService.GetActiveEntriesAsync(storeId, languageId);
			List<(ChatbotKnowledgeEntry Entry, decimal Score)> scored = (from candidate in entries.Select((ChatbotKnowledgeEntry entry) => (Entry: entry, Score: ScoreEntry(entry, messageTokens)))
				where candidate.Score > 0m
				orderby candidate.Score descending, candidate.Entry.DisplayOrder
				select candidate).ToList();
			IList<string> blocks = await BuildAiContextBlocksAsync(messageTokens, scored, storeId, languageId);
			return await _aiService.TryAnswerAsync(new ChatbotAiTurnRequest
			{
				StoreId = storeId,
				UserText = text ?? string.Empty,
				ContextBlocks = blocks,
				History = new List<(string, string)>()
			});
		}
		catch (Exception exception)
		{
			await _logger.ErrorAsync("SalesChatbot: AI preview failed.", exception);
			return new ChatbotAiTurnResult
			{
				Outcome = ChatbotAiOutcome.ProviderError
			};
		}
	}

	private async Task<ChatbotEngineResult> EvaluateCoreAsync(string text, int storeId, int languageId, IList<(string Role, string Text)>? history, ChatbotOperationMode? modeOverride)
	{
		SalesChatbotSettings settings = await _settingService.LoadSettingAsync<SalesChatbotSettings>(storeId);
		// An explicit override wins. Otherwise the stored mode is used only if it is a defined
		// enum value, and any other value falls back to RulesOnly.
		ChatbotOperationMode mode = modeOverride ?? (Enum.IsDefined(typeof(ChatbotOperationMode), settings.OperationMode) ? (ChatbotOperationMode)settings.OperationMode : ChatbotOperationMode.RulesOnly);
		IList<string> messageTokens = ChatbotTextNormalizer.Tokenize(text);
		// A message with no tokens gets the empty-message text and no lead offer, before any
		// knowledge lookup happens.
		if (messageTokens.Count == 0)
		{
			return new ChatbotEngineResult
			{
				Band = ChatbotReplyBand.Fallback,
				Source = ChatbotMessageSource.Fallback,
				Text = await ResourceAsync("Fallback.Empty", languageId),
				OfferLead = false,
				ModeUsed = mode
			};
		}
		// Filtered messages are answered with a System-source notice and no lead offer. They never
		// reach scoring, the catalog or the AI.
		if (await IsFilteredAsync(messageTokens, settings, languageId))
		{
			return new ChatbotEngineResult
			{
				Band = ChatbotReplyBand.Fallback,
				Source = ChatbotMessageSource.System,
				Text = await ResourceAsync("Fallback.Filtered", languageId),
				OfferLead = false,
				ModeUsed = mode
			};
		}
		IList<ChatbotKnowledgeEntry> entries = await _knowledgeBaseService.GetActiveEntriesAsync(storeId, languageId);
		// Only entries scoring above zero are kept, ordered by score and then by DisplayOrder, so
		// among equal scores the lower display order wins.
		List<(ChatbotKnowledgeEntry Entry, decimal Score)> scored = (from candidate in entries.Select((ChatbotKnowledgeEntry entry) => (Entry: entry, Score: ScoreEntry(entry, messageTokens)))
			where candidate.Score > 0m
			orderby candidate.Score descending, candidate.Entry.DisplayOrder
			select candidate).ToList();
		(decimal AutoThreshold, decimal DisambiguationThreshold) thresholds = (_thresholds.TryGetValue(settings.EngineSensitivity, out var configuredThresholds) ? configuredThresholds : _thresholds[1]);
		// The base reply is shared by every later branch. Score is the top score, or 0 when
		// nothing matched, because the default tuple has Score 0. Candidates holds up to 8 entries
		// with scores rounded to two decimals.
		ChatbotEngineResult reply = new ChatbotEngineResult
		{
			Score = scored.FirstOrDefault().Score,
			ModeUsed = mode,
			Candidates = scored.Take(8).Select((candidate) => new ChatbotCandidate
			{
				EntryId = candidate.Entry.Id,
				Question = candidate.Entry.Question,
				Score = Math.Round(candidate.Score, 2)
			}).ToList()
		};
		// In AiFirst mode the AI is skipped only when the top entry was a full phrase match with
		// score 1.0. If the AI attempt fails, its outcome is recorded on the reply and the
		// rule-based bands below decide the answer.
		if (mode == ChatbotOperationMode.AiFirst && (scored.Count == 0 || scored[0].Score < 1.0m))
		{
			IList<ChatbotProductCard> cards = new List<ChatbotProductCard>();
			// Catalog cards are attached when the message contains an intent word or has four
			// tokens or fewer, on the assumption that short messages are often product names.
			if (messageTokens.Any((string token) => _productIntentWords.Contains(token)) || messageTokens.Count <= 4)
			{
				IList<string> residual = BuildResidualQueryTokens(messageTokens, null);
				cards = await SearchProductCardsAsync(residual, storeId, languageId);
			}
			// A lead offer is included only when capture is enabled and no entry reached the
			// disambiguation threshold.
			bool includeLead = settings.LeadCaptureEnabled && (scored.Count == 0 || scored[0].Score < thresholds.DisambiguationThreshold);
			(ChatbotEngineResult? Result, ChatbotAiOutcome Outcome) aiResult = await TryAiAnswerAsync(text, messageTokens, scored, history, cards, storeId, languageId, settings, includeLead);
			ChatbotEngineResult? result = aiResult.Result;
			reply.AiAttemptOutcome = aiResult.Outcome;
			if (result != null)
			{
				result.Score = reply.Score;
				result.Candidates = reply.Candidates;
				result.MatchedEntryId = ((scored.Count > 0) ? scored[0].Entry.Id : 0);
				result.ModeUsed = mode;
				return result;
			}
		}
		// A top score at or above the auto threshold answers directly from the winning entry.
		if (scored.Count > 0 && scored[0].Score >= thresholds.AutoThreshold)
		{
			ChatbotKnowledgeEntry winner = scored[0].Entry;
			// A product-category entry with no linked product is answered with a catalog search on
			// the message minus the entry's own terms. If no cards are found but residual tokens
			// remain, the NoResults text is returned. If no residual tokens remain, control falls
			// through to the entry's normal rule answer.
			if (winner.Category == ChatbotEntryCategory.Products && winner.LinkedProductId == 0)
			{
				IList<string> residual = BuildResidualQueryTokens(messageTokens, winner);
				IList<ChatbotProductCard> searchedCards = await SearchProductCardsAsync(residual, storeId, languageId);
				if (searchedCards.Count > 0)
				{
					reply.Band = ChatbotReplyBand.Auto;
					reply.Source = ChatbotMessageSource.Product;
					reply.Text = await ResourceAsync("Products.Intro", languageId);
					reply.Products = searchedCards;
					reply.MatchedEntryId = winner.Id;
					reply.MatchedQuestion = winner.Question;
					return reply;
				}
				if (residual.Count > 0)
				{
					reply.Band = ChatbotReplyBand.Fallback;
					reply.Source = ChatbotMessageSource.Fallback;
					reply.Text = await ResourceAsync("Products.NoResults", languageId);
					reply.OfferLead = settings.LeadCaptureEnabled;
					reply.MatchedEntryId = winner.Id;
					reply.MatchedQuestion = winner.Question;
					return reply;
				}
			}
			// A rule answer carries the entry's HTML and its sanitized buttons; no Text is set in
			// this branch.
			reply.Band = ChatbotReplyBand.Auto;
			reply.Source = ChatbotMessageSource.Rule;
			reply.AnswerHtml = winner.AnswerHtml;
			reply.Buttons = ParseButtons(winner.ButtonsJson);
			reply.MatchedEntryId = winner.Id;
			reply.MatchedQuestion = winner.Question;
			return reply;
		}
		// All remaining candidates are below the auto threshold here. Those at or above the
		// disambiguation threshold become selectable options, up to MaxDisambiguationOptions, in
		// ranked order.
		var options = scored.Where(candidate => candidate.Score >= thresholds.DisambiguationThreshold).Take(SalesChatbotDefaults.MaxDisambiguationOptions).ToList();
		if (options.Count > 0)
		{
			reply.Band = ChatbotReplyBand.Disambiguation;
			reply.Source = ChatbotMessageSource.Disambiguation;
			reply.Text = await ResourceAsync("Disambiguation.Prompt", languageId);
			reply.Options = options.Select((candidate) => new ChatbotOption
			{
				EntryId = candidate.Entry.Id,
				Question = candidate.Entry.Question
			}).ToList();
			return reply;
		}
		// Uses the same product-intent test as the AiFirst branch to decide whether to fill the
		// fallback cards.
		IList<ChatbotProductCard> fallbackCards = new List<ChatbotProductCard>();
		if (messageTokens.Any((string token) => _productIntentWords.Contains(token)) || messageTokens.Count <= 4)
		{
			IList<string> residual = BuildResidualQueryTokens(messageTokens, null);
			fallbackCards = await SearchProductCardsAsync(residual, storeId, languageId);
		}
		// Mixed mode tries the AI only after rules produced neither a direct answer nor options.
		// Its lead flag comes straight from the setting. RulesOnly skips this step, and AiFirst
		// does not try the AI a second time here.
		if (mode == ChatbotOperationMode.Mixed)
		{
			(ChatbotEngineResult? Result, ChatbotAiOutcome Outcome) aiResult = await TryAiAnswerAsync(text, messageTokens, scored, history, fallbackCards, storeId, languageId, settings, settings.LeadCaptureEnabled);
			ChatbotEngineResult? result = aiResult.Result;
			reply.AiAttemptOutcome = aiResult.Outcome;
			if (result != null)
			{
				result.Score = reply.Score;
				result.Candidates = reply.Candidates;
				result.MatchedEntryId = ((scored.Count > 0) ? scored[0].Entry.Id : 0);
				result.ModeUsed = mode;
				return result;
			}
		}
		// Found products are shown in the Fallback band with source Product, even though no entry
		// matched.
		if (fallbackCards.Count > 0)
		{
			reply.Band = ChatbotReplyBand.Fallback;
			reply.Source = ChatbotMessageSource.Product;
			reply.Text = await ResourceAsync("Products.Intro", languageId);
			reply.Products = fallbackCards;
			return reply;
		}
		// Last resort: the no-match text, with a lead offer whenever lead capture is enabled.
		reply.Band = ChatbotReplyBand.Fallback;
		reply.Source = ChatbotMessageSource.Fallback;
		reply.Text = await ResourceAsync("Fallback.NoMatch", languageId);
		reply.OfferLead = settings.LeadCaptureEnabled;
		return reply;
	}
}
