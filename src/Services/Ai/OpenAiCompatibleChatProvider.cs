/*
 * Sends one chat completion request to an OpenAI-style endpoint and turns the reply into a
 * ChatAiResult. CompleteAsync puts a system message ahead of the request history, posts it as JSON
 * with a bearer key through a named HttpClient, and reads back only the choices and usage fields.
 * Transport, status and parse failures all come out as ChatAiException, so callers catch a single
 * type. When the first choice has no content, the two reasoning fields are tried in turn before
 * the call fails.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai;

/// <summary>
/// Calls OpenAI and OpenAI-compatible chat completion endpoints. Any provider that speaks the same
/// request and reply shape is reached here with a different base URL. HTTP and JSON here, so this
/// belongs to Service and not Infrastructure.
/// </summary>
public class OpenAiCompatibleChatProvider : IChatAiProvider
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;

    #endregion

    #region Ctor

    public OpenAiCompatibleChatProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public virtual async Task<ChatAiResult> CompleteAsync(ChatAiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var baseUrl = string.IsNullOrWhiteSpace(request.BaseUrl) ? "https://api.openai.com/v1" : request.BaseUrl.Trim();
        var url = baseUrl.TrimEnd('/') + "/chat/completions";

        var messages = new List<object> { new { role = "system", content = ChatAiProviderFactory.ComposeSystemText(request) } };
        // History turns follow the system message in their original order, and each turn's role is
        // passed through unchanged.
        messages.AddRange(request.History.Select(turn => new { role = turn.role, content = turn.text }));

        // The anonymous property names are already the wire names, such as max_tokens, and the
        // serializer writes them as they stand.
        var body = new { model = request.ModelId, temperature = request.Temperature, max_tokens = request.MaxOutputTokens, messages };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.ApiKey);
        httpRequest.Content = JsonContent.Create(body);

        var client = _httpClientFactory.CreateClient("sales-chatbot-ai");

        OpenAiResponse? parsed;
        try
        {
            using var httpResponse = await client.SendAsync(httpRequest, cancellationToken);

            if (!httpResponse.IsSuccessStatusCode)
                throw new ChatAiException(await ChatAiProviderFactory.DescribeFailureAsync("OpenAI-compatible", httpResponse, cancellationToken));

            // A body that deserializes to null, such as JSON "null", throws inside the try, and
            // the catch filter lets that exception through unwrapped.
            parsed = await httpResponse.Content.ReadFromJsonAsync<OpenAiResponse>(cancellationToken)
                ?? throw new ChatAiException("OpenAI-compatible endpoint returned an empty response body.");
        }
        catch (Exception exception) when (exception is not ChatAiException)
        {
            // The filter stops the ChatAiExceptions thrown above from being wrapped twice. Every
            // other exception, cancellation included, is wrapped with only its type name in the
            // message and the original kept as the inner exception.
            throw new ChatAiException("OpenAI-compatible call failed: " + exception.GetType().Name + ".", exception);
        }

        // Only the first choice is read. A missing or empty choices array leaves choice null, and
        // the null-conditional chain then gives no text.
        var choice = parsed.Choices?.FirstOrDefault();
        var text = choice?.Message?.Content;

        // Thinking models put their working in reasoning_content or reasoning, with content left empty.
        if (string.IsNullOrWhiteSpace(text))
            text = AsString(choice?.Message?.ReasoningContent);
        if (string.IsNullOrWhiteSpace(text))
            text = AsString(choice?.Message?.Reasoning);

        // EmptyCompletion marks this case so that callers can tell a reply without text apart from
        // a transport or status failure.
        if (string.IsNullOrWhiteSpace(text))
            throw new ChatAiException("OpenAI-compatible endpoint returned no text content.") { EmptyCompletion = true };

        // A missing usage block reports zero tokens in and out, and a missing finish reason
        // becomes an empty string.
        return new ChatAiResult
        {
            Text = text.Trim(),
            FinishReason = choice?.FinishReason ?? string.Empty,
            TokensIn = parsed.Usage?.PromptTokens ?? 0,
            TokensOut = parsed.Usage?.CompletionTokens ?? 0
        };
    }

    private static string? AsString(System.Text.Json.JsonElement? element)
    {
        // The reasoning fields are typed as JsonElement so that any JSON shape deserializes. Only
        // a JSON string is used; an object, array or null gives null, so the next fallback runs.
        return element is { ValueKind: System.Text.Json.JsonValueKind.String } value ? value.GetString() : null;
    }

    #endregion

    #region Nested classes

    // Only the fields the reply is used for live here.
    private class OpenAiResponse
    {
        [JsonPropertyName("choices")] public OpenAiChoice[]? Choices { get; set; }
        [JsonPropertyName("usage")] public OpenAiUsage? Usage { get; set; }
    }

    private class OpenAiChoice
    {
        [JsonPropertyName("message")] public OpenAiMessage? Message { get; set; }
        [JsonPropertyName("finish_reason")] public string? FinishReason { get; set; }
    }

    private class OpenAiMessage
    {
        [JsonPropertyName("content")] public string? Content { get; set; }

        [JsonPropertyName("reasoning_content")]
        public System.Text.Json.JsonElement? ReasoningContent { get; set; }

        [JsonPropertyName("reasoning")]
        public System.Text.Json.JsonElement? Reasoning { get; set; }
    }

    private class OpenAiUsage

    {
        [JsonPropertyName("prompt_tokens")] public int PromptTokens { get; set; }
        [JsonPropertyName("completion_tokens")] public int CompletionTokens { get; set; }
    }

    #endregion
}
