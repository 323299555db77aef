using System;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// How a provider call failed. Never surfaces to the visitor — the service logs it and
    /// returns a non-success outcome instead.
    /// </summary>
    public class ChatAiException : Exception
    {
        /// <summary>
        /// The message is for the log only and may include a slice of the vendor's error body.
        /// </summary>
        public ChatAiException(string message) : base(message)
        {
        }

        public ChatAiException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The call succeeded but the model returned nothing usable (HTTP 200 with empty text) — a
        /// dead end, not a glitch; the connection test treats it as proof the connection works.
        /// </summary>
        public bool EmptyCompletion { get; init; }
    }
}
