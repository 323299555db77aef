/*
 * Sends one chat turn to the Anthropic Messages API and turns the reply into a ChatAiResult. The
 * vendor-neutral ChatAiRequest becomes the JSON body. The system text comes from
 * ChatAiProviderFactory.ComposeSystemText, and the request goes out through the named pooled
 * client. Failures of any kind (non-success status, transport error, cancellation, unreadable or
 * empty body) come back as ChatAiException. On success the text blocks are joined, and a blank
 * result is flagged EmptyCompletion so callers can tell it apart from a broken connection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// Anthropic Messages API over a pooled <see cref="IHttpClientFactory"/> client — no SDK.
    /// </summary>
    public class AnthropicChatProvider : IChatAiProvider
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public AnthropicChatProvider(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        #region IChatAiProvider

        public virtual async Task<ChatAiResult> CompleteAsync(ChatAiRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Roles pass through unchanged, so the caller must supply alternating turns that start
            // with a user turn; ChatbotAiService builds History that way.
            var body = new
            {
                model = request.ModelId,
                max_tokens = request.MaxOutputTokens,
                temperature = request.Temperature,
                system = ChatAiProviderFactory.ComposeSystemText(request),
                messages = request.History.Select(turn => new { role = turn.role, content = turn.text }).ToArray()
            };

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            httpRequest.Headers.TryAddWithoutValidation("x-api-key", request.ApiKey);
            httpRequest.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            httpRequest.Content = JsonContent.Create(body);

            // The named client is taken from the factory for each call rather than stored, so the
            // factory can pool and recycle its handlers.
            var client = _httpClientFactory.CreateClient("sales-chatbot-ai");

            AnthropicResponse payload;
            try
            {
                using var httpResponse = await client.SendAsync(httpRequest, cancellationToken);

                if (!httpResponse.IsSuccessStatusCode)
                    throw new ChatAiException(await ChatAiProviderFactory
                        .DescribeFailureAsync("Anthropic", httpResponse, cancellationToken));

                // A JSON null body deserializes to null and is reported as its own failure rather
                // than as a missing-text error.
                payload = await httpResponse.Content.ReadFromJsonAsync<AnthropicResponse>(cancellationToken)
                    ?? throw new ChatAiException("Anthropic returned an empty response body.");
            }
            catch (ChatAiException)
            {
                // Rethrown as is, so the status-and-body message from DescribeFailureAsync is not
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // This also catches cancellation when the caller's timeout fires. The message
                // carries only the exception type name, while the inner exception keeps the detail
                // for logging.
                throw new ChatAiException("Anthropic call failed: " + ex.GetType().Name + ".", ex);
            }

            // Null content counts as no blocks, and non-text blocks are skipped. For example,
            // blocks "Hi" and " there" join to "Hi there".
            var text = string.Concat((payload.Content ?? [])
                .Where(block => block.Type == "text")
                .Select(block => block.Text ?? string.Empty));

            if (string.IsNullOrWhiteSpace(text))
                throw new ChatAiException("Anthropic returned no text content.") { EmptyCompletion = true };

            return new ChatAiResult
            {
                Text = text.Trim(),
                FinishReason = payload.StopReason ?? string.Empty,
                TokensIn = payload.Usage?.InputTokens ?? 0,
                TokensOut = payload.Usage?.OutputTokens ?? 0
            };
        }

        #endregion

        /// <summary>Minimal view of the Messages API reply — only the fields the chatbot reads.</summary>
        private class AnthropicResponse
        {
            /// <summary>
            /// Unmapped reply fields are ignored, and the JSON names map onto the vendor's
            /// snake_case keys.
            /// </summary>
            [JsonPropertyName("content")]
            public AnthropicContentBlock[] Content { get; set; }

            [JsonPropertyName("stop_reason")]
            public string StopReason { get; set; }

            [JsonPropertyName("usage")]
            public AnthropicUsage Usage { get; set; }
        }

        private class AnthropicContentBlock
        {
            [JsonPropertyName("type")]
            public string Type { get; set; }

            [JsonPropertyName("text")]
            public string Text { get; set; }
        }

        private class AnthropicUsage
        {
            [JsonPropertyName("input_tokens")]
            public int InputTokens { get; set; }

            [JsonPropertyName("output_tokens")]
            public int OutputTokens { get; set; }
        }
    }
}
