/*
 * Finds @username mentions: Usernames extracts distinct, case-insensitive names outside links,
 * TryCompletion finds the mention typed at the caret under the same boundary rules, and
 * RequireMode validates the mode string that gates notifications.
 */
using static System.StringComparer;
using System.Text.RegularExpressions;

namespace Valbenix;

public static class MentionText
	{
	/// <summary>
	/// Rejects an @ glued to a word, to another @ or to URL punctuation, as in an email address;
	/// matching throws once it runs past 50 ms.
	/// </summary>
	static readonly Regex Tokens = new(@"(?<![\p{L}\p{N}_@./:?=&%#+-])@([A-Za-z0-9_]{3,32})(?![A-Za-z0-9_])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

	public static IReadOnlyList<string> Usernames(string? text) =>
		string.IsNullOrEmpty(text)
			? []
			: text.Length > 100000
				? throw new ArgumentException("The message is too long.")
				: Tokens.Matches(text).Cast<Match>().Where(m => !InsideLink(text, m.Index)).Select(m => m.Groups[1].Value).Distinct(OrdinalIgnoreCase).ToArray();

	static bool InsideLink(string text, int index)
		{
		var start = index;
		while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
			start--;
		var end = index;
		while (end < text.Length && !char.IsWhiteSpace(text[end]))
			end++;
		var token = text[start..end];
		return token.Contains("://", StringComparison.Ordinal) || token.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
		}

	public static bool TryCompletion(string text, int caret, out int start, out string prefix)
		{
		start = -1;
		prefix = "";
		if (caret < 0 || caret > text.Length)
			return false;
		var s = caret;
		while (s > 0 && (char.IsAsciiLetterOrDigit(text[s - 1]) || text[s - 1] == '_'))
			s--;
		if (s == 0 || text[s - 1] != '@' || caret - s > 32)
			return false;
		start = s - 1;
		if (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || "_@./:?=&%#+-".Contains(text[start - 1])) || InsideLink(text, start))
			{
			start = -1;
			return false;
			}
		prefix = text[s..caret];
		return true;
		}

	public static bool AllowsNotification(string mode, bool mentioned, bool replied) => mode switch
		{
		"All" => true,
		"RepliesAndMentions" => mentioned || replied,
		"Muted" => false,
		_ => false
		};

	/// <summary>
	/// Matching is exact and case-sensitive, so "all" is rejected.
	/// </summary>
	public static string RequireMode(string? mode) =>
		mode is "All" or "RepliesAndMentions" or "Muted"
			? mode
			: throw new ArgumentException("Choose All Messages, Replies And Mentions, or Muted.");
	}
