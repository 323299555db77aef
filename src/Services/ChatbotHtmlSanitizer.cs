using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Nop.Plugin.Misc.SalesChatbot.Services
{
    /// <summary>
    /// Sanitizes AI-generated rich-text before any rendering.
    /// </summary>
    /// <remarks>
    /// - Every allow-listed tag is re-emitted WITHOUT a single attribute, except `<a href>`, whose
    ///   href must pass <see cref="IsSafeHref"/>. This kills every event handler, `style`, `class`,
    ///   and `srcset` in one move. Links also get `target="_blank"` and `rel="noopener nofollow"`.
    /// - Tags that are not allow-listed are dropped.
    /// - Text between tags has its angle brackets, quotes and bare ampersands entity-encoded, so no
    ///   raw `<` survives outside the allow-listed markup.
    /// </remarks>
    public static partial class ChatbotHtmlSanitizer
    {
        /// <summary>
        /// Group 1 is the closing slash, 2 the tag name, 3 the raw attribute text and 4 a
        /// self-closing slash. Quoted values are consumed whole, so a '&gt;' inside quotes does not
        /// end the tag. A name must start with a letter, so neither "a &lt; 3" nor "&lt;!--" is a
        /// tag, and their brackets get encoded as text.
        /// </summary>
        [GeneratedRegex("<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*?)(/?)>", RegexOptions.Singleline)]
        private static partial Regex TagRegex();

        [GeneratedRegex(@"href\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase)]
        private static partial Regex HrefRegex();

        /// <summary>
        /// Anchored with ^ and run on a span that starts at the '&amp;', so it checks only the
        /// entity beginning there. "&amp;amp;" and "&amp;#39;" pass, while "AT&amp;T" does not.
        /// </summary>
        [GeneratedRegex(@"^&(?:#\d{1,7}|#x[0-9a-fA-F]{1,6}|[a-zA-Z][a-zA-Z0-9]{1,31});")]
        private static partial Regex EntityRegex();

        private static readonly HashSet<string> _allowedTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "br", "ul", "ol", "li", "strong", "em", "b", "i", "a", "span"
        };

        public static string Sanitize(string? html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            var output = new StringBuilder(html.Length);
            var cursor = 0;

            // Text before each tag, and after the last one, goes through AppendEncodedText. Only
            // the tag itself is rebuilt.
            foreach (Match match in TagRegex().Matches(html))
            {
                AppendEncodedText(output, html[cursor..match.Index]);
                cursor = match.Index + match.Length;

                var isClosing = match.Groups[1].Value == "/";
                var tagName = match.Groups[2].Value.ToLowerInvariant();
                var attributes = match.Groups[3].Value;
                var isSelfClosing = match.Groups[4].Value == "/";

                // A dropped tag loses only its markup. Text up to the next tag is still kept as
                // encoded text, so "<script>x</script>" leaves "x".
                if (!_allowedTags.Contains(tagName))
                    continue;

                if (isClosing)
                {
                    output.Append("</").Append(tagName).Append('>');
                    continue;
                }

                output.Append('<').Append(tagName);

                // An href that fails the check is left out, but the link and its target/rel are
                // still emitted.
                if (tagName == "a")
                {
                    var safeHref = ExtractSafeHref(attributes);
                    if (safeHref is not null)
                        output.Append(" href=\"").Append(safeHref).Append('"');
                    output.Append(" target=\"_blank\" rel=\"noopener nofollow\"");
                }

                // br is always written self-closing, whether or not the source closed it.
                if (isSelfClosing || tagName == "br")
                    output.Append(" /");

                output.Append('>');
            }

            AppendEncodedText(output, html[cursor..]);

            return output.ToString();
        }

        /// <summary>
        /// Only http(s), mailto: and tel: links, plus same-site absolute paths, survive. Everything
        /// else — javascript:, data:, vbscript:, schemeless or protocol-relative URLs — is refused.
        /// </summary>
        public static bool IsSafeHref(string? url)
        {
            if (string.IsNullOrEmpty(url) || url.Length > 2048)
                return false;

            // Any whitespace or control character anywhere refuses the URL, so nothing can sit
            // before or inside the scheme where the prefix tests below would miss it.
            if (url.Any(char.IsControl) || url.Any(char.IsWhiteSpace))
                return false;

            // A leading '/' is accepted only when another '/' does not follow, since "//host/path"
            // resolves to a different host.
            return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                   || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                   || url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
                   || (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal));
        }

        private static string? ExtractSafeHref(string attributes)
        {
            var match = HrefRegex().Match(attributes ?? string.Empty);
            if (!match.Success)
                return null;

            // Group 1 holds a double-quoted value and group 2 a single-quoted one. Unquoted hrefs
            // are not matched, and only the first href counts. Trim lets padding inside the quotes
            // through.
            var url = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
            if (!IsSafeHref(url))
                return null;

            // Encoded because it goes inside a double-quoted attribute. "a&b" becomes "a&amp;b",
            // which the browser reads back as "a&b".
            return WebUtility.HtmlEncode(url);
        }

        /// <summary>
        /// Text between tags gets minimal encoding: raw angle brackets, quotes, and ampersands are
        /// encoded, while existing valid entities pass through untouched.
        /// </summary>
        private static void AppendEncodedText(StringBuilder output, string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    case '<': output.Append("&lt;"); continue;
                    case '>': output.Append("&gt;"); continue;
                    case '"': output.Append("&quot;"); continue;
                    case '\'': output.Append("&#39;"); continue;
                    case '&':
                        // A valid entity is copied as is, so text that is already encoded is not
                        // encoded twice.
                        output.Append(EntityRegex().IsMatch(text.AsSpan(i)) ? "&" : "&amp;");
                        continue;
                    default: output.Append(c); continue;
                }
            }
        }
    }
}
