using System.Text.Json.Serialization;

namespace Valbenix;

/// <summary>
/// Request to check message content against policy.
/// </summary>
public record ContentCheckRequest(
    [property: JsonPropertyName("to")] Guid To,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("contentCategories")] List<string>? ContentCategories = null,
    [property: JsonPropertyName("replyToId")] Guid? ReplyToId = null);

/// <summary>
/// Result of content check against policy.
/// </summary>
public record ContentCheckResult(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("held")] bool Held,
    [property: JsonPropertyName("categories")] List<string>? Categories,
    [property: JsonPropertyName("detectedCategories")] List<string>? DetectedCategories,
    [property: JsonPropertyName("reason")] string? Reason);
