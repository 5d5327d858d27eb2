/*
 * Two records describing personal post data; each optional member defaults to null, not an empty
 * list.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valbenix;

public sealed record PersonalPostImageReaction(
	PersonalPostImageOpen Image,
	MessageReactionChange Change = null,
	List<Guid> Seen = null);

/// <summary>
/// Unlike the image reaction record, this one is not sealed, so it can be derived from.
/// </summary>
public record PersonalPostAudience(
	string Mode,
	Guid? GroupId = null,
	List<Guid> ExceptUserIds = null);
