namespace Valbenix;

public record PersonalPostImageContext(
    Guid SourcePostId,
    Guid ImageId,
    PersonalPostImageOpen Image
);
public record PersonalPostImageDiscussionRead(
    PersonalPostImageOpen Image,
    long Before = 0
);
