/*
 * Builds the room parts of the main window: topic-chat browsing, dialogs to create chats or invite
 * friends, inline editors for editing and reporting messages, picture staging into a chat draft
 * with previews, small control factories, and the periodic room poll. Most async handlers first
 * capture the api client and local store, or use the chat's own Client, Store and UserId, and
 * compare them by reference after each await. If the account changed in the meantime, the handler
 * abandons its work. Draft attachments are capped at ten per message, and the draft's
 * CancelVersion is checked so that a picture staged during a cancel is removed again.
 * PollRoomsSafely is the central refresh: it fetches the room list, saves it, re-renders the
 * roster and nearby cards, updates open chats and reloads the visible ones, while a polling flag
 * and an 8-second next-poll time keep runs from overlapping.
 */
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// Opens a non-modal window listing the public chats for one topic. The picker object carries
    /// the owner, key, client and its own controls, and the window is shown with "Loading chats…"
    /// before any rooms arrive. With no api client it returns without showing anything.
    /// </summary>
    private void ShowTopicRooms(string key, string label)
    {
        if (api == null) {
           return;
        }
        TopicRoomPicker view = new TopicRoomPicker();
        view.owner = this;
        view.key = key;
        view.client = api;
        
        view.window = ValbenixDialog.Create(this, "#" + label + " · Public Chats", 580, 520, "ShowTopicRooms");
        view.panel = new StackPanel
        {
            Margin = new Thickness(16)
        };
        view.window.Content = new ScrollViewer
        {
            Content = view.panel
        };
        view.panel.Children.Add(RoomText("Public chats are shared with teens. Messages appear without automatic screening."));
        view.status = RoomText("Loading chats…");
        view.panel.Children.Add(view.status);
        Button create = RoomButton("Create Public Chat");
        create.Click += view.CreateClicked;
        view.panel.Children.Add(create);
        view.window.Show();
        // The load starts without being awaited, so the window is already visible while it runs;
        // the returned task is discarded.
        _ = view.LoadRooms();
    }

    /// <summary>
    /// With no topic this delegates to ShowGroupComposer. Otherwise it builds either a public-chat
    /// creation dialog or, when an existing chat is given, an invite dialog. A new chat is only
    /// offered after ReviewNewChatTerms returns true.
    /// </summary>
    private void ShowRoomComposer(string topic = null, RoomChat existing = null)
    {
        if (topic == null)
        {
            ShowGroupComposer(existing);
            return;
        }
        if (api == null || local == null)
        {
            return;
        }
        if (existing == null && !ReviewNewChatTerms())
        {
            return;
        }
        // These are captured when the dialog opens so the save handler can tell, by reference
        // comparison, that the signed-in account changed while the dialog stayed open.
        ApiClient client = api;
        LocalStore store = local;
        Window window = ValbenixDialog.Create(this, existing == null
            ? (topic == null ? "Create Group" : "Create Public Chat") : "Invite Friends",
            540, 580, "ShowRoomComposer");
        StackPanel panel = new StackPanel
        {
            Margin = new Thickness(18)
        };
        window.Content = new ScrollViewer
        {
            Content = panel
        };
        TextBox name = new TextBox
        {
            MaxLength = 100,
            Margin = new Thickness(4)
        };
        AutomationProperties.SetName(name, "Subject");
        if (existing == null)
        {
            if (topic == null)
            {
                panel.Children.Add(ScreenHelp.Heading("Create Group", "Create your own private group for any topic. Give it a name and choose friends to invite. No hashtag or place is required.", 16));
            }
            panel.Children.Add(RoomText("Subject"));
            panel.Children.Add(name);
        }
        // Each checkbox's Tag holds the friend's UserId, which the save handler casts back to Guid
        // to build the invite list.
        List<CheckBox> choices = [];
        if (topic == null)
        {
            panel.Children.Add(RoomText("Choose friends to invite"));
            foreach (Friend friend in local.Data.Friends)
            {
                CheckBox choice = new CheckBox
                {
                    Content = friend.DisplayName,
                    Tag = friend.UserId,
                    Margin = new Thickness(6)
                 };
                 choices.Add(choice);
                 panel.Children.Add(choice);
            }
        }
        // The second argument tells NewChatOpeningPost whether this is a new chat rather than an
        // invite.
        TextBox opening = NewChatOpeningPost(panel, existing == null);
        CheckBox adultsOnly = new CheckBox
        {
            Content = "Adults Only (18+)",
            Margin = new Thickness(4, 8, 4, 8),
            ToolTip = "Only adults can discover or open this chat. Teens and accounts without age setup cannot receive it."
        };
        // The adults-only box is only added for new public chats, but its IsChecked is read for
        // every create request, where an unchecked or unshown box sends false.
        if (existing == null && topic != null)
        {
            panel.Children.Add(adultsOnly);
        }
        TextBlock status = RoomText("");
        panel.Children.Add(status);
        Button save = RoomButton(existing == null ? (topic == null ? "Create Group" : "New Chat") : "Invite");
        Button cancel = RoomButton("Cancel");
        cancel.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(save, cancel));
        // Checks run in a fixed order: subject, opening post, then account identity. Each failure
        // writes to the status line and leaves the dialog open. The save button stays disabled
        // while the request runs and is re-enabled in finally, so a double click cannot send
        // twice.
        save.Click += async (_, _) =>
        {
            if (existing == null && string.IsNullOrWhiteSpace(name.Text))
            {
                status.Text = "Enter a subject.";
                return;
            }
            if (existing == null && string.IsNullOrWhiteSpace(opening.Text))
            {
                status.Text = "Enter an original post.";
                return;
            }
            if (!ReferenceEquals(api, client) || !ReferenceEquals(local, store))
            {
                status.Text = "Your account changed. Close this window and try again.";
                return;
            }
            save.IsEnabled = false;
            try
            {
                List<Guid> ids = [.. choices.Where(x => x.IsChecked == true).Select(x => (Guid)x.Tag!)];
                if (existing == null)
                {
                    // The dialog closes as soon as the room exists. CompleteNewChat then receives
                    // the created summary, the opening text and the client and store captured when
                    // the dialog opened.
                    RoomSummary created = await client.Post<RoomSummary>("api/rooms", new RoomCreate(
                        name.Text.Trim(),
                        topic == null ? "group" : "hashtag",
                        topic,
                        null,
                        ids,
                        "Closed",
                        adultsOnly.IsChecked == true));
                    window.Close();
                    await CompleteNewChat(created, opening.Text, client, store);
                }
                else
                {
                    await client.Post($"api/rooms/{existing.Room.Id}/members", new RoomMembers(ids));
                }
                // On the invite path the window is still open at this point; the IsVisible check
                // avoids a second Close on the create path.
                if (window.IsVisible)
                {
                    window.Close();
                }
                // force is true so the 8-second throttle is bypassed and the new or updated room
                // appears at once.
                await PollRoomsSafely(true);
            }
            catch (Exception exception) { status.Text = Friendly(exception); }
            finally { save.IsEnabled = true; }
        };
        ValbenixDialog.ShowTask(window);
   }

    /// <summary>
    /// Opens an inline editor below a message body. s.Editing works as a per-chat lock shared with
    /// ReportRoomMessage, so only one such panel exists at a time. Cancel clears it, and so does a
    /// successful save.
    /// </summary>
    private void EditRoomMessage(RoomChat s, RoomMessage message, Panel body)
    {
        // Without consent the consent flow is started, fire-and-forget, instead of the editor.
        if (!RoomAllowsMessages(s))
        {
            s.Status.Text = "Review group consent before editing messages.";
            _ = OpenRoomConsent(s);
            return;
        }
        if (s.Editing)
        {
            return;
        }
        s.Editing = true;
        StackPanel editor = new StackPanel();
        TextBox input = new TextBox
        {
            Text = message.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60
        };
        MessageMarkup.EnableComposer(input);
        editor.Children.Add(input);
        Button save = ChatButton("Save Changes");
        Button cancel = ChatButton("Cancel");
        editor.Children.Add(ChatActions(save, cancel));
        body.Children.Add(editor);
        input.Focus();
        cancel.Click += (_, _) =>
        {
            s.Editing = false;
            body.Children.Remove(editor);
        };
        save.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                s.Status.Text = "Enter a message.";
                return;
            }
            // Consent is checked again at save because it may have changed while the editor was
            // open; returning here keeps the typed text in place.
            if (!RoomAllowsMessages(s))
            {
                s.Status.Text = "Review group consent before saving changes. Your edit stays open.";
                await OpenRoomConsent(s);
                return;
            }
            // The visibility epoch is captured before the request. The response and any error
            // message are applied only while the epoch is unchanged, so results for a chat view
            // that was reset in the meantime are dropped.
            long epoch = s.VisibilityEpoch;
            if (!RoomContentIsCurrent(s, message, epoch))
            {
                return;
            }
            save.IsEnabled = false;
            try
            {
                // The Revision read when editing began is sent together with the new text.
                RoomMessage edited = await s.Client.Post<RoomMessage>(
                    $"api/rooms/{s.Room.Id}/messages/{message.Id}/edit",
                    new RoomEdit(message.Revision, input.Text));
                if (RoomResponseIsCurrent(s, edited, epoch))
                {
                    // The cached message is replaced by id and the whole history is re-rendered.
                    ClearRoomReceiptState(s);
                    s.Messages[message.Id] = edited;
                    s.Editing = false;
                    RenderRoomHistory(s);
                }
            }
            catch (Exception exception)
            {
                if (epoch == s.VisibilityEpoch)
                {
                    s.Status.Text = Friendly(exception);
                }
                // Consent is refreshed after any failure, whether or not the epoch still matches.
                await RefreshRoomConsent(s);
            }
            finally { save.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Opens an inline report form under a message. It takes the same s.Editing lock as editing and
    /// disables the button that opened it.
    /// </summary>
    private void ReportRoomMessage(RoomChat s, RoomMessage message, Panel body, Button trigger)
    {
        if (s.Editing)
        {
            return;
        }
        s.Editing = true;
        trigger.IsEnabled = false;
        StackPanel panel = new StackPanel();
        panel.Children.Add(RoomText("Why are you reporting this message?"));
        TextBox reason = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 50,
            MaxLength = 2000
        };
        panel.Children.Add(reason);
        Button send = ChatButton("Send Report");
        Button cancel = ChatButton("Cancel");
        panel.Children.Add(ChatActions(send, cancel));
        body.Children.Add(panel);
        cancel.Click += (_, _) =>
        {
            s.Editing = false;
            RenderRoomHistory(s);
        };
        // The id is created once per form, so a retry after a failed send reuses the same report
        // id.
        Guid reportId = Guid.NewGuid();
        send.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(reason.Text))
            {
                s.Status.Text = "Enter a reason for the report.";
                reason.Focus();
                return;
            }
            send.IsEnabled = false;
            try
            {
                await s.Client.Post($"api/rooms/{s.Room.Id}/messages/{message.Id}/report",
                    new RoomReport(reportId, reason.Text.Trim()));
                s.Editing = false;
                RenderRoomHistory(s);
                s.Status.Text = "Report sent to moderation.";
            }
            catch (Exception exception)
            {
                s.Status.Text = Friendly(exception);
                // On failure the form stays open with its text and Send is re-enabled; on success
                // the lock is cleared and the history re-rendered.
                send.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// Refuses when the chat is closed or the account cannot exchange images. Otherwise it hands
    /// ShowPictureSources three callbacks: a library chooser, a PC file chooser and a status
    /// writer.
    /// </summary>
    private Task BrowseRoomImages(RoomChat s)
    {
        if (s.Closed || account?.CanExchangeImages != true)
        {
            s.Status.Text = "Image sharing is available only to adult accounts after age setup.";
            return Task.CompletedTask;
        }
        ShowPictureSources(s.Input, () => ChooseRoomLibrary(s),
            () => BrowseRoomImagesFromPc(s), message => s.Status.Text = message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Chat identity (same client, user and store) is checked before the picker is built, after it
    /// is created and after the modal dialog closes. Each await or modal dialog gives the user time
    /// to close the chat or switch accounts.
    /// </summary>
    private async Task BrowseRoomImagesFromPc(RoomChat s)
    {
        if (s.Closed || !ReferenceEquals(api, s.Client)
            || account?.UserId != s.UserId || !ReferenceEquals(local, s.Store))
        {
            s.Status.Text = "This chat changed. Reopen it before adding pictures.";
            return;
        }
        if (account?.CanExchangeImages != true)
        {
            s.Status.Text = "Image sharing is available only to adult accounts after age setup.";
            return;
        }
        try
        {
            s.Status.Text = "Opening the picture chooser…";
            Microsoft.Win32.OpenFileDialog dialog = await CreatePicturePicker(s.Store);
            if (s.Closed || !ReferenceEquals(api, s.Client)
                || account?.UserId != s.UserId || !ReferenceEquals(local, s.Store))
            {
                return;
            }
            bool? answer;
            try
            {
                answer = ValbenixDialog.ShowFileDialog(dialog, s.Window, "image-upload");
            }
            finally
            {
                // Focus is restored in finally, whether the dialog returns or throws. The lambda
                // tells RestorePictureComposerFocus whether this chat is still the current one.
                RestorePictureComposerFocus(s.Input,
                    () => !s.Closed && ReferenceEquals(api, s.Client)
                          && account?.UserId == s.UserId && ReferenceEquals(local, s.Store));
            }
            if (answer != true)
            {
                if (!s.Closed)
                {
                    s.Status.Text = "No pictures selected. Your draft is unchanged.";
                }
                return;
            }
            if (s.Closed || !ReferenceEquals(api, s.Client)
                || account?.UserId != s.UserId || !ReferenceEquals(local, s.Store))
            {
                return;
            }
            s.Status.Text = "Preparing selected pictures…";
            await StageRoomFiles(s, dialog.FileNames);
        }
        catch (Exception exception)
        {
            if (!s.Closed)
            {
                s.Status.Text = "Could not open or add pictures. " + Friendly(exception);
            }
        }
    }

    /// <summary>
    /// Stages files into the chat's draft one at a time. The draft reference and its CancelVersion
    /// are captured up front. When the version changes, staging stops, and a file staged across the
    /// change is removed from the attachment store.
    /// </summary>
    private async Task StageRoomFiles(RoomChat s, IEnumerable<string> paths)
    {
        if (s.Closed || !ReferenceEquals(api, s.Client) || !ReferenceEquals(local, s.Store)
            || account?.UserId != s.UserId || account?.CanExchangeImages != true)
        {
            s.Status.Text = "Image sharing is unavailable for this chat.";
            return;
        }
        RoomDraft draft = s.Draft;
        int cancellation = draft.CancelVersion;
        try
        {
            foreach (string path in paths)
            {
                if (draft.CancelVersion != cancellation)
                {
                    return;
                }
                // The limit is checked both before and after Stage, because the draft can gain
                // attachments during the await, for example from a paste. With 9 already attached
                // and two paths, the first one makes 10 and the second throws before staging.
                if (draft.Attachments.Count >= 10)
                {
                    throw new InvalidOperationException(
                        "You can attach up to 10 images to one message.");
                }
                AttachmentDraft staged = await s.Store.Attachments.Stage(path);
                if (draft.CancelVersion != cancellation || s.Closed
                    || !ReferenceEquals(api, s.Client) || !ReferenceEquals(local, s.Store)
                    || account?.UserId != s.UserId
                    || account?.CanExchangeImages != true)
                {
                    s.Store.Attachments.RemoveDraft(staged.Id);
                    return;
                }
                if (draft.Attachments.Count >= 10)
                {
                    s.Store.Attachments.RemoveDraft(staged.Id);
                    throw new InvalidOperationException(
                        "You can attach up to 10 images to one message.");
                }
                draft.Attachments.Add(staged);
                // The store is saved after each file, so attachments staged before a later failure
                // are kept.
                await s.Store.SaveAsync();
                await RememberPictureFolder(s.Store, path);
            }
            // Previews are also re-rendered in the catch below, so files staged before an error
            // still appear.
            await RenderRoomDraftImages(s);
        }
        catch (Exception exception)
        {
            s.Status.Text = Friendly(exception);
            await RenderRoomDraftImages(s);
        }
    }

    /// <summary>
    /// Encodes a pasted bitmap to PNG in memory and stages the bytes as "Pasted image.png". It
    /// applies the same ten-image limit and CancelVersion checks as file staging. The byte array
    /// copied from the stream is zeroed in finally once staging has finished.
    /// </summary>
    private async Task PasteRoomImage(RoomChat s, BitmapSource bitmap)
    {
        RoomDraft draft = s.Draft;
        int cancellation = draft.CancelVersion;
        try
        {
            if (draft.Attachments.Count >= 10)
            {
                throw new InvalidOperationException("You can attach up to 10 images to one message.");
            }
            using MemoryStream stream = new MemoryStream();
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            byte[] bytes = stream.ToArray();
            try
            {
                AttachmentDraft staged = await s.Store.Attachments.StageBytes(bytes, "Pasted image.png");
                if (draft.CancelVersion != cancellation)
                {
                    s.Store.Attachments.RemoveDraft(staged.Id);
                    return;
                }
                if (draft.Attachments.Count >= 10)
                {
                    s.Store.Attachments.RemoveDraft(staged.Id);
                    throw new InvalidOperationException(
                        "You can attach up to 10 images to one message.");
                }
                draft.Attachments.Add(staged);
                s.Store.Save();
                await RenderRoomDraftImages(s);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception exception)
        {
            s.Status.Text = Friendly(exception);
        }
    }

    /// <summary>
    /// Rebuilds the preview strip. Incrementing DraftGeneration makes any earlier render still
    /// waiting on a read stop at its next loop check. It iterates a snapshot array, so attachments
    /// added or removed during the awaits cannot break the enumeration.
    /// </summary>
    private async Task RenderRoomDraftImages(RoomChat s)
    {
        int generation = ++s.DraftGeneration;
        s.Previews.Children.Clear();
        foreach (AttachmentDraft attachment in s.Draft.Attachments.ToArray())
        {
            if (s.Closed || generation != s.DraftGeneration)
            {
                return;
            }
            StackPanel panel = new StackPanel { MaxWidth = 135 };
            s.Previews.Children.Add(panel);
            panel.Children.Add(RoomText(attachment.Name));
            try
            {
                // The bytes are read, decoded on a thread-pool thread and then zeroed. Any read or
                // decode failure falls to the catch, which shows "Preview unavailable" but still
                // adds the Remove button.
                byte[] bytes = await s.Store.Attachments.ReadDraft(attachment.Id);
                try
                {
                    BitmapImage source = await Task.Run(() => RoomBitmap(bytes));
                    panel.Children.Add(new Image { Source = source, Width = 110, Height = 75, Stretch = Stretch.Uniform });
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            catch
            {
                panel.Children.Add(RoomText("Preview unavailable"));
            }
            Button remove = ChatButton("Remove");
            panel.Children.Add(remove);
            remove.Click += async (_, _) => await RemoveRoomDraftImage(s, attachment);
        }
    }

    /// <summary>
    /// Shared wrapping TextBlock used for labels and status lines in the room dialogs.
    /// </summary>
    private static TextBlock RoomText(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4)
    };

    /// <summary>
    /// Left-aligned padded button used in room dialogs.
    /// </summary>
    private static Button RoomButton(string text) => new()
    {
        Content = text,
        Margin = new Thickness(4),
        Padding = new Thickness(10, 5, 10, 5),
        HorizontalAlignment = HorizontalAlignment.Left
    };
    /// <summary>
    /// Compact button used for inline chat actions such as edit and report.
    /// </summary>
    private static Button ChatButton(string text) => new()
    {
        Content = text,
        FontSize = 12,
        MinHeight = 26,
        Margin = new Thickness(2),
        Padding = new Thickness(7, 2, 7, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Wraps ValbenixDialog.Actions for inline forms, adding a top margin and a wider right margin
    /// after the cancel button.
    /// </summary>
    private static DockPanel ChatActions(Button primary, Button cancel,
        params Button[] secondary)
    {
        DockPanel actions = ValbenixDialog.Actions(primary, cancel, secondary);
        actions.Margin = new Thickness(0, 5, 0, 0);
        cancel.Margin = new Thickness(0, 2, 16, 2);
        return actions;
    }
    /// <summary>
    /// Builds an unstyled, borderless button showing a name in semibold text. Its tooltip also
    /// opens on keyboard focus and is closed on lost focus or unload so it does not stay open. The
    /// accessible name includes the person's name.
    /// </summary>
    private static Button RoomProfileName(string name)
    {
        TextBlock text = RoomText(name);
        text.Margin = new Thickness(0);
        text.FontWeight = FontWeights.SemiBold;
        Button button = new()
        {
            Content = text,
            Style = null,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand
        };
        ToolTip hint = new() { Content = "View Profile", PlacementTarget = button };
        button.ToolTip = hint;
        AutomationProperties.SetName(button, "View Profile: " + name);
        button.GotKeyboardFocus += (_, _) => hint.IsOpen = true;
        button.LostKeyboardFocus += (_, _) => hint.IsOpen = false;
        button.Unloaded += (_, _) => hint.IsOpen = false;
        return button;
    }

    /// <summary>
    /// Context menu for a roster tile: a disabled header with the tile's name, Open Chat, and Open
    /// In New Window. Errors from opening a new window go to the main status line.
    /// </summary>
    private ContextMenu RoomConversationMenu(RoomConversationTile tile)
    {
        ContextMenu menu = new() { DataContext = tile };
        menu.Items.Add(new MenuItem { Header = tile.AccessibleName, IsEnabled = false });
        MenuItem open = new() { Header = "Open Chat" };
        open.Click += async (_, _) => await OpenConversationRoom(tile);
        menu.Items.Add(open);
        MenuItem popOut = new() { Header = "Open In New Window" };
        popOut.Click += async (_, _) =>
        {
            try { await OpenRoom(tile.Room, true); }
            catch (Exception exception) { Status(Friendly(exception)); }
        };
        menu.Items.Add(popOut);
        return menu;
    }

    /// <summary>
    /// Hooks up roster clicks, and recomputes room presence whenever the main window is activated,
    /// deactivated or changes state, such as being minimized.
    /// </summary>
    private void InitializeRoomsUI()
    {
        FriendsList.PreviewMouseLeftButtonUp += ActivateSelectedRoom;
        Activated += (_, _) => RefreshVisibleRoomPresence();
        Deactivated += (_, _) => RefreshVisibleRoomPresence();
        StateChanged += (_, _) => RefreshVisibleRoomPresence();
    }

    /// <summary>
    /// Tears down all room UI state. Open chats are closed while iterating a snapshot, so closing
    /// cannot invalidate the enumeration of roomWindows. Resetting roomsNextPoll to default lets
    /// the next poll run immediately.
    /// </summary>
    private void ResetRoomsUI()
    {
        CloseRetainedHistory();
        foreach (RoomChat room in roomWindows.Values.ToArray())
        {
            CloseRoomChat(room);
        }
        HideRoomWorkspace();
        roomWindows.Clear();
        openingRoomChats.Clear();
        conversationRooms.Clear();
        conversationTiles.Clear();
        conversationRosterOwner = null;
        roomsNextPoll = default;
        ResetRoomNotifications();
    }

    /// <summary>
    /// The roster lists only rooms the user has joined whose kind is not "location".
    /// </summary>
    private void RenderRoomList(IEnumerable<RoomSummary> rooms)
    {
        conversationRooms = rooms.Where(room =>
            room.Joined && room.Kind != "location").ToList();
        RenderConversationRoster(null);
    }

    /// <summary>
    /// Updates existing nearby cards and pins in place, matched by room id. Previews are kept only
    /// if the epoch captured when the poll started still matches and previews are allowed;
    /// otherwise a record copy with Preview set to null is used. Elements whose room is missing
    /// from the list are left as they are.
    /// </summary>
    private void RefreshNearbyRoomCards(List<RoomSummary> rooms, int nearbyEpoch)
    {
        Dictionary<Guid, RoomSummary> latest = rooms.ToDictionary(room => room.Id);
        bool previews = nearbyEpoch == nearbyPreviewEpoch && NearbyPreviewAllowed;
        foreach (FrameworkElement element in nearbyRooms.Children.OfType<FrameworkElement>().Concat(nearbyPins.Children.OfType<FrameworkElement>()).ToList())
        {
            if (element.Tag is NearbyRoomCard card && latest.TryGetValue(card.room.Id, out RoomSummary? room))
            {
                card.Update(previews ? room : room with { Preview = null });
            }
            else if (element.Tag is NearbyRoomCardView view && latest.TryGetValue(view.RoomId, out RoomSummary? summary))
            {
                view.Refresh(previews ? summary : summary with { Preview = null });
            }
        }
    }

    /// <summary>
    /// Only one poll runs at a time, guarded by roomsPolling, and unforced calls are throttled. A
    /// poll starting at t=0 sets the next allowed time to t+8s, so an unforced call at t+5s returns
    /// at once while a forced one proceeds.
    /// </summary>
    private async Task PollRoomsSafely(bool force = false)
    {
        if (roomsPolling || api == null || local == null || account == null)
        {
            return;
        }
        if (!force && DateTime.UtcNow < roomsNextPoll)
        {
            return;
        }
        roomsPolling = true;
        roomsNextPoll = DateTime.UtcNow.AddSeconds(8);
        ApiClient client = api;
        LocalStore store = local;
        int nearbyEpoch = nearbyPreviewEpoch;
        try
        {
            // A forced poll first renders the cached room list and recovers pending attachment
            // cleanup deletions, before any network fetch.
            if (force)
            {
                RenderRoomList(store.Data.Rooms);
                await RecoverRoomAttachmentCleanupDeletions();
            }
            DrainRoomAttachmentCleanup(client, store);
            List<RoomSummary> rooms = await client.Get<List<RoomSummary>>("api/rooms");
            // The result is discarded if the account changed while the fetch was in flight.
            if (!ReferenceEquals(api, client) || !ReferenceEquals(local, store))
            {
                return;
            }
            // Previews are stored only when the nearby epoch is unchanged and previews are
            // allowed; otherwise every room is saved with Preview set to null.
            store.Data.Rooms = nearbyEpoch == nearbyPreviewEpoch && NearbyPreviewAllowed
                ? rooms
                : rooms.Select(room => room with { Preview = null }).ToList();
            store.Save();
            RenderRoomList(rooms);
            RefreshNearbyRoomCards(rooms, nearbyEpoch);
            // Each open chat found in the fresh list gets its summary applied; chats missing from
            // the list are left untouched.
            foreach (RoomChat state in roomWindows.Values.ToArray())
            {
                RoomSummary? current = rooms.FirstOrDefault(x => x.Id == state.Room.Id);
                if (current != null)
                {
                    ApplyRoomSummary(state, current);
                }
            }
            await CheckRooms(client, store, rooms);
            foreach (RoomChat state in roomWindows.Values)
            {
                RenderRoomPendingSends(state);
            }
            // All visible chats are reloaded concurrently, and the poll completes when every load
            // has finished.
            await Task.WhenAll(roomWindows.Values.Where(RoomSurfaceVisible).ToArray()
                .Select(x => LoadRoom(x, false)));
        }
        catch (Exception exception)
        {
            // Any failure puts the same message on every open chat's status line. roomsPolling is
            // reset in finally so one failure does not block future polls.
            foreach (RoomChat room in roomWindows.Values)
            {
                room.Status.Text = Friendly(exception);
            }
        }
        finally { roomsPolling = false; }
    }
}
