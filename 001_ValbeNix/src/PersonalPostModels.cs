/*
 * Immutable records carrying image-open options, alone or paired with post and image identifiers.
 */
namespace Valbenix;

public record PersonalPostImageOpen(int Revision, string ImageVisibility, bool Reveal, bool Thumbnail);

/// <summary>
/// Wraps the same open options with the source post and image ids.
/// </summary>
public record PersonalPostImageContext(
    Guid SourcePostId,
    Guid ImageId,
    PersonalPostImageOpen Image
);
public record PersonalPostImageDiscussionRead(
    PersonalPostImageOpen Image,
    long Before = 0
);
