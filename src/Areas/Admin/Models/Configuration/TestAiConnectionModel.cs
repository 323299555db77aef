/*
 * Admin model for an AI connection test whose fields match TestConnectionAsync's provider, model,
 * key and URL parameters, with NoTrim keeping the API key untrimmed during binding.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration;

public record TestAiConnectionModel : BaseNopModel
{
    public int AiProvider { get; set; }
    public string AiModelId { get; set; }

    [NoTrim]
    public string AiApiKey { get; set; }
    public string AiBaseUrl { get; set; }
}
