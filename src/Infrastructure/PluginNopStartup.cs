/*
 * Sets up the plugin at host startup. It registers the chatbot, AI, admin and licensing services,
 * two named HTTP clients, and two per-client-IP rate-limit policies. ConfigureServices and
 * Configure both read the host's CommonConfig.PermitLimit, and their branches must agree. When
 * PermitLimit is zero or less, the host's global limiter is cleared and the rate limiter
 * middleware is added here. When it is positive, the host's own limiter setup is left untouched.
 */
using System;
using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.SalesChatbot.Factories;
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;
using Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;
using Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.SalesChatbot.Infrastructure
{
    public class PluginNopStartup : INopStartup
    {
        /// <summary>
        /// Flag kept in IApplicationBuilder.Properties so UseRateLimiter is added at most once per
        /// builder, whether Configure runs again or other code set the same key first.
        /// </summary>
        private const string RATE_LIMITER_ADDED_KEY = "nop.ratelimiter.pipeline.added";

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IKnowledgeBaseService, KnowledgeBaseService>();
            services.AddScoped<IChatbotUsageService, ChatbotUsageService>();
            services.AddScoped<IChatbotConversationService, ChatbotConversationService>();
            services.AddScoped<IChatbotLeadService, ChatbotLeadService>();
            services.AddScoped<IChatbotEngineService, ChatbotEngineService>();
            services.AddScoped<IChatbotSetupStatusService, ChatbotSetupStatusService>();
            services.AddScoped<IChatbotCleanupService, ChatbotCleanupService>();

            // Named client: only code that asks IHttpClientFactory for this exact name gets the
            // 65-second timeout, while any other client keeps the default.
            services.AddHttpClient("sales-chatbot-ai", client => { client.Timeout = TimeSpan.FromSeconds(65); });
            services.AddScoped<AnthropicChatProvider>();
            services.AddScoped<OpenAiCompatibleChatProvider>();
            services.AddScoped<IChatAiProviderFactory, ChatAiProviderFactory>();
            services.AddScoped<IChatbotAiService, ChatbotAiService>();

            services.AddScoped<ChatbotAdminModelFactory>();

            services.AddScoped<ISalesChatbotLicenseService, SalesChatbotLicenseService>();
            // Separate named client with a short 8-second timeout for heartbeat calls.
            services.AddHttpClient("sales-chatbot-license-heartbeat",
                client => { client.Timeout = TimeSpan.FromSeconds(8); });
            services.AddScoped<ILicenseHeartbeatService, LicenseHeartbeatService>();

            // The delegate runs when RateLimiterOptions is first resolved, not at registration, so
            // AppSettings is read at that point.
            services.Configure<RateLimiterOptions>(options =>
            {
                // When the host's rate limiting is disabled (no permit limit
                // configured), clear the global limiter so only this plugin's
                // named policies apply.
                var commonConfig = Singleton<AppSettings>.Instance.Get<CommonConfig>();
                if (commonConfig.PermitLimit <= 0)
                {
                    options.GlobalLimiter = null;
                }

                // Each client IP gets its own fixed one-minute window that refills on its own.
                // With QueueLimit 0, a request past the permit limit is rejected at once instead
                // of waiting.
                options.AddPolicy("sales-chatbot-chat", httpContext =>
                {
                    // A connection with no remote address falls back to IPAddress.None, so all
                    // such clients share one bucket.
                    var remoteIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? IPAddress.None.ToString();
                    // The scb-chat prefix keeps this counter apart from the lead policy, so one
                    // IP's chat and lead requests are counted separately.
                    return RateLimitPartition.GetFixedWindowLimiter($"scb-chat:{remoteIp}", _ => new FixedWindowRateLimiterOptions
                    {
                        AutoReplenishment = true,
                        PermitLimit = SalesChatbotDefaults.ChatRateLimitPermitPerMinute,
                        QueueLimit = 0,
                        Window = TimeSpan.FromMinutes(1)
                    });
                });

                options.AddPolicy("sales-chatbot-lead", httpContext =>
                {
                    var remoteIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? IPAddress.None.ToString();
                    return RateLimitPartition.GetFixedWindowLimiter($"scb-lead:{remoteIp}", _ => new FixedWindowRateLimiterOptions
                    {
                        AutoReplenishment = true,
                        PermitLimit = SalesChatbotDefaults.LeadRateLimitPermitPerMinute,
                        QueueLimit = 0,
                        Window = TimeSpan.FromMinutes(1)
                    });
                });
            });
        }

        public void Configure(IApplicationBuilder application)
        {
            var commonConfig = Singleton<AppSettings>.Instance.Get<CommonConfig>();

            // When the host's rate limiting is enabled (a permit limit is
            // configured), the host already installs the rate limiter
            // middleware, so nothing needs to be added here.
            if (commonConfig.PermitLimit > 0)
            {
                return;
            }

            // Otherwise install the ASP.NET Core rate limiter middleware once,
            // so the plugin's route policies are still enforced.
            if (application.Properties.ContainsKey(RATE_LIMITER_ADDED_KEY))
            {
                return;
            }

            application.Properties[RATE_LIMITER_ADDED_KEY] = true;
            application.UseRateLimiter();
        }

        public int Order => 3000;
    }
}
