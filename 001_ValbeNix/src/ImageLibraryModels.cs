/*
 * Plain data records for image library listings, each with an optional origin reference and pages
 * with a cursor, and for download-consent state and changes that carry revision numbers.
 */
namespace Valbenix;

public sealed record ImageLibraryItem(
    string Source,
    Guid Id,
    int Revision,
    string Name,
    DateTimeOffset UploadedAtUtc,
    ImageLibraryOrigin? Origin = null);

public sealed record ImageLibraryOrigin(string Source, Guid Id, Guid? ContainerId = null);

public sealed record ImageLibraryPage(List<ImageLibraryItem> Items, string? NextCursor);

public record ImageDownloadChange(bool Allowed, long ExpectedRevision);

public record ImageDownloadConsent(
    bool Allowed,
    bool CanChange,
    bool CanDownload,
    long Revision);
