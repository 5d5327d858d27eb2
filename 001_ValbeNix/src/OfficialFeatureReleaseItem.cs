/*
 * Pairs an item Guid with the revision value that item is expected to have.
 */
using System;

namespace Valbenix;

public record OfficialFeatureReleaseItem(
    Guid Id,
    long ExpectedRevision);
