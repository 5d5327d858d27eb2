/*
 * Records for committing an official feature release and for its receipt. The commit carries the
 * version, the package and release-notes SHA-256 hashes and the feature list. The receipt reports
 * the UTC release time, the feature count and whether the release was already committed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Valbenix;

/// <summary>
/// ConfirmGoLive is false unless the caller sets it.
/// </summary>
public record OfficialFeatureReleaseCommit(
    Guid ReleaseId,
    string Version,
    string Label,
    string PackageVersion,
    string PackageSha256,
    string ReleaseNotesSha256,
    List<OfficialFeatureReleaseItem> Features,
    bool ConfirmGoLive = false);

public record OfficialFeatureReleaseReceipt(
    Guid ReleaseId,
    string Version,
    DateTimeOffset ReleasedAtUtc,
    int FeatureCount,
    bool AlreadyCommitted);
