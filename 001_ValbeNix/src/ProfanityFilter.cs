using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbenix
{
	/// <summary>Shared replaceable profanity vocabulary. The regex snapshot never changes; managers replace it atomically after a server pull.</summary>
	public static class ProfanityFilter
	{
		/// <summary>
		/// Every Create takes a new generation, so reloading an identical list keeps the stamp but
		/// changes the generation.
		/// </summary>
		private static long nextGeneration;

		private sealed record Vocabulary(
			Regex Words,
			string Stamp,
			long Generation
		);

		/// <summary>Default generic profanity vocabulary. Specific words remain store-managed.</summary>
		public static IReadOnlyList<string> DefaultWords { get; } = Array.AsReadOnly(
		[
			"fuck", "fucking", "fucked", "fucker", "fuckers", "fucks", "shit", "shitty", "shits",
			"bitch", "bitches", "asshole", "assholes", "cunt", "cunts"
		]);

		private static Vocabulary vocabulary = Create(DefaultWords);

		private static Vocabulary Create(IEnumerable<string> terms)
		{
			// Ordinal sorting makes the stamp independent of input order, so the same set always
			// hashes alike.
			var ordered = terms.Order(StringComparer.Ordinal).ToArray();
			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", ordered)));
			return new(
				Build(ordered),
				Convert.ToHexString(hash),
				Interlocked.Increment(ref nextGeneration)
			);
		}

		/// <summary>Exact vocabulary identity pushed with account data so concurrent administrators never replace an unseen list.</summary>
		public static string Stamp => Volatile.Read(ref vocabulary).Stamp;

		/// <summary>Runtime vocabulary snapshot and its generation; distributed library caches must require both.</summary>
		public static (string Stamp, long Generation) Version
		{
			get
			{
				// Reading once keeps the stamp and generation from the same snapshot.
				Vocabulary current = Volatile.Read(ref vocabulary);
				return (current.Stamp, current.Generation);
			}
		}

		/// <summary>
		/// Longest terms come first so a phrase wins over a shorter term starting at the same spot.
		/// An empty list uses "(?!)", which never matches. The 250 ms timeout makes a match throw
		/// instead of running long.
		/// </summary>
		private static Regex Build(IEnumerable<string> terms) => new(
			@"(?<![\p{L}\p{N}])(?:" + string.Join("|",
				terms.OrderByDescending(x => x.Length).Select(Regex.Escape).DefaultIfEmpty("(?!)")) + @")(?![\p{L}\p{N}])",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled,
			TimeSpan.FromMilliseconds(250));

		/// <summary>Normalizes one administrator-entered shared-filter term.</summary>
		public static string NormalizeWord(string text)
		{
			string word = (text ?? "").Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant();
			if (word.Length < 1 || word.Length > 64 || !word.Any(char.IsLetter)
				|| word.Any(ch => !char.IsLetterOrDigit(ch) && ch != ' ' && ch != '\'' && ch != '-'))
				throw new ArgumentException("Enter a word or phrase of up to 64 characters using letters, numbers, spaces, apostrophes, or hyphens.");
			return word;
		}

		/// <summary>Replaces the vocabulary with the live server list.</summary>
		public static void SetSharedWords(IEnumerable<string> terms)
		{
			// One invalid term throws here, and the old vocabulary stays in place.
			string[] sanitized = terms.Select(NormalizeWord).Distinct(StringComparer.Ordinal).ToArray();
			if (sanitized.Length > 5000) throw new ArgumentException("The shared filter supports up to 5,000 entries.");
			Interlocked.Exchange(ref vocabulary, Create(sanitized));
		}

		/// <summary>Contains a filtered term.</summary>
		public static bool Contains(string text) => Volatile.Read(ref vocabulary).Words.IsMatch(text);

		/// <summary>Replaces only whole-word/phrase matches and preserves ordinary terms that contain them.</summary>
		public static string Apply(string text) => Volatile.Read(ref vocabulary).Words.Replace(text, match => new string('*', match.Length));
	}
}
