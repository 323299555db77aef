/*
 * Serves the admin pages that maintain the sales chatbot knowledge base: a grid list, create, edit
 * and delete forms, two tester endpoints, and CSV export and import. The Create and Edit posts
 * both pass through ApplyModelAsync, which normalizes the form input into stored JSON and
 * sanitized HTML and enforces the trial activation lock. The CSV import repeats the same
 * normalization and lock for each row. New entries and question lookups always use store 0. The
 * export header's column order matches the cell indexes that the import reads, so an exported file
 * can be imported again.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;
using Nop.Plugin.Misc.SalesChatbot.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.SalesChatbot.Controllers.Admin;

/// <summary>
/// Admin controller for the sales chatbot knowledge base.
/// </summary>
[Area("Admin")]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class ChatbotKnowledgeController : BasePluginController
{
    #region Fields

    /// <summary>
    /// The model factory builds every view and grid model; the other services supply lookups for
    /// linked entities, languages, licensing checks and admin notifications.
    /// </summary>
    private readonly ChatbotAdminModelFactory _modelFactory;
    private readonly ICategoryService _categoryService;
    private readonly IChatbotEngineService _engineService;
    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IProductService _productService;
    private readonly ISalesChatbotLicenseService _licenseService;
    private readonly IStoreContext _storeContext;
    private readonly Nop.Services.Topics.ITopicService _topicService;
    private readonly ILanguageService _languageService;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public ChatbotKnowledgeController(ChatbotAdminModelFactory modelFactory,
        ICategoryService categoryService,
        IChatbotEngineService engineService,
        IKnowledgeBaseService knowledgeBaseService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IProductService productService,
        ISalesChatbotLicenseService licenseService,
        IStoreContext storeContext,
        Nop.Services.Topics.ITopicService topicService,
        IWorkContext workContext)
    {
        _modelFactory = modelFactory;
        _categoryService = categoryService;
        _engineService = engineService;
        _knowledgeBaseService = knowledgeBaseService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _productService = productService;
        _licenseService = licenseService;
        _storeContext = storeContext;
        _topicService = topicService;
        _languageService = languageService;
        _workContext = workContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prefixes a short key with the plugin's resource namespace, so "Knowledge.Added" is looked up
    /// as "Plugins.Misc.SalesChatbot.Knowledge.Added".
    /// </summary>
    private async Task<string> ResourceAsync(string shortKey)
        => await _localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot." + shortKey);

    /// <summary>
    /// Converts comma-separated UI input to a JSON array string (trimmed, distinct, up to 50 items).
    /// </summary>
    private static string CommaTextToJsonArray(string commaSeparated)
    {
        // Blank input stores null rather than an empty JSON array.
        if (string.IsNullOrWhiteSpace(commaSeparated))
            return null;

        // Splits, trims, drops duplicates case-insensitively (keeping the first spelling) and then
        // caps the list, so 50 means 50 distinct values. For example, " red, Red ,, blue " becomes
        // ["red","blue"].
        var items = commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToArray();

        // Input made only of commas and spaces also ends up as null.
        return items.Length == 0 ? null : JsonSerializer.Serialize(items);
    }

    /// <summary>
    /// Validates case buttons JSON and returns a canonical form, or null if invalid/empty.
    /// </summary>
    private static string NormalizeButtonsJson(string buttonsJson)
    {
        // Parsing and then re-serializing gives the stored JSON one canonical shape, whatever
        // formatting the admin typed.
        var buttons = ChatbotEngineService.ParseButtons(buttonsJson);

        return buttons.Count == 0
            ? null
            : JsonSerializer.Serialize(buttons);
    }

    /// <summary>
    /// Copies the editable fields from the model onto the entry.
    /// </summary>
    /// <returns>True when an activation was capped by the trial limit.</returns>
    private async Task<bool> ApplyModelAsync(ChatbotKnowledgeEntry entry, KnowledgeEntryModel model, bool wasActive)
    {
        // Question is trimmed and the answer HTML is sanitized before storage; keywords and
        // synonyms move from comma text to JSON arrays.
        entry.Question = model.Question.Trim();
        entry.AnswerHtml = ChatbotHtmlSanitizer.Sanitize(model.AnswerHtml);
        entry.KeywordsJson = CommaTextToJsonArray(model.Keywords);
        entry.SynonymsJson = CommaTextToJsonArray(model.Synonyms);
        entry.ButtonsJson = NormalizeButtonsJson(model.ButtonsJson);
        entry.CategoryId = model.CategoryId;
        // Negative language ids are clamped to 0, the global value that the import also uses for
        // "no language".
        entry.LanguageId = Math.Max(0, model.LanguageId);
        entry.Active = model.Active;
        entry.DisplayOrder = model.DisplayOrder;

        // The lock is checked only when an entry is switching from inactive to active, so an entry
        // that is already active stays active. A blocked entry is still saved, but inactive, and
        // the true result lets the caller warn after the save.
        if (model.Active && !wasActive && await _licenseService.IsKnowledgeActivationLockedAsync(0))
        {
            entry.Active = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared trial-limit notification.
    /// </summary>
    private async Task NotifyTrialLimitAsync()
    {
        // The trial-limit resource text is formatted with the fixed value 10 as its first
        // placeholder.
        _notificationService.WarningNotification(string.Format(await ResourceAsync("Knowledge.TrialLimit"),
            10));
    }

    #endregion

    #region Methods

    #region List

    /// <summary>
    /// Renders the list page with an empty search model that the factory has prepared.
    /// </summary>
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> List()
    {
        var searchModel = await _modelFactory.PrepareKnowledgeSearchModelAsync(new KnowledgeEntrySearchModel());

        return View(SalesChatbotDefaults.AdminView("ChatbotKnowledge", nameof(List)), searchModel);
    }

    /// <summary>
    /// Returns the grid data as JSON for the list's search request.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> List(KnowledgeEntrySearchModel searchModel)
    {
        var model = await _modelFactory.PrepareKnowledgeListModelAsync(searchModel);

        return Json(model);
    }

    #endregion

    #region Create / Edit

    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Create(string question = null)
    {
        // A null seed lets the factory build a default model.
        KnowledgeEntryModel seededModel = null;

        // Seed from an unanswered conversation's question (analytics hand-off). Keywords start from
        // the question's own terms - the admin reviews them before saving.
        if (!string.IsNullOrWhiteSpace(question))
        {
            // The question is trimmed and cut to 300 characters, the same upper length limit the
            // CSV import enforces.
            question = question.Trim();
            if (question.Length > 300)
                question = question[..300];

            // Keywords are the first 8 distinct tokens joined with ", ", which is the comma format
            // CommaTextToJsonArray parses again on save.
            seededModel = new KnowledgeEntryModel
            {
                Question = question,
                Keywords = string.Join(", ", ChatbotTextNormalizer.Tokenize(question).Distinct().Take(8)),
                Active = true,
            };
        }

        var model = await _modelFactory.PrepareKnowledgeEntryModelAsync(seededModel, null);

        return View(SalesChatbotDefaults.AdminView("ChatbotKnowledge", nameof(Create)), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Create(KnowledgeEntryModel model, bool continueEditing)
    {
        // An invalid post is rebuilt by the factory (so lists and dropdowns are filled again) and
        // redisplayed without saving.
        if (!ModelState.IsValid)
        {
            model = await _modelFactory.PrepareKnowledgeEntryModelAsync(model, null);

            return View(SalesChatbotDefaults.AdminView("ChatbotKnowledge", nameof(Create)), model);
        }

        // wasActive is false for a new entry, so any create that asks to be active goes through
        // the lock check.
        var entry = new ChatbotKnowledgeEntry { StoreId = 0 };
        var capped = await ApplyModelAsync(entry, model, false);

        await _knowledgeBaseService.InsertEntryAsync(entry);

        _notificationService.SuccessNotification(await ResourceAsync("Knowledge.Added"));
        if (capped)
            await NotifyTrialLimitAsync();

        // The "save-continue" button sets continueEditing; the redirect to Edit uses the id the
        // entry carries after insertion.
        return continueEditing
            ? RedirectToAction(nameof(Edit), new { id = entry.Id })
            : RedirectToAction(nameof(List));
    }

    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Edit(int id)
    {
        // An unknown id sends the admin back to the list with no message.
        var entry = await _knowledgeBaseService.GetEntryByIdAsync(id);
        if (entry == null)
            return RedirectToAction(nameof(List));

        var model = await _modelFactory.PrepareKnowledgeEntryModelAsync(null, entry);

        return View(SalesChatbotDefaults.AdminView("ChatbotKnowledge", nameof(Edit)), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Edit(KnowledgeEntryModel model, bool continueEditing)
    {
        // The entry is loaded before validation, so a post for an unknown id never redisplays the
        // form.
        var entry = await _knowledgeBaseService.GetEntryByIdAsync(model.Id);
        if (entry == null)
            return RedirectToAction(nameof(List));

        if (!ModelState.IsValid)
        {
            model = await _modelFactory.PrepareKnowledgeEntryModelAsync(model, null);

            return View(SalesChatbotDefaults.AdminView("ChatbotKnowledge", nameof(Edit)), model);
        }

        // Passing the current Active flag means an entry that is already active is not blocked
        // again by the lock.
        var capped = await ApplyModelAsync(entry, model, entry.Active);

        await _knowledgeBaseService.UpdateEntryAsync(entry);

        _notificationService.SuccessNotification(await ResourceAsync("Knowledge.Updated"));
        if (capped)
            await NotifyTrialLimitAsync();

        return continueEditing
            ? RedirectToAction(nameof(Edit), new { id = entry.Id })
            : RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Delete(int id)
    {
        // Deleting an unknown id does nothing but still redirects to the list.
        var entry = await _knowledgeBaseService.GetEntryByIdAsync(id);
        if (entry != null)
        {
            await _knowledgeBaseService.DeleteEntryAsync(entry);

            _notificationService.SuccessNotification(await ResourceAsync("Knowledge.Deleted"));
        }

        return RedirectToAction(nameof(List));
    }

    #endregion

    #region Tester

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> Test(string text)
    {
        // Any exception becomes a generic localized error JSON, so the tester page always receives
        // a success flag.
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var language = await _workContext.GetWorkingLanguageAsync();

            // The engine runs for the current store and the admin's working language; null text is
            // sent as an empty string.
            var result = await _engineService.EvaluateAsync(text ?? string.Empty, store.Id, language.Id);

            // message carries the raw band enum name, while bandLabel and source are localized
            // through keys built from the enum names.
            var bandName = result.Band.ToString();
            var bandLabel = await ResourceAsync($"Knowledge.Tester.Band.{result.Band}");
            var sourceLabel = await ResourceAsync($"Conversation.Source.{result.Source}");

            // Scores are fractions scaled to percentages and rounded, e.g. 0.874 becomes 87.4 and
            // then 87.
            return Json(new
            {
                success = true,
                message = bandName,
                bandLabel,
                score = Math.Round(result.Score * 100m),
                source = sourceLabel,
                matchedQuestion = result.MatchedQuestion,
                answerHtml = result.AnswerHtml,
                text = result.Text,
                products = result.Products.Select(product => new { name = product.Name, price = product.PriceText }),
                options = result.Options.Select(option => option.Question),
                candidates = result.Candidates.Select(candidate => new
                {
                    question = candidate.Question,
                    score = Math.Round(candidate.Score * 100m),
                }),
            });
        }
        catch
        {
            var errorLabel = await ResourceAsync("Knowledge.Tester.Error");

            return Json(new { success = false, message = errorLabel });
        }
    }

    /// <summary>
    /// Admin-only preview of the AI answer path, including token and cost accounting.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> TestAi(string text)
    {
        // Any failure along the AI preview path is reported with the same generic tester error as
        // Test.
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var language = await _workContext.GetWorkingLanguageAsync();
            // The preview runs for the current store and working language; null text is sent as an
            // empty string.
            var result = await _engineService.PreviewAiAsync(text ?? string.Empty, store.Id, language.Id);

            // Every outcome other than Success maps to its own resource key,
            // Knowledge.Tester.Ai.{Outcome}.
            if (result.Outcome != Services.Ai.ChatbotAiOutcome.Success)
            {
                // A non-success outcome returns only the localized message and no token counts.
                var outcomeMessage = await ResourceAsync($"Knowledge.Tester.Ai.{result.Outcome}");
                return Json(new { success = false, message = outcomeMessage });
            }

            // Returns the generated text with its input and output token counts.
            return Json(new
            {
                success = true,
                text = result.Text,
                tokensIn = result.TokensIn,
                tokensOut = result.TokensOut,
                estimatedCostUsd = Math.Round(result.EstimatedCostMicros / 1_000_000m, 4),
            });
        }
        catch
        {
            var errorLabel = await ResourceAsync("Knowledge.Tester.Error");
            return Json(new { success = false, message = errorLabel });
        }
    }

    #endregion

    #region Import / Export

    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> ExportCsv()
    {
        // Store 0 with a page size of int.MaxValue loads every entry in a single page.
        var entries = await _knowledgeBaseService.SearchEntriesAsync(0, pageIndex: 0, pageSize: int.MaxValue);
        // Passing true includes hidden languages; the map turns a stored language id into its SEO
        // code.
        var languages = (await _languageService.GetAllLanguagesAsync(true)).ToDictionary(language => language.Id, language => language.UniqueSeoCode ?? string.Empty);

        var builder = new StringBuilder();
        // Column positions 0 through 11 here are the cell indexes that ImportCsv reads.
        builder.AppendLine("Question,AnswerHtml,Keywords,Synonyms,Category,LanguageCode,Active,DisplayOrder,LinkedProductSku,LinkedCategoryName,LinkedTopicSystemName,Buttons");

        foreach (var entry in entries)
        {
            // Global entries and ids of unknown languages export an empty language code. Keywords
            // and synonyms become pipe-joined text. Each row looks up its linked product, category
            // and topic one call at a time, and a missing entity exports as an empty cell. Buttons
            // are written as their stored JSON, which the import passes through because it starts
            // with '['.
            builder.AppendJoin(',',
                ChatbotCsv.Escape(entry.Question),
                ChatbotCsv.Escape(entry.AnswerHtml),
                ChatbotCsv.Escape(LabelsFromJson(entry.KeywordsJson)),
                ChatbotCsv.Escape(LabelsFromJson(entry.SynonymsJson)),
                ChatbotCsv.Escape(entry.Category.ToString()),
                ChatbotCsv.Escape(entry.LanguageId > 0 && languages.TryGetValue(entry.LanguageId, out var code) ? code : string.Empty),
                entry.Active ? "true" : "false",
                entry.DisplayOrder.ToString(),
                ChatbotCsv.Escape((await _productService.GetProductByIdAsync(entry.LinkedProductId))?.Sku ?? string.Empty),
                ChatbotCsv.Escape((await _categoryService.GetCategoryByIdAsync(entry.LinkedCategoryId))?.Name ?? string.Empty),
                ChatbotCsv.Escape((await _topicService.GetTopicByIdAsync(entry.LinkedTopicId))?.SystemName ?? string.Empty),
                ChatbotCsv.Escape(entry.ButtonsJson ?? string.Empty));
            // AppendJoin writes no line break, so this line ends the row.
            builder.AppendLine();
        }

        // The CSV text is encoded as UTF-8 bytes with no byte-order mark.
        return File(Encoding.UTF8.GetBytes(builder.ToString()), "text/csv", "sales-chatbot-knowledge.csv");
    }

    [HttpPost]
    [CheckPermission("Misc.SalesChatbot.Manage")]
    public async Task<IActionResult> ImportCsv(IFormFile importFile)
    {
        // A missing or zero-length upload is rejected before any parsing.
        if (importFile == null || importFile.Length == 0)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Knowledge.Import.NoFile"));

            return RedirectToAction(nameof(List));
        }

        string content;
        // The whole file is read into memory as UTF-8 text.
        using (var reader = new StreamReader(importFile.OpenReadStream(), Encoding.UTF8))
        {
            content = await reader.ReadToEndAsync();
        }

        var rows = ChatbotCsv.Parse(content);
        // A file with only a header row, or with nothing, counts as having no data and gets the
        // same message.
        if (rows.Count <= 1)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Knowledge.Import.NoFile"));

            return RedirectToAction(nameof(List));
        }

        // Languages without a code are left out. Codes match case-insensitively, and when two
        // languages share a code the first one's id wins.
        var languagesByCode = (await _languageService.GetAllLanguagesAsync(true))
            .Where(language => !string.IsNullOrEmpty(language.UniqueSeoCode))
            .GroupBy(language => language.UniqueSeoCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Id, StringComparer.OrdinalIgnoreCase);

        var created = 0;
        var updated = 0;
        var skipped = new List<int>();

        // Starting at 1 skips the header row.
        for (var rowIndex = 1; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];

            // Short rows read their missing trailing cells as empty strings.
            string Cell(int index) => index < row.Length ? row[index].Trim() : string.Empty;

            var question = Cell(0);
            var answerHtml = Cell(1);
            // A row is skipped when its question is shorter than 3 or longer than 300 characters,
            // or when its answer is empty.
            if (question.Length is < 3 or > 300 || answerHtml.Length == 0)
            {
                // The recorded number is the 1-based line in the file counting the header, so
                // rows[1] is reported as row 2.
                skipped.Add(rowIndex + 1);
                continue;
            }

            // Known SEO code -> that language; empty or unknown code -> global (0).
            var languageCode = Cell(5);
            // For example, "EN" matches a language coded "en"; an empty or unknown code falls back
            // to 0.
            var languageId = languageCode.Length > 0 && languagesByCode.TryGetValue(languageCode, out var mappedId) ? mappedId : 0;

            // Match on question + language.
            var entry = await _knowledgeBaseService.FindByQuestionAsync(question, languageId, 0);
            var isNew = entry == null;
            entry ??= new ChatbotKnowledgeEntry { StoreId = 0 };

            entry.Question = question;
            entry.AnswerHtml = ChatbotHtmlSanitizer.Sanitize(answerHtml);
            entry.KeywordsJson = SalesChatbotSeedData.ToJsonArray(Cell(2));
            entry.SynonymsJson = SalesChatbotSeedData.ToJsonArray(Cell(3));
            // The category name parses case-insensitively; anything that does not parse stores 0.
            entry.CategoryId = Enum.TryParse<ChatbotEntryCategory>(Cell(4), true, out var category) ? (int)category : 0;
            entry.LanguageId = languageId;
            entry.DisplayOrder = int.TryParse(Cell(7), out var order) ? order : 0;
            // Linked entities are resolved by identifier (SKU / system name / name); unknown links are dropped silently.
            entry.LinkedProductId = 0;
            var linkedProductSku = Cell(8);
            if (linkedProductSku.Length > 0)
                entry.LinkedProductId = (await _productService.GetProductBySkuAsync(linkedProductSku))?.Id ?? 0;

            entry.LinkedCategoryId = 0;
            var linkedCategoryName = Cell(9);
            if (linkedCategoryName.Length > 0)
                entry.LinkedCategoryId = (await _categoryService.GetAllCategoriesAsync(linkedCategoryName, 0, 0, 1, true)).FirstOrDefault()?.Id ?? 0;

            entry.LinkedTopicId = 0;
            var linkedTopicSystemName = Cell(10);
            if (linkedTopicSystemName.Length > 0)
                entry.LinkedTopicId = (await _topicService.GetTopicBySystemNameAsync(linkedTopicSystemName))?.Id ?? 0;

            // The buttons cell may hold JSON or the compact form; either way it is normalized the
            // same way as form input.
            entry.ButtonsJson = NormalizeButtonsJson(ParseButtonsCell(Cell(11)));
            // Only a literal "false" (any case) deactivates; an empty or other value means active.
            var active = !string.Equals(Cell(6), "false", StringComparison.OrdinalIgnoreCase);

            // Trial cap: blocked activations land inactive.
            var wasActive = !isNew && entry.Active;
            entry.Active = active;
            if (active && !wasActive && await _licenseService.IsKnowledgeActivationLockedAsync(0))
                entry.Active = false;

            if (isNew)
            {
                await _knowledgeBaseService.InsertEntryAsync(entry);
                created++;
            }
            else
            {
                await _knowledgeBaseService.UpdateEntryAsync(entry);
                updated++;
            }
        }

        // Reports created, updated and skipped counts; the warning lists at most the first 20
        // skipped row numbers.
        _notificationService.SuccessNotification(string.Format(await ResourceAsync("Knowledge.Import.Success"), created, updated, skipped.Count));
        if (skipped.Count > 0)
            _notificationService.WarningNotification(string.Format(await ResourceAsync("Knowledge.Import.RowErrors"), string.Join(", ", skipped.Take(20))));

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// Converts an import buttons cell into button JSON, or null when the cell is blank or yields
    /// no buttons.
    /// </summary>
    private static string ParseButtonsCell(string cell)
    {
        if (string.IsNullOrWhiteSpace(cell))
            return null;

        // Already JSON.
        if (cell.TrimStart().StartsWith('['))
            return cell;

        // Compact "Label::action::value|Label::action::value".
        var buttons = cell.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split("::"))
            .Where(parts => parts.Length >= 2)
            .Select(parts => new ChatbotButton { Label = parts[0].Trim(), Action = parts[1].Trim(), Value = parts.Length > 2 ? parts[2].Trim() : string.Empty })
            .ToList();

        return buttons.Count == 0 ? null : JsonSerializer.Serialize(buttons);
    }

    /// <summary>
    /// Turns a stored JSON string array into pipe-joined text, e.g. ["a","b"] becomes "a|b"; blank,
    /// null-array or malformed JSON gives an empty string.
    /// </summary>
    internal static string LabelsFromJson(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? string.Empty
                : string.Join("|", JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>());
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion

    #endregion
}
