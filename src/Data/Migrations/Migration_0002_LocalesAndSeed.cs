/*
 * Writes the plugin's locale strings for every installed language and seeds the knowledge base
 * once, at installation. Up loads the language list a single time and passes it to both steps.
 * Locale strings are replaced rather than skipped, so a rerun overwrites any edited values with
 * the shipped text. The knowledge base is seeded only when its table exists and is empty.
 * Languages detected as Spanish get the Es text and all others the En text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Migrations
{
    /// <summary>
    /// Creates locale resources and seeds the knowledge base.
    /// </summary>
    [NopMigration("2026/07/14 09:30:00", "Nop.Plugin.Misc.SalesChatbot locales and seed", MigrationProcessType.Installation)]
    public class Migration_0002_LocalesAndSeed : FluentMigrator.Migration
    {
        private readonly INopDataProvider _dataProvider;

        public Migration_0002_LocalesAndSeed(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public override void Down()
        {
        }

        public override void Up()
        {
            // Languages are read into memory once and shared by both seeding steps.
            var languages = _dataProvider.GetTable<Language>().ToList();
            SeedLocaleResources(languages);
            SeedKnowledgeBase(languages);
        }

        private void SeedLocaleResources(IList<Language> languages)
        {
            // existing is not loaded into memory here; each FirstOrDefault below queries it again.
            var existing = _dataProvider.GetTable<LocaleStringResource>();

            foreach (var language in languages)
            {
                var culture = language.LanguageCulture ?? string.Empty;
                var seo = language.UniqueSeoCode ?? string.Empty;
                // Same rule as IsSpanishLanguage: a culture starting with "es" (such as es-MX), or
                // an SEO code of "mx" or "es". A language with culture en-US and code "en" gets
                // the English text.
                var isSpanish = culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                                || seo.Equals("mx", StringComparison.OrdinalIgnoreCase)
                                || seo.Equals("es", StringComparison.OrdinalIgnoreCase);

                foreach (var kvp in SalesChatbotLocaleResources.Resources)
                {
                    var resourceName = kvp.Key;
                    var value = isSpanish ? kvp.Value.Es : kvp.Value.En;

                    // Names are compared after ToLower on both sides, so a stored resource
                    // differing only in casing counts as the same resource; only the first match
                    // for the language is replaced.
                    var stored = existing.FirstOrDefault(x =>
                        x.ResourceName.ToLower() == resourceName.ToLower() && x.LanguageId == language.Id);

                    // Delete then insert, so the shipped value always wins over one already
                    // stored.
                    if (stored is not null)
                        _dataProvider.DeleteEntity(stored);

                    _dataProvider.InsertEntity(new LocaleStringResource
                    {
                        ResourceName = resourceName,
                        ResourceValue = value,
                        LanguageId = language.Id
                    });
                }
            }
        }

        /// <summary>
        /// Inserts one English entry per seed item and, when a Spanish language exists, a Spanish
        /// copy. Returns early when the table is absent or already holds any row, so existing
        /// entries are never seeded over.
        /// </summary>
        private void SeedKnowledgeBase(IList<Language> languages)
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(ChatbotKnowledgeEntry));
            if (!Schema.Table(tableName).Exists())
                return;

            var existing = _dataProvider.GetTable<ChatbotKnowledgeEntry>();
            if (existing.Any())
                return;

            // Both picks follow list order: the first Spanish language and the first language that
            // is not Spanish.
            var spanish = languages.FirstOrDefault(IsSpanishLanguage);

            var english = languages.FirstOrDefault(l => !IsSpanishLanguage(l));

            // Either id is 0 when no matching language exists.
            var englishId = english?.Id ?? 0;
            var spanishId = spanish?.Id ?? 0;
            // A single timestamp is used for the created and updated times of every seeded row.
            var now = DateTime.UtcNow;

            foreach (var entry in SalesChatbotSeedData.Entries)
            {
                // English rows get LanguageId 0 when no Spanish language exists, and englishId
                // otherwise. For example, with en (Id 1) and es (Id 2), English rows get 1 and
                // Spanish rows 2; with only en (Id 1), English rows get 0.
                _dataProvider.InsertEntity(new ChatbotKnowledgeEntry
                {
                    Question = entry.QuestionEn,
                    AnswerHtml = entry.AnswerEn,
                    KeywordsJson = SalesChatbotSeedData.ToJsonArray(entry.KeywordsEn),
                    SynonymsJson = SalesChatbotSeedData.ToJsonArray(entry.SynonymsEn),
                    ButtonsJson = entry.ButtonsEn,
                    CategoryId = (int)entry.Category,
                    LanguageId = spanishId > 0 ? englishId : 0,
                    Active = true,
                    DisplayOrder = entry.DisplayOrder,
                    StoreId = 0,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });

                if (spanishId > 0)
                {
                    _dataProvider.InsertEntity(new ChatbotKnowledgeEntry
                    {
                        Question = entry.QuestionEs,
                        AnswerHtml = entry.AnswerEs,
                        KeywordsJson = SalesChatbotSeedData.ToJsonArray(entry.KeywordsEs),
                        SynonymsJson = SalesChatbotSeedData.ToJsonArray(entry.SynonymsEs),
                        ButtonsJson = entry.ButtonsEs,
                        CategoryId = (int)entry.Category,
                        LanguageId = spanishId,
                        Active = true,
                        DisplayOrder = entry.DisplayOrder,
                        StoreId = 0,
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now
                    });
                }
            }
        }

        /// <summary>
        /// Treats a null culture or SEO code as empty; a language is Spanish when its culture
        /// starts with "es" in any casing or its SEO code equals "mx" or "es".
        /// </summary>
        internal static bool IsSpanishLanguage(Language language)
        {
            return (language.LanguageCulture ?? string.Empty).StartsWith("es", StringComparison.OrdinalIgnoreCase)
                || (language.UniqueSeoCode ?? string.Empty).Equals("mx", StringComparison.OrdinalIgnoreCase)
                || (language.UniqueSeoCode ?? string.Empty).Equals("es", StringComparison.OrdinalIgnoreCase);
        }
    }
}
