/*
 * Finds literal safety phrases in text with a case-insensitive ordinal search, and keeps only hits
 * whose edges fall on word boundaries. Letters, digits, marks and connector punctuation are
 * classified by Unicode category. Find validates each enabled signal's phrase and scans for every
 * occurrence. It returns the ranges sorted by start and then by signal id, or returns a truncated
 * page early once the cap is passed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Valbenix;

public record SafetySignalAuditPage(List<SafetySignalAudit> Items, long Next, bool HasMore);

public record SafetySignalMatch(Guid SignalId, long Revision, int Start, int Length, string Category);

public record SafetySignalMatchPage(List<SafetySignalMatch> Matches, bool Truncated);

/// <summary>
/// Compute-only Unicode-aware literal phrase detection at word boundaries; unlike a regex,
/// this never uses a user phrase as a regex and never depends on the process locale.
/// </summary>
public static class SafetySignalMatching
{
    public static readonly IReadOnlyList<string> Categories =
    [
        "child-exploitation-grooming", "threats-coercion", "harassment-targeted-abuse",
        "privacy-violations", "sexual-boundary-violations", "encouraging-harm", "scams-impersonation"
    ];

    public static string ValidatePhrase(string? input)
    {
        var phrase = (input ?? "").Trim();
        // Length is counted in UTF-16 units after trimming, so a phrase of only punctuation or
        // spaces, or one holding a tab or newline, is rejected.
        if (phrase.Length is < 2 or > 160 || phrase.Any(char.IsControl) || !phrase.Any(char.IsLetterOrDigit))
            throw new ArgumentException("Enter a literal phrase of 2–160 characters without line breaks.");
        return phrase;
    }

    static bool WordAt(string text, int index)
    {
        if (index < 0 || index >= text.Length) return false;
        // Stepping back to the high surrogate lets a supplementary character be classified whole,
        // whichever half the index lands on.
        if (char.IsLowSurrogate(text[index]) && index > 0 && char.IsHighSurrogate(text[index - 1])) index--;
        // A lone surrogate yields no rune and counts as a word character, so it blocks a boundary.
        if (!System.Text.Rune.TryGetRuneAt(text, index, out var rune)) return true;
        var category = System.Text.Rune.GetUnicodeCategory(rune);
        return System.Text.Rune.IsLetterOrDigit(rune) ||
               category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.ConnectorPunctuation;
    }

    /// <summary>Ranges are UTF-16 offsets and never contain the matched text or a person.</summary>
    public static SafetySignalMatchPage Find(string text, IReadOnlyList<SafetySignal> signals, int maximumMatches = 100)
    {
        ArgumentNullException.ThrowIfNull(text); ArgumentNullException.ThrowIfNull(signals);
        if (text.Length > 65_536 || signals.Count > 2000 || maximumMatches is < 1 or > 100)
            throw new ArgumentException("Use bounded text, up to 2,000 signals, and up to 100 matches.");
        var found = new List<SafetySignalMatch>();
        foreach (var signal in signals)
        {
            if (!signal.Enabled) continue;
            // An invalid phrase on any enabled signal throws and aborts the whole search rather
            // than skipping that signal.
            var phrase = ValidatePhrase(signal.Phrase);
            var start = 0;
            while (start <= text.Length - phrase.Length)
            {
                var at = text.IndexOf(phrase, start, StringComparison.OrdinalIgnoreCase);
                if (at < 0) break; var end = at + phrase.Length;
                // An edge passes when the phrase's own edge character is not a word character, or
                // when its neighbour is not, and text ends count as boundaries. For example, for
                // "cat" in "concat cat" the hit at 3 follows 'n' and is rejected, while the hit at
                // 7 is accepted.
                if ((!WordAt(phrase, 0) || !WordAt(text, at - 1)) && (!WordAt(phrase, phrase.Length - 1) || !WordAt(text, end)))
                {
                    // When one more match is found past the cap, the list is returned as
                    // collected, in signal order, with Truncated set.
                    if (found.Count == maximumMatches) return new SafetySignalMatchPage(found, true);
                    found.Add(new(signal.Id, signal.Revision, at, phrase.Length, signal.Category));
                }
                // Advancing by one lets overlapping occurrences be reported.
                start = at + 1;
            }
        }
        return new(found.OrderBy(x => x.Start).ThenBy(x => x.SignalId).ToList(), false);
    }
}
