/*
 * Wraps a chat history entry as a bindable view model for one message bubble. It turns the entry's
 * send, delete, ban and trade flags, together with the viewer's display permissions passed to the
 * constructor, into visibilities, labels and captions. Most members are recomputed on every read,
 * so only the two pictures and the delivery caption raise change notifications. A separate
 * editable object holds inline edit text with the revision the edit started from. An attached
 * behavior shrinks a text block's font so a single line fits its width between a minimum and a
 * maximum size.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valbenix.Desktop;

public sealed class ConversationMessage : INotifyPropertyChanged
{
    /// <summary>
    /// Set once in the constructor: canReveal shows the reveal button, and attachmentConfirm swaps
    /// the attachment prompt for the confirmation view.
    /// </summary>
    private bool canReveal, attachmentConfirm;
    /// <summary>
    /// Text shown in place of a hidden body; when null, Text falls back to a fixed notice.
    /// </summary>
    private string placeholder;
    private bool showReply;
    /// <summary>
    /// The stored image is kept even when attachments may not be displayed, but the getter returns
    /// null in that case.
    /// </summary>
    private BitmapImage attachmentPicture;
    private BitmapImage pictureValue;
    /// <summary>
    /// Starts empty so that Caption shows "Sent" for delivered outgoing messages until a caller
    /// sets a caption.
    /// </summary>
    private string deliveryCaption;
    public ConversationMessage(HistoryEntry entry, bool sent, BitmapImage picture, InlineMessageEdit edit = null,
        bool contentVisible = true, bool canReveal = false, string placeholder = null,
        bool showReply = true, bool artworkVisible = true, bool attachmentVisible = false,
        bool attachmentConfirm = false, bool attachmentMayOpen = true)
    {
        this.canReveal = canReveal;
        this.placeholder = placeholder;
        this.showReply = showReply;
        this.attachmentConfirm = attachmentConfirm;
        Entry = entry;
        Sent = sent;
        Edit = edit;
        CanDisplayContent = contentVisible;
        CanDisplayArtwork = artworkVisible;
        CanDisplayAttachment = attachmentVisible;
        // A send the user cancelled can never open its attachment, whatever attachmentMayOpen
        // says.
        CanOpenAttachment = attachmentMayOpen && !entry.SendCancelled;
        pictureValue = picture;
        deliveryCaption = "";
    }
    public HistoryEntry Entry { get; }
    public bool Sent { get; }
    public InlineMessageEdit Edit { get; }
    public bool CanDisplayContent { get; }
    public bool CanDisplayArtwork { get; }
    public Visibility ArtworkVisibility => CanDisplayArtwork ? Visibility.Visible : Visibility.Collapsed;
    public bool CanDisplayAttachment { get; }
    public bool CanOpenAttachment { get; }
    /// <summary>
    /// Depends only on whether the entry has an attachment; the thumbnail and closed pairs below
    /// then choose which of the two attachment views shows inside it.
    /// </summary>
    public Visibility AttachmentVisibility => Entry.Attachment is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AttachmentThumbnailVisibility => CanDisplayAttachment ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AttachmentClosedVisibility => CanDisplayAttachment ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AttachmentConfirmationVisibility => attachmentConfirm ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AttachmentPromptVisibility => attachmentConfirm ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Null means no decoration, so only banned authors are struck through.
    /// </summary>
    public TextDecorationCollection AuthorTextDecorations => Entry.AuthorBanned ? TextDecorations.Strikethrough : null;
    public Visibility BannedImageCoverVisibility => Entry.AuthorBanned ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OrdinaryImageCoverVisibility => Entry.AuthorBanned ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Checked in order: banned first, then whether opening is allowed. For example, a received
    /// image from an unbanned author that may be opened reads "&lt;person&gt; sent an image…",
    /// while a held message that may not be opened asks for a reveal first.
    /// </summary>
    public string AttachmentNotice =>
        Entry.AuthorBanned ? "Image from a banned user" :
        CanOpenAttachment
            ? Sent
                ? "Your attached image."
                : Entry.Person + " sent an image. You haven’t agreed to view images here."
            : Entry.ContentHeld
                ? "Reveal the message first before choosing whether to view its image."
                : "This image is closed by your current content boundaries.";
    public BitmapImage AttachmentPicture
    {
        // Returning null when attachments may not be displayed keeps a loaded image out of the
        // view, while the setter still stores it.
        get => CanDisplayAttachment ? attachmentPicture : null;
        set
        {
            attachmentPicture = value;
            PropertyChanged?.Invoke(this, new(nameof(AttachmentPicture)));
        }
    }
    public Visibility RevealVisibility => canReveal ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Retry appears only for a pending send that is blocked and not already being cancelled.
    /// </summary>
    public Visibility RetryVisibility => Entry.PendingSend && Entry.SendBlocked && !Entry.CancelSendRequested
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CancelSendVisibility => Entry.PendingSend ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Turns false once cancellation is requested, so a second cancel cannot start while the first
    /// is being confirmed.
    /// </summary>
    public bool CanCancelSend => Entry.PendingSend && !Entry.CancelSendRequested;
    public Visibility RestoreDraftVisibility => Entry.SendCancelled ? Visibility.Visible : Visibility.Collapsed;
    public BitmapImage Picture
    {
        // Same gate as AttachmentPicture: artwork is withheld from the view unless it may be
        // displayed.
        get => CanDisplayArtwork ? pictureValue : null;
        set { pictureValue = value; PropertyChanged?.Invoke(this, new(nameof(Picture))); }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    public Visibility BodyVisibility => Edit is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EditorVisibility => Edit is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Replies need a message the server already holds that is not pending, being deleted or
    /// cancelled, and whose content is visible.
    /// </summary>
    public bool CanReply => CanDisplayContent && Entry.ServerHistory && !Entry.PendingSend && !Entry.DeletePending && !Entry.SendCancelled;
    public Visibility ReplyVisibility => CanDisplayContent && showReply && Entry.Reply is not null
        ? Visibility.Visible : Visibility.Collapsed;
    public string ReplyPerson => CanDisplayContent && showReply ? Entry.Reply?.Person ?? "" : "";
    public string ReplyText => CanDisplayContent && showReply ? Entry.Reply?.Text ?? "" : "";
    /// <summary>
    /// EditVisibility shows the edit button for any of the user's own non-trade messages, while
    /// CanEdit disables it during pending, deleting or cancelled states.
    /// </summary>
    public bool CanEdit => Entry.TradeId is null && Sent && !Entry.PendingSend && !Entry.DeletePending && !Entry.SendCancelled;
    public Visibility EditVisibility => Entry.TradeId is null && Sent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TradeVisibility => CanDisplayContent && Entry.TradeId is not null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only the status "Active" opens a trade; TradeButtonText still reads "Open Trade" for any
    /// status other than cancelled or completed.
    /// </summary>
    public bool CanOpenTrade => CanDisplayContent && Entry.TradeId is not null && Entry.TradeStatus == "Active";
    public string TradeButtonText => Entry.TradeStatus switch
    {
        "Cancelled" => "Trade cancelled",
        "Completed" => "Trade completed",
        _ => "Open Trade",
    };
    /// <summary>
    /// Checked in order, so a cancelled send reads "Discard Saved Draft" even though it was also
    /// sent by the user.
    /// </summary>
    public string DeleteLabel => Entry.SendCancelled ? "Discard Saved Draft"
        : Entry.PendingSend ? "Cancel Send"
        : Sent ? "Delete message"
        : "Remove from my history";
    public HorizontalAlignment Side => Sent ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Dock PictureSide => Sent ? Dock.Right : Dock.Left;
    public Brush Bubble => ThemePalette.Brush(Sent ? "Outgoing" : "Incoming");
    public string Text => CanDisplayContent ? Entry.Text
        : placeholder ?? "Message held by your content preferences.";
    public string DeliveryCaption
    {
        get => deliveryCaption;
        // Skips equal values and raises "Caption" rather than its own name, because Caption is the
        // bound property built from this value.
        set { if (deliveryCaption == value) return; deliveryCaption = value; PropertyChanged?.Invoke(this, new("Caption")); }
    }
    /// <summary>
    /// Built as author, local time, then optional ban, state and edit parts. A delivered outgoing
    /// message with an empty DeliveryCaption and one version gives "You · &lt;time&gt; · Sent". For
    /// a blocked pending send, a rejected attachment is reported ahead of mutual consent, which
    /// comes ahead of recipient preferences.
    /// </summary>
    public string Caption => $"{(Sent ? "You" : Entry.Person)} · {Entry.At.ToLocalTime():g}"
        + (Entry.AuthorBanned ? " · Banned User" : "")
        + (Entry.SendCancelled ? " · Cancelled — Saved Draft"
            : Entry.CancelSendRequested ? " · Confirming Cancellation…"
            : Entry.PendingSend
            ? Entry.SendBlocked
                ? Entry.AttachmentRejected ? " · Not Sent — Image Needs Attention"
                    : Entry.AgreementRequired ? " · Not Sent — Mutual Consent"
                    : " · Not Sent — Recipient Preferences"
                : Entry.WaitingToRetry ? " · Waiting To Retry…"
                : " · Sending…"
            : Sent && Entry.ServerHistory
                ? " · " + (DeliveryCaption.Length > 0 ? DeliveryCaption : "Sent")
            : "")
        + (CanDisplayContent && Entry.Versions.Count > 1 ? " · Edited" : "");
    public string PokemonName => CanDisplayArtwork ? Entry.Pokemon.Name : "";
    /// <summary>
    /// Trade messages never show the edit history, even with several versions.
    /// </summary>
    public Visibility EditsVisibility => CanDisplayContent && !Entry.TradeId.HasValue && Entry.Versions.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The last version is the current text, so all earlier ones are joined. With three versions,
    /// the first two appear, separated by a blank line; Math.Max keeps the count at zero for an
    /// empty list.
    /// </summary>
    public string PreviousVersions => CanDisplayContent
        ? string.Join("\n\n", Entry.Versions.Take(Math.Max(0, Entry.Versions.Count - 1))
        .Select(v => $"{v.At.ToLocalTime():g}\n{v.Text}"))
        : "";
}
/// <summary>
/// Holds the draft text and error of an inline edit; ExpectedRevision records the entry revision
/// the edit began from.
/// </summary>
public sealed class InlineMessageEdit : INotifyPropertyChanged
{
    private string value, error;
    private bool busy;
    public InlineMessageEdit(string text, int revision)
    {
        value = text;
        error = "";
        ExpectedRevision = revision;
    }
    public int ExpectedRevision { get; }
    public string Text
    {
        get => value;
        set { this.value = value; Notify(nameof(Text)); }
    }
    public string Error
    {
        get => error;
        set { error = value; Notify(nameof(Error)); }
    }
    public bool Busy
    {
        get => busy;
        // CanChange is derived from Busy, so both names are raised together.
        set { busy = value; Notify(nameof(Busy)); Notify(nameof(CanChange)); }
    }
    public bool CanChange => !Busy;
    public event PropertyChangedEventHandler PropertyChanged;
    void Notify(string name) => PropertyChanged?.Invoke(this, new(name));
}
public static class DisplayNameFit
{
    /// <summary>
    /// MinimumSize defaults to 12; MaximumSize defaults to 0, which leaves the behavior switched
    /// off.
    /// </summary>
    public static readonly DependencyProperty MinimumSizeProperty =
        DependencyProperty.RegisterAttached("MinimumSize", typeof(double), typeof(DisplayNameFit),
            new(12d, OnOptionsChanged));
    public static readonly DependencyProperty MaximumSizeProperty =
        DependencyProperty.RegisterAttached("MaximumSize", typeof(double), typeof(DisplayNameFit),
            new(0d, OnOptionsChanged));
    /// <summary>
    /// Bound one way to the text block's own Text property, so every text change calls Fit through
    /// OnTextChanged.
    /// </summary>
    private static readonly DependencyProperty ObservedTextProperty =
        DependencyProperty.RegisterAttached("ObservedText", typeof(string), typeof(DisplayNameFit),
            new("", OnTextChanged));

    public static void SetMinimumSize(DependencyObject target, double value) =>
        target.SetValue(MinimumSizeProperty, value);
    public static double GetMinimumSize(DependencyObject target) =>
        (double)target.GetValue(MinimumSizeProperty);
    public static void SetMaximumSize(DependencyObject target, double value) =>
        target.SetValue(MaximumSizeProperty, value);
    public static double GetMaximumSize(DependencyObject target) =>
        (double)target.GetValue(MaximumSizeProperty);

    private static void OnOptionsChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Only text blocks with a positive maximum are wired up; resetting the maximum to 0 later
        // leaves the handlers in place, but Fit then returns early.
        if (target is not TextBlock name || GetMaximumSize(name) <= 0) return;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Removing before adding keeps repeated option changes from attaching the same handler
        // twice.
        name.Loaded -= OnLoaded;
        name.Loaded += OnLoaded;
        name.SizeChanged -= OnSizeChanged;
        name.SizeChanged += OnSizeChanged;
        if (!BindingOperations.IsDataBound(name, ObservedTextProperty))
            BindingOperations.SetBinding(name, ObservedTextProperty,
                new Binding(nameof(TextBlock.Text)) { Source = name, Mode = BindingMode.OneWay });
        Fit(name);
    }
    private static void OnTextChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    { if (target is TextBlock name) Fit(name); }
    private static void OnLoaded(object sender, RoutedEventArgs e)
    { if (sender is TextBlock name) Fit(name); }
    /// <summary>
    /// Height changes are ignored because only width affects the fitted size.
    /// </summary>
    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    { if (e.WidthChanged && sender is TextBlock name) Fit(name); }

    private static void Fit(TextBlock name)
    {
        var maximum = GetMaximumSize(name);
        if (maximum <= 0 || !double.IsFinite(maximum)) return;
        var text = name.Text ?? "";
        // The full text goes to the tooltip and automation name, since the visible text may end in
        // an ellipsis.
        name.SetCurrentValue(FrameworkElement.ToolTipProperty, text);
        AutomationProperties.SetName(name, text);
        // The minimum is clamped into 1..maximum; for example, a minimum of 12 with a maximum of 8
        // becomes 8.
        var minimum = Math.Clamp(GetMinimumSize(name), 1, maximum);
        var usableWidth = name.ActualWidth - name.Padding.Left - name.Padding.Right;
        var fitted = maximum;
        if (usableWidth > 0 && double.IsFinite(usableWidth) && text.Length > 0)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, name.FlowDirection,
                new Typeface(name.FontFamily, name.FontStyle, name.FontWeight, name.FontStretch),
                maximum, name.Foreground ?? Brushes.Transparent, VisualTreeHelper.GetDpi(name).PixelsPerDip);
            // Text width scales with font size, so the text is measured once at the maximum and
            // scaled by the width ratio. With maximum 20, usable width 100 and measured width 250,
            // the result is 8, which is raised to a minimum of 12, and the ellipsis trims the
            // rest.
            fitted = Math.Clamp(maximum * usableWidth / Math.Max(1, formatted.WidthIncludingTrailingWhitespace),
                minimum, maximum);
        }
        // Differences of 0.1 or less leave FontSize untouched.
        if (Math.Abs(name.FontSize - fitted) > 0.1)
            name.FontSize = fitted;
    }
}
