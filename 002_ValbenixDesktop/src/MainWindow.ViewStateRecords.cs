/*
 * Defines the nested data shapes that MainWindow passes around. Immutable records carry paged
 * review results and message context windows, and mutable state objects hold per-surface state for
 * the interest editor, the reaction panel and a feature discussion draft. Only fields and their
 * defaults are declared here; no code here reads or changes them.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
#pragma warning disable CS8619
#pragma warning disable CS8625
namespace Valbenix.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// NetworkCursor and NetworkResolving have defaults (null and false), so callers may omit them,
    /// while the first five values must be supplied.
    /// </summary>
    private record InteractionReviewPage(
        List<InteractionReviewEntry> Items,
        Dictionary<string, long> Cursors,
        bool HasMore,
        int Scanned,
        string Notice,
        string? NetworkCursor = null,
        bool NetworkResolving = false);
    /// <summary>
    /// ImageCaptions is optional and is null when not passed.
    /// </summary>
    private record InteractionContextItem(
        Guid Id,
        InteractionReviewPerson Author,
        DateTime? AtUtc,
        long Sequence,
        int Revision,
        bool Deleted,
        List<MessageVersion> Versions,
        List<InteractionCaptionReview>? ImageCaptions = null);
    private record InteractionContextResult(
        List<InteractionContextItem> Items,
        string? Before,
        string? After,
        bool HasEarlier,
        bool HasLater);
    /// <summary>
    /// Required fields must be set in the object initializer. Refresh and Render are nullable and
    /// may stay unset, so callers need a null check before invoking them.
    /// </summary>
    private sealed class InterestEditorSurface
    {
        public required FrameworkElement Root;
        public required Guid OwnerId;
        public required LocalStore Cache;
        /// <summary>
        /// A new surface starts active and not saved.
        /// </summary>
        public bool Active = true;
        public bool Saved;
        public Func<Task>? Refresh;
        public Action? Render;
    }
    private sealed record InterestDragData(string Label, bool FromSelected);
    /// <summary>
    /// Room and ImageDiscussion are the only optional inputs and default to null. Every other input
    /// field is required at construction.
    /// </summary>
    private sealed class ReactionSurface
    {
        public required WrapPanel Panel;
        public required ApiClient Client;
        public required Guid Owner;
        public required string Token;
        public required Guid Message;
        public required int Revision;
        public System.Guid? Room;
        public ImageDiscussionContext? ImageDiscussion;
        public required Func<bool> Current;
        public required Action<string> Feedback;
        public bool Busy;
        public bool SeenBusy;
        /// <summary>
        /// Values and SeenAttention are created empty, so they are not null on a new instance.
        /// </summary>
        public List<MessageReaction> Values = new();
        public HashSet<Guid> SeenAttention = new();
        public string Signature = "";
    }
    private sealed record NearbyRoomCardView(
        Guid RoomId,
        Action<RoomSummary> Refresh,
        Action ClearPreview);
    private sealed class FeatureDiscussionDraft
    {
        /// <summary>
        /// Each new draft gets its own freshly generated Guid at construction.
        /// </summary>
        public Guid PostId = Guid.NewGuid();
        public Guid? Reply;
        public string? ReplyName;
        public string? ReplyText;
        public string Text = "";
        public string? Attempt;
    }
}
