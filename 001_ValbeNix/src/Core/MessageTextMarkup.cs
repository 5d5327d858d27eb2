/*
 * Splits message text into styled runs for display. Parse caps the input size and sets one step
 * budget, then Read scans left to right. At each position Read tries the opening tokens in order,
 * uses Close to find the closer, and recurses into the enclosed span with the combined style.
 * Literal characters are gathered between styled runs. If the budget runs out anywhere, Parse
 * returns the whole text as a single plain part.
 */
namespace Valbenix.Core;

[Flags]
public enum MessageTextStyle
{
    Plain = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strike = 8,
    Code = 16
}

public sealed record MessageTextPart(string Text, MessageTextStyle Style);

/// <summary>
/// Presentation-only inline markup. This parser changes only how the characters
/// should be styled.
/// </summary>
public static class MessageTextMarkup
{
    /// <summary>
    /// Order matters because the first token with a valid closer wins, so longer tokens come before
    /// their prefixes: "***a***" matches "***" and gives Bold|Italic rather than "**" or "*".
    /// </summary>
    private static readonly (string Token, MessageTextStyle Style)[] Tokens =
    [
        ("```", MessageTextStyle.Code),
        ("`", MessageTextStyle.Code),
        ("***", MessageTextStyle.Bold | MessageTextStyle.Italic),
        ("**", MessageTextStyle.Bold),
        ("__", MessageTextStyle.Underline),
        ("~~", MessageTextStyle.Strike),
        ("*", MessageTextStyle.Italic),
        ("_", MessageTextStyle.Italic)
    ];

    public static IReadOnlyList<MessageTextPart> Parse(string? source)
    {
        source ??= "";
        var parts = new List<MessageTextPart>();
        // Text over 20,000 characters is not parsed and comes back as one plain part.
        if (source.Length > 20_000)
        {
            parts.Add(new MessageTextPart(source, MessageTextStyle.Plain));
            return parts;
        }

        // This budget is shared by every recursive Read and Close call, and each position Close
        // examines costs one unit, which bounds the total scanning.
        var budget = 100_000;
        return Read(source, MessageTextStyle.Plain, 0, parts, ref budget)
            ? parts
            : [new MessageTextPart(source, MessageTextStyle.Plain)];
    }

    /// <summary>
    /// Appends styled parts to result and returns false only when the budget is exhausted. Parse
    /// turns that false into the plain fallback.
    /// </summary>
    private static bool Read(
        string text,
        MessageTextStyle style,
        int depth,
        List<MessageTextPart> result,
        ref int budget)
    {
        var literal = new System.Text.StringBuilder();
        // Emits the pending literal characters in the current style, before a styled run starts
        // and at the end of the text.
        void Flush()
        {
            if (literal.Length == 0) return;
            result.Add(new MessageTextPart(literal.ToString(), style));
            literal.Clear();
        }

        var index = 0;
        while (index < text.Length)
        {
            // A backslash before *, _, ~, ` or \ yields that character literally, so \*x\*
            // displays as *x* in plain style.
            if (text[index] == '\\' && index + 1 < text.Length && "*_~`\\".Contains(text[index + 1]))
            {
                literal.Append(text[index + 1]);
                index += 2;
                continue;
            }

            var matched = false;
            // Beyond eight nested levels no token is recognised, and characters stay literal.
            if (depth < 8)
                foreach (var (token, tokenStyle) in Tokens)
                {
                    if (!text.AsSpan(index).StartsWith(token.AsSpan(), StringComparison.Ordinal)) continue;
                    // An underscore token does not open inside a word, so snake_case_name stays
                    // plain. The check below likewise rejects a closer that is followed by a
                    // letter or digit.
                    if (token[0] == '_' && index > 0 && char.IsLetterOrDigit(text[index - 1])) continue;
                    var close = Close(text, token, index + token.Length, ref budget);
                    if (budget < 0) return false;
                    // Close gives -1 when no closer is found and gives the start index when the
                    // span is empty, as in "****". In both cases the next token is tried.
                    if (close <= index + token.Length) continue;
                    if (token[0] == '_' && close + token.Length < text.Length && char.IsLetterOrDigit(text[close + token.Length]))
                        continue;

                    Flush();
                    var inner = text[(index + token.Length)..close];
                    // Code spans are added verbatim without recursion, so markup inside backticks
                    // stays literal while still inheriting the outer style.
                    if (tokenStyle == MessageTextStyle.Code)
                        result.Add(new MessageTextPart(inner, style | tokenStyle));
                    else if (!Read(inner, style | tokenStyle, depth + 1, result, ref budget))
                        return false;
                    index = close + token.Length;
                    matched = true;
                    break;
                }

            if (!matched) literal.Append(text[index++]);
        }

        Flush();
        return true;
    }

    /// <summary>
    /// Returns the first index at or after start where token occurs, or -1 when none fits or the
    /// budget is spent.
    /// </summary>
    private static int Close(string text, string token, int start, ref int budget)
    {
        for (var index = start; index <= text.Length - token.Length; index++)
        {
            if (--budget < 0) return -1;
            // Outside code tokens, a backslash skips the next character, so in "**a\**b**" the
            // escaped asterisks do not close the bold span.
            if (token[0] != '`' && text[index] == '\\') { index++; continue; }
            if (text.AsSpan(index).StartsWith(token.AsSpan(), StringComparison.Ordinal))
                return index;
        }
        return -1;
    }
}
