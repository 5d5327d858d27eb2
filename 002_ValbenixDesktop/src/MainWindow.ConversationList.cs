using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using IDataObject = System.Windows.IDataObject;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private async Task OpenConversationRoom(RoomConversationTile tile)
    {
        try { await OpenRoom(tile.Room, false); }
        catch (Exception x) { Status(Friendly(x)); }
    }
    private void ActivateSelectedRoom(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (updatingFriends || e.OriginalSource is not DependencyObject source) return;
        // A clicked button inside the row keeps its normal command-only behavior.
        for (var parent = source; parent is not null && parent != FriendsList;
            parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
            if (parent is System.Windows.Controls.Primitives.ButtonBase)
                return;
        var row = ItemsControl.ContainerFromElement(FriendsList, source) as ListBoxItem;
        if (row is null) return;
        var key = ConversationKey(FriendsList.ItemContainerGenerator.ItemFromContainer(row));
        if (key is null) return;
        var tile = conversationTiles.FirstOrDefault(t => ConversationKey(t) == key);
        if (tile is null) return;
        var changedSelection = ConversationKey(FriendsList.SelectedItem) != key;
        if (changedSelection) FriendsList.SelectedItem = tile;
        if (ConversationKey(FriendsList.SelectedItem) != key) return;
        if (activeConversationKey != key
            || (tile is Friend directFriend
                && displayedConversationFriendId != directFriend.UserId
                && !(directChatOwner is null && directChatWindows.ContainsKey(directFriend.UserId))))
        {
            var was = activatingConversation;
            activatingConversation = true;
            try { ActivateSelectedConversation(); } finally { activatingConversation = was; }
        }
        else if (!changedSelection && tile is RoomConversationTile roomTile)
            _ = OpenConversationRoom(roomTile);
    }
    private void NewConversation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        var menu = new ContextMenu();
        void Add(string text, Action action) { var i = new MenuItem { Header = text }; i.Click += (_, _) => action(); menu.Items.Add(i); }
        Add("Create Group", () => ShowGroupComposer(null));
        Add("Discover Groups", ShowOpenGroups);
        Add("Group Invitations", ShowRoomInvitations);
        menu.PlacementTarget = b; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        b.ContextMenu = menu; menu.IsOpen = true;
    }
    /// The roster's archive view: current chats, archived chats, or the read-only history of chats the user left.
    private void ConversationArchiveView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (conversationArchiveView?.SelectedIndex == 2) { _ = ShowRetainedRoomList(); return; }
        showingArchivedChats = conversationArchiveView?.SelectedIndex == 1;
        if (retainedHistoryView is not null) ActivateSelectedConversation();
        RefreshFriends(true);
    }
    /// Pronouns are optional presentation metadata. A bounded lookup owns its own
    /// cancellation so rapid friend changes cannot pile up requests or let one
    /// profile's label attach to another conversation.
    private void RefreshConversationPronouns(Friend? selected)
    {
        var client = api; var viewer = account?.UserId;
        if (conversationPronounsFriend != selected?.UserId || conversationPronounsViewer != viewer
            || conversationPronounsClient != client)
        {
            conversationPronounsRequest?.Cancel();
            conversationPronounsRequest = null;
            conversationPronouns = "";
            nextConversationPronounsCheck = DateTime.MinValue;
            conversationPronounsFriend = selected?.UserId;
            conversationPronounsViewer = viewer;
            conversationPronounsClient = client;
        }
        ConversationTitle.Text = selected is null ? "Choose a friend"
            : selected.DisplayName + (conversationPronouns.Length == 0 ? "" : " · " + conversationPronouns);
        if (selected is null || client is null || viewer is null || conversationPronounsRequest is not null
            || DateTime.UtcNow < nextConversationPronounsCheck) return;
        _ = LoadConversationPronouns(selected, viewer.Value, client);
    }
    private async Task LoadConversationPronouns(Friend friend, Guid viewer, ApiClient client)
    {
        bool Current() => account?.UserId == viewer && api == client
            && conversationPronounsFriend == friend.UserId && conversationPronounsViewer == viewer;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            conversationPronounsRequest = cancellation;
            var profile = await client.Get<UserProfile>($"api/profiles/{friend.UserId}", cancellation.Token);
            if (!Current())
                return;
            conversationPronouns = profile.VisibleSections?.About == true ? profile.Pronouns.Trim() : "";
            ConversationTitle.Text = friend.DisplayName + (conversationPronouns.Length == 0 ? "" : " · " + conversationPronouns);
        }
        catch (Exception)
        {
            if (Current())
            {
                conversationPronouns = ""; ConversationTitle.Text = friend.DisplayName;
            }
        }
        finally
        {
            if (ReferenceEquals(conversationPronounsRequest, cancellation))
            {
                conversationPronounsRequest = null;
                nextConversationPronounsCheck = DateTime.UtcNow.AddSeconds(5);
            }
        }
    }
    /// The roster key of a conversation row: a friend or a group/public chat.
    private static string? ConversationKey(object? item) => item switch
    {
        Friend friend => "friend:" + friend.UserId.ToString("N"),
        RoomConversationTile room => "room:" + room.Room.Id.ToString("N"),
        _ => null
    };
    private bool ConversationPinned(string key) => local?.Data.PinnedConversations.Contains(key) == true;
    private bool ConversationMarkedUnread(string key) => local?.Data.ManuallyUnreadConversations.Contains(key) == true;
    /// A friend who arrived after the roster baseline and with whom no message has been exchanged yet.
    private bool IsNewFriend(Guid friend) => local is { } store
        && store.Data.FriendFirstAppearedAtUtc.ContainsKey(friend) && !store.Data.WelcomedFriends.Contains(friend);
    /// Once a message has been exchanged with a new friend, the friend stops being shown as new.
    private void RememberWelcomedFriends()
    {
        if (local is null || account is null) return;
        var changed = false;
        foreach (var e in local.Data.History)
        {
            var friend = e.From == account.UserId ? e.To : e.From;
            if (local.Data.FriendFirstAppearedAtUtc.ContainsKey(friend) && local.Data.WelcomedFriends.Add(friend)) changed = true;
        }
        if (changed) local.Save();
    }
    /// A friend pinned by default (per the host's pin revision) is pinned once for each new revision,
    /// unless the user has unpinned that conversation.
    private void ApplyDefaultConversationPins()
    {
        if (local is null) return;
        var changed = false;
        foreach (var friend in friends.Where(f => f.DefaultPinRevision > 0))
        {
            var key = ConversationKey(friend)!;
            if (local.Data.AppliedDefaultPinRevisions.GetValueOrDefault(key) >= friend.DefaultPinRevision) continue;
            local.Data.AppliedDefaultPinRevisions[key] = friend.DefaultPinRevision;
            if (!local.Data.UnpinnedDefaultConversations.Contains(key)) local.Data.PinnedConversations.Add(key);
            changed = true;
        }
        if (changed) local.Save();
    }
    /// Opening a conversation clears its "marked unread on this device" mark.
    private void RememberConversationOpening(string? previous, string? opened)
    {
        if (local is null || opened is null || opened == previous) return;
        if (!local.Data.ManuallyUnreadConversations.Remove(opened)) return;
        local.Save();
        friendListSignature = "";
        // The list is redrawn once the conversation has been activated.
        Dispatcher.BeginInvoke(() => RefreshFriends(true));
    }
    /// Friends and joined group chats share one list: pinned first, then by latest activity. Rows are
    /// updated in place and the selection is kept by conversation key.
    private void RenderConversationRoster(string? previousSelection)
    {
        if (account is null || local is null) return;
        var selection = previousSelection ?? ConversationKey(FriendsList.SelectedItem);
        if (conversationRosterOwner != account.UserId) { conversationTiles.Clear(); conversationRosterOwner = account.UserId; }
        var rooms = conversationRooms.Select(room =>
        {
            var key = "room:" + room.Id.ToString("N");
            return new RoomConversationTile(room, ConversationPinned(key), ConversationMarkedUnread(key));
        });
        var ordered = friendTiles.Select(t => (Tile: (object)t, t.IsPinned, t.LatestActivity, t.DisplayName))
            .Concat(rooms.Select(t => (Tile: (object)t, t.IsPinned, t.LatestActivity, t.DisplayName)))
            .Where(t => local.Data.ArchivedConversations.ContainsKey(ConversationKey(t.Tile)!) == showingArchivedChats)
            .OrderByDescending(t => t.IsPinned).ThenByDescending(t => t.LatestActivity)
            .ThenBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => t.Tile).ToList();
        var keys = ordered.Select(ConversationKey).ToHashSet();
        var wasUpdating = updatingFriends;
        updatingFriends = true;
        try
        {
            for (var i = conversationTiles.Count - 1; i >= 0; i--)
                if (!keys.Contains(ConversationKey(conversationTiles[i]))) conversationTiles.RemoveAt(i);
            for (var target = 0; target < ordered.Count; target++)
            {
                var key = ConversationKey(ordered[target]);
                var current = -1;
                for (var i = 0; i < conversationTiles.Count; i++)
                    if (ConversationKey(conversationTiles[i]) == key) { current = i; break; }
                if (current < 0) { conversationTiles.Insert(target, ordered[target]); continue; }
                if (current != target) conversationTiles.Move(current, target);
                if (!ReferenceEquals(conversationTiles[target], ordered[target]) && !Equals(conversationTiles[target], ordered[target]))
                    conversationTiles[target] = ordered[target];
            }
            if (!ReferenceEquals(FriendsList.ItemsSource, conversationTiles)) FriendsList.ItemsSource = conversationTiles;
            var selected = selection is null ? null : conversationTiles.FirstOrDefault(t => ConversationKey(t) == selection);
            if (!ReferenceEquals(FriendsList.SelectedItem, selected)) FriendsList.SelectedItem = selected;
        }
        finally { updatingFriends = wasUpdating; }
        UpdateNoConversationsLabel();
        if (!activatingConversation) ReconcileConversationSelection();
    }
    private static DateTime Activity(HistoryEntry e)
    {
        var latest = e.Versions.LastOrDefault()?.At ?? e.At;
        return latest.ToUniversalTime();
    }
    private void RefreshFriends(bool force = false)
    {
        if (local is null || account is null || (friendMenuOpen && !force)) return;
        ApplyDefaultConversationPins();
        RememberWelcomedFriends();
        var previousSelection = ConversationKey(FriendsList.SelectedItem);
        var all = local.Data.History.Where(e => (PokemonEnabled || e.TradeId is null) && !e.PendingAck && !e.DeletePending).ToArray();
        var byFriend = all.GroupBy(e => e.From == account.UserId ? e.To : e.From)
                          .ToDictionary(g => g.Key, g => g.ToArray());
        var tiles = friends
            .Select(f => {
                var history = byFriend.GetValueOrDefault(f.UserId) ?? [];
                var latest = history.MaxBy(Activity);
                var preview = latest is null ? "Say hello" : CanDisplayIncoming(latest)
                    ? (latest.Text.Length == 0 ? (latest.Attachment is null ? "" : "Image") : latest.Text)
                    : ContentPlaceholder(latest);
                return new FriendTile(f, history.Count(e => e.From == f.UserId && e.Unread),
                    new[] { latest is null ? DateTime.MinValue : Activity(latest),
                            local.Data.FriendFirstAppearedAtUtc.GetValueOrDefault(f.UserId) }.Max(), preview,
                    ConversationPinned("friend:" + f.UserId.ToString("N")), IsNewFriend(f.UserId),
                    ConversationMarkedUnread("friend:" + f.UserId.ToString("N")));
            })
            .OrderByDescending(f => f.IsPinned).ThenByDescending(f => f.LatestActivity).ThenBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var signatures = tiles.ToDictionary(t => t.UserId, t => JsonSerializer.Serialize(
            new { t.Friend, t.UnreadCount, t.LatestActivity, t.Preview, t.IsPinned, t.IsNewFriend, t.IsMarkedUnread }));
        var signature = account.UserId + "/" + string.Join("|", tiles.Select(t => signatures[t.UserId]));
        if (!force && signature == friendListSignature) return;
        friendListSignature = signature;
        updatingFriends = true;
        try
        {
            var live = tiles.Select(t => t.UserId).ToHashSet();
            for (var i = friendTiles.Count - 1; i >= 0; i--)
                if (!live.Contains(friendTiles[i].UserId)) friendTiles.RemoveAt(i);
            for (var target = 0; target < tiles.Count; target++)
            {
                var tile = tiles[target];
                var old = friendTiles.FirstOrDefault(t => t.UserId == tile.UserId);
                if (old is null) { friendTiles.Insert(target, tile); continue; }
                var current = friendTiles.IndexOf(old);
                if (current != target) friendTiles.Move(current, target);
                if (friendTileSignatures.GetValueOrDefault(tile.UserId) != signatures[tile.UserId])
                {
                    // An unchanged picture should not briefly clear; if nothing is
                    // cached, the normal loader fills it.
                    if (old.Messenger?.ThumbnailPath == tile.Messenger?.ThumbnailPath) tile.Picture = old.Picture;
                    friendTiles[target] = tile;
                }
            }
            friendTileSignatures = signatures;
        }
        finally { updatingFriends = false; }
        RenderConversationRoster(previousSelection);
        var owner = account;
        foreach (var tile in friendTiles)
            if (tile.Messenger is not null && tile.Picture is null) _ = LoadFriendPicture(tile, owner);
    }
    private async Task LoadFriendPicture(FriendTile tile, Account owner)
    {
        if (!PokemonEnabled || tile.Messenger is not { } c) return;
        if (images.TryGetValue(c.ThumbnailPath, out var cached)) tile.Picture = cached;
        try { var image = await Picture(c, true); if (account == owner) tile.Picture = image; }
        catch { }
    }
    private bool ConversationIsVisible
        => IsActive && WindowState != WindowState.Minimized
        && AppView.SelectedItem == ConversationTab;

    /// Only a visible pane marks messages read; a friend shown in a detached direct
    /// window is left to that window.
    private void MarkConversationRead()
    {
        if (ConversationIsVisible && !(directChatOwner is null
            && FriendsList.SelectedItem is Friend selected
            && directChatWindows.ContainsKey(selected.UserId)))
            MarkSelectedRead();
    }
    /// A friend whose messages are not allowed is fail-closed: nothing is marked read.
    private void MarkSelectedRead()
    {
        if (local is null || FriendsList.SelectedItem is not Friend friend || !CurrentFriendAllowsMessages()) return;
        var unread = local.Data.History.Where(e => e.From == friend.UserId && e.Unread && !e.PendingAck).ToList();
        if (unread.Count == 0) return;
        foreach (var e in unread)
            e.Unread = false;
        local.Save();
        RefreshFriends();
        directChatOwner?.RefreshFriends();
    }
    private void FriendsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != FriendsList || updatingFriends) return;
        if (activeConversationKey == ConversationKey(FriendsList.SelectedItem)) return;
        activatingConversation = true;
        try { ActivateSelectedConversation(); } finally { activatingConversation = false; }
    }
    private void ReconcileConversationSelection()
    {
        if (!updatingFriends && activeConversationKey != ConversationKey(FriendsList.SelectedItem))
            ActivateSelectedConversation();
    }
    private void ActivateSelectedConversation()
    {
        RememberConversationOpening(activeConversationKey, ConversationKey(FriendsList.SelectedItem));
        activeConversationKey = ConversationKey(FriendsList.SelectedItem);
        chatNavigationGeneration++;
        conversationGeneration++;
        conversationSignature = "";
        displayedConversationFriendId = null;
        RefreshConversationPronouns(FriendsList.SelectedItem as Friend);
        ConversationTitle.Text = (FriendsList.SelectedItem as Friend)?.DisplayName
            ?? (FriendsList.SelectedItem as RoomConversationTile)?.DisplayName ?? "Choose a chat";
        ConversationList.ItemsSource = null;
        currentContentAgreement = null; CloseAttachmentViewer();
        CloseMessageLinkViews();
        RestoreFriendDraft(); RefreshConversationConsentGate();
        HideRoomWorkspace(); TradeButton.IsEnabled = true;
        PopoutDirectChatButton.IsEnabled = FriendsList.SelectedItem is Friend;
        if (FriendsList.SelectedItem is Friend selectedFriend
            && TryFocusDetachedDirectChat(selectedFriend, true)) return;
        forceConversationBottom = true;
        RefreshConversation();
        if (FriendsList.SelectedItem is Friend pokemonFriend) RefreshConversationPokemon(pokemonFriend.UserId);
        currentTrade = null; TradeStatus.Text = "Loading this friend’s trade…";
        ContentAgreementStatus.Text = "Checking your content agreement…";
        RefreshContentAgreement(); SelectMutualInterests();
        RefreshComposerReply();  // replies must not leak across friends
        RefreshSenderContentLabel();  // agreement visibility is per friend
        RefreshAttachmentComposer();  // image agreement is per friend
        if (FriendsList.SelectedItem is RoomConversationTile roomTile)
            _ = OpenConversationRoom(roomTile);
        else if (api is not null && account is not null) _ = RefreshSelectedFriendTrade();
    }
    /// Link previews opened from messages belong to the conversation they were opened in.
    private void CloseMessageLinkViews()
    {
        foreach (var close in closeLinkViews.ToArray()) close();
        closeLinkViews.Clear();
    }
    /// The content labels the next message to the selected friend will carry, when the user chose any.
    private void RefreshSenderContentLabel()
    {
        var labels = FriendsList.SelectedItem is Friend friend ? local?.Data.ContentLabelDrafts.GetValueOrDefault(friend.UserId) : null;
        SenderContentLabel.Text = labels is { Count: > 0 } ? "Labels for your next message: " + string.Join(", ", labels) : "";
        SenderContentLabel.Visibility = SenderContentLabel.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private void AppView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != AppView) return;
        chatNavigationGeneration++;
        MarkConversationRead();
        RefreshConversation();
    }
    private static ScrollViewer? FindScroll(DependencyObject parent)
    {
        if (parent is ScrollViewer s) return s;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindScroll(VisualTreeHelper.GetChild(parent, i)) is { } found) return found;
        return null;
    }
    private Task RefreshConversation()
    {
        RefreshDirectChatPopouts();
        if (directChatOwner is null && FriendsList.SelectedItem is Friend detachedFriend
            && directChatWindows.ContainsKey(detachedFriend.UserId))
            return Task.CompletedTask;
        if (ConversationList is null || local is null || account is null
            || AppView.SelectedItem != ConversationTab) return Task.CompletedTask;
        EnsureComposerAccount();
        RefreshNewFriendGreeting();
        var selected = FriendsList.SelectedItem as Friend;
        RefreshConversationPronouns(selected);
        // The friend's message setting can change while this pane is open; fail
        // closed before loading an attachment or showing text.
        if (selected != null && !CurrentFriendAllowsMessages())
        {
            RefreshConversationConsentGate();
            return Task.CompletedTask;
        }
        var history = selected is null ? [] : local.Data.History
            .Where(e => (PokemonEnabled || e.TradeId is null) && !e.PendingAck
                && !e.DeletePending && (e.From == selected.UserId || e.To == selected.UserId))
            .OrderBy(e => e.At.ToUniversalTime()).ThenBy(e => e.Id).ToArray();
        ConversationEmpty.Text = selected is null ? "Choose a friend to see your messages."
                                                  : "No messages yet. Send a hello below.";
        ConversationEmpty.Visibility = history.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var signature = $"{selected?.UserId}/" + string.Join("|", history.Select(e =>
            $"{e.Id}:{e.Revision}:{e.PendingSend}:{e.WaitingToRetry}:{e.CancelSendRequested}:{e.SendCancelled}:{e.SendBlocked}:{e.AgreementRequired}:{e.AttachmentRejected}:{(CanDisplayIncoming(e) ? e.Text : ContentPlaceholder(e))}:{e.Reply?.MessageId} :{inlineEdits.ContainsKey(e.Id)}:{CanDisplayIncoming(e)}:{CanRevealContent(e)}:{e.ContentBlocked}:{e.Attachment?.Id}:{e.Attachment?.Held}:{e.Attachment?.Blocked}:{e.ImagesHeld}:{e.ImagesBlocked}:{e.AuthorBanned}:{CanDisplayAttachment(e)}:{imageConfirmations.Contains(e.Id)}"));
        if (signature == conversationSignature && !forceConversationBottom)
        {
            RefreshConversationPokemonSidebar();
            RefreshConversationConsentGate();
            return Task.CompletedTask;
        }
        var generation = ++conversationGeneration;
        var scroll = FindScroll(ConversationList); var offset = scroll?.VerticalOffset ?? 0;
        var bottom = forceConversationBottom || scroll is null || scroll.ScrollableHeight - scroll.VerticalOffset < 32;
        forceConversationBottom = false;
        var selectedMessage = (ConversationList.SelectedItem as ConversationMessage)?.Entry.Id;
        var rows = new List<ConversationMessage>();
        foreach (var e in history)
        {
            var canDisplay = CanDisplayIncoming(e);
            rows.Add(new(e, e.From == account.UserId, null, inlineEdits.GetValueOrDefault(e.Id),
                canDisplay, CanRevealContent(e), ContentPlaceholder(e), CanDisplayReply(e), false,
                CanDisplayAttachment(e), imageConfirmations.Contains(e.Id), CanOpenAttachment(e)));
        }
        foreach (var row in rows) row.DeliveryCaption = DirectReceiptCaption(row.Entry);
        ConversationList.ItemsSource = rows;
        ConversationList.SelectedItem = rows.FirstOrDefault(r => r.Entry.Id == selectedMessage);
        conversationSignature = signature; displayedConversationFriendId = selected?.UserId;
        EnsureAttachmentViewerAllowed();
        RefreshConversationPokemonSidebar();
        RefreshConversationConsentGate();
        MarkConversationRead();
        var owner = account; var cache = local;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => {
            if (generation != conversationGeneration || account != owner || local != cache) return;
            if (bottom && rows.Count > 0) ConversationList.ScrollIntoView(rows[^1]);
            else FindScroll(ConversationList)?.ScrollToVerticalOffset(offset);
        });
        foreach (var row in rows.Where(r => r.CanDisplayAttachment)) LoadConversationAttachment(row, generation, owner, cache);
        return Task.CompletedTask;
    }
    private void ConversationEdit_Click(object sender, RoutedEventArgs e) => BeginInlineEdit(sender);
    private void ConversationDelete_Click(object sender, RoutedEventArgs e) => Delete_Click(sender, e);
    private HistoryEntry? ActionMessage(object sender)
    => ((sender as FrameworkElement)?.DataContext as ConversationMessage ?? ConversationList.SelectedItem as ConversationMessage)?.Entry;
    /// Opens the message menu of the row that holds the clicked button.
    private void MessageActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not DependencyObject source || ItemsControl.ContainerFromElement(ConversationList, source) is not ListBoxItem row) return;
        ConfigureMessageMenu(row);
        row.ContextMenu!.IsOpen = true;
        e.Handled = true;
    }
    /// Configures the menu of the row under the pointer; elsewhere the menu stays closed.
    private void ConversationContextMenuOpening(object? sender, ContextMenuEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(ConversationList, source) is ListBoxItem row)
        {
            ConfigureMessageMenu(row);
            row.ContextMenu!.IsOpen = true;
        }
        e.Handled = true;
    }
}
