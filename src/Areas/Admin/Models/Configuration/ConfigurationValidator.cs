/*
 * Builds the FluentValidation rules for the chatbot admin configuration form. Displayed text
 * fields get length limits and a check against angle brackets, and the color and email fields are
 * format-checked only when filled in. Numeric settings must fall in fixed inclusive ranges, and
 * the AI model and base URL settings apply only outside rules-only mode. All rules are registered
 * in the constructor, which also requests each field's localized Hint resource as its failure
 * message. Two private static predicates back the custom Must checks.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration;

/// <summary>
/// Validates the Sales Chatbot configuration form.
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Ctor

    /// <summary>
    /// Initializes a new HTML-injection-safe, typed configuration validator.
    /// </summary>
    /// <param name="localizationService">Localization service</param>
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // The three displayed text fields follow one pattern: a length ceiling plus
        // NotContainHtml, so BotName accepts at most 64 characters and no angle bracket.
        RuleFor(model => model.BotName)
            .MaximumLength(64)
            .Must(NotContainHtml)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.BotName.Hint"));

        RuleFor(model => model.LauncherText)
            .MaximumLength(40)
            .Must(NotContainHtml)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.LauncherText.Hint"));

        RuleFor(model => model.GreetingMessage)
            .MaximumLength(280)
            .Must(NotContainHtml)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.GreetingMessage.Hint"));

        // The When guard leaves an empty color valid; otherwise exactly six hex digits after '#'
        // are required, so "#1A2b3C" passes while shorthand "#FFF" or "1A2B3C" without '#' fails.
        RuleFor(model => model.PrimaryColor)
            .Matches(new Regex("^#[0-9a-fA-F]{6}$"))
            .When(model => !string.IsNullOrEmpty(model.PrimaryColor))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.PrimaryColor.Hint"));

        // Whitespace-only input counts as blank and skips the email check, unlike the color rule
        // above, which skips only null or empty values.
        RuleFor(model => model.LeadNotificationEmail)
            .EmailAddress()
            .When(model => !string.IsNullOrWhiteSpace(model.LeadNotificationEmail))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.LeadNotificationEmail.Hint"));

        RuleFor(model => model.ConversationRetentionDays)
            .InclusiveBetween(1, 3650)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.ConversationRetentionDays.Hint"));

        // Bounds here and below are inclusive at both ends: 5 and 43200 minutes (30 days) pass, 4
        // fails.
        RuleFor(model => model.ConversationSessionTimeoutMinutes)
            .InclusiveBetween(5, 43200)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.ConversationSessionTimeoutMinutes.Hint"));

        RuleFor(model => model.AutoOpenDelaySeconds)
            .InclusiveBetween(0, 120)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AutoOpenDelaySeconds.Hint"));

        RuleFor(model => model.LauncherEffectDelaySeconds)
            .InclusiveBetween(0, 120)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.LauncherEffectDelaySeconds.Hint"));

        RuleFor(model => model.RateLimitMessagesPerMinute)
            .InclusiveBetween(1, 120)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.RateLimitMessagesPerMinute.Hint"));

        RuleFor(model => model.MaxMessagesPerConversation)
            .InclusiveBetween(5, 500)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.MaxMessagesPerConversation.Hint"));

        RuleFor(model => model.MaxMessageLength)
            .InclusiveBetween(20, 4000)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.MaxMessageLength.Hint"));

        RuleFor(model => model.DailyAiMessageCap)
            .InclusiveBetween(0, 100000)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.DailyAiMessageCap.Hint"));

        RuleFor(model => model.MonthlySpendCapUsd)
            .InclusiveBetween(0m, 100000m)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.MonthlySpendCapUsd.Hint"));

        // Temperature is a decimal, so the bounds carry the m suffix; 0.7 passes and 1.01 fails.
        RuleFor(model => model.AiTemperature)
            .InclusiveBetween(0m, 1m)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiTemperature.Hint"));

        RuleFor(model => model.AiMaxOutputTokens)
            .InclusiveBetween(64, 1500)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiMaxOutputTokens.Hint"));

        // The range comes from SalesChatbotDefaults constants, so changing those constants also
        // changes what this form accepts.
        RuleFor(model => model.AiTimeoutSeconds)
            .InclusiveBetween(SalesChatbotDefaults.AiTimeoutMinSeconds, SalesChatbotDefaults.AiTimeoutMaxSeconds)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiTimeoutSeconds.Hint"));

        RuleFor(model => model.AiMaxTurnsHistory)
            .InclusiveBetween(0, 20)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiMaxTurnsHistory.Hint"));

        RuleFor(model => model.AdminNotificationCooldownMinutes)
            .InclusiveBetween(5, 1440)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AdminNotificationCooldownMinutes.Hint"));

        // OperationMode is held as an int and compared with the cast enum value, so a model ID is
        // required in every mode except RulesOnly.
        RuleFor(model => model.AiModelId)
            .NotEmpty()
            .When(model => model.OperationMode != (int)Domain.ChatbotOperationMode.RulesOnly)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiModelId.Hint"));

        // The When condition covers both NotEmpty and IsAcceptableAiBaseUrl, so only outside
        // RulesOnly mode with AiProvider equal to 1 must the URL be present and acceptable; any
        // other combination skips both checks.
        RuleFor(model => model.AiBaseUrl)
            .NotEmpty()
            .Must(IsAcceptableAiBaseUrl)
            .When(model => model.OperationMode != (int)Domain.ChatbotOperationMode.RulesOnly && model.AiProvider == 1)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AiBaseUrl.Hint"));

        RuleFor(model => model.AdminNotificationEmail)
            .EmailAddress()
            .When(model => !string.IsNullOrWhiteSpace(model.AdminNotificationEmail))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SalesChatbot.Fields.AdminNotificationEmail.Hint"));
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Ensures a text value does not contain HTML.
    /// </summary>
    /// <param name="value">Value being validated.</param>
    /// <returns>True when it is safe plain text; otherwise false.</returns>
    private static bool NotContainHtml(string value)
    {
        // Any '<' or '>' fails, not only tags, so "Hi <b>" and "a > b" are both rejected; null or
        // empty passes, leaving emptiness to other rules.
        return string.IsNullOrEmpty(value) ||
               (!value.Contains('<') && !value.Contains('>'));
    }

    /// <summary>
    /// Allows HTTPS for hosted providers and plain HTTP only for explicitly local
    /// services, where API keys are not normally sent over the public internet.
    /// </summary>
    /// <param name="value">Configured Base URL</param>
    /// <returns>True when the URL can be used by the outbound client.</returns>
    private static bool IsAcceptableAiBaseUrl(string? value)
    {
        // Trimming lets surrounding spaces through; null, blank or relative input fails TryCreate
        // and is rejected.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme == Uri.UriSchemeHttps)
            return true;

        // Any scheme other than HTTP or HTTPS, such as ftp, is rejected.
        if (uri.Scheme != Uri.UriSchemeHttp)
            return false;

        // Lowercasing lets hosts like "LOCALHOST" or "Printer.LOCAL" match the literal and suffix
        // tests below.
        var host = uri.Host.ToLowerInvariant();

        return uri.IsLoopback ||
               host is "localhost" or "host.docker.internal" || host.StartsWith("127.") || host.StartsWith("10.") || host.StartsWith("192.168.") || host.EndsWith(".local");
    }

    #endregion
}
