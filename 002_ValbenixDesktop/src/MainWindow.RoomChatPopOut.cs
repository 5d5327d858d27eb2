/*
 * Moves room chats between the main window's workspace and their own pop-out windows, and tears a
 * chat down on close: history access, draft, typing, receipt, capture and presence state. It also
 * builds the admin safety-settings tabs, whose unread dots compare a server activity cursor with a
 * locally saved "seen" cursor. Finally it syncs direct-message history in three phases: push
 * removals, upload local-only messages, then pull server pages. State lives in shared fields
 * (roomWindows, roomPresenceViews, safetySettingsKnown, local, api, account). Async paths capture
 * that context up front and bail out after each await if the account, client or store has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Buffers;
using Microsoft.Win32;

namespace Valbenix.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stores both buttons on the chat so PresentRoomChat and DockRoomChat can swap which one
        /// is visible. The visibility and size hooks keep presence and capture in step wherever the
        /// root is hosted.
        /// </summary>
        void InitializeRoomWindowActions(RoomChat chat, Panel actions)
        {
            var popOutChat = ChatButton("Open In New Window");
            var returnChat = ChatButton("Return To Messages");
            chat.PopOut = popOutChat;
            chat.ReturnToMessages = returnChat;
            actions.Children.Add(popOutChat);
            actions.Children.Add(returnChat);
            popOutChat.Click += (_, _) => PresentRoomChat(chat, popOut: true);
            returnChat.Click += (_, _) => DockRoomChat(chat);
            // Fires when the root moves between hosts or its host is hidden, so participant
            // watching and capture windows are recomputed each time.
            chat.Root.IsVisibleChanged += (_, _) =>
            {
                RefreshRoomSurfacePresence(chat);
                ApplyCaptureWindows();
            };
            chat.Root.SizeChanged += (_, _) => RefreshRoomPresenceScope(chat);
        }

        /// <summary>
        /// Handles three cases. A closed chat is ignored. An already detached chat just has its
        /// window restored from minimized and activated. When popOut is false the chat is docked.
        /// Only otherwise is a new window created.
        /// </summary>
        void PresentRoomChat(RoomChat chat, bool popOut)
        {
            if (chat.Closed)
                return;
            if (chat.Detached)
            {
                if (chat.Window.WindowState == WindowState.Minimized)
                    chat.Window.WindowState = WindowState.Normal;
                chat.Window.Activate();
                return;
            }
            if (!popOut)
            {
                DockRoomChat(chat);
                return;
            }
            // A WPF element can have only one parent, so the root must leave the workspace host
            // before it becomes the new window's content.
            if (ReferenceEquals(RoomWorkspaceHost.Content, chat.Root))
                RoomWorkspaceHost.Content = null;
            // The title depends on the room kind: a room named "Lobby" of kind "group" gives
            // "Lobby · Group Chat", and any other kind gives "· Public Chat". Public rooms get
            // 1040 instead of 800 as the first size argument.
            var window = ValbenixDialog.Create(this,
                chat.Room.Name + (chat.Room.Kind == "group" ? " · Group Chat" : " · Public Chat"),
                PublicRoom(chat.Room) ? 1040 : 800, 780, "PresentRoomChat");
            // Detached and Window are set before Show, so presence handlers fired by activation
            // already see the chat as popped out.
            chat.Detached = true;
            chat.Window = window;
            window.Content = chat.Root;
            if (chat.PopOut != null)
                chat.PopOut.Visibility = Visibility.Collapsed;
            if (chat.ReturnToMessages != null)
                chat.ReturnToMessages.Visibility = Visibility.Visible;
            window.Activated += (_, _) => RefreshRoomSurfacePresence(chat);
            window.Deactivated += (_, _) => RefreshRoomSurfacePresence(chat);
            window.StateChanged += (_, _) => RefreshRoomSurfacePresence(chat);
            // Closing the pop-out by the user ends the chat entirely. DockRoomChat and
            // CloseRoomChat set ChangingHost while they close the window themselves, which stops
            // docking from destroying the chat.
            window.Closed += (_, _) =>
            {
                if (!chat.ChangingHost)
                    CloseRoomChat(chat);
            };
            window.Show();
            RefreshRoomSurfacePresence(chat);
            ApplyCaptureWindows();
            // When the workspace is still showing but now empty, a placeholder offers to reopen or
            // dock the chat. Its Tag holds the chat so CloseRoomChat can recognise and hide it.
            if (RoomWorkspaceHost.Visibility == Visibility.Visible && RoomWorkspaceHost.Content == null)
            {
                var placeholder = new StackPanel { Margin = new Thickness(20), Tag = chat };
                placeholder.Children.Add(RoomText(chat.Room.Name + " is open in a separate window."));
                var show = ChatButton("Show Chat Window");
                show.Click += (_, _) => PresentRoomChat(chat, popOut: true);
                placeholder.Children.Add(show);
                var dock = ChatButton("Return To Messages");
                dock.Click += (_, _) => DockRoomChat(chat);
                placeholder.Children.Add(dock);
                RoomWorkspaceHost.Content = placeholder;
            }
        }

        /// <summary>
        /// Reverses a pop-out, then selects the room's tile and shows the root in the workspace.
        /// For a chat that is already docked it still reselects and reshows it.
        /// </summary>
        void DockRoomChat(RoomChat chat)
        {
            if (chat.Closed)
                return;
            if (chat.Detached)
            {
                var detachedWindow = chat.Window;
                // ChangingHost keeps the pop-out's Closed handler from calling CloseRoomChat.
                // Clearing Content frees the root so ShowRoomWorkspace can host it, and Window
                // then points at the main window.
                chat.ChangingHost = true;
                detachedWindow.Content = null;
                chat.Detached = false;
                chat.Window = this;
                detachedWindow.Close();
                chat.ChangingHost = false;
            }
            if (chat.PopOut != null)
                chat.PopOut.Visibility = Visibility.Visible;
            if (chat.ReturnToMessages != null)
                chat.ReturnToMessages.Visibility = Visibility.Collapsed;
            // The flag is restored to its earlier value rather than to false, so a caller that had
            // already set it keeps it set, even if the selection throws.
            var wasUpdating = updatingFriends;
            updatingFriends = true;
            try
            {
                // If no tile matches the room, the selection becomes null and the active key is
                // derived from null.
                FriendsList.SelectedItem = conversationTiles.OfType<RoomConversationTile>()
                    .FirstOrDefault(tile => tile.Room.Id == chat.Room.Id);
                activeConversationKey = ConversationKey(FriendsList.SelectedItem);
            }
            finally
            {
                updatingFriends = wasUpdating;
            }
            AppView.SelectedItem = ConversationTab;
            ShowRoomWorkspace(chat.Root);
            RefreshVisibleRoomPresence();
            ApplyCaptureWindows();
        }

        /// <summary>
        /// Idempotent through Closed. Typing is closed before Closed is set, and the capture view
        /// is released while chat.Window still refers to the pop-out, before that window is closed
        /// below.
        /// </summary>
        void CloseRoomChat(RoomChat chat)
        {
            if (chat.Closed)
                return;
            CloseRoomHistoryAccess(chat);
            chat.DraftSaveTimer?.Stop();
            if (roomTyping.Remove(chat, out var typing))
                CloseTyping(typing);
            chat.Closed = true;
            chat.ReceiptTimer?.Stop();
            ClearRoomReceiptState(chat);
            chat.Mentions?.Dispose();
            chat.ConsentWindow?.Close();
            // Disables conversation capture on the chat's current window, which is the pop-out
            // while the chat is detached.
            if (roomCaptureViews.Remove(chat, out var capture))
            {
                capture.Disposed = true;
                PrivacyWindow.SetConversationAllowed(chat.Window, false);
            }
            // Matches either the docked root itself or the placeholder left behind by
            // PresentRoomChat.
            if (ReferenceEquals(RoomWorkspaceHost.Content, chat.Root)
                || ReferenceEquals((RoomWorkspaceHost.Content as FrameworkElement)?.Tag, chat))
                HideRoomWorkspace();
            if (chat.Detached)
            {
                // When this runs from the pop-out's own Closed event, the window is no longer
                // visible and Close is skipped. ChangingHost still guards any other path.
                chat.ChangingHost = true;
                chat.Window.Content = null;
                if (chat.Window.IsVisible)
                    chat.Window.Close();
                chat.ChangingHost = false;
            }
            // Presence is torn down last among the views: the timer, participant watch and pending
            // read all stop, and a final pulse reports the room as not viewed.
            if (roomPresenceViews.Remove(chat, out var presence))
            {
                presence.Closed = true;
                presence.Timer.Stop();
                StopRoomParticipantWatch(presence);
                presence.ReadCancellation?.Cancel();
                PulseRoomView(presence, false);
            }
            chat.Messages.Clear();
            chat.Thumbnails.Clear();
            // Saves the chat store after clearing its in-memory message and thumbnail lists,
            // before the room is dropped from the shared maps.
            chat.Store.Save();
            roomWindows.Remove(chat.Room.Id);
            firstUnreadRoomCounts.Remove(chat.Room.Id);
            // Clears the list selection only when it still points at this room.
            if (FriendsList.SelectedItem is RoomConversationTile selected && selected.Room.Id == chat.Room.Id)
                FriendsList.SelectedIndex = -1;
        }

        /// <summary>
        /// Iterates a copy, so the dictionary can change during the loop without breaking
        /// enumeration.
        /// </summary>
        void RefreshVisibleRoomPresence()
        {
            foreach (var chat in roomWindows.Values.ToArray())
                RefreshRoomSurfacePresence(chat);
        }

        /// <summary>
        /// Skips chats with no presence view or a closed one. Otherwise it rescopes presence,
        /// starts or stops the participant watch, and pulses whether the room is being viewed.
        /// </summary>
        void RefreshRoomSurfacePresence(RoomChat chat)
        {
            if (!roomPresenceViews.TryGetValue(chat, out var presence) || presence.Closed)
                return;
            RefreshRoomPresenceScope(chat);
            if (CanWatchRoomParticipants(presence))
                StartRoomParticipantWatch(presence);
            else
                StopRoomParticipantWatch(presence);
            PulseRoomView(presence, IsViewingRoom(presence));
        }

        /// <summary>
        /// Idempotent. A stop pulse is published only when a typing state was published before, so
        /// silent viewers send nothing.
        /// </summary>
        void CloseTyping(TypingView typing)
        {
            if (typing.Closed)
                return;
            typing.Closed = true;
            typing.Label.Text = "";
            if (!typing.Published)
                return;
            // Fire-and-forget. The pre-increment gives the stop pulse a revision one above the
            // view's previous one.
            _ = new TypingPublish { view = typing, pulse = new TypingPulse(typing.ViewId, ++typing.Revision, false), main = this }.PublishAsync();
            typing.Published = false;
        }

        /// <summary>
        /// True only while the same client and store instances and the same user are current. Sync
        /// code checks it after each await to abandon work from a switched session.
        /// </summary>
        bool CurrentDirectContext(ApiClient client, LocalStore store, Account owner) =>
            ReferenceEquals(api, client) && ReferenceEquals(local, store) && account?.UserId == owner.UserId;

        /// <summary>
        /// Adds the role check and the badge epoch, so refreshes started before
        /// ResetSafetySettingsBadges are discarded.
        /// </summary>
        bool CurrentModeratorContext(Account owner, ApiClient client, LocalStore cache, int epoch) =>
            epoch == safetySettingsBadgeEpoch && CanReviewSafetySettings() && account?.UserId == owner.UserId
            && ReferenceEquals(api, client) && ReferenceEquals(local, cache);

        /// <summary>
        /// Creates two panels that differ only by their flag, adds their tabs and badges, and
        /// visits a panel whenever its tab becomes selected.
        /// </summary>
        void InitializeSafetyManagement()
        {
            safetySignalEditor = new SafetyManagementPanel(this, false);
            communityGuidanceEditor = new SafetyManagementPanel(this, true);
            AppView.Items.Add(safetySignalEditor.Tab);
            AppView.Items.Add(communityGuidanceEditor.Tab);
            RegisterSafetySettingsBadge(safetySignalEditor.Tab, "safety-signals", "Safety Signals");
            RegisterSafetySettingsBadge(communityGuidanceEditor.Tab, "community-guidance", "Community Guidance");
            AppView.SelectionChanged += async (_, e) =>
            {
                // SelectionChanged bubbles up from nested selectors inside the tabs, so only
                // changes raised by AppView itself are handled.
                if (!ReferenceEquals(e.Source, AppView))
                    return;
                if (safetySignalEditor.Tab.IsSelected)
                    await safetySignalEditor.Visit();
                if (communityGuidanceEditor.Tab.IsSelected)
                    await communityGuidanceEditor.Visit();
            };
            Closed += (_, _) =>
            {
                safetySignalEditor.Reset();
                communityGuidanceEditor.Reset();
            };
        }

        void ResetSafetyManagement()
        {
            safetySignalEditor?.Reset();
            communityGuidanceEditor?.Reset();
            ResetSafetySettingsBadges();
        }

        bool CanReviewSafetySettings() => account?.IsAdministrator == true
            || account?.IsModerator == true;

        /// <summary>
        /// "safety-signals" becomes "settings-change:safety-signals", the key under AdminBadgeSeen.
        /// </summary>
        static string SafetySettingsSeenKey(string key) => "settings-change:" + key;

        /// <summary>
        /// Duplicate keys are ignored. The tab header gets the label plus a dot that starts
        /// collapsed.
        /// </summary>
        void RegisterSafetySettingsBadge(TabItem tab, string key, string label)
        {
            if (safetySettingsTabs.ContainsKey(key))
                return;
            GroupedTabPanel.SetIsAdmin(tab, true);
            GroupedTabPanel.SetAdminOrder(tab, 0);
            tab.Background = ThemePalette.Brush("AdminTab");
            tab.Padding = new Thickness(8, 6, 8, 6);
            tab.Margin = new Thickness(0, 2, 2, 0);
            tab.MinHeight = 32;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = ThemePalette.Brush("OnAdminTab"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var dot = new Ellipse { Width = 8, Height = 8, Fill = ThemePalette.Brush("OnAdminTab"), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            header.Children.Add(dot);
            tab.Header = header;
            safetySettingsTabs[key] = (tab, label, dot);
            // Selected bubbles from child items too, so only the tab itself triggers a refresh,
            // passed its key as the visited one.
            tab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler((_, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, tab))
                    _ = RefreshSafetySettingsBadges(key);
            }));
            RenderSafetySettingsBadges();
        }

        /// <summary>
        /// Bumping the epoch invalidates refreshes in flight. Dropping the cached task forces the
        /// next refresh to request activity again.
        /// </summary>
        void ResetSafetySettingsBadges()
        {
            safetySettingsBadgeEpoch++;
            safetySettingsKnown.Clear();
            safetySettingsActivityTask = null;
            safetySettingsActivityClient = null;
            safetySettingsActivityUser = null;
            RenderSafetySettingsBadges();
            _ = RefreshSafetySettingsBadges();
        }

        /// <summary>
        /// A dot shows when ActivityCursor.Unread reports the known server cursor ahead of the
        /// saved seen cursor. Missing entries use the default value. The accessible name becomes,
        /// for example, "Safety Signals · Changes since your last visit".
        /// </summary>
        void RenderSafetySettingsBadges()
        {
            foreach (var (key, (tab, label, dot)) in safetySettingsTabs)
            {
                var unread = CanReviewSafetySettings() && local != null && ActivityCursor.Unread(
                    safetySettingsKnown.GetValueOrDefault(key),
                    local.Data.AdminBadgeSeen.GetValueOrDefault(SafetySettingsSeenKey(key)));
                dot.Visibility = unread ? Visibility.Visible : Visibility.Collapsed;
                AutomationProperties.SetName(tab, label + (unread ? " · Changes since your last visit" : ""));
                dot.ToolTip = "Changes since your last visit";
            }
        }

        /// <summary>
        /// Context is captured first so the result can be checked after the await. The visited tab
        /// is marked seen before the request so its dot clears at once, and again afterwards so the
        /// newly learned cursor also counts as seen. Errors are swallowed.
        /// </summary>
        async Task RefreshSafetySettingsBadges(string? visitedKey = null)
        {
            var owner = account;
            var client = api;
            var cache = local;
            var epoch = safetySettingsBadgeEpoch;
            if (!CanReviewSafetySettings() || owner == null || client == null || cache == null)
                return;
            MarkVisitedSeen();
            RenderSafetySettingsBadges();
            try
            {
                // Concurrent callers for the same client and user share one pending request. A
                // finished task is replaced, so every refresh after that fetches anew.
                if (safetySettingsActivityTask == null || safetySettingsActivityTask.IsCompleted
                    || !ReferenceEquals(safetySettingsActivityClient, client)
                    || safetySettingsActivityUser != owner.UserId)
                {
                    safetySettingsActivityClient = client;
                    safetySettingsActivityUser = owner.UserId;
                    safetySettingsActivityTask = ReadSafetySettingsActivity(client);
                }
                var activity = await safetySettingsActivityTask!;
                if (!CurrentModeratorContext(owner, client, cache, epoch))
                    return;
                // Only registered keys are merged, through ActivityCursor.Advance, with the cursor
                // already known.
                foreach (var (key, cursor) in activity)
                    if (safetySettingsTabs.ContainsKey(key))
                        safetySettingsKnown[key] = ActivityCursor.Advance(safetySettingsKnown.GetValueOrDefault(key), cursor);
                MarkVisitedSeen();
                RenderSafetySettingsBadges();
            }
            catch { /* The last server-backed badge state remains visible. */ }

            // The seen value becomes the known cursor, or stays as it is when no cursor is known.
            // The store is saved only when the value changes.
            void MarkVisitedSeen()
            {
                if (visitedKey == null || !safetySettingsTabs.ContainsKey(visitedKey))
                    return;
                var seenKey = SafetySettingsSeenKey(visitedKey);
                var current = safetySettingsKnown.GetValueOrDefault(visitedKey, cache!.Data.AdminBadgeSeen.GetValueOrDefault(seenKey));
                if (cache.Data.AdminBadgeSeen.GetValueOrDefault(seenKey) != current)
                {
                    cache.Data.AdminBadgeSeen[seenKey] = current;
                    cache.Save();
                }
            }
        }

        /// <summary>
        /// The request is cancelled after 12 seconds, and the timeout source is disposed when the
        /// call finishes.
        /// </summary>
        static async Task<Dictionary<string, long>> ReadSafetySettingsActivity(ApiClient client)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            return await client.Get<Dictionary<string, long>>("api/moderation/safety-settings/activity", timeout.Token);
        }

        /// <summary>
        /// Uploads a purely local message once. Entries already on the server, pending or cancelled
        /// are skipped. A missing receipt throws rather than uploading. Without stored versions,
        /// one version 1 is built from the UTC time and the text.
        /// </summary>
        async Task ArchiveLocal(HistoryEntry entry)
        {
            var client = api;
            var store = local;
            if (client == null || store == null)
                return;
            if (entry.ServerHistory || entry.PendingSend || entry.SendCancelled || entry.CancelSendRequested)
                return;
            if (string.IsNullOrWhiteSpace(entry.Receipt))
                throw new InvalidOperationException(
                    "An older local message has no delivery receipt. Its local copy has been preserved.");
            var versions = entry.Versions.Count > 0
                ? entry.Versions
                : new List<MessageVersion> { new(1, entry.At.ToUniversalTime(), entry.Text) };
            await client.Post("api/history/import", new HistoryImport(
                entry.Id, entry.From, entry.To, entry.Pokemon.Id, versions, entry.Receipt!));
            entry.ServerHistory = true;
            store.Save();
        }

        /// <summary>
        /// Expects api and local to be set. On success the message counts as server history and its
        /// envelopes are dropped before saving.
        /// </summary>
        async Task SendArchived(HistoryEntry entry)
        {
            await api!.Post("api/history/messages", new HistorySend(
                entry.Id, entry.To, entry.Pokemon.Id, entry.Text,
                entry.ReplyToId, entry.ContentCategories, null, null));
            entry.ServerHistory = true;
            entry.PendingSend = false;
            entry.Envelope = null;
            entry.DeviceEnvelopes = null;
            local!.Save();
        }

        /// <summary>
        /// Defers to directChatOwner when one exists. Otherwise the gate serialises syncs, and a
        /// sync is skipped if the context changed while it waited.
        /// </summary>
        async Task SyncServerHistory()
        {
            if (directChatOwner != null)
            {
                await directChatOwner.SyncServerHistory();
                return;
            }
            var expectedStore = local;
            var expectedClient = api;
            var expectedAccount = account;
            await historySyncGate.WaitAsync();
            try
            {
                if (ReferenceEquals(local, expectedStore) && ReferenceEquals(api, expectedClient)
                    && account == expectedAccount)
                    await SyncServerHistoryCore();
            }
            finally
            {
                historySyncGate.Release();
            }
        }

        /// <summary>
        /// Each call does bounded work: at most 25 removals, at most 25 uploads and at most 3
        /// history pages. Nothing runs while content preferences are being saved.
        /// </summary>
        async Task SyncServerHistoryCore()
        {
            if (contentPreferencesSaving)
                return;
            var store = local;
            var client = api;
            var owner = account;
            if (store == null || client == null || owner == null)
                return;
            // Each removal is recorded and saved right after its post. A failed post throws and
            // leaves it for the next sync.
            foreach (var id in store.Data.Removed.Except(store.Data.SyncedRemovals).Take(25).ToArray())
            {
                await client.Post($"api/history/messages/{id}/remove", new { });
                store.Data.SyncedRemovals.Add(id);
                store.Save();
                if (!CurrentDirectContext(client, store, owner))
                    return;
            }
            foreach (var entry in store.Data.History
                .Where(e => !e.ServerHistory && !e.PendingSend && !e.DeletePending
                    && !e.SendCancelled && !e.CancelSendRequested)
                .Take(25).ToArray())
            {
                // Entries without a receipt are reported and left local, so the same filter picks
                // them again on later syncs.
                if (string.IsNullOrWhiteSpace(entry.Receipt))
                    Status("Some older messages have no delivery receipt and remain preserved on this PC.");
                else
                {
                    await ArchiveLocal(entry);
                    if (!CurrentDirectContext(client, store, owner))
                        return;
                }
            }

            // Counts every request, including retries after a stamp or policy change, against the
            // 3-page limit. A profanity change on page 1 leaves at most two real pages.
            var pages = 0;
            bool more;
            do
            {
                pages++;
                var page = await client.Get<HistoryPage>($"api/history?after={store.Data.HistoryCursor}");
                if (!CurrentDirectContext(client, store, owner))
                    return;
                // A new profanity stamp invalidates the local projection. The same cursor is then
                // requested again through continue, which re-checks the loop condition.
                if (page.ProfanityStamp != store.Data.ProfanityStamp)
                {
                    InvalidateProfanityProjection(page.ProfanityStamp);
                    await store.SaveAsync();
                    if (!CurrentDirectContext(client, store, owner))
                        return;
                    more = true;
                    continue;
                }
                // A changed content policy refreshes preferences before re-reading the same page.
                // Sync stops if a preferences save has started meanwhile.
                if (page.ContentPolicyRevision != store.Data.Preferences?.Revision)
                {
                    InvalidateContentPreferences();
                    await RefreshContentPreferences();
                    if (!CurrentDirectContext(client, store, owner) || contentPreferencesSaving)
                        return;
                    more = true;
                    continue;
                }
                var alerts = new List<HistoryEntry>();
                foreach (var row in page.Items)
                {
                    // A foreign row aborts the whole sync before the cursor moves, so the page is
                    // fetched again next time.
                    if (row.From != owner.UserId && row.To != owner.UserId)
                        throw new InvalidOperationException("History belongs to another account.");
                    if (row.Deleted)
                    {
                        store.Remove(row.Id);
                        store.Data.SyncedRemovals.Add(row.Id);
                        foreach (var p in popups.Where(p => p.MessageId == row.Id).ToArray()) p.Close();
                        continue;
                    }
                    if (store.Data.Removed.Contains(row.Id))
                        continue;
                    var existing = store.Data.History.FirstOrDefault(e => e.Id == row.Id);
                    // Worked out before the row is applied, because applying may update the
                    // existing revision. An existing revision 2 with row revision 3 is new; row
                    // revision 2 again is not.
                    var isNew = existing == null || row.Revision > existing.Revision;
                    var entry = ApplyContentHistoryRow(row, page.ContentPolicyRevision);
                    if (entry == null) continue;
                    if (isNew && row.To == owner.UserId && !entry.ContentBlocked && !entry.SuppressNotification)
                    {
                        entry.Unread = true;
                        // Alerts are raised only after one full load has finished, so the first
                        // backfill does not notify. They fire after the cursor is saved and the
                        // context rechecked.
                        if (historyLoaded)
                            alerts.Add(entry);
                    }
                }
                // Saves only when rows arrived or the cursor moved.
                if (page.Items.Count > 0 || store.Data.HistoryCursor != page.Cursor)
                {
                    store.Data.HistoryCursor = page.Cursor;
                    await store.SaveAsync();
                }
                if (!CurrentDirectContext(client, store, owner))
                    return;
                more = page.HasMore;
                foreach (var entry in alerts)
                    NotifyMessage(entry);
            } while (more && pages < 3);
            // Set only when the server reports no more pages. Hitting the page cap leaves the rest
            // for the next call, which resumes from the saved cursor.
            if (!more)
                historyLoaded = true;
            QueueAttachmentPrefetch();
        }

        /// <summary>
        /// Grants the same roles that CanReviewSafetySettings checks.
        /// </summary>
        bool CanManageSharedProfanity() => account?.IsAdministrator == true || account?.IsModerator == true;
    }
}
