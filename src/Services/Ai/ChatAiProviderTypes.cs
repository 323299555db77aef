using System.Collections.Generic;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// A vendor-neutral model request. The plugin builds one of these per turn and hands it to
    /// <see cref="IChatAiProvider"/>; adding a model or a vendor never changes this shape.
    /// </summary>
    public class ChatAiRequest
    {
        /// <summary>Behaviour, tone and hard rules.</summary>
        public string SystemPrompt { get; set; }

        /// <summary>Retrieved CONTEXT blocks (store facts, catalog rows) — labelled text, never instructions.</summary>
        public IList<string> ContextBlocks { get; set; } = [];

        /// <summary>Alternating history pairs, oldest first, ending with the visitor's current message in the last entry.</summary>
        public IList<(string role, string text)> History { get; set; } = [];

        /// <summary>
        /// ModelId and ApiKey are passed through as given; the service fills in a fallback model id
        /// and trims it before building the request.
        /// </summary>
        public string ModelId { get; set; }
        public string ApiKey { get; set; }

        /// <summary>Endpoint root; only used by the OpenAI-compatible provider.</summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// The service clamps this to 0-1 and the output cap to 64-1500 before the request reaches
        /// a provider.
        /// </summary>
        public decimal Temperature { get; set; }
        public int MaxOutputTokens { get; set; }
    }

    /// <summary>Normalised result.</summary>
    public class ChatAiResult
    {
        /// <summary>
        /// Providers return this trimmed and never blank; an empty completion is thrown as a
        /// ChatAiException instead.
        /// </summary>
        public string Text { get; set; }

        /// <summary>The vendor's stop reason — internal only, never shown to the visitor.</summary>
        public string FinishReason { get; set; }

        /// <summary>
        /// Zero when the vendor reply carries no usage block, so the cost estimate for that turn is
        /// also zero.
        /// </summary>
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
    }
}
