/*
 * Loads, prunes and counts the mention/reply and reaction notifications shown in the notification
 * panel, builds their row buttons, and opens the conversation, room or profile that a notification
 * or a member-welcome card points at. Each async path captures its session (API client, account,
 * local store, sometimes the selected friend) in a small helper object and re-checks it after
 * every await, so a sign-out or account switch mid-request leaves the window untouched. Paging
 * keeps a per-list "next" cursor where 0 means nothing loaded yet. Reaction alerts also keep a
 * delivery cursor and a set of announced ids. The investigation response composer, welcome card
 * and image and attachment checks reuse the same session-check pattern.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    // Reloads the newest page of mention and reply notifications (and one older page when
    // asked for more) into mentionNotificationCache, which the notification panel renders.
    private async Task RefreshMentionNotifications(bool more, bool previewOpen, ApiClient client, Func<bool> current, CancellationToken token)
    {
        // The loader writes straight into mentionNotificationCache, dropping cached rows inside
        // each loaded page's sequence range that the server no longer returns.
        var loader = new MentionPageLoader { client = client, token = token, current = current, window = this };
        var head = await loader.LoadPage(0);
        if (!current()) return;
        // The cursor moves to the head's cursor only when none is set (0), when the head says
        // nothing is older, or when head.Next is above the stored cursor. For example, a stored 40
        // with head.Next 55 becomes 55, while a stored 60 with head.Next 55 stays 60.
        if (mentionNotificationNext == 0 || !head.HasMore || head.Next > mentionNotificationNext)
        {
            mentionNotificationNext = head.Next;
            // A Next of 0 is treated as "no older page" even when HasMore is set, because 0 is
            // also the unset value.
            mentionNotificationHasMore = head.HasMore && head.Next > 0;
        }
        if (more && mentionNotificationHasMore)
        {
            // Only one older page is fetched per call. Its cursor replaces the stored one
            // unconditionally, so each "more" call goes one page further back.
            var page = await loader.LoadPage(mentionNotificationNext);
            if (!current()) return;
            mentionNotificationNext = page.Next;
            mentionNotificationHasMore = page.HasMore && page.Next > 0;
        }
        // Counted over every cached row, including older pages loaded earlier, not just the head
        // page.
        mentionNotificationUnread = System.Linq.Enumerable.Count(mentionNotificationCache.Values, entry => !entry.Notification.Attention.Read);
    }

    // Forgets the loaded mention rows; a full reset (sign-out, account change) also forgets the unread count.
    private void ResetMentionNotificationViews(bool full)
    {
        mentionNotificationCache.Clear();
        // Zeroing the cursor makes the next refresh adopt the head page's cursor through the first
        // branch of its update rule.
        mentionNotificationNext = 0;
        mentionRevalidationCursor = 0;
        mentionNotificationHasMore = false;
        if (full) mentionNotificationUnread = 0;
    }

    // A notification panel row: the whole row is one button.
    private static Button NotificationRowButton(StackPanel panel) => new()
    {
        Content = panel,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Padding = new Thickness(10, 8, 10, 8),
        Margin = new Thickness(0, 0, 0, 6),
        Background = ThemePalette.Brush("Surface"),
        Foreground = ThemePalette.Brush("Text")
    };

    /// <summary>
    /// Builds one clickable mention row. The leading dot marks unread rows, and a scope of exactly
    /// "room" selects the group-chat wording; any other scope reads as a direct conversation.
    /// </summary>
    private FrameworkElement MentionNotificationRow(ConversationAttentionNotification notification, Func<bool> current)
    {
        var attention = notification.Attention;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = (attention.Read ? "" : "● ") + notification.DisplayName + (attention.Mentioned ? " mentioned you" : " replied to you") + (attention.Scope == "room" ? " in a group chat" : " in your conversation"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = attention.CreatedAtUtc.ToLocalTime().ToString("g"), Foreground = ThemePalette.Brush("Muted"), Margin = new Thickness(0, 3, 0, 3) });
        // A null preview is shown as an empty line rather than being left out, so every row has
        // the same three lines.
        panel.Children.Add(new TextBlock { Text = notification.Preview ?? "", TextWrapping = TextWrapping.Wrap });
        var button = NotificationRowButton(panel);
        // The click handler keeps the caller's current check, so a row left over from an earlier
        // session does nothing when clicked.
        button.Click += new MentionNotificationItem { current = current, window = this, attention = attention }.Open;
        return button;
    }

    // Reloads the newest page of reactions to the user's messages (and one older page when
    // asked for more) into reactionNotificationCache, and announces a new reaction once.
    private async Task RefreshReactionNotifications(bool more, bool previewOpen, bool announce, ApiClient client, LocalStore store, Guid owner, Func<bool> current, CancellationToken token)
    {
        // When the signed-in owner changes, a full reset also clears the delivery cursor and
        // announced ids, so alerts from one account never suppress or trigger alerts for another.
        if (reactionNotificationOwner != owner)
        {
            ResetReactionNotificationViews(true);
            reactionNotificationOwner = owner;
        }
        var head = await client.Get<MessageReactionNotificationPage>("api/reaction-notifications?before=0", token);
        if (!current()) return;
        var scope = new ReactionNotificationScope { head = head, current = current, store = store, window = this, owner = owner, client = client };
        // Cached rows that pass the head filter but are missing from the fresh head page are
        // treated as removed on the server and dropped.
        scope.headFilter = scope.IsInHead;
        var ids = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(head.Items, item => item.Id));
        // The values are copied to an array first because removing from a dictionary while
        // enumerating it throws.
        foreach (var cached in System.Linq.Enumerable.ToArray(reactionNotificationCache.Values))
            if (scope.headFilter((cached.Notification, cached.ReceivedAt)) && !ids.Contains(cached.Notification.Id))
                reactionNotificationCache.Remove(cached.Notification.Id);
        // Each fetched item overwrites its cached entry with a fresh UtcNow timestamp.
        foreach (var item in head.Items) reactionNotificationCache[item.Id] = (item, DateTime.UtcNow);
        // Same cursor rule as for mentions: adopt head.Next only when unset, when the head has no
        // older page, or when head.Next is above the stored cursor.
        if (reactionNotificationNext == 0 || !head.HasMore || head.Next > reactionNotificationNext)
        {
            reactionNotificationNext = head.Next;
            reactionNotificationHasMore = head.HasMore && head.Next > 0;
        }
        if (more && reactionNotificationHasMore)
        {
            var page = await client.Get<MessageReactionNotificationPage>($"api/reaction-notifications?before={reactionNotificationNext}", token);
            if (!current()) return;
            foreach (var item in page.Items) reactionNotificationCache[item.Id] = (item, DateTime.UtcNow);
            reactionNotificationNext = page.Next;
            reactionNotificationHasMore = page.HasMore && page.Next > 0;
        }
        reactionNotificationUnread = System.Linq.Enumerable.Count(reactionNotificationCache.Values, entry => !entry.Notification.Read);
        // MaxBy returns null for an empty head, which the next line treats as nothing to announce.
        var newest = System.Linq.Enumerable.MaxBy(head.Items, item => item.Sequence);
        // Only a reaction that is unread and has a higher sequence than the last one delivered can
        // be announced. For example, with the cursor at 12, a newest sequence of 12 or lower stops
        // here.
        if (newest is null || newest.Read || newest.Sequence <= reactionDeliveryCursor) return;
        // A cursor of 0 means this is the first look since a full reset. The cursor still
        // advances, but no toast is shown, so reactions that already existed at sign-in stay
        // quiet.
        var first = reactionDeliveryCursor == 0;
        // The cursor advances before the suppression checks below, so a reaction skipped because a
        // preview is open or announcing is off is not announced on a later refresh.
        reactionDeliveryCursor = newest.Sequence;
        var alert = new ReactionNotificationItem { item = newest, scope = scope };
        // The checks short-circuit in order, so the id is added to submittedReactionAlerts only
        // when the earlier conditions allow an alert; a duplicate id makes Add return false and
        // stops a second toast.
        if (first || !announce || previewOpen || !submittedReactionAlerts.Add(newest.Id) || !alert.ShouldNotify()) return;
        // The notifications helper is created on first use and then reused.
        notifications ??= new WindowsNotifications(this);
        notifications.Show(newest.DisplayName + " reacted " + ReactionChoices.Label(newest.Key), newest.Scope == "room" ? "To your message in a group chat." : "To your message.", null, alert.Open, "reactions");
        pendingReactionAlert = newest.Id;
    }

    // Forgets the loaded reaction rows; a full reset (sign-out, account change) also forgets the unread count and alerts.
    private void ResetReactionNotificationViews(bool full)
    {
        reactionNotificationCache.Clear();
        reactionNotificationNext = 0;
        reactionRevalidationCursor = 0;
        reactionNotificationHasMore = false;
        // A partial reset keeps the owner, delivery cursor and announced ids, so reloading the
        // list does not announce old reactions again.
        if (!full) return;
        reactionNotificationUnread = 0;
        reactionNotificationOwner = null;
        reactionDeliveryCursor = 0;
        pendingReactionAlert = null;
        submittedReactionAlerts.Clear();
    }

    /// <summary>
    /// Builds one reaction row. The row object handles clicks, loading and visibility changes on
    /// the button.
    /// </summary>
    private FrameworkElement ReactionNotificationView(MessageReactionNotification item, Func<bool> current)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = (item.Read ? "" : "● ") + item.DisplayName + " reacted " + ReactionChoices.Label(item.Key) + (item.Scope == "room" ? " to your message in a group chat" : " to your message"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = item.CreatedAtUtc.ToLocalTime().ToString("g"), Foreground = ThemePalette.Brush("Muted"), Margin = new Thickness(0, 3, 0, 3) });
        var button = NotificationRowButton(panel);
        var row = new ReactionNotificationRow { current = current, window = this, item = item, button = button };
        button.Click += row.OnOpenClick;
        button.Loaded += row.OnLoaded;
        button.IsVisibleChanged += row.OnIsVisibleChanged;
        // The row subscribes to the window's Activated event on each Loaded and unsubscribes on
        // the matching Unloaded, so a row removed from the panel stops receiving window events.
        button.Loaded += (_, _) => Activated += row.OnWindowEvent;
        button.Unloaded += (_, _) => Activated -= row.OnWindowEvent;
        return button;
    }

    // Opens the direct conversation with a member a moderator is welcoming; a member who
    // is not yet a friend gets their profile opened so a friend request can be sent.
    private async Task OpenMemberWelcomeConversation(AdminUser member)
    {
        // Needs a client, account and local store; when any is missing the method returns without
        // doing anything.
        if (api is not { } client || account is not { } owner || local is not { } store) return;
        var scope = new MemberWelcomeScope { window = this, owner = owner, client = client, store = store, member = member };
        try
        {
            // The friends list is re-fetched first, so a friendship accepted since the last
            // refresh is seen.
            var roster = await client.Get<List<Friend>>("api/friends");
            if (!scope.IsCurrent()) return;
            ApplyFriendRoster(roster);
            // A member who is not a friend gets their profile opened and a status hint instead of
            // a conversation.
            if (!System.Linq.Enumerable.Any(friends, scope.IsMemberFriend))
            {
                OpenUserProfile(member.UserId);
                adminStatus.Text = member.DisplayName + " is not on your friends list yet. Send a friend request from their profile to start a welcome conversation.";
                return;
            }
            AppView.SelectedItem = ConversationTab;
            // The conversation list is filtered to this member's friend key (their id in "N"
            // format) and refreshed before the tile is looked up.
            ShowConversationListFor("friend:" + member.UserId.ToString("N"));
            RefreshFriends(true);
            var tile = System.Linq.Enumerable.FirstOrDefault(friendTiles, scope.IsMemberTile);
            if (tile is null) { adminStatus.Text = "The conversation with this member is not available right now."; return; }
            FriendsList.SelectedItem = tile;
            FriendsList.ScrollIntoView(tile);
        }
        catch (Exception exception) { if (scope.IsCurrent()) adminStatus.Text = Friendly(exception); }
    }

    // Brings the conversation a mention or reply notification points at on screen.
    private async Task<bool> OpenConversationNotification(string scope, Guid contextId)
    {
        if (api is not { } client || account is not { } owner) return false;
        // The session counts as unchanged only while the same client instance is installed and the
        // account has the same user id.
        bool Current() => ReferenceEquals(api, client) && account?.UserId == owner.UserId;
        // The 20-second deadline applies only to the room lookup request.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            if (scope == "room")
            {
                var room = await client.Get<RoomSummary>($"api/profiles/rooms/{contextId}", deadline.Token);
                if (!Current()) return false;
                await OpenRoom(room);
                // OpenRoom is awaited, so the session is checked again and the result reports
                // whether it is still the same.
                return Current();
            }
            // Every scope other than "room" is treated as a direct conversation, with contextId
            // taken as the friend's user id.
            AppView.SelectedItem = ConversationTab;
            ShowConversationListFor("friend:" + contextId.ToString("N"));
            RefreshFriends(true);
            var tile = System.Linq.Enumerable.FirstOrDefault(friendTiles, value => value.UserId == contextId);
            // No tile after the refresh means the friend is no longer listed, so false is returned
            // and the caller skips marking the notification read.
            if (tile is null) { Status("This conversation is no longer available."); return false; }
            FriendsList.SelectedItem = tile;
            FriendsList.ScrollIntoView(tile);
            return true;
        }
        catch (Exception exception)
        {
            if (Current()) Status("This conversation could not open. " + Friendly(exception));
            return false;
        }
    }

    // Suggests people to @mention while typing to the friend whose draft is shown; replaced for each friend.
    private void AttachDirectMentionComposer()
    {
        // Resetting first means that when a precondition fails, the old friend's composer is gone
        // and none replaces it.
        ResetDirectMentionComposer();
        if (api is not { } client || local is not { } store || draftFriend is not Guid friend) return;
        // The lookup keeps a nullable owner, so a composer attached while signed out only accepts
        // a signed-out state later.
        directMentionComposer = new MentionComposer(PokeMessage, new DraftMentionLookup { window = this, client = client, store = store, owner = account?.UserId, friend = friend }.FindCandidates);
    }

    private sealed partial class ReportedMessageRow
    {
        /// <summary>
        /// Disables the remove button and tags the caption, so a removed message can't be removed
        /// again from this row.
        /// </summary>
        internal void MarkRemoved()
        {
            @remove.IsEnabled = false;
            @remove.Content = "Message Removed";
            caption.Text += " · Removed";
        }

        internal async void ShowAttachment(object sender, RoutedEventArgs e)
        {
            if (!investigation.IsCurrent())
            {
                return;
            }
            // The report row's message fields are passed as an AdminMessage, with Guid.Empty, two
            // empty strings and a null date in the positions the row does not provide, and true
            // before the attachment.
            await investigation.window.ShowAdminAttachmentViewer(new AdminMessage(message.Id, message.SenderId, Guid.Empty, message.Username, message.DisplayName, "", "", message.At, message.Revision, message.Versions, message.Deleted, default(DateTime?), true, message.Attachment));
        }
    }

    private sealed class ReportedImageLink
    {
        public Guid attachment;

        public ReportedMessageRow row;

        internal async void ShowImage(object sender, RoutedEventArgs e)
        {
            if (!row.investigation.IsCurrent())
            {
                return;
            }
            // The report id is passed as the conversation only for reports whose source kind is
            // "personal-post"; for every other kind it is null.
            Guid? conversation = row.page.Report.SourceKind == "personal-post" ? row.investigation.reportId : null;
            await row.investigation.window.ShowReportedRoomImage(attachment, row.investigation.owner, row.investigation.client, conversation, row.investigation.reportId);
        }
    }

    private sealed class InvestigationResponseComposer
    {
        /// <summary>
        /// Drafts are keyed by the friend/report pair, so a draft survives rebuilding the composer
        /// for the same investigation.
        /// </summary>
        public (Guid Friend, Guid Report) draftKey;

        public TextBox message;

        public ComboBox recipients;

        public bool sending;

        public bool uncertain;

        public Guid responseId;

        public Button revise;

        public Button send;

        public TextBlock feedback;

        public InvestigationConversationPage page;

        public MainWindow.InvestigationWorkspace investigation;

        internal void SaveDraft()
        {
            // Saves the text and the chosen recipient tag; with no tagged selection the recipient
            // defaults to "Reporter".
            investigation.window.investigationResponseDrafts[draftKey] = (message.Text, (recipients.SelectedItem as ComboBoxItem)?.Tag as string ?? "Reporter");
        }

        internal void MessageChanged(object sender, TextChangedEventArgs e)
        {
            SaveDraft();
        }

        internal void RecipientChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveDraft();
        }

        internal void Revise(object sender, RoutedEventArgs e)
        {
            // The non-short-circuit | evaluates both operands, and the call proceeds only while
            // the session is current and no send is running.
            if (!investigation.IsCurrent() | sending)
            {
                return;
            }
            uncertain = false;
            // A fresh response id tells the server this is a new response rather than a retry of
            // the uncertain one.
            responseId = Guid.NewGuid();
            message.IsReadOnly = false;
            recipients.IsEnabled = true;
            revise.Visibility = Visibility.Collapsed;
            send.Content = "Send Response";
            feedback.Text = "The earlier response may already have arrived. This will send a separate response.";
        }

        /// <summary>
        /// Sends the trimmed response under responseId. After a failure the same id, text and
        /// recipient are kept locked, so a retry repeats the same submission.
        /// </summary>
        internal async void Send(object sender, RoutedEventArgs e)
        {
            if (!investigation.IsCurrent() | sending)
            {
                return;
            }
            string text = message.Text.Trim();
            if (text.Length == 0)
            {
                feedback.Text = "Enter a response first.";
                message.Focus();
                return;
            }
            string recipient = (recipients.SelectedItem as ComboBoxItem)?.Tag as string ?? "Reporter";
            sending = true;
            // The window-wide in-flight counter goes up before the request and always comes back
            // down in finally, even on an early return or an exception.
            investigation.window.investigationWritesInFlight = investigation.window.investigationWritesInFlight + 1;
            send.IsEnabled = false;
            // Text and recipient are locked during the request so the posted values cannot drift
            // from what the form shows.
            message.IsReadOnly = true;
            recipients.IsEnabled = false;
            try
            {
                await investigation.client.Post($"api/admin/reports/{investigation.reportId}/contact", new InvestigationContactSubmission(responseId, recipient, text));
                if (!investigation.IsCurrent())
                {
                    return;
                }
                feedback.Text = "Response sent to " + ((recipient == "Reporter") ? MainWindow.Person(page.Reporter) : MainWindow.Person(page.Reported)) + ".";
                uncertain = false;
                // Clearing the box fires MessageChanged, which saves an empty draft, so the draft
                // entry is removed only after the Clear.
                message.Clear();
                investigation.window.investigationResponseDrafts.Remove(draftKey);
                // A new id after a confirmed send keeps the next response from reusing the
                // delivered one's id.
                responseId = Guid.NewGuid();
                revise.Visibility = Visibility.Collapsed;
                send.Content = "Send Response";
            }
            catch (Exception ex)
            {
                if (investigation.IsCurrent())
                {
                    // An exception does not prove the response failed, so the composer is put in
                    // the uncertain state with the revise option shown.
                    uncertain = true;
                    feedback.Text = "Delivery could not be confirmed. Retry sends this same response. " + MainWindow.Friendly(ex);
                    send.Content = "Retry Response";
                    revise.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                investigation.window.investigationWritesInFlight = investigation.window.investigationWritesInFlight - 1;
                sending = false;
                if (investigation.IsCurrent())
                {
                    send.IsEnabled = true;
                    // While uncertain, the message stays read-only and the recipient stays locked,
                    // so Retry resends exactly the same response; Revise unlocks both.
                    message.IsReadOnly = uncertain;
                    recipients.IsEnabled = !uncertain;
                }
            }
        }
    }

    private sealed class MemberWelcomeCard
    {
        public Button dismiss;

        public Button done;

        public TextBlock status;

        public Button open;

        public MainWindow window;

        public AdminUser member;

        internal void ShowState(string state)
        {
            // Both action buttons show only for "Pending"; any state other than "Welcomed" or
            // "Pending" shows the dismissed text.
            dismiss.Visibility = done.Visibility = (state == "Pending") ? Visibility.Visible : Visibility.Collapsed;
            status.Text = (state == "Pending") ? "Welcome this new member — they have not been marked as welcomed." : ((state == "Welcomed") ? "Welcomed" : "Welcome Reminder Dismissed");
        }

        internal async void OpenConversation(object sender, RoutedEventArgs e)
        {
            // The open button stays disabled for the whole open attempt, so repeated clicks can't
            // start overlapping opens.
            open.IsEnabled = false;
            try
            {
                await window.OpenMemberWelcomeConversation(member);
            }
            finally
            {
                open.IsEnabled = true;
            }
        }

        /// <summary>
        /// Posts the new welcome state for the member and updates the card only if the same account
        /// and client are still in place afterwards.
        /// </summary>
        internal async Task ChangeWelcome(string state)
        {
            Account owner = window.account;
            ApiClient client = window.api;
            // Returns without posting unless the account passes IsFeatureRequestOwner and a client
            // exists.
            if (!MainWindow.IsFeatureRequestOwner(owner) || client == null)
            {
                return;
            }
            done.IsEnabled = dismiss.IsEnabled = false;
            try
            {
                await client.Post($"api/admin/users/{member.UserId}/welcome", new MemberWelcomeChange(state));
                if (window.account?.UserId != owner.UserId || window.api != client)
                {
                    return;
                }
                ShowState(state);
                window.adminStatus.Text = (state == "Welcomed") ? "Member marked as welcomed." : "Welcome reminder dismissed.";
            }
            catch (Exception exception)
            {
                if (window.account?.UserId == owner.UserId && window.api == client)
                {
                    window.adminStatus.Text = MainWindow.Friendly(exception);
                }
            }
            finally
            {
                // The buttons are re-enabled whatever the outcome, including after a session
                // change.
                done.IsEnabled = dismiss.IsEnabled = true;
            }
        }

        internal async void MarkWelcomed(object sender, RoutedEventArgs e)
        {
            await ChangeWelcome("Welcomed");
        }

        internal async void DismissWelcome(object sender, RoutedEventArgs e)
        {
            await ChangeWelcome("Dismissed");
        }
    }

    private sealed class MemberWelcomeScope
    {
        public MainWindow window;

        public Account owner;

        public ApiClient client;

        public LocalStore store;

        public AdminUser member;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            // A null account gives a null user id and so fails the check. Client and store are
            // compared by reference.
            return userId.GetValueOrDefault() == owner.UserId & userId.HasValue && window.api == client && window.local == store;
        }

        internal bool IsMemberFriend(Friend f)
        {
            return f.UserId == member.UserId;
        }

        internal bool IsMemberTile(FriendTile f)
        {
            return f.UserId == member.UserId;
        }
    }

    private sealed class MentionPageLoader
    {
        public ApiClient client;

        public CancellationToken token;

        public Func<bool> current;

        public MainWindow window;

        /// <summary>
        /// Fetches the page of mentions older than the given sequence (0 for the newest) and
        /// reconciles it with the shared cache.
        /// </summary>
        internal async Task<ConversationAttentionPage> LoadPage(long before)
        {
            ConversationAttentionPage page = await client.Get<ConversationAttentionPage>($"api/mention-notifications?before={before}", token);
            // On a stale session the page is returned without touching the cache, which may
            // already belong to another account.
            if (!current())
            {
                return page;
            }
            HashSet<Guid> ids = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(page.Items, (ConversationAttentionNotification x) => x.Attention.Id));
            // Selects cached rows inside this page's range: below before (any row when before is
            // 0) and, when an older page exists, at or above page.Next. For example, with before
            // 100 and Next 80, sequences 80 to 99 are checked and 70 is left alone.
            foreach ((ConversationAttentionNotification Notification, DateTime CachedAtUtc) item in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(window.mentionNotificationCache.Values, x => (before == 0L || x.Item1.Attention.Sequence < before) && (!page.HasMore || x.Item1.Attention.Sequence >= page.Next))))
            {
                // A cached row in that range that the server no longer returns is removed.
                if (!ids.Contains(item.Notification.Attention.Id))
                {
                    window.mentionNotificationCache.Remove(item.Notification.Attention.Id);
                }
            }
            foreach (ConversationAttentionNotification notification in page.Items)
            {
                // Fetched rows replace their cached entries, so read state and revisions from the
                // server take effect.
                window.mentionNotificationCache[notification.Attention.Id] = (notification, DateTime.UtcNow);
            }
            return page;
        }
    }

    /// <summary>The session a notification was opened in: its client, account and local store.</summary>
    private struct NotificationSession
    {
        public ApiClient client;

        public Account owner;

        public LocalStore store;
    }

    private sealed class MentionNotificationItem
    {
        public Func<bool> current;

        public MainWindow window;

        public MessageAttention attention;

        /// <summary>
        /// Opens the conversation first and marks the notification read only if that worked and the
        /// same session is still signed in.
        /// </summary>
        internal async void Open(object sender, RoutedEventArgs e)
        {
            if (!current())
            {
                return;
            }
            // The session is captured before any await, and the handler does nothing if a client,
            // account or store is missing.
            MainWindow.NotificationSession session = default;
            session.client = window.api;
            if (session.client == null)
            {
                return;
            }
            session.owner = window.account;
            if (session.owner == null)
            {
                return;
            }
            session.store = window.local;
            if (session.store == null)
            {
                return;
            }
            if (!await window.OpenConversationNotification(attention.Scope, attention.ContextId))
            {
                return;
            }
            if (!IsCurrent(ref session))
            {
                return;
            }
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8.0));
            try
            {
                // The read request carries the attention's id and revision and has its own
                // 8-second timeout.
                await session.client.Post("api/mention-notifications/read", new ConversationAttentionRead(attention.Id, attention.Revision), timeout.Token);
                if (IsCurrent(ref session))
                {
                    // The notification lists are refreshed only after a successful read and only
                    // for the same session.
                    await window.RefreshPostNotifications(false);
                }
            }
            catch (Exception exception)
            {
                if (IsCurrent(ref session))
                {
                    window.Status("Could not mark this notification read. " + MainWindow.Friendly(exception));
                }
            }
        }

        internal bool IsCurrent(ref MainWindow.NotificationSession session)
        {
            if (window.api == session.client)
            {
                Guid? userId = window.account?.UserId;
                // Matches only when the account exists and has the captured user id. Client and
                // store must also be the same instances.
                if (userId.GetValueOrDefault() == session.owner.UserId & userId.HasValue)
                {
                    return window.local == session.store;
                }
            }
            return false;
        }
    }

    private sealed class DraftMentionLookup
    {
        public MainWindow window;

        public ApiClient client;

        public LocalStore store;

        public Guid? owner;

        public Guid friend;

        internal bool IsCurrent()
        {
            if (window.api == client && window.local == store)
            {
                Account account = window.account;
                // A null owner matches only while signed out. Otherwise the account must exist
                // with the same user id.
                bool sameOwner = account == null ? !owner.HasValue : owner.HasValue && account.UserId == owner.GetValueOrDefault();
                if (sameOwner)
                {
                    Guid? draftFriend = window.draftFriend;
                    // The draft friend and the selected list item must both still be this friend,
                    // so results for a previous chat are discarded.
                    if (draftFriend.HasValue && draftFriend.GetValueOrDefault() == friend && window.FriendsList.SelectedItem is Friend selected)
                    {
                        return selected.UserId == friend;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list instead of results when the session or selected friend changed
        /// before or during the request.
        /// </summary>
        internal async Task<IReadOnlyList<MentionCandidate>> FindCandidates(string prefix, CancellationToken cancellation)
        {
            if (!IsCurrent())
            {
                return Array.Empty<MentionCandidate>();
            }
            // The prefix is URL-escaped, so characters such as & or spaces can't break the query
            // string.
            List<MentionCandidate> candidates = await client.Get<List<MentionCandidate>>($"api/conversations/direct/{friend}/mentions?prefix={Uri.EscapeDataString(prefix)}", cancellation);
            if (!IsCurrent())
            {
                return Array.Empty<MentionCandidate>();
            }
            return candidates;
        }
    }

    private sealed class MessageImagePicker
    {
        public MainWindow window;

        public Account owner;

        public LocalStore store;

        public ApiClient client;

        public Guid friend;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            Guid? userId2 = owner?.UserId;
            // Two null user ids compare equal here, so a null owner matches a signed-out window.
            // The selected friend must also be this friend.
            if (userId.GetValueOrDefault() == userId2.GetValueOrDefault() & userId.HasValue == userId2.HasValue && window.local == store && window.api == client && window.FriendsList.SelectedItem is Friend selected)
            {
                return selected.UserId == friend;
            }
            return false;
        }

        internal Task ChooseFromLibrary()
        {
            // IsCurrent is handed over as a callback, so the library flow can re-check the session
            // after its own waits.
            return window.ChooseMessageLibrary(friend, IsCurrent);
        }

        internal async Task ChooseFromPc()
        {
            // Checked once before opening the picker. Nothing here re-checks after the picker
            // returns.
            if (!IsCurrent())
            {
                return;
            }
            await window.ChooseMessageImagesFromPc();
        }
    }

    private sealed class AttachmentStagingCheck
    {
        public MainWindow window;

        public Account owner;

        public LocalStore store;

        public ApiClient client;

        public Guid friend;

        public long generation;

        internal bool IsCurrent()
        {
            Guid? userId = window.account?.UserId;
            Guid? userId2 = owner?.UserId;
            if (userId.GetValueOrDefault() == userId2.GetValueOrDefault() & userId.HasValue == userId2.HasValue && window.local == store && window.api == client)
            {
                if (window.FriendsList.SelectedItem is Friend selected && selected.UserId == friend)
                {
                    // The staging generation must still equal the captured one, so any change to
                    // this friend's staged attachments after the check was created makes it fail.
                    return window.AttachmentStagingGeneration(owner.UserId, friend) == generation;
                }
            }
            return false;
        }
    }
}
