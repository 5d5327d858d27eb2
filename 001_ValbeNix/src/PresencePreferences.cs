namespace Valbenix
{
	/// <summary>Server-backed preferences for advertising availability. The server owns the valid states.</summary>
	public record PresencePreferences(
		string Mode = "Online",
		bool AutoAway = false,
		int IdleMinutes = 5
	);

	/// <summary>A live interaction signal; deliberately carries no URL, search query, or other sensitive context.</summary>
	public record PresenceHeartbeat(
		bool Interacted = false
	);

	/// <summary>The local account's own presence preferences plus the server-derived effective status.</summary>
	public record PresenceStatus(
		PresencePreferences Preferences,
		string Status
	);
}
