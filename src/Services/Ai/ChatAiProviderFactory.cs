using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// Resolves the seller for the merchant's configured provider. Adding a vendor means one
    /// <see cref="IChatAiProvider"/> class and one branch here — the generation path above never changes.
    /// </summary>
    public class ChatAiProviderFactory : IChatAiProviderFactory
    {
        /// <summary>
        /// Both providers are resolved up front; GetProvider only picks one of them and creates
        /// nothing.
        /// </summary>
        private readonly AnthropicChatProvider _anthropicProvider;
        private readonly OpenAiCompatibleChatProvider _openAiCompatibleProvider;

        public ChatAiProviderFactory(
            AnthropicChatProvider anthropicProvider,
            OpenAiCompatibleChatProvider openAiCompatibleProvider)
        {
            _anthropicProvider = anthropicProvider;
            _openAiCompatibleProvider = openAiCompatibleProvider;
        }

        /// <inheritdoc />
        public virtual IChatAiProvider GetProvider(int providerId)
        {
            // Any id other than 1, including 0 and unknown values, falls back to Anthropic, so a
            // bad setting never throws.
            return providerId switch
            {
                1 => _openAiCompatibleProvider, // OpenAI-compatible endpoint
                _ => _anthropicProvider,
            };
        }

        /// <summary>
        /// System prompt plus the retrieved context blocks, joined the way every backend hands them to
        /// its vendor: the prompt, a gap, then each non-empty block. Shared by the providers.
        /// </summary>
        internal static string ComposeSystemText(ChatAiRequest request)
        {
            // A null prompt becomes empty, so the result can start with the blank-line gap before
            // the first block.
            var system = new System.Text.StringBuilder(request.SystemPrompt ?? string.Empty);

            foreach (var block in request.ContextBlocks ?? [])
            {
                if (string.IsNullOrWhiteSpace(block))
                    continue;

                // Two line breaks leave one blank line between the prompt and each block, and
                // between blocks.
                system.AppendLine();
                system.AppendLine();
                system.Append(block.Trim());
            }

            return system.ToString();
        }

        /// <summary>
        /// Why a non-success response failed: status plus a short slice of the body (never the
        /// whole thing), without disposing the response — the caller owns it.
        /// </summary>
        internal static async Task<string> DescribeFailureAsync(
            string providerName,
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            var body = string.Empty;

            try
            {
                // Read without disposing; a failing read leaves the body empty, so the status line
                // is still returned.
                body = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch
            {
                // best-effort detail only
            }

            // Cut at 500 characters to keep the log line short. For example, a 2,000-character
            // error page keeps its first 500.
            if (body.Length > 500)
                body = body[..500];

            return $"{providerName} returned {(int)response.StatusCode} {response.StatusCode}: {body}";
        }
    }
}
