using System.Collections.Generic;

namespace Valbenix;

/// <summary>The signed-in person's own deletion request, or none.</summary>
public sealed record AccountDeletionRequestStatus(AccountDeletionRequest? Request);

/// <summary>Status values of an account deletion request.</summary>
public static class DeletionRequestStatuses
{
    /// <summary>
    /// Each constant's text is its own name, and that exact text is what gets sent and compared, so
    /// changing the text breaks matching.
    /// </summary>
    public const string Reviewing = "Reviewing";
    public const string NeedsFurtherReview = "NeedsFurtherReview";
    public const string ClearedAwaitingErasure = "ClearedAwaitingErasure";

    /// <summary>The statuses an administrator may record in a review.</summary>
    public static readonly IReadOnlyList<string> ReviewChoices = [Reviewing, NeedsFurtherReview, ClearedAwaitingErasure];
}
