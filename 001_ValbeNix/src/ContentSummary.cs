using System.Text.Json.Serialization;

namespace Valbenix;

/// <summary>
/// Describes the content classification of a message envelope.
/// </summary>
public record ContentSummary(
    [property: JsonPropertyName("categories")] Dictionary<string, string> Categories,
    [property: JsonPropertyName("strictReveal")] bool StrictReveal);
