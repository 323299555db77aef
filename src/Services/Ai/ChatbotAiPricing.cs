using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai
{
    /// <summary>
    /// Estimates a model call's cost in micro-USD so the monthly spend cap can be enforced. Pricing
    /// lives in merchant-editable JSON because model prices change far more often than releases; the
    /// built-ins below are the fallback if the JSON is missing or malformed (prices are per MILLION
    /// tokens, USD: input, output).
    /// </summary>
    public static class ChatbotAiPricing
    {
        /// <summary>
        /// Built-in pricing fallback, matched against the lower-cased model id by substring, first match wins.
        /// </summary>
        private static readonly (string Match, decimal InPerM, decimal OutPerM)[] _builtInPricing =
        {
            ("haiku", 1.00m, 5.00m),      // Claude Haiku class (cheap default)
            ("sonnet", 3.00m, 15.00m),    // Claude Sonnet class
            ("opus", 15.00m, 75.00m),     // Claude Opus class — watch your cap
            ("gpt-4o-mini", 0.15m, 0.60m),
            ("gpt-4o", 2.50m, 10.00m),
            ("gpt-4.1-mini", 0.40m, 1.60m),
            ("gpt-4.1", 2.00m, 8.00m),
            ("deepseek", 0.27m, 1.10m),
        };

        /// <summary>
        /// Used when no JSON entry and no built-in substring matches the model id.
        /// </summary>
        private static readonly (decimal InPerM, decimal OutPerM) _defaultPricing = (1.00m, 5.00m);

        public static long EstimateCostMicros(string modelId, int tokensIn, int tokensOut, string pricingJson)
        {
            // Matching is case-insensitive because both sides are lower-cased; a null id matches
            // only a "default" entry.
            var modelLower = (modelId ?? string.Empty).ToLowerInvariant();
            var inPerM = _defaultPricing.InPerM;
            var outPerM = _defaultPricing.OutPerM;
            var matched = false;

            if (!string.IsNullOrWhiteSpace(pricingJson))
            {
                try
                {
                    // Expected shape: {"sonnet":{"in":3,"out":15},"default":{"in":1,"out":5}},
                    // prices in USD per million tokens.
                    var dynamicPricing = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, decimal>>>(
                        pricingJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (dynamicPricing != null)
                    {
                        foreach (var (match, prices) in dynamicPricing)
                        {
                            var isDefaultEntry = string.Equals(match, "default", StringComparison.OrdinalIgnoreCase);

                            // A plain substring test, so a short key such as "gpt-4o" also matches
                            // "gpt-4o-mini". The first matching key in JSON order wins.
                            if (!isDefaultEntry && !modelLower.Contains(match.ToLowerInvariant()))
                                continue;

                            // An entry that lacks either "in" or "out" is skipped entirely instead
                            // of being half-applied.
                            if (prices.TryGetValue("in", out var dynamicIn) &&
                                prices.TryGetValue("out", out var dynamicOut))
                            {
                                inPerM = dynamicIn;
                                outPerM = dynamicOut;
                                matched = true;

                                // A real model match stops the `default` catch-all from overwriting a
                                // match already in hand — whatever order the JSON lists its models in.
                                if (!isDefaultEntry)
                                    break;
                            }
                        }
                    }
                }
                catch
                {
                    // malformed pricing JSON — fall through to built-ins
                }
            }

            // The built-ins apply only when the JSON gave no usable match, including when it
            // failed to parse.
            if (!matched)
            {
                // Order matters: "gpt-4o-mini" is listed before "gpt-4o" so the cheaper mini model
                // is not billed at the larger rate.
                foreach (var (match, builtInIn, builtInOut) in _builtInPricing)
                {
                    if (modelLower.Contains(match))
                    {
                        inPerM = builtInIn;
                        outPerM = builtInOut;
                        matched = true;
                        break;
                    }
                }
            }

            if (!matched)
            {
                (inPerM, outPerM) = _defaultPricing;
            }

            // A USD price per million tokens equals micro-USD per token. For example, 1,000 in at
            // $3 plus 200 out at $15 is 3,000 + 3,000 = 6,000 micros, or $0.006.
            var micros = tokensIn * inPerM + tokensOut * outPerM;
            // The sum is rounded to the nearest whole micro-USD; decimal arithmetic keeps tiny
            // per-token prices exact until this point.
            return (long)Math.Round(micros);
        }
    }
}
