/*
 * Records for a received reply with its revision and UTC time, and for a send with an optional
 * reply target, attachment and image context.
 */
using System.Text.Json;

namespace Valbenix;

public record MessageReply(Guid MessageId, Guid From, string Person, string Text, int Revision, DateTime AtUtc);

public record HistorySend(
    Guid Id, Guid To, Guid PokemonId, string Text, Guid? ReplyToId = null,
    List<string>? ContentCategories = null, Guid? AttachmentId = null,
    ImageDiscussionContext? ImageDiscussion = null);
