/*
 * Nested helper classes of the main window keep the state and event handlers for room chat
 * features: the consent review dialog, reply threading, the image viewer overlay, the topic room
 * picker and the per-room window handlers. Their public fields are filled in by the code that
 * creates them, and handlers read them later, after awaits. Several handlers check after each
 * await that the chat is still open and that the window still uses the same client and signed-in
 * user, and they drop stale results so old replies never overwrite newer UI.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    sealed partial class RoomConsentReview
    {
        /// <summary>
        /// These fields are marked null! and must be assigned before any handler runs. shown is the
        /// consent currently on screen, which ShowConsent compares against incoming versions.
        /// </summary>
        public MainWindow owner = null!;
        public RoomChat s = null!;
        public RoomConsent shown = null!;
        public bool submitting;
        public Window dialog = null!;
        public CheckBox reviewed = null!;
        public Button agree = null!;
        public Button refresh = null!;
        public TextBlock status = null!;
        public TextBlock feedback = null!;

        internal void UpdateControls()
        {
            // The checkbox can be ticked only while nothing is saving, the consent asks for
            // agreement (or flags an adult talking to a teen), age setup is done and the user has
            // not acknowledged yet.
            reviewed.IsEnabled = !submitting && (shown.RequiresAgreement || shown.AdultTalkingToTeen) && !shown.AgeSetupRequired && !shown.YouAcknowledged;
            // Agree also needs a ticked box and loaded consent on the chat, so a consent cleared
            // elsewhere disables it.
            agree.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true && s.Consent is not null;
            refresh.IsEnabled = !submitting;
        }

        internal void ShowConsent(RoomConsent consent)
        {
            // A new version unticks the box, so a tick given to older text never carries over. For
            // example, version "a" ticked, then "b" arrives, and the box is cleared.
            if (consent.Version != shown.Version) reviewed.IsChecked = false;
            shown = consent;
            status.Text = RoomConsentStatus(consent);
            UpdateControls();
        }

        internal async void Acknowledge(object sender, RoutedEventArgs e)
        {
            // Guards against a double submit and against acting on a closed chat or on terms that
            // are already acknowledged.
            if (submitting || reviewed.IsChecked != true || shown.YouAcknowledged || s.Consent is null || s.Closed)
                return;
            // The per-chat counter is created on first use and bumped both before the request and
            // after the reply is applied.
            var epoch = owner.roomConsentEpochs.GetValue(s, _ => new RoomConsentEpoch());
            epoch.Value++;
            // The version is captured before the await, so the acknowledgment names the text the
            // user reviewed even if shown changes meanwhile.
            string version = shown.Version;
            submitting = true;
            UpdateControls();
            feedback.Text = "Saving your agreement…";

            // True only while the chat is open and the window still uses this chat's client, store
            // and user.
            bool Current() => !s.Closed && ReferenceEquals(owner.api, s.Client) && ReferenceEquals(owner.local, s.Store)
                && owner.account?.UserId == s.UserId;

            try
            {
                var consent = await s.Client.Post<RoomConsent>($"api/rooms/{s.Room.Id}/consent/acknowledge",
                    new RoomConsentAcknowledgment(version));
                // A stale reply returns without touching the UI; the finally block still clears
                // submitting.
                if (!Current()) return;
                // A reply for another room is rejected; the catch below shows it as feedback.
                if (consent.RoomId != s.Room.Id)
                    throw new InvalidOperationException("The host returned review for a different chat.");
                epoch.Value++;
                s.Consent = consent;
                s.ConsentError = "";
                RenderRoomConsentGate(s);
                ShowConsent(consent);
                // The dialog closes and the room reloads only once the updated consent lets
                // messages through.
                if (RoomAllowsMessages(s))
                {
                    dialog.Close();
                    await owner.LoadRoom(s, false);
                    s.Input.Focus();
                }
            }
            catch (Exception ex)
            {
                if (!Current()) return;
                feedback.Text = Friendly(ex);
                // After a failure the tick is removed, so the user must confirm again.
                reviewed.IsChecked = false;
            }
            finally
            {
                submitting = false;
                UpdateControls();
                // If consent was cleared while saving, the stored error replaces any feedback.
                if (s.Consent is null) feedback.Text = s.ConsentError;
            }
        }

        internal async void RefreshConsent(object sender, RoutedEventArgs e)
        {
            // Refresh stays disabled during the request, and the finally re-enables it even if the
            // refresh throws.
            refresh.IsEnabled = false;
            try
            {
                await owner.RefreshRoomConsent(s);
                if (s.Consent is null)
                {
                    reviewed.IsChecked = false;
                    feedback.Text = s.ConsentError;
                }
                UpdateControls();
            }
            finally
            {
                refresh.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// visible holds the ids of displayed messages, and children maps a parent id to its replies.
    /// </summary>
    sealed class ThreadLayout
    {
        public HashSet<Guid> visible = null!;
        public Dictionary<Guid, RoomMessage[]> children = null!;

        internal bool IsVisibleReply(RoomMessage message)
            => message.ReplyToId is { } parent && visible.Contains(parent);

        /// <summary>
        /// A reply whose parent is not visible counts as a root, so it still appears instead of
        /// being lost under a hidden parent.
        /// </summary>
        internal bool IsRoot(RoomMessage message)
            => message.ReplyToId is not { } parent || !visible.Contains(parent);

        /// <summary>
        /// Depth-first preorder: a root A with reply B, and B with reply C, yields (A,0), (B,1),
        /// (C,2).
        /// </summary>
        internal IEnumerable<(RoomMessage Message, int Depth)> Flatten(RoomMessage message, int depth)
        {
            yield return (message, depth);
            foreach (var child in children.GetValueOrDefault(message.Id) ?? Array.Empty<RoomMessage>())
                foreach (var entry in Flatten(child, depth + 1))
                    yield return entry;
        }
    }

    /// <summary>
    /// index points into entries, and navigation counts requests so slower, older responses can be
    /// recognised and ignored.
    /// </summary>
    sealed class RoomImageViewer
    {
        public RoomChat s = null!;
        public RoomMessage message = null!;
        public long epoch;
        public Grid overlay = null!;
        public RoomAttachment attachment = null!;
        public (Grid, Grid, StackPanel) layout;
        public StackPanel downloads = null!;
        public List<RoomAttachment> entries = null!;
        public int index;
        public int navigation;
        public Button previous = null!;
        public Button next = null!;
        public TextBlock count = null!;
        public bool revealed;
        public MainWindow owner = null!;
        public Image view = null!;

        internal void Close() => ClearRoomOverlays(s);

        internal void CloseClicked(object sender, RoutedEventArgs e) => ClearRoomOverlays(s);

        /// <summary>
        /// Stale once the room content epoch changes or another overlay replaces this one.
        /// </summary>
        internal bool IsCurrent()
            => RoomContentIsCurrent(s, message, epoch) && ReferenceEquals(s.ImageOverlay, overlay);

        internal bool IsShownAttachment(RoomAttachment item) => item.Id == attachment.Id;

        /// <summary>
        /// Tears down the previous discussion and download controls, then mounts fresh ones for
        /// entries[index].
        /// </summary>
        internal void ShowDiscussion()
        {
            s.CloseImageDiscussion?.Invoke();
            layout.Item3.Children.Clear();
            downloads.Children.Clear();
            var entry = entries[index];
            // The callbacks capture this request number, so they stop acting once a later
            // navigation starts.
            int request = navigation;
            previous.IsEnabled = index > 0;
            next.IsEnabled = index < entries.Count - 1;
            // For example, index 0 of 3 entries shows "1 / 3".
            count.Text = $"{index + 1} / {entries.Count}";
            var context = new ImageDiscussionContext(message.Id, entry.Id, message.Revision, message.PolicyRevision,
                message.VisibilityRevision, revealed);
            s.CloseImageDiscussion = owner.MountConversationImageDiscussion(s.Client, s.Store, s.UserId, s.Room.Id,
                Guid.Empty, context, layout.Item3, () => IsCurrent() && request == navigation, () => ClearRoomOverlays(s));
            string path = $"api/rooms/{s.Room.Id}/messages/{message.Id}/attachments/{entry.Id}";
            owner.ImageDownloadControls(downloads, s.Client, path + "/download-consent",
                () => s.Client.PostBytes(path + "/download",
                    new RoomReveal(message.Revision, message.PolicyRevision, true, message.VisibilityRevision)),
                () => IsCurrent() && request == navigation);
        }

        internal void Dismiss() => ClearRoomOverlays(s);

        internal async Task Navigate(int direction)
        {
            int target = index + direction;
            // Out-of-range moves, such as -1 at the first image, are ignored.
            if (target < 0 || target >= entries.Count || !IsCurrent()) return;
            // Incrementing marks this as the newest request; results of earlier ones are dropped
            // at the checks below.
            int request = ++navigation;
            previous.IsEnabled = next.IsEnabled = false;
            byte[] bytes = [];
            s.CloseImageDiscussion?.Invoke();
            s.CloseImageDiscussion = null;
            layout.Item3.Children.Clear();
            downloads.Children.Clear();
            try
            {
                string path = $"api/rooms/{s.Room.Id}/messages/{message.Id}/attachments/{entries[target].Id}";
                // Revealed images are fetched through a POST carrying the message's revisions;
                // otherwise a plain GET is used.
                bytes = revealed
                    ? await s.Client.PostBytes(path + "/reveal",
                        new RoomReveal(message.Revision, message.PolicyRevision, true, message.VisibilityRevision))
                    : await s.Client.GetBytes(path);
                // Decoding runs off the UI thread.
                var bitmap = await Task.Run(() => RoomBitmap(bytes));
                if (!IsCurrent() || request != navigation) return;
                // index changes only after the new image loads, so a failure keeps the old
                // position.
                index = target;
                view.Source = bitmap;
                ShowDiscussion();
            }
            catch (Exception ex)
            {
                if (IsCurrent() && request == navigation)
                {
                    s.Status.Text = Friendly(ex);
                    // The discussion was cleared before the request, so it is remounted for the
                    // unchanged index.
                    ShowDiscussion();
                }
            }
            finally
            {
                // Clears the downloaded bytes; an empty initial array makes this harmless if the
                // fetch never ran.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        internal async void PreviousClicked(object sender, RoutedEventArgs e) => await Navigate(-1);

        internal async void NextClicked(object sender, RoutedEventArgs e) => await Navigate(1);
    }

    sealed class TopicRoomPicker
    {
        public MainWindow owner = null!;
        public string key = null!;
        public ApiClient client = null!;
        public TextBlock status = null!;
        public Window window = null!;
        public StackPanel panel = null!;

        internal void CreateClicked(object sender, RoutedEventArgs e) => owner.ShowRoomComposer(key, null);

        internal async Task LoadRooms()
        {
            try
            {
                // The topic key is escaped before it goes into the path.
                var rooms = await client.Get<List<RoomSummary>>("api/rooms/topics/" + Uri.EscapeDataString(key));
                status.Text = rooms.Count == 0 ? "No chats yet. Create the first one." : "Choose a chat:";
                foreach (var room in rooms)
                {
                    var button = RoomButton(room.Name);
                    // Kind "group" is labelled Group Chat, and any other kind is labelled Public
                    // Chat.
                    button.Content = GroupNameLabel(room.Name, room.Kind == "group" ? "Group Chat" : "Public Chat", double.NaN);
                    button.Click += async (_, _) =>
                    {
                        try
                        {
                            await owner.OpenRoom(room, false);
                            // The picker closes only after the room opens; failures stay visible
                            // in its status line.
                            window.Close();
                        }
                        catch (Exception ex)
                        {
                            status.Text = Friendly(ex);
                        }
                    };
                    panel.Children.Add(button);
                }
            }
            catch (Exception ex)
            {
                status.Text = Friendly(ex);
            }
        }
    }

    sealed partial class RoomWindowHandlers
    {
        public RoomSummary room = null!;
        public ApiClient client = null!;
        public RoomChat state = null!;
        public MainWindow owner = null!;
        public Guid user;
        public LocalStore store = null!;

        internal bool IsSameRoom(RoomSummary existing) => existing.Id == room.Id;

        internal async Task<IReadOnlyList<MentionCandidate>> FindMentions(string prefix, CancellationToken cancellation)
            => await client.Get<List<MentionCandidate>>(
                $"api/conversations/room/{room.Id}/mentions?prefix={Uri.EscapeDataString(prefix)}", cancellation);

        /// <summary>
        /// Unlike the consent check, this one does not compare the local store.
        /// </summary>
        internal bool IsCurrent()
            => !state.Closed && ReferenceEquals(owner.api, client) && owner.account is { } account && account.UserId == user;

        internal void SetStatus(string text) => state.Status.Text = text;

        internal void SearchClicked(object sender, RoutedEventArgs e)
            => owner.OpenConversationSearch("room", room.Id, room.Name, state.Window);

        internal async void BrowseImagesClicked(object sender, RoutedEventArgs e) => await owner.BrowseRoomImages(state);

        internal async void FilesDropped(object sender, DragEventArgs e)
        {
            // Drops without a file list are left unhandled for other handlers.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            e.Handled = true;
            await owner.StageRoomFiles(state, files);
        }

        internal void ImagePasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
            {
                // Cancelling stops the default paste into the text box; the image is staged
                // without awaiting.
                e.CancelCommand();
                _ = owner.PasteRoomImage(state, bitmap);
            }
        }

        internal void ComposeClicked(object sender, RoutedEventArgs e) => owner.ShowRoomComposer(null, state);

        internal void LeaveClicked(object sender, RoutedEventArgs e) => owner.ConfirmLeaveRoom(state);
    }
}
