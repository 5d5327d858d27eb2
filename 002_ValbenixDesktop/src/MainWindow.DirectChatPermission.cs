/*
 * Runs direct chats either inside a host window or in separate popout MainWindow instances, and
 * manages the permission and read-receipt state for those chats. The host keeps one popout per
 * friend id in directChatWindows; a window whose directChatOwner is set is a popout and forwards
 * popout requests to that owner. RefreshDirectChatPopouts pushes the host's session and content
 * settings into each popout and closes any popout whose session or friend no longer matches. On
 * close, a popout saves the local store, then FinishDetachedChatClose removes it from the host map
 * and restores the host's inline view. Async permission, request and receipt calls capture account
 * and api before awaiting and drop their results when either has changed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// In a popout, the same button means "return": it sets returnDetachedChatToMessages and closes
    /// itself so the host selects the chat again. In the host, it pops out the selected friend.
    /// </summary>
    private void PopoutDirectChat_Click(object sender, RoutedEventArgs e)
    {
        if (directChatOwner is not null)
        {
            returnDetachedChatToMessages = true;
            Close();
            return;
        }
        if (FriendsList.SelectedItem is not Friend friend) return;
        OpenDirectChatPopout(friend);
    }

    private void OpenDirectChatPopout(Friend friend)
    {
        // A popout hands the request to its owner, so only the host holds entries in
        // directChatWindows and popouts never open further popouts.
        if (directChatOwner is not null) { directChatOwner.OpenDirectChatPopout(friend); return; }
        if (api is null || local is null || account is null) return;
        // Only one window per friend id: a repeat request restores and focuses the existing popout
        // instead of creating a second one.
        if (directChatWindows.TryGetValue(friend.UserId, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        // Persist main-window edits first so the popout starts from the
        // saved draft.
        draftSaveTimer.Stop();
        local.Save();
        var popout = new MainWindow(this, friend);
        // The popout is registered before Show, so a lookup made while it is appearing already
        // finds it.
        directChatWindows.Add(friend.UserId, popout);
        // The placeholder replaces the host's conversation area only when the popped-out friend is
        // the one selected there.
        if ((FriendsList.SelectedItem as Friend)?.UserId == friend.UserId)
            ShowDetachedDirectChatPlaceholder(friend, popout);
        popout.Show();
    }

    /// <summary>
    /// Returns false in a popout, or when this friend has no popout, so the caller can show the
    /// chat inline. Otherwise it shows the placeholder and, when activate is true, restores and
    /// focuses the popout.
    /// </summary>
    private bool TryFocusDetachedDirectChat(Friend friend, bool activate = true)
    {
        if (directChatOwner is not null
            || !directChatWindows.TryGetValue(friend.UserId, out var popout)) return false;
        ShowDetachedDirectChatPlaceholder(friend, popout);
        if (activate)
        {
            if (popout.WindowState == WindowState.Minimized) popout.WindowState = WindowState.Normal;
            popout.Activate();
        }
        return true;
    }

    private void ShowDetachedDirectChatPlaceholder(Friend friend, MainWindow window)
    {
        // The host stops treating this friend as its draft target while the popout holds the chat.
        draftFriend = null;
        CloseAttachmentViewer();
        var panel = new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,MaxWidth=420};
        panel.Children.Add(new TextBlock{Text=friend.DisplayName,FontSize=24,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock{Text="This chat is open in a separate window.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,12)});
        var front=new Button{Content="Bring To Front",HorizontalAlignment=HorizontalAlignment.Left};
        front.Click += (_,_) => { if (window.WindowState==WindowState.Minimized) window.WindowState=WindowState.Normal; window.Activate(); };
        var returnToMessages=new Button{Content="Return To Messages",HorizontalAlignment=HorizontalAlignment.Left};
        // Return sets the popout's own flag before closing it, which is the same path the popout's
        // own button takes.
        returnToMessages.Click += (_,_) => { window.returnDetachedChatToMessages=true; window.Close(); };
        panel.Children.Add(front); panel.Children.Add(returnToMessages);
        // Hides the embedded conversation and shows the placeholder. HideRoomWorkspace in
        // FinishDetachedChatClose reverses this.
        ConversationWorkspace.Visibility=Visibility.Collapsed; RoomWorkspaceHost.Content=panel; RoomWorkspaceHost.Visibility=Visibility.Visible;
    }

    private void CopyDirectChatContext(MainWindow host)
    {
        account = host.account; ApplyPokemonFeatureUI(); allowedTestAccounts = host.allowedTestAccounts; currentPresenceStatus=host.currentPresenceStatus;
        pokemon = host.pokemon; chosenMessenger = host.chosenMessenger;
        // A popout must not surface a match or source that is no longer
        // active. Detect this before copying the new revision.
        var previousContentRevision=activeContentPreferences?.Revision;
        // A null revision on both sides counts as unchanged. Example: the popout has revision 3
        // and the host has 4, so this is true and the viewers, link views and image confirmations
        // are cleared. The first copy, from null to a host value, also counts as a change.
        var contentRevisionChanged=previousContentRevision!=host.activeContentPreferences?.Revision;
        activeContentPreferences=host.activeContentPreferences; contentPreferencesAccount=host.contentPreferencesAccount;
        contentPreferencesCache=host.contentPreferencesCache;
        if(contentRevisionChanged)
        {
            CloseAttachmentViewer(); CloseMessageLinkViews(); imageConfirmations.Clear();
            // The conversation signature is emptied and the generation raised, so work started
            // under the old preferences is treated as stale.
            conversationSignature=""; conversationGeneration++;
        }
        // Images are merged key by key: host entries overwrite the same keys, and entries only the
        // popout has are kept.
        foreach (var item in host.images) images[item.Key]=item.Value;
    }

    private void RefreshDirectChatPopouts()
    {
        // Only the host runs this. refreshingDirectChatWindows blocks re-entry while the loop
        // runs, for example from calls made by Close or by the popout refresh methods.
        if (directChatOwner is not null || refreshingDirectChatWindows) return;
        refreshingDirectChatWindows = true;
        try
        {
            // The loop iterates over a snapshot because closing a popout removes its entry from
            // directChatWindows during the loop.
            foreach (var (id,popout) in directChatWindows.ToArray())
            {
                // A popout is closed when the host has lost its session, or when the popout's api
                // or local is not the same instance as the host's, or its account user differs.
                // Setting closeFlushed skips the draft-saving close handler.
                if (account is null || api is null || local is null || !ReferenceEquals(popout.api,api) || !ReferenceEquals(popout.local,local)
                    || popout.account?.UserId!=account.UserId) { popout.closeFlushed=true; popout.Close(); continue; }
                var friend=friends.FirstOrDefault(candidate=>candidate.UserId==id);
                // A friend who is no longer in the host's list has their popout closed.
                if (friend is null) { popout.closeFlushed=true; popout.Close(); continue; }
                popout.CopyDirectChatContext(this);
                // The popout's list holds only this friend. updatingFriends is true only while
                // ItemsSource and SelectedItem are being set.
                popout.friends=[friend]; popout.updatingFriends=true; popout.FriendsList.ItemsSource=new[]{friend}; popout.FriendsList.SelectedItem=friend; popout.updatingFriends=false;
                popout.TradeButton.IsEnabled=true;
                popout.RefreshComposerReply(); popout.RefreshAttachmentComposer(); popout.RefreshConversation();
                // The agreement refresh for each popout is started without awaiting, runs at most
                // once every 15 seconds, and never overlaps an earlier run.
                if(DateTime.UtcNow>=popout.nextDetachedAgreementCheck && !popout.detachedAgreementChecking)
                    _=popout.RefreshDetachedAgreement();
            }
        }
        finally { refreshingDirectChatWindows = false; }
    }

    private async Task RefreshDetachedAgreement()
    {
        // Both the flag and the next-check time are set before the first await, so refresh passes
        // during the await skip the check. The 15 seconds count from the start of the check, not
        // its end.
        detachedAgreementChecking=true;
        nextDetachedAgreementCheck=DateTime.UtcNow.AddSeconds(15);
        try
        {
            await RefreshContentAgreement();
            await RefreshSelectedFriendTrade();
        }
        finally { detachedAgreementChecking=false; }
    }

    /// <summary>
    /// A cancelable close handler that runs in two passes. On the first pass it cancels the close,
    /// yields, saves, sets closeFlushed and calls Close again; the second pass returns early and
    /// the window closes. Close attempts during the save are cancelled without starting another
    /// save. With no local store, it only sets the flag and closes.
    /// </summary>
    private async void FlushDetachedChatBeforeClose(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeFlushed) return;
        e.Cancel = true;
        if (flushingClose) return;
        flushingClose = true;
        draftSaveTimer.Stop();
        try
        {
            // Let pending input settle before the current draft is saved.
            await Dispatcher.Yield();
            if (local is { } store)
                await store.SaveAsync();
            closeFlushed = true;
            Close();
        }
        catch (Exception)
        {
            // Keep the window and its unsaved text open if saving fails.
            // The close was cancelled up front because this async handler
            // cannot delay it.
            Status("Your draft could not be saved yet. This chat stayed open; please try closing it again.");
        }
        finally { flushingClose = false; }
    }

    /// <summary>
    /// Cleanup run by a closing popout against its host. The popout first tears down its own views
    /// and session, then leaves the host map, and only then updates the host's UI.
    /// </summary>
    private void FinishDetachedChatClose(MainWindow host, Guid friendId)
    {
        draftSaveTimer.Stop();
        CloseTrades(); CloseAttachmentViewer(); CloseMessageLinkViews(); ResetProfilesUI(); ResetInterestsUI(); ResetContentAgreement(); conversationPokemonPicker?.Close();
        // Clearing the account/API references keeps a delayed popout call
        // from using the host's session.
        account = null; api = null; local = null;
        // Any task captured by this popout now reports stale work.
        conversationGeneration++;
        draftFriend = null;
        // Clear the host lookup before the host's selection changes below.
        host.directChatWindows.Remove(friendId);
        // While the host closes every popout, or after it has signed out, its UI is left
        // untouched.
        if (host.directChatOwnerClosing || host.account is null) return;
        // Only bring the host forward when this popout asked to return to
        // the embedded messages view.
        if (returnDetachedChatToMessages)
        {
            host.AppView.SelectedItem = host.ConversationTab;
            // If the friend is no longer in the host's list, FirstOrDefault gives null and the
            // selection is cleared.
            host.FriendsList.SelectedItem = host.FriendsList.Items.OfType<Friend>()
                .FirstOrDefault(friend => friend.UserId == friendId);
            if (host.WindowState == WindowState.Minimized) host.WindowState = WindowState.Normal;
            host.Activate();
        }
        // This runs whether or not a return was asked for: if the host still shows this friend,
        // the placeholder gives way to the inline chat. The saved draft is restored, and
        // currentContentAgreement is cleared so it is fetched again.
        if (host.FriendsList.SelectedItem is Friend selected && selected.UserId == friendId)
        {
            host.HideRoomWorkspace(); host.RestoreFriendDraft(); host.RefreshComposerReply(); host.RefreshSenderContentLabel(); host.RefreshAttachmentComposer(); host.currentContentAgreement=null; host.RefreshContentAgreement(); host.RefreshConversation();
        }
        // History is refreshed in every case that gets this far.
        host.RefreshHistory();
    }

    private void CloseDirectChatPopouts()
    {
        // While this flag is set, each popout's FinishDetachedChatClose skips all host UI updates.
        // closeFlushed skips the draft save for each popout.
        directChatOwnerClosing = true;
        foreach (var popout in directChatWindows.Values.ToArray()) { popout.closeFlushed=true; popout.Close(); }
        // Clear removes any entries still left after the closes.
        directChatWindows.Clear();
        directChatOwnerClosing = false;
    }

    private async Task RefreshDirectConversationRequests()
    {
        var owner = account;
        var client = api;
        // Only the host polls for requests, and directRequestsLoading keeps polls from
        // overlapping.
        if (owner is null || client is null || directChatOwner is not null || directRequestsLoading) return;
        // Poll the same account at most every five seconds.
        if (directRequestsOwner == owner.UserId && DateTime.UtcNow < nextDirectRequestsPoll) return;
        directRequestsOwner = owner.UserId;
        nextDirectRequestsPoll = DateTime.UtcNow.AddSeconds(5);
        directRequestsLoading = true;
        try
        {
            var items = await client.Get<List<DirectConversationRequest>>("api/direct-conversation-requests");
            // The response is dropped if the signed-in account or the client changed during the
            // request.
            if (account?.UserId != owner.UserId || api != client) return;
            // The inbox panel is created once, lazily, and inserted at the top of the
            // friend-requests container, but only when that container is a StackPanel.
            if (directRequestInbox is null && IncomingFriendRequests.Parent is StackPanel parent)
            {
                directRequestInbox = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
                parent.Children.Insert(0, directRequestInbox);
            }
            if (directRequestInbox is null) return;
            directRequestInbox.Children.Clear();
            // Only pending requests addressed to this user are listed; requests this user sent are
            // not shown here.
            var incoming = items.Where(item => item.RecipientId == owner.UserId && item.State == "pending").ToList();
            incomingDirectRequestCount = incoming.Count;
            UpdateFriendRequestTabBadge(incomingFriendRequestCount);
            if (incoming.Count > 0) directRequestInbox.Children.Add(AdminText("Requests To Start Chatting", true));
            foreach (var request in incoming)
            {
                var row = new StackPanel { Margin = new Thickness(0, 5, 0, 5) };
                row.Children.Add(AdminText($"{request.SenderName} asks if they may start talking to you.", false));
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                var buttons = new[]
                {
                    (Route:"decline",Label:"Decline"), (Route:"accept",Label:"Accept Chat")
                };
                foreach (var action in buttons)
                {
                    // A request that is already being changed gets disabled buttons, so the
                    // rebuilt inbox keeps showing that it is in progress.
                    var button = new Button { Content = action.Label, IsEnabled = !directRequestsChanging.Contains(request.RequestId) };
                    button.Click += async (_, _) =>
                    {
                        // The set check lets only one change per request run at a time, across
                        // both of its buttons.
                        if (account?.UserId != owner.UserId || api != client
                            || !directRequestsChanging.Add(request.RequestId)) return;
                        button.IsEnabled = false;
                        try
                        {
                            await client.Post<DirectConversationPermission>(
                                $"api/direct-conversation-requests/{request.RequestId}/{action.Route}",
                                new DirectConversationRevision(request.Revision));
                            if (account?.UserId == owner.UserId && api == client)
                            {
                                Status("Chat permission updated. No saved draft was sent.");
                                await RefreshDirectConversationPermission();
                            }
                        }
                        catch (Exception ex) { if (account?.UserId == owner.UserId && api == client) Status(Friendly(ex)); }
                        finally
                        {
                            // In every outcome, the request id is released, and for the same
                            // session the inbox is polled again at once and rebuilt, which enables
                            // the buttons again.
                            directRequestsChanging.Remove(request.RequestId);
                            if (account?.UserId == owner.UserId && api == client)
                            { nextDirectRequestsPoll = default; await RefreshDirectConversationRequests(); }
                        }
                    };
                    actions.Children.Add(button);
                }
                row.Children.Add(actions);
                directRequestInbox.Children.Add(row);
            }
        }
        catch { }
        finally { directRequestsLoading = false; }
    }

    private bool DirectConversationAllowsMessages(Guid friend)
    {
        // A stored permission counts only if it was fetched for the current account. It must also
        // allow sending and belong to this friend; otherwise the answer is false.
        var permission = directPermissionOwner == account?.UserId
            ? directConversationPermission
            : null;
        return permission is not null && permission.CanSend && permission.FriendUserId == friend;
    }

    private void ResetDirectConversationPermission()
    {
        // Raising the generation makes any permission fetch still pending discard its answer.
        directPermissionGeneration++;
        directConversationPermission = null;
        directPermissionOwner = null;
        directPermissionChanging = false;
        directPermissionError = "";
    }

    private async Task RefreshDirectConversationPermission()
    {
        var owner=account;
        var client=api;
        if (owner is null || client is null || FriendsList.SelectedItem is not Friend selected)
        {
            ResetDirectConversationPermission();
            RefreshConversationConsentGate();
            return;
        }
        // No refresh runs while a change is posting, so the change's result is not overwritten.
        if (directPermissionChanging) return;
        // Each call takes a new generation, and only the latest call's answer is applied. Example:
        // call A gets 5 and call B gets 6; when A's answer arrives later, 5 does not equal 6, so
        // it is dropped.
        var generation=++directPermissionGeneration;
        // A cached permission for the same account and friend stays visible while it is fetched
        // again; it is cleared only when the account or the friend changed.
        if (directPermissionOwner != owner.UserId || directConversationPermission?.FriendUserId != selected.UserId)
        {
            directConversationPermission = null;
            directPermissionOwner = owner.UserId;
            directPermissionError = "";
            // Leave the gate unresolved until this request answers for the
            // current account and the selected chat.
            RefreshConversationConsentGate();
        }
        try
        {
            var permission = await client.Get<DirectConversationPermission>(
                $"api/direct-conversations/{selected.UserId}/permission");
            if (account?.UserId != owner.UserId || api != client
                || (FriendsList.SelectedItem as Friend)?.UserId != selected.UserId
                || generation != directPermissionGeneration) return;
            directConversationPermission = permission; directPermissionError = "";
        }
        catch (Exception ex)
        {
            if (account?.UserId != owner.UserId || api != client
                || (FriendsList.SelectedItem as Friend)?.UserId != selected.UserId
                || generation != directPermissionGeneration) return;
            directConversationPermission = null;
            directPermissionError = Friendly(ex);
        }
        // The gate is refreshed after both success and failure, but not when a stale answer
        // returned early.
        RefreshConversationConsentGate();
    }

    // Accepts, declines, cancels, revokes or asks through the permission route shown on the button; no draft is sent.
    private async Task ChangeDirectConversationPermission(Guid friend, string route, long? revision)
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null || directPermissionChanging) return;
        directPermissionChanging = true;
        directPermissionError = "";
        // Renders at once so the "Saving your choice…" note and the disabled buttons show.
        RenderDirectConversationPermission();
        try
        {
            // A null revision is sent as 0; the "Ask To Chat" action passes null.
            var permission = await client.Post<DirectConversationPermission>(route, new DirectConversationRevision(revision ?? 0));
            if (account?.UserId != owner.UserId || api != client) return;
            // The result is stored only when it belongs to the friend this call was made for, and
            // that friend is still selected.
            if (permission.FriendUserId == friend && (FriendsList.SelectedItem as Friend)?.UserId == friend)
            {
                directConversationPermission = permission;
                directPermissionOwner = owner.UserId;
            }
            Status("Chat permission updated. No saved draft was sent.");
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && api == client) directPermissionError = Friendly(ex);
        }
        finally
        {
            // The changing flag is always cleared. For the same session, the gate is re-rendered
            // and the request inbox is polled at once, so both show the new state.
            directPermissionChanging = false;
            if (account?.UserId == owner.UserId && api == client)
            {
                RefreshConversationConsentGate();
                nextDirectRequestsPoll = default;
                await RefreshDirectConversationRequests();
            }
        }
    }

    private void RenderDirectConversationPermission()
    {
        if (directPermissionPanel is null) return;
        directPermissionPanel.Children.Clear();
        if (FriendsList.SelectedItem is not Friend friend) return;
        // The stored state is used only when it matches both the current account and the selected
        // friend; otherwise the check counts as pending or failed.
        var state = directPermissionOwner == account?.UserId
            && directConversationPermission?.FriendUserId == friend.UserId
            ? directConversationPermission : null;
        if (state is null)
        {
            // With no state and no error, a check is in progress. With an error, a retry button is
            // also added.
            Note(directPermissionError.Length == 0
                ? "Checking permission to start this conversation… Your draft stays saved."
                : $"Could not check permission to chat. {directPermissionError}");
            if (directPermissionError.Length > 0)
            {
                var retry = new Button{Content="Check Permission",HorizontalAlignment=HorizontalAlignment.Left};
                retry.Click += async (_,_) => await RefreshDirectConversationPermission();
                directPermissionPanel.Children.Add(retry);
            }
            return;
        }
        // A pending incoming request offers decline and accept, each sending the incoming
        // request's revision.
        if (state.IncomingState == "pending" && state.IncomingRequestId is { } incomingRequest)
        {
            Note($"{friend.DisplayName} asks if they may start talking to you. No personal message has been delivered with this request.");
            Action("Decline", $"api/direct-conversation-requests/{incomingRequest}/decline", state.IncomingRevision);
            Action("Accept Chat", $"api/direct-conversation-requests/{incomingRequest}/accept", state.IncomingRevision);
        }
        else if (state.ReceivingMode == "ask" && state.IncomingState == "accepted")
        {
            // In "ask" mode with an accepted request, the user can revoke that permission.
            Action("Withdraw Permission To Message Me", $"api/direct-conversations/{friend.UserId}/revoke", state.IncomingRevision);
        }
        // The sending section does not depend on the incoming section above, so both can show
        // together.
        if (!state.CanSend)
        {
            if (state.SendingMode == "block") Note("Your friend is not open to receiving basic messages. Your draft stays saved.");
            else if (state.OutgoingState == "pending" && state.OutgoingRequestId is { } outgoingRequest)
            {
                Note("Your request is waiting for your friend. Accepting will not send your draft automatically.");
                Action("Cancel Request", $"api/direct-conversation-requests/{outgoingRequest}/cancel", state.OutgoingRevision);
            }
            else
            {
                // Example: OutgoingState "declined" shows the note to respect their choice and
                // adds no Ask button, because Ask is offered only for "none" or "cancelled" in
                // "ask" mode.
                Note(state.OutgoingState is "declined" or "revoked"
                    ? "Your friend has not given permission to start chatting. Respect their choice; do not send repeated requests."
                    : "Your friend asks to be contacted first. Send a request before writing to them.");
                if (state.SendingMode == "ask" && state.OutgoingState is "none" or "cancelled")
                    Action("Ask To Chat", $"api/direct-conversations/{friend.UserId}/request", null);
            }
        }
        if (directPermissionChanging) Note("Saving your choice…");
        if (directPermissionError.Length > 0) Note(directPermissionError);

        // These local functions capture friend and add to the panel that exists at the time of the
        // call.
        void Note(string text) => directPermissionPanel?.Children.Add(AdminText(text, false));

        void Action(string label, string route, long? revision)
        {
            // Every action button is disabled while a change is in progress.
            var button = new Button{Content=label,HorizontalAlignment=HorizontalAlignment.Left,IsEnabled=!directPermissionChanging};
            button.Click += async (_,_) => await ChangeDirectConversationPermission(friend.UserId, route, revision);
            directPermissionPanel?.Children.Add(button);
        }
    }

    // Read receipts are shared only when the recipient opts in.
    private void InitializeDirectReceipts()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(ScreenHelp.Heading("Message Receipts", "Sent means the host accepted your message. Delivered means a recipient device saved it. Read is shared only when the recipient opts in, and means the permitted message was displayed in their active chat—not proof they understood it.", 20));
        panel.Children.Add(shareReadReceipts);
        panel.Children.Add(AdminText("Off by default. When enabled, senders can see when new messages received while this setting is enabled are displayed in your active chat. Older reads are not shared. Turning this off hides your shared read status.", false));
        panel.Children.Add(receiptPreferenceStatus);
        SetupConsentsSection.Children.Add(panel);
        AutomationProperties.SetLiveSetting(receiptPreferenceStatus, AutomationLiveSetting.Polite);
        // Each time the panel becomes visible, the preferences are loaded again for the current
        // account and client.
        panel.IsVisibleChanged += async (_, _) => { if (panel.IsVisible && account is { } receiptOwner && api is { } receiptClient) await LoadReceiptPreferencesFor(receiptOwner, receiptClient, true); };
        shareReadReceipts.Click += async (_, _) =>
        {
            var owner = account;
            var client = api;
            // receiptPreferenceChanging keeps saves from overlapping, and the checkbox stays
            // disabled until the save ends.
            if (owner is null || client is null || receiptPreferenceChanging) return;
            receiptPreferenceChanging = true;
            shareReadReceipts.IsEnabled = false;
            receiptPreferenceStatus.Text = "Saving…";
            // The save is cancelled after 10 seconds; that cancellation lands in the catch below
            // and reverts the checkbox.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                var updated = await client.Post<ReceiptPreferences>("api/receipt-preferences",
                    new ReceiptPreferenceChange(shareReadReceipts.IsChecked == true), timeout.Token);
                // If the session changed, the result is dropped and the finally block does not
                // re-enable the checkbox.
                if (account?.UserId != owner.UserId || api != client) return;
                // The saved preference is stored together with its owner, client and check time.
                receiptPreferences = updated; receiptPreferenceOwner = owner.UserId; receiptPreferenceClient = client;
                receiptPreferencesChecked = DateTime.UtcNow;
                receiptPreferenceStatus.Text = "Saved.";
            }
            catch (Exception ex)
            {
                if (account?.UserId == owner.UserId && api == client)
                {
                    // Restore the previous persisted value. Letting the new
                    // local value masquerade as saved would be false.
                    shareReadReceipts.IsChecked = receiptPreferences?.ShareReadReceipts == true;
                    receiptPreferenceStatus.Text = "Not saved. " + Friendly(ex);
                }
            }
            finally { receiptPreferenceChanging = false; if (account?.UserId == owner.UserId && api == client) shareReadReceipts.IsEnabled = true; }
        };
        receiptTimer.Tick += async (_, _) => await RefreshDirectReceipts();
        // Receipt polling runs while AppView is visible. Hiding AppView resets all receipt state,
        // not just the timer.
        AppView.IsVisibleChanged += (_, _) => { if (AppView.IsVisible) receiptTimer.Start(); else ResetDirectReceipts(); };
        Closed += (_, _) => ResetDirectReceipts();
        // A popout starts the timer on load whether or not its AppView is visible.
        Loaded += (_, _) => { if (directChatOwner is not null || AppView.IsVisible) receiptTimer.Start(); };
    }

    // Stops receipt polling and clears all receipt state.
    private void ResetDirectReceipts()
    {
        receiptTimer.Stop();
        local?.ClearReceiptProjections();
        receiptPreferences = null; receiptPreferenceOwner = null; receiptPreferenceClient = null;
        receiptPreferencesChecked = default;
        directReceiptOwner = null; directReceiptExposure.Clear(); directReceiptScan = 0; directExposurePreference = -1;
        directReceiptStatuses.Clear(); directDeliveredAcknowledged.Clear(); directReadAcknowledged.Clear();
        // The checkbox stays unchecked and disabled until preferences are loaded again.
        shareReadReceipts.IsChecked = false; shareReadReceipts.IsEnabled = false;
        receiptPreferenceStatus.Text = "";
    }
}
