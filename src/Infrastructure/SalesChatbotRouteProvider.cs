/*
 * Maps three fixed public URLs, saleschatbot/init, saleschatbot/message and saleschatbot/lead, to
 * the Init, Message and Lead actions of the SalesChatbotPublic controller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Misc.SalesChatbot.Infrastructure
{
    public class SalesChatbotRouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // No HTTP method constraint is set here, so any method on these paths reaches the
            // action.
            endpointRouteBuilder.MapControllerRoute("Nop.Plugin.Misc.SalesChatbot.Init",
                "saleschatbot/init",
                new { controller = "SalesChatbotPublic", action = "Init" });

            endpointRouteBuilder.MapControllerRoute("Nop.Plugin.Misc.SalesChatbot.Message",
                "saleschatbot/message",
                new { controller = "SalesChatbotPublic", action = "Message" });

            endpointRouteBuilder.MapControllerRoute("Nop.Plugin.Misc.SalesChatbot.Lead",
                "saleschatbot/lead",
                new { controller = "SalesChatbotPublic", action = "Lead" });
        }

        /// <summary>
        /// Position of this provider when the host sorts its route providers by priority.
        /// </summary>
        public int Priority => 100;
    }
}
