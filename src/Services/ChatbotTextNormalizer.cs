using System.Text;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// Accent- and case-insensitive text preparation, shared by intent recognition and search.
/// </summary>
public static class ChatbotTextNormalizer
{
    /// <summary>
    /// Small Spanish and English stopword list. Plural forms are handled by
    /// <see cref="TokenMatches"/>, not by listing them.
    /// </summary>
    private static readonly HashSet<string> _stopwords = new(StringComparer.Ordinal)
    {
        "el", "la", "los", "las", "un", "una", "unos", "unas", "de", "del", "al", "a",
        "en", "y", "o", "u", "que", "se", "su", "sus", "con", "por", "para", "es", "son",
        "mi", "me", "te", "tu", "le", "lo", "si", "no", "como", "cual", "cuales", "este",
        "esta", "esto", "ese", "esa", "eso", "ya", "mas",

        "the", "a", "an", "of", "to", "in", "on", "and", "or", "is", "are", "am", "it",
        "its", "my", "me", "you", "your", "i", "we", "do", "does", "can", "could", "would",
        "what", "which", "this", "that", "for", "with", "at", "be", "how"
    };

    /// <summary>
    /// Trims, lower-cases and strips combining marks (so "zapatillas" matches "zapatillás").
    /// </summary>
    /// <param name="value">The raw visitor text</param>
    /// <returns>The folded text, ready for tokenizing or phrase matching</returns>
    public static string Fold(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormD splits "á" into "a" plus a combining accent, and dropping the marks leaves "a".
        // "ñ" folds to "n" the same way.
        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);

        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(character);
        }

        // Recomposes whatever remains, so other characters return to their composed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Splits folded text into word tokens, dropping stopwords and single-character noise.
    /// </summary>
    /// <param name="value">The raw visitor text</param>
    /// <returns>The meaningful tokens, in order (duplicates preserved for phrase matching)</returns>
    public static IList<string> Tokenize(string value)
    {
        var folded = Fold(value);
        if (folded.Length == 0)
            return Array.Empty<string>();

        var tokens = new List<string>();
        var current = new StringBuilder();

        foreach (var character in folded)
        {
            // Anything other than a letter or digit ends a token. "t-shirt" yields only "shirt",
            // because "t" is too short.
            if (char.IsLetterOrDigit(character))
            {
                current.Append(character);
                continue;
            }

            FlushToken(tokens, current);
        }

        FlushToken(tokens, current);

        return tokens;
    }

    private static void FlushToken(List<string> tokens, StringBuilder current)
    {
        if (current.Length == 0)
            return;

        var word = current.ToString();
        current.Clear();

        // Stopwords are compared after folding, so entries are written unaccented ("mas" covers
        // "más"). Words under two characters never survive, so the one-letter entries decide
        // nothing.
        if (word.Length < 2 || _stopwords.Contains(word))
            return;

        tokens.Add(word);
    }

    /// <summary>
    /// True when a text token satisfies a keyword, tolerating a trailing "s"/"es" on either side
    /// so "zapatilla" and "zapatillas" meet in the middle without any stemming dictionary.
    /// </summary>
    /// <param name="token">The token from the visitor's text</param>
    /// <param name="keyword">The token from a trigger phrase or filter value</param>
    public static bool TokenMatches(string token, string keyword)
    {
        if (string.Equals(token, keyword, StringComparison.Ordinal))
            return true;

        // "shoes" loses "es" while "shoe" keeps its "e", so an "es" plural also meets the word it
        // gives with only the "s" dropped.
        return PluralRoot(token).Equals(PluralRoot(keyword), StringComparison.Ordinal)
            || token.Length >= 5 && token.EndsWith("es", StringComparison.Ordinal) && token[..^1] == keyword
            || keyword.Length >= 5 && keyword.EndsWith("es", StringComparison.Ordinal) && keyword[..^1] == token;
    }

    private static string PluralRoot(string word)
    {
        // "es" is stripped only from words of five or more characters and "s" only from four or
        // more, so short words such as "mes" or "gas" stay whole. "colores" gives "color" and
        // "zapatillas" gives "zapatilla".
        if (word.Length >= 5 && word.EndsWith("es", StringComparison.Ordinal))
            return word.Substring(0, word.Length - 2);

        if (word.Length >= 4 && word.EndsWith('s'))
            return word.Substring(0, word.Length - 1);

        return word;
    }

    /// <summary>
    /// True when every token of the phrase appears in the text, in order and contiguously.
    /// </summary>
    /// <param name="textTokens">Tokens from the visitor's message</param>
    /// <param name="phrase">The trigger phrase to look for</param>
    public static bool ContainsPhrase(IList<string> textTokens, string phrase)
    {
        // The phrase goes through the same folding and stopword removal. "talla de zapato" becomes
        // ["talla", "zapato"] and matches "tallas del zapato".
        var phraseTokens = Tokenize(phrase);
        // A phrase made only of stopwords or one-letter words never matches.
        if (phraseTokens.Count == 0 || textTokens.Count < phraseTokens.Count)
            return false;

        for (var start = 0; start <= textTokens.Count - phraseTokens.Count; start++)
        {
            var matched = true;
            for (var offset = 0; offset < phraseTokens.Count; offset++)
            {
                if (TokenMatches(textTokens[start + offset], phraseTokens[offset]))
                    continue;

                matched = false;
                break;
            }

            if (matched)
                return true;
        }

        return false;
    }
}
