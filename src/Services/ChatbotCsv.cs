using System.Text;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

/// <summary>
/// Plugin-local CSV handling.
/// </summary>
public static class ChatbotCsv
{
    /// <summary>
    /// Parses RFC-4180 text into rows of fields, correctly containing commas,
    /// newlines and escaped quotes inside quoted fields.
    /// </summary>
    public static IList<string[]> Parse(string content)
    {
        var rows = new List<string[]>();
        if (string.IsNullOrEmpty(content))
            return rows;

        var currentRow = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < content.Length; i++)
        {
            var character = content[i];

            // Inside quotes, commas, newlines and carriage returns are kept as field content; a
            // doubled quote becomes one literal quote.
            if (inQuotes)
            {
                if (character == '"')
                {
                    if (i + 1 < content.Length && content[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(character);
                }

                continue;
            }

            switch (character)
            {
                // Carriage returns outside quotes are dropped so CRLF and LF line endings parse
                // alike.
                case '\r':
                    continue;
                // A quote outside quotes opens a quoted section even mid-field, so a"b"c yields
                // abc.
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    currentRow.Add(field.ToString());
                    field.Clear();
                    break;
                case '\n':
                    currentRow.Add(field.ToString());
                    field.Clear();
                    // Rows whose fields are all empty, such as blank lines, are skipped.
                    if (currentRow.Any(value => value.Length > 0))
                        rows.Add(currentRow.ToArray());
                    currentRow = new List<string>();
                    break;
                default:
                    field.Append(character);
                    break;
            }
        }

        // The last row is flushed here because content need not end with a newline.
        currentRow.Add(field.ToString());
        if (currentRow.Any(value => value.Length > 0))
            rows.Add(currentRow.ToArray());

        return rows;
    }

    /// <summary>Quotes a field only when it needs quoting.</summary>
    public static string Escape(string value)
    {
        value ??= string.Empty;
        // A field containing a quote, comma or line break is wrapped in quotes with inner quotes
        // doubled, e.g. say "hi" becomes "say ""hi""".
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return $"\"{value.Replace("\"", "\"\"")}\"";

        return value;
    }

    /// <summary>
    /// Escape for a field whose *content* came straight off a shopper's keyboard --
    /// an unanswered-question export, or any export of message text.
    /// </summary>
    /// <remarks>
    /// Neutralizes CSV formula injection. Spreadsheet programs treat a cell starting
    /// with = + - @ (or tab) as a formula, and a shopper can type exactly that here.
    /// Prefixing an apostrophe makes spreadsheets render it as literal text instead.
    /// </remarks>
    public static string EscapeUntrusted(string value)
    {
        value ??= string.Empty;
        // The apostrophe is added before Escape, so a value like =1,2 becomes "'=1,2" with the
        // prefix inside the quotes.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t')
            value = "'" + value;

        return Escape(value);
    }
}
