/*
 * Builds a room's message history as WPF elements. RenderRoomHistory clears the history panel and
 * rebuilds it. Public rooms are laid out in thread order with nesting depth; other rooms are a
 * flat list by sequence. Each message gets a heading, an optional reply preview, then either a
 * hidden-content cover or its visible content, and finally its action buttons.
 * AddRoomVisibleContent adds the text, link buttons from AddMessageLinks, and attachment buttons
 * that load thumbnails or open ShowRoomImage. Async handlers capture s.VisibilityEpoch and check
 * RoomContentIsCurrent after each await, so results for a chat that has changed since are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Valbenix.Desktop;
public partial class MainWindow : Window {
    /// <summary>
    /// Rebuilds every message control from s.Messages, so any per-message UI state not kept on
    /// RoomChat is lost on each call.
    /// </summary>
    private void RenderRoomHistory(RoomChat s) {
        // A room that no longer allows messages is invalidated instead of rendered.
        if (!RoomAllowsMessages(s)) { InvalidateRoomHistory(s); return; }
        // A rebuild is skipped while an edit is in progress. The delete handler clears Editing
        // before it calls back in, so its rerender still runs.
        if (s.Closed || s.Editing) return;
        s.History.Children.Clear();
        // Receipt labels point at controls that are about to be discarded, and AddRoomReceiptLabel
        // fills this collection again for each message below.
        s.ReceiptLabels.Clear();
        // Only public rooms get a thread depth; every other message has depth 0 and renders as a
        // top-level bubble.
        var orderedMessages = PublicRoom(s.Room)
            ? PublicRoomThreadOrder(s.Messages.Values)
            : s.Messages.Values.OrderBy(message => message.Sequence).Select(message => (message, depth: 0));
        foreach (var (message, publicThreadDepth) in orderedMessages) {
            var nestedThread = publicThreadDepth > 0;
            StackPanel body = new();
            bool mine = message.SenderId == s.UserId;
            // Nested replies indent 18 plus 18 per level, capped at 72: depth 1 gives 36, and
            // depth 4 would give 90 but is capped at 72. Top-level bubbles sit right for the
            // user's own messages (left 55) and left for others (right 55).
            int leftMargin = nestedThread ? Math.Min(72, 18 + publicThreadDepth * 18) : mine ? 55 : 4, rightMargin = nestedThread ? 4 : mine ? 4 : 55;
            // The border's Tag carries the message id. Nested replies use a thin left rule on the
            // surface colour instead of the outgoing or incoming bubble colours.
            var anchor = new Border { Tag = message.Id, Child = body, CornerRadius = new CornerRadius(nestedThread ? 8 : 12), Padding = new Thickness(nestedThread ? 8 : 10), Margin = new Thickness(leftMargin, nestedThread ? 2 : 5, rightMargin, nestedThread ? 2 : 5), BorderThickness = nestedThread ? new Thickness(1,0,0,0) : new Thickness(0), BorderBrush = nestedThread ? ThemePalette.Brush("Border") : null, Background = ThemePalette.Brush(nestedThread ? "Surface" : mine ? "Outgoing" : "Incoming") };
            s.History.Children.Add(anchor);
            // Unavailable history gets only this notice: no heading, receipt or action buttons.
            if (message.ContentState == "history-unavailable") { body.Children.Add(RoomText("This earlier message is unavailable because its author is no longer in this chat.")); continue; }
            var heading = new Grid(); heading.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var sender = RoomProfileName(message.DisplayName);
            sender.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // The sender name is kept to one line and trimmed with an ellipsis, so a long name
            // cannot push the timestamp and actions out of the heading.
            if (sender.Content is TextBlock senderText) { senderText.TextWrapping = TextWrapping.NoWrap; senderText.TextTrimming = TextTrimming.CharacterEllipsis; }
            if (message.AuthorBanned) sender.ToolTip = "Banned User · View Profile";
            // The profile opens only if the window still uses this chat's client and account. For
            // a deleted message the origin is the room with no message id.
            sender.Click += (_,_) => { if (!s.Closed && api == s.Client && account?.UserId == s.UserId) OpenUserProfile(message.SenderId, new FriendRequestOrigin(message.Deleted ? "room" : "post", s.Room.Id, message.Deleted ? null : message.Id, null)); };
            heading.Children.Add(sender);
            var timestamp = new TextBlock { Text = $"{message.CreatedAt.ToLocalTime():g}{(message.EditedAt.HasValue ? " · Edited" : "")}{(message.AuthorBanned ? " · Banned User" : "")}", FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
            Grid.SetColumn(timestamp, 1); heading.Children.Add(timestamp);
            StackPanel headerActions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(headerActions, 2);
            heading.Children.Add(headerActions);
            body.Children.Add(heading);
            // The receipt label goes into headerActions before the Reply, Edit, Delete and Report
            // buttons, so it sits to their left.
            AddRoomReceiptLabel(s, message, headerActions);
            heading.ToolTip = timestamp.Text;
            // Under 480 pixels the timestamp is collapsed. Its text stays reachable through the
            // heading tooltip set just above.
            heading.SizeChanged += (_, _) => timestamp.Visibility = heading.ActualWidth < 480 ? Visibility.Collapsed : Visibility.Visible;
            // A deleted message keeps its heading and receipt but gets no reply preview, content
            // or action buttons.
            if (message.Deleted) { body.Children.Add(RoomText("Message deleted")); continue; }
            if (message.ReplyToId is {} replyToId) {
                var preview = RoomText("Loading replied-to message…");
                preview.FontSize = 12;
                body.Children.Add(new Border { Child = preview, BorderBrush = ThemePalette.Brush("Border"), BorderThickness = new Thickness(2,0,0,0), Margin = new Thickness(4,3,4,3), Padding = new Thickness(5,0,0,0) });
                // The preview starts as a loading placeholder, and SetRoomReplyPreview fills it
                // in.
                SetRoomReplyPreview(s, replyToId, preview, false);
            }
            if (message.ContentState != "visible") {
                // A banned author's image post gets the banned-image cover. Anything else hidden
                // gets the eye icon, with its "1" badge only when a one-time reveal is allowed and
                // the message is not video-blocked.
                body.Children.Add(message.AuthorBanned && message.Categories.Contains("images") ? BannedImageCover() : HiddenContentIcon(message.CanReveal && message.ContentState != "video-blocked"));
                if (message.AuthorBanned && message.Categories.Contains("images")) body.Children.Add(RoomText("Image from a banned user"));
                body.Children.Add(RoomText(message.ContentState == "video-blocked" ? "Video links are hidden because you are not open to receiving videos." : "Trigger Warning · This post is hidden by your content settings or this chat’s age rules."));
                // Video-blocked messages never offer Show Once, even when CanReveal is true.
                if (message.CanReveal && message.ContentState != "video-blocked") {
                    var reveal = ChatButton("Show Once"); body.Children.Add(reveal);
                    reveal.Click += (_,_) => {
                        reveal.IsEnabled = false;
                        StackPanel confirmation = new();
                        confirmation.Children.Add(RoomText("This post may contain content you chose not to receive. Reveal it just this once?"));
                        var yes = ChatButton("Yes, Show Once"); var ack = ChatButton("Keep Hidden"); confirmation.Children.Add(ChatActions(yes, ack));
                        body.Children.Add(confirmation);
                        ack.Click += (_,_) => { body.Children.Remove(confirmation); reveal.IsEnabled = true; };
                        // The epoch is captured at the click. The request sends the revision,
                        // policy revision and visibility revision from the rendered message. The
                        // reply is shown only if both the message and the response are still
                        // current. The finally block always removes the confirmation and
                        // re-enables Show Once.
                        yes.Click += async (_,_) => { var epoch = s.VisibilityEpoch; if (!RoomContentIsCurrent(s, message, epoch)) return;
                            yes.IsEnabled = false; try { var revealed = await s.Client.Post<RoomMessage>($"api/rooms/{s.Room.Id}/messages/{message.Id}/reveal", new RoomReveal(message.Revision, message.PolicyRevision, true, message.VisibilityRevision)); if (RoomContentIsCurrent(s, message, epoch) && RoomResponseIsCurrent(s, revealed, epoch)) ShowRoomReveal(s, revealed); }
                            catch (Exception x) { if (RoomContentIsCurrent(s, message, epoch)) s.Status.Text = Friendly(x); } finally { body.Children.Remove(confirmation); reveal.IsEnabled = true; } };
                    };
                }
            } else { AddRoomVisibleContent(s, message, body); }
            // Reply and Edit are offered only for content the viewer can currently see; Edit only
            // on the user's own messages.
            if (message.ContentState == "visible") {
                var reply = RoomHeaderAction("Reply"); headerActions.Children.Add(reply);
                // Reply sets the draft's reply target, refreshes the draft and then saves the
                // store. A failed save is reported in the status line, unless the chat is closed.
                reply.Click += async (_,_) => { s.Draft.ReplyToId = message.Id; UpdateRoomDraft(s); s.Input.Focus(); try { await s.Store.SaveAsync(); } catch (Exception ex) { if (!s.Closed) s.Status.Text = Friendly(ex); } };
                if (mine) { var edit = RoomHeaderAction("Edit"); headerActions.Children.Add(edit); edit.Click += (_,_) => EditRoomMessage(s, message, body); }
            }
            // Delete appears on the user's own messages, or in public rooms for moderators and
            // administrators.
            if (mine || (PublicRoom(s.Room) && (publicCanModerate || account?.IsAdministrator == true))) {
                var delete = RoomHeaderAction("Delete"); headerActions.Children.Add(delete);
                delete.Click += async (_,_) => {
                    var epoch = s.VisibilityEpoch;
                    // The handler stops if the chat has closed or the window has switched client
                    // or account since this was rendered.
                    if (s.Closed || api != s.Client || account?.UserId != s.UserId) return;
                    delete.IsEnabled = false;
                    try {
                        // The author deletes through the room endpoint. Removing someone else's
                        // post goes through moderation and needs a selected report. Without one
                        // the throw lands in the catch below and is shown as a status message.
                        if (mine) await s.Client.Post($"api/rooms/{s.Room.Id}/messages/{message.Id}/delete", new { });
                        else await s.Client.Delete($"api/moderation/rooms/{s.Room.Id}/messages/{message.Id}?reportId={selectedModerationReportId ?? throw new InvalidOperationException("Choose a report in Public Moderation before removing another person’s post.")}");
                        // The checks are repeated after the await, now including the local store,
                        // because the user may have switched account while the request ran.
                        if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId) return;
                        ClearRoomOverlays(s);
                        ClearRoomReceiptState(s);
                        // The local copy is marked deleted, with its text and attachments dropped.
                        // It is then drawn as "Message deleted" on the rerender, with no server
                        // fetch.
                        if (s.Messages.TryGetValue(message.Id, out var value)) s.Messages[message.Id] = value with { Deleted = true, Text = null, Attachments = new() };
                        // Editing is cleared first; otherwise the rerender would return early at
                        // the Editing check.
                        s.Editing = false; RenderRoomHistory(s); UpdateRoomDraft(s);
                    } catch (Exception ex) { if (!s.Closed && epoch == s.VisibilityEpoch) s.Status.Text = Friendly(ex); delete.IsEnabled = true; }
                };
            }
            // Report is added to every message that gets this far, hidden ones included.
            var report = RoomHeaderAction("Report"); headerActions.Children.Add(report);
            report.Click += (_,_) => ReportRoomMessage(s, message, body, report);
            if (message.ContentState == "visible") AddRoomReactions(s, message, body);
        }
        // Runs once after all messages are built, so the reply preview reflects the new history.
        UpdateRoomReplyPreview(s);
    }
    private static Button RoomHeaderAction(string label) => new() { Content = label, FontSize = 11, MinHeight = 20, Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
    /// <summary>
    /// Draws an outlined eye with a pupil. When a reveal is possible it adds a small "1" badge for
    /// the one-time view. The icon ignores hit testing and exposes its label as both automation
    /// name and tooltip.
    /// </summary>
    private static FrameworkElement HiddenContentIcon(bool canReveal)
    {
        var label = canReveal ? "Hidden content · Show Once available after confirmation" : "Hidden content";
        var icon = new Grid { Width = 40, Height = 38, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(5), IsHitTestVisible = false };
        AutomationProperties.SetName(icon, label); icon.ToolTip = label;
        icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 2,19 Q 18,1 34,19 Q 18,37 2,19 Z M 23,19 A 5,5 0 1 1 13,19 A 5,5 0 1 1 23,19"), Stroke = ThemePalette.Brush("Text"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round });
        if (canReveal) {
            var badge = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = ThemePalette.Brush("Text"), Background = ThemePalette.Brush("Surface"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top };
            badge.Child = new TextBlock { Text = "1", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ThemePalette.Brush("Text"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            icon.Children.Add(badge);
        }
        return icon;
    }
    /// <summary>
    /// The revealed flag is true when called from ShowRoomReveal. In that case link previews carry
    /// reveal data, thumbnails are skipped and attachments are fetched through the reveal endpoint.
    /// </summary>
    private void AddRoomVisibleContent(RoomChat s, RoomMessage message, Panel body, bool revealed = false) {
        if (!string.IsNullOrEmpty(message.Text)) body.Children.Add(PostAuthorText(message.Text, message.AuthorBanned));
        var linkEpoch = s.VisibilityEpoch;
        // The predicate checked by link handlers requires the same client, store and account,
        // current content, and a stored copy of the message that is not video-blocked.
        AddMessageLinks(body, s.Client, message.Text, new VideoPreviewRequest(message.Id, "", s.Room.Id, revealed ? new RoomReveal(message.Revision, message.PolicyRevision, true, message.VisibilityRevision) : null), message.Revision, message.PolicyRevision, message.VisibilityRevision, () => api == s.Client && local == s.Store && account?.UserId == s.UserId && RoomContentIsCurrent(s, message, linkEpoch) && s.Messages.TryGetValue(message.Id, out var current) && current.ContentState != "video-blocked");
        foreach (var attachment in message.Attachments) {
            var button = ChatButton(message.AuthorBanned ? "Image from a banned user · Reveal" : "View Image");
            // Banned authors' images are covered and never thumbnailed, so the full image is
            // fetched only after a click.
            if (message.AuthorBanned) body.Children.Add(BannedImageCover()); body.Children.Add(button);
            // The thumbnail load is fire-and-forget; failures are handled inside
            // LoadRoomThumbnail.
            if (!revealed && !message.AuthorBanned) _ = LoadRoomThumbnail(s, message, attachment, button);
            button.Click += async (_,_) => {
                var epoch = s.VisibilityEpoch; if (!RoomContentIsCurrent(s, message, epoch)) return; button.IsEnabled = false;
                try { var path = $"api/rooms/{s.Room.Id}/messages/{message.Id}/attachments/{attachment.Id}";
                    // Revealed or banned-author images use a POST to the reveal path with the
                    // message revisions; all other images use a plain GET.
                    var bytes = revealed || message.AuthorBanned ? await s.Client.PostBytes(path + "/reveal", new RoomReveal(message.Revision, message.PolicyRevision, true, message.VisibilityRevision)) : await s.Client.GetBytes(path);
                    // Decoding runs off the UI thread. The raw bytes are zeroed afterwards,
                    // whether or not decoding succeeds.
                    try { var image = await Task.Run(() => RoomBitmap(bytes));
                        if (RoomContentIsCurrent(s, message, epoch)) ShowRoomImage(s, message, attachment, image, revealed || message.AuthorBanned);
                    } finally { CryptographicOperations.ZeroMemory(bytes); } }
                catch (Exception ex) { if (RoomContentIsCurrent(s, message, epoch)) s.Status.Text = Friendly(ex); } finally { button.IsEnabled = true; }
            };
        }
    }
    /// <summary>
    /// Turns each link found in the text into an open-in-browser button with a status line beneath
    /// it.
    /// </summary>
    private void AddMessageLinks(Panel body, ApiClient client, string text, VideoPreviewRequest request, int revision, long policy, string visibility, Func<bool> current) {
        foreach (var uri in VideoLinks.Extract(text ?? "")) {
            // YouTube links with a recognised video id are shown and opened in canonical form;
            // other links keep their absolute URI.
            var address = VideoLinks.IsYouTube(uri) && VideoLinks.VideoId(uri) is { } id ? VideoLinks.Canonical(id) : uri.AbsoluteUri;
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var open = ChatButton(address); open.ToolTip = "Open in your browser";
            var status = AdminText("", false);
            panel.Children.Add(open); panel.Children.Add(status); body.Children.Add(panel);
            open.Click += async (_,_) => {
                if (!current()) return;
                try { await ScreenHelp.OpenPublicLink(address, CancellationToken.None); }
                catch (Exception ex) { if (current()) status.Text = Friendly(ex); }
            };
            // Non-YouTube links stop here with just the button. Every YouTube link, even one
            // without a parsed id, gets the warning and a preview request.
            if (address == uri.AbsoluteUri && !VideoLinks.IsYouTube(uri)) continue;
            status.Text = VideoLinks.Warning;
            _ = LoadPreview();
            async Task LoadPreview() {
                try {
                    var preview = await client.Post<VideoPreview>("api/videos/preview", request with { Url = address });
                    // A preview is dropped if the chat changed or if its message, policy or
                    // visibility revision differs from the values rendered.
                    if (!current() || preview.MessageRevision != revision || preview.PolicyRevision != policy || preview.VisibilityRevision != visibility) return;
                    // An empty title or warning falls back to the address or the standard warning;
                    // a failed request also restores the standard warning.
                    open.Content = preview.Title.Length == 0 ? address : preview.Title;
                    status.Text = preview.Warning.Length == 0 ? VideoLinks.Warning : preview.Warning;
                }
                catch (Exception) { if (current()) status.Text = VideoLinks.Warning; }
            }
        }
    }
    /// <summary>
    /// Thumbnails are cached per attachment, message revision and policy revision. A new revision
    /// or policy therefore forces a fresh download.
    /// </summary>
    private async Task LoadRoomThumbnail(RoomChat s, RoomMessage message, RoomAttachment attachment, Button button) {
        var key = (attachment.Id, message.Revision, message.PolicyRevision); var epoch = s.VisibilityEpoch;
        // ImageSlots is waited on before loading and released in the finally, so only as many
        // thumbnails as the semaphore allows load at once.
        await s.ImageSlots.WaitAsync();
        try { if (!RoomContentIsCurrent(s, message, epoch) || message.ContentState != "visible") return;
            // The cache is cleared entirely once it holds 200 entries, before the new image is
            // added, rather than evicting single items.
            if (!s.Thumbnails.TryGetValue(key, out var image)) { var bytes = await s.Client.GetBytes($"api/rooms/{s.Room.Id}/messages/{message.Id}/attachments/{attachment.Id}?thumbnail=true"); try { image = await Task.Run(() => RoomBitmap(bytes)); } finally { CryptographicOperations.ZeroMemory(bytes); } if (!RoomContentIsCurrent(s, message, epoch)) return; if (s.Thumbnails.Count >= 200) s.Thumbnails.Clear(); s.Thumbnails[key] = image; }
            // Only a thumbnail that actually appears is recorded in ReceiptImages.
            if (RoomContentIsCurrent(s, message, epoch)) { button.Content = new Image { Source = image, MaxWidth = 180, MaxHeight = 130 }; s.ReceiptImages.Add((message.Id, attachment.Id, message.Revision)); } }
        catch { button.Content = "View Image"; } finally { s.ImageSlots.Release(); }
    }
    private static BitmapImage RoomBitmap(byte[] bytes) => AnimatedPictures.Decode(bytes, 1200);
    /// <summary>
    /// Only one image overlay exists per chat: any open discussion is closed and a previous overlay
    /// is cleared and removed before the new one is built.
    /// </summary>
    private void ShowRoomImage(RoomChat s, RoomMessage message, RoomAttachment attachment, BitmapSource image, bool revealed = false) {
        s.CloseImageDiscussion?.Invoke(); s.CloseImageDiscussion = null;
        if (s.ImageOverlay is {} previousOverlay) { ClearImageViewerPictures(previousOverlay); s.ImageOverlayHost?.Children.Remove(previousOverlay); }
        var epoch = s.VisibilityEpoch;
        var overlay = new Grid { Background = ThemePalette.Brush("Background") };
        // The full-screen close callback does nothing if the content is no longer current. The
        // Close Image button below skips that check.
        FullScreenImageOverlay(s.Window, overlay, () => { if (!RoomContentIsCurrent(s, message, epoch)) return; ClearImageViewerPictures(overlay); s.ImageOverlayHost?.Children.Remove(overlay); if (ReferenceEquals(s.ImageOverlay, overlay)) { s.Thumbnails.Clear(); s.ImageOverlay = null; s.ImageOverlayHost = null; } s.Input.Focus(); }); var layout = ImageDiscussionLayout(overlay, true);
        var frame = new DockPanel(); layout.Item2.Children.Add(frame);
        var close = ChatButton("Close Image"); close.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; close.VerticalAlignment = System.Windows.VerticalAlignment.Top; overlay.Children.Add(close);
        var downloads = new StackPanel { }; DockPanel.SetDock(downloads, Dock.Bottom); frame.Children.Add(downloads);
        var view = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        frame.Children.Add(view);
        close.Click += (_,_) => {
            ClearImageViewerPictures(overlay);
            s.ImageOverlayHost?.Children.Remove(overlay);
            // Thumbnails and overlay references are cleared only if this overlay is still the
            // current one, so closing an old overlay leaves a newer one untouched.
            if (ReferenceEquals(s.ImageOverlay, overlay)) { s.Thumbnails.Clear(); s.ImageOverlay = null; s.ImageOverlayHost = null; }
            s.Input.Focus();
        };
        // The overlay goes on the window's content panel when that is a Panel, and otherwise on
        // the chat root.
        var surfaceParent = s.Window.Content as Panel ?? s.Root;
        UsageSurface.TrackOverlay(overlay, "image-viewer");
        s.ImageOverlay = overlay; s.ImageOverlayHost = surfaceParent; surfaceParent.Children.Add(overlay);
        var entries = message.Attachments;
        StackPanel controls = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        var previous = ChatButton("<"); previous.ToolTip = "Previous Picture";
        var next = ChatButton(">"); next.ToolTip = "Next Picture";
        var count = AdminText("", false); controls.Children.Add(previous); controls.Children.Add(count); controls.Children.Add(next); overlay.Children.Add(controls);
        // If the clicked attachment is not in the list, FindIndex returns -1 and the viewer starts
        // at index 0.
        var viewer = new RoomImageViewer { s = s, message = message, epoch = epoch, overlay = overlay, attachment = attachment, layout = layout, downloads = downloads, entries = entries, index = Math.Max(0, entries.FindIndex(entry => entry.Id == attachment.Id)), previous = previous, next = next, count = count, revealed = revealed, owner = this, view = view };
        previous.Click += viewer.PreviousClicked;
        next.Click += viewer.NextClicked;
        viewer.ShowDiscussion();
    }
    /// <summary>
    /// Shows the one-time revealed copy full-screen, built with revealed set to true. Hide Again
    /// clears its controls before removing the overlays.
    /// </summary>
    private void ShowRoomReveal(RoomChat s, RoomMessage transient) {
        Border overlay = new() { Background = ThemePalette.Brush("Background"), Padding = new Thickness(20) };
        DockPanel panel = new(); overlay.Child = panel; var hide = ChatButton("Hide Again"); DockPanel.SetDock(hide, Dock.Top); panel.Children.Add(hide);
        StackPanel content = new(); AddRoomVisibleContent(s, transient, content, true); panel.Children.Add(new ScrollViewer { Content = content });
        hide.Click += (_,_) => { content.Children.Clear(); ClearRoomOverlays(s); };
        UsageSurface.TrackOverlay(overlay, "message-reveal");
        s.Root.Children.Add(overlay);
    }
}
