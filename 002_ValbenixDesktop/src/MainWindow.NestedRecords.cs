/*
 * Declares immutable value types nested in the window: choices and history rows for the deletion
 * request panel, a labelled chat range, an attachment cache key, and records describing reviewed
 * interactions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
namespace Valbenix.Desktop;
public partial class MainWindow : Window
{
    private sealed partial class DeletionRequestPanel
    {
        private sealed partial record HistoryRow(string Label);
        private sealed record Choice(string Label, string Value);
    }

    private sealed record DiscoveryChatRange(int From, int To, string Label)
    {
        /// <summary>
        /// Returns only Label, so converting a range to text shows its label instead of the
        /// generated record text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// A readonly record struct compares by value, so two keys are equal only when message,
    /// revision, policy and thumbnail flag all match.
    /// </summary>
    private readonly record struct AttachmentCacheKey(Guid Message, int Revision, long Policy, bool Thumbnail);

    private record InteractionReviewPerson(Guid Id, string Username, string DisplayName, string CurrentAgeBand);

    private record InteractionCaptionReview(Guid AttachmentId, List<MessageVersion> Versions);

    private partial record InteractionReviewEntry(
        string Source,
        string Relationship,
        Guid Id,
        Guid ContextId,
        InteractionReviewPerson Author,
        List<InteractionReviewPerson> Counterparts,
        DateTime? AtUtc,
        int Revision,
        bool Deleted,
        List<MessageVersion> Versions,
        List<InteractionCaptionReview>? ImageCaptions = null);
}
