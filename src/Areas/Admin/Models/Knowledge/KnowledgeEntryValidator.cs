/*
 * Validates the knowledge entry form model. The question must be non-empty and 3 to 300 characters
 * long, and the answer must be non-empty. Keywords and synonyms may each have at most 50
 * comma-separated items. Every failure message is loaded from a localized hint resource.
 */
using FluentValidation;
using Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Knowledge;

public class KnowledgeEntryValidator : BaseNopValidator<KnowledgeEntryModel>
{
    public KnowledgeEntryValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.Question)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Knowledge.Fields.Question.Hint"))
            .Length(3, 300)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Knowledge.Fields.Question.Hint"));

        RuleFor(model => model.AnswerHtml)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Knowledge.Fields.AnswerHtml.Hint"));

        RuleFor(model => model.Keywords)
            .Must(value => CountItems(value) <= 50)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Knowledge.Fields.Keywords.Hint"));

        RuleFor(model => model.Synonyms)
            .Must(value => CountItems(value) <= 50)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Knowledge.Fields.Synonyms.Hint"));
    }

    /// <summary>
    /// Splits on commas and drops empty pieces, and null or whitespace input gives 0. For example,
    /// "a,,b" gives 2, while "a, b, " gives 3, because a lone space is not an empty piece.
    /// </summary>
    private static int CountItems(string commaSeparated)
    {
        if (string.IsNullOrWhiteSpace(commaSeparated))
            return 0;

        return commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
