/*
 * Admin input model holding a single license key, labelled through a localized resource key.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Configuration;

public record LicenseInputModel : BaseNopModel
{
    [NopResourceDisplayName("Plugins.Misc.SalesChatbot.License.Fields.LicenseKey")]
    public string LicenseKey { get; set; }
}
