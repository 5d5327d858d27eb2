/*
 * Runs the friends side of the main window: per-friend message drafts and the new-friend greeting,
 * the empty-conversation label, the friend roster, friend requests and e-mail invitations, the
 * mutual-interests dialog, picture-collection prompts, and the jump from a library picture back to
 * its origin. Network methods capture api, account and usually local before awaiting, then compare
 * them again afterwards, so a reply that arrives after a sign-out or account switch is dropped.
 * Roster data goes from api/friends through ApplyFriendRoster into the friends field and the local
 * store, where it is saved with presence reset to offline. RestoreCachedFriendRoster shows that
 * saved copy until a fetch succeeds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Valbenix.Core;

namespace Valbenix.Desktop
{
    public partial class MainWindow
	{
        private void MessageDraft_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Only real typing dismisses the greeting. Text set while loadingDraft is true comes
			// from RestoreFriendDraft and leaves the flag alone.
			if (!loadingDraft && PokeMessage.Text.Length > 0) newFriendGreetingDismissed = true;
			RefreshNewFriendGreeting();
			// Nothing is written back while a draft is loading, while signed out, or when no
			// friend is selected (draftFriend is null).
			if (loadingDraft || local == null || draftFriend is not Guid friend) return;
			// An emptied composer removes the friend's entry rather than storing an empty string,
			// so GetValueOrDefault later yields null and the composer shows "".
			if (PokeMessage.Text.Length == 0) local.Data.Drafts.Remove(friend);
			else local.Data.Drafts[friend] = PokeMessage.Text;
			// Stop then Start restarts the timer's interval on every edit, so a burst of
			// keystrokes keeps pushing the pending save back.
			draftSaveTimer.Stop(); draftSaveTimer.Start();
		}
        // Shows the selected friend's saved draft; edits are saved for that friend from here on.
        private void RestoreFriendDraft()
        {
            // A save still waiting on the timer is flushed now, before draftFriend moves to the
            // newly selected friend.
            if (draftSaveTimer.IsEnabled) { draftSaveTimer.Stop(); local?.Save(); }
            var friend = FriendsList.SelectedItem as Friend;
            draftFriend = friend?.UserId;
            AttachDirectMentionComposer();
            // The flag makes MessageDraft_TextChanged skip dismissing the greeting and writing the
            // draft back while the saved text is loaded. The finally block clears it even if the
            // assignment throws.
            loadingDraft = true;
            try { PokeMessage.Text = friend is null || local == null ? "" : local.Data.Drafts.GetValueOrDefault(friend.UserId) ?? ""; }
            finally { loadingDraft = false; }
            PokeMessage.CaretIndex = PokeMessage.Text.Length;
            // A friend with a saved draft starts with the greeting dismissed. An empty draft lets
            // the greeting show again.
            newFriendGreetingDismissed = PokeMessage.Text.Length > 0;
        }
        // The composer's suggested hello for a new friend, until the user starts typing.
        private void RefreshNewFriendGreeting()
        {
            // The greeting shows only when it hasn't been dismissed, a Friend is selected, and
            // IsNewFriend holds for that friend.
            var show = !newFriendGreetingDismissed && FriendsList.SelectedItem is Friend friend && IsNewFriend(friend.UserId);
            NewFriendGreeting.Text = show ? NewFriendGreetingText : "";
            NewFriendGreeting.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
        // Shown above the conversation list while there is nobody to talk to yet.
        private void UpdateNoConversationsLabel()
        {
            // The label appears only while signed in with no friends and no conversation rooms.
            var empty = account != null && friends.Count == 0 && conversationRooms.Count == 0;
            // incomingFriendRequestCount is set by UpdateFriendRequestTabBadge. For example, 1
            // gives "1 friend request" and 2 gives "2 friend requests".
            NoFriendsLabel.Text = !empty ? "" : incomingFriendRequestCount > 0
                ? $"No conversations yet. You have {incomingFriendRequestCount} friend request{(incomingFriendRequestCount == 1 ? "" : "s")} waiting in Add Friends."
                : "No conversations yet. Add a friend by username in Add Friends, or invite them by e-mail.";
            NoFriendsLabel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }
        // E-mail invitations that have not been used or expired yet, listed under the invitation form.
        private async Task RefreshPendingInvitations()
        {
            // The client and account are captured before the await. If either has been replaced
            // when the reply arrives, the result is discarded.
            ApiClient? client = api; Account? owner = account;
            if (client == null || owner == null) return;
            List<PendingInvitation> invitations = await client.Get<List<PendingInvitation>>("api/invitations");
            if (!ReferenceEquals(api, client) || account != owner) return;
            // Invitations already expired by this machine's UTC clock are dropped, and the rest
            // are ordered soonest-expiring first.
            invitations = invitations.Where(invitation => invitation.ExpiresAt > DateTime.UtcNow).OrderBy(invitation => invitation.ExpiresAt).ToList();
            // The filtered list is compared with the one already shown using the element type's
            // equality. When they match, the rows are left untouched.
            if (invitations.SequenceEqual(pendingInvitations)) return;
            ClearPendingInvitations();
            pendingInvitations = invitations;
            foreach (PendingInvitation invitation in invitations)
                PendingEmailInvitations.Children.Add(new TextBlock { Tag = invitation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
                    Text = $"Invited {invitation.Email} · expires {invitation.ExpiresAt.ToLocalTime():g}" });
        }
        /// <summary>
        /// Only rows tagged with a PendingInvitation are removed, so any other children of
        /// PendingEmailInvitations stay. The matches are copied with ToList first so Children isn't
        /// changed while it is being enumerated.
        /// </summary>
        private void ClearPendingInvitations()
        {
            // Resetting the list means the next refresh can't compare equal to rows that are no
            // longer displayed.
            pendingInvitations = [];
            foreach (FrameworkElement row in PendingEmailInvitations.Children.OfType<FrameworkElement>().Where(row => row.Tag is PendingInvitation).ToList())
                PendingEmailInvitations.Children.Remove(row);
        }
        private async Task SendFriendInvitation()
        {
            // Validation is limited to a non-empty, trimmed address containing '@'. The exception
            // carries a message meant for the user.
            string email = FriendEmail.Text.Trim();
            if (email.Length == 0 || !email.Contains('@')) throw new InvalidOperationException("Enter your friend's e-mail address.");
            // api is assumed to be set. The expiry in the status text is the server's ExpiresAt,
            // converted to local time in the short "g" format.
            PendingInvitation invitation = await api!.Post<PendingInvitation>("api/invitations", new EmailInvitationInput(email));
            FriendEmail.Clear();
            Status($"Invitation sent to {invitation.Email}. It expires {invitation.ExpiresAt.ToLocalTime():g}.");
            // Refreshing afterwards makes the new invitation appear in the list under the form.
            await RefreshPendingInvitations();
        }
        /// <summary>
        /// Only a user whose IsAdministrator is true qualifies; a null user or a false value
        /// returns false.
        /// </summary>
        private static bool IsFeatureRequestOwner(Account? user)
            => user?.IsAdministrator is true;
        private void FormattingComposer_Loaded(object sender, RoutedEventArgs e)
        {
            // Any TextBox that raises this Loaded event has message markup enabled on it.
            if (sender is TextBox composer) MessageMarkup.EnableComposer(composer);
        }
        // Builds the Friends-list detail tooltip synchronously from cached
        // mutual interests.
        private string FriendDetailsTooltip()
        {
            // Reads only the MutualInterests cache in the local store and makes no request. A
            // friend who isn't cached yet shows "checking…".
            if (FriendsList.SelectedItem is not Friend friend) return "Choose a friend to review their interests.";
            MutualInterests? shared = local?.Data.MutualInterests.GetValueOrDefault(friend.UserId);
            return (shared is null ? "Interests: checking…" : "Interests: " + InterestSummary(shared))
                + Environment.NewLine + "Click to see shared interests first, followed by their other interests.";
        }
        private Task RefreshFriendDetails()
        {
            // renderMutualInterestsWindow is set in OpenMutualInterests, so this re-renders the
            // open dialog in place. The returned task is already complete.
            if (mutualInterestsWindow is not null) renderMutualInterestsWindow?.Invoke();
            return Task.CompletedTask;
        }
        private void OpenMutualInterests()
        {
            // Does nothing unless a Friend is selected and a store, an account and a client all
            // exist.
            if (FriendsList.SelectedItem is not Friend friend || local is null || account is null || api is null) return;
            // Asking again for the same friend brings the existing window forward. A different
            // friend closes the old window before a new one is built.
            if (mutualInterestsWindow is not null && friendDetailsId == friend.UserId) { mutualInterestsWindow.Activate(); return; }
            mutualInterestsWindow?.Close();
            // The session objects are captured here, so the dialog state keeps working against the
            // session it was opened under.
            LocalStore cache = local; Account owner = account; ApiClient client = api;
            Window dialog = ContentDialog(friend.DisplayName + " · Interests", "OpenMutualInterests"); mutualInterestsWindow = dialog;
            friendDetailsId = friend.UserId;
            DockPanel root = new() { Margin = new Thickness(20) };
            TextBlock heading = ScreenHelp.Heading(friend.DisplayName + " · Interests", "Shared interests appear first, followed by their other interests. Interests never grant permission or replace Mutual Consent.");
            DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
            Button refresh = new() { Content = "Refresh" }; Button close = new() { Content = "Close" };
            Button profile = RoomButton("View Profile");
            DockPanel actions = ValbenixDialog.Actions(profile, close, refresh);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            StackPanel content = new() { Margin = new Thickness(0, 12, 0, 0) };
            TextBlock freshness = AdminText("", false); content.Children.Add(freshness);
            StackPanel labels = new(); content.Children.Add(labels);
            root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // MutualInterestsDialog owns the freshness line and labels panel, and its handlers are
            // wired to the three buttons and the window's Closed event.
            MutualInterestsDialog state = new() { window = this, owner = owner, client = client, cache = cache, friend = friend, dialog = dialog, freshness = freshness, labels = labels };
            // Render is published for RefreshFriendDetails and run once, so content is present
            // before the dialog is shown.
            renderMutualInterestsWindow = state.Render; state.Render();
            profile.Click += state.OnOpenProfile;
            refresh.Click += state.OnRefresh;
            close.Click += state.OnClose;
            dialog.Closed += state.OnClosed;
            dialog.Content = root;
            dialog.Loaded += (_, _) => FocusRenderedDialog(dialog, actions);
            ValbenixDialog.ShowTask(dialog);
        }
        /// <summary>
        /// Records which blocking condition was caught, so its renewal flow runs after the
        /// try/catch has completed.
        /// </summary>
        private enum FriendRosterFailure { None, UpdateRequired, TermsRequired, TeenSafetyRequired }
        /// <summary>
        /// True only when the same user id is signed in and the exact LocalStore and ApiClient
        /// instances captured earlier are still in use.
        /// </summary>
        private bool StillCurrent(Account owner, LocalStore store, ApiClient client)
            => account?.UserId == owner.UserId && ReferenceEquals(local, store) && ReferenceEquals(api, client);
        // On a private test host only its allowlisted accounts are shown; elsewhere everyone is.
        private bool IsUsableTestAccount(Guid userId) => allowedTestAccounts is not { Count: > 0 } allowed || allowed.Contains(userId);
        // Keyboard focus starts on the dialog's actions once its content has been laid out.
        private static void FocusRenderedDialog(Window dialog, FrameworkElement actions)
            => dialog.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // Queued at Loaded priority so it runs after layout. The IsVisible check skips it
                // if the dialog closed in the meantime.
                if (dialog.IsVisible) actions.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            });
        // Merges one server history row into this device's history: a newer server revision replaces the
        // local copy (and its cached pictures); a message this device deleted or removed is left alone.
        private HistoryEntry? ApplyContentHistoryRow(HistoryRecord row, long policyRevision)
        {
            // Rows deleted on the server, or removed on this device, return null and are never
            // added.
            if (local == null || row.Deleted || local.Data.Removed.Contains(row.Id)) return null;
            HistoryEntry? entry = local.Data.History.FirstOrDefault(x => x.Id == row.Id);
            // An entry awaiting deletion is returned unchanged, so the row doesn't revive it.
            if (entry is { DeletePending: true }) return entry;
            // A server-synced, not-pending local copy with a higher revision wins. For example,
            // local 5 against row 4 is kept, while row 5 or 6 overwrites it.
            if (entry != null && entry.ServerHistory && !entry.PendingSend && entry.Revision > row.Revision) return entry;
            if (entry == null) local.Data.History.Add(entry = new HistoryEntry { Id = row.Id });
            else if (entry.Revision != row.Revision || entry.ContentPolicyRevision != policyRevision) local.Attachments.ClearMessageCaches(row.Id);
            entry.From = row.From;
            entry.To = row.To;
            entry.Person = row.Person;
            entry.Pokemon = row.Pokemon;
            entry.Versions = [.. row.Versions];
            // The shown text comes from the newest version. With no versions it is "".
            entry.Text = row.Versions.LastOrDefault()?.Text ?? "";
            entry.Revision = row.Revision;
            // The timestamp falls back from SentAtUtc to the first version's At, and then to the
            // entry's existing value.
            entry.At = row.SentAtUtc ?? row.Versions.FirstOrDefault()?.At ?? entry.At;
            entry.TradeId = row.TradeId;
            entry.TradeStatus = row.TradeStatus;
            entry.Reply = row.Reply;
            entry.ReplyToId = row.Reply?.MessageId;
            entry.ContentHeld = row.ContentHeld;
            entry.ContentBlocked = row.ContentBlocked;
            entry.ContentCategories = row.ContentCategories ?? [];
            entry.ContentPolicyRevision = policyRevision;
            entry.Attachment = row.Attachment;
            entry.ImagesHeld = row.ImagesHeld;
            entry.ImagesBlocked = row.ImagesBlocked;
            entry.AuthorBanned = row.AuthorBanned;
            entry.SuppressNotification = row.SuppressNotification;
            entry.NotificationPreferenceSuppressed = row.NotificationPreferenceSuppressed;
            entry.ProfanityStamp = row.ProfanityStamp;
            // The entry is now server-confirmed, so every local send-state flag is cleared.
            entry.ServerHistory = true;
            entry.PendingSend = false;
            entry.WaitingToRetry = false;
            entry.SendBlocked = false;
            entry.NormalizeTradeTime();
            return entry;
        }
        private void RestoreCachedFriendRoster()
        {
			// Shows the saved roster while live status is unknown. Presence is forced to Offline
			// because the stored values are stale.
			if (local == null) return;
			friends = local.Data.Friends.Where(friend => IsUsableTestAccount(friend.UserId))
				.Select(friend => friend with { Online = false, Presence = "Offline" }).ToList();
			// The signature is reset before RefreshFriends(true) redraws the list.
			friendListSignature = ""; RefreshFriends(true);
		}
        private void ApplyFriendRoster(List<Friend> roster)
		{
			if (local == null) return;
			roster = roster.Where(friend => IsUsableTestAccount(friend.UserId)).ToList();
			HashSet<Guid> known = local.Data.Friends.Select(friend => friend.UserId).ToHashSet();
			// On the very first sync, changed starts true so the baseline flag gets saved even if
			// nothing else differs.
			bool changed = !local.Data.FriendRosterBaselineEstablished;
			// Arrival times are recorded only once a baseline exists or friends are already
			// cached. A fresh install's first roster of 3 friends stamps nobody; a later sync
			// adding D stamps D with now.
			if (local.Data.FriendRosterBaselineEstablished || known.Count > 0)
			{
				DateTime now = DateTime.UtcNow;
				foreach (Friend added in roster.Where(friend => !known.Contains(friend.UserId)))
				{
					local.Data.FriendFirstAppearedAtUtc[added.UserId] = now;
					changed = true;
				}
			}
			local.Data.FriendRosterBaselineEstablished = true;
			friends = roster;
			// The persisted copy has presence reset. Comparing the JSON forms avoids replacing and
			// saving an unchanged roster.
			var offline = roster.Select(friend => friend with { Online = false, Presence = "Offline" }).ToList();
			bool persistedChanged = JsonSerializer.Serialize(offline) != JsonSerializer.Serialize(local.Data.Friends);
			if (persistedChanged) local.Data.Friends = offline;
			RefreshFriends(false); RefreshTradeFriends();
			if (IsPrivateTestEnvironment) RefreshConversation();
			UpdateNoConversationsLabel();
			PrefetchFriendPictures();
			if (FriendsList.SelectedItem is Friend selected) RefreshConversationPokemon(selected.UserId);
			// Saves when the stored roster, an arrival timestamp or the baseline flag changed.
			if (persistedChanged || changed) local.Save();
		}
        private async Task RefreshFriendRosterSafely()
		{
			Account? owner = account; LocalStore? store = local; ApiClient? client = api;
			// refreshingFriendRoster holds the store being refreshed, so a second call for the
			// same store returns at once. A different store after a switch may start its own
			// refresh.
			if (owner == null || store == null || client == null || ReferenceEquals(refreshingFriendRoster, store)) return;
			// The next poll is scheduled 10 seconds out. A general failure shortens that to 3
			// seconds.
			refreshingFriendRoster = store; nextFriendsPoll = DateTime.UtcNow.AddSeconds(10);
			try
			{
                var failure = FriendRosterFailure.None;
				try
				{
					await RefreshTestAccountScope(client, owner);
					// Each await is followed by a currency check, so a roster from a replaced
					// session is never applied.
					if (!StillCurrent(owner, store, client)) return;
					List<Friend> roster = await client.Get<List<Friend>>("api/friends");
					if (!StillCurrent(owner, store, client)) return;
					ApplyFriendRoster(roster);
				}
				catch (UpdateRequiredException) when (StillCurrent(owner, store, client)) { failure = FriendRosterFailure.UpdateRequired; }
				catch (TermsAcceptanceRequiredException) when (StillCurrent(owner, store, client)) { failure = FriendRosterFailure.TermsRequired; }
                catch (TeenSafetyRequiredException) when (StillCurrent(owner, store, client)) { failure = FriendRosterFailure.TeenSafetyRequired; }
				catch (AccountAccessRevokedException error) when (StillCurrent(owner, store, client)) { AccessRevoked(error); }
				catch (UnauthorizedAccessException) when (StillCurrent(owner, store, client)) { SignedOut(); Status("Your session expired. Sign in again."); }
				catch (Exception error)
				{
					if (StillCurrent(owner, store, client))
					{
						nextFriendsPoll = DateTime.UtcNow.AddSeconds(3);
						// The cached roster stays on screen. Only the status line reports the
						// failure.
						Status("Your saved friends are available. Their latest status will retry in the background. " + Friendly(error));
					}
				}
                // The renewal flows for update, terms and teen safety are awaited here, after the
                // catch blocks have finished.
                switch (failure)
                {
                    case FriendRosterFailure.UpdateRequired:
                        await InstallRequiredUpdate();
                        break;
                    case FriendRosterFailure.TermsRequired:
                        await RenewRequiredTerms();
                        break;
                    case FriendRosterFailure.TeenSafetyRequired:
                        await RenewRequiredTeenSafety();
                        break;
                }
			}
			finally
			{
				// Cleared only if it still names this store, so a refresh for a newer store keeps
				// its own guard.
				if (ReferenceEquals(refreshingFriendRoster, store)) refreshingFriendRoster = null;
			}
		}
        private async Task RefreshFriendRequests()
		{
			ApiClient? client = api; Account? owner = account;
			if (client == null || owner == null) return;
			List<FriendRequest> requests = await client.Get<List<FriendRequest>>("api/friend-requests");
			// The account is compared with != here, unlike StillCurrent's user-id comparison.
			if (!ReferenceEquals(api, client) || account != owner) return;
			// The incoming and outgoing lists are rebound only when the requests actually differ.
			// The labels below are updated on every call.
			if (!requests.SequenceEqual(pendingFriends))
			{
				pendingFriends = requests;
				IncomingFriendRequests.ItemsSource = requests.Where(r => r.Incoming).ToList();
				OutgoingFriendRequests.ItemsSource = requests.Where(r => !r.Incoming).ToList();
			}
			RefreshMuteLabels();
			int incoming = requests.Count(r => r.Incoming);
			IncomingRequestsLabel.Text = $"Incoming Requests ({incoming})";
			OutgoingRequestsLabel.Text = $"Pending Requests ({requests.Count - incoming})";
			UpdateFriendRequestTabBadge(incoming);
			// account is non-null here because the equality check above matched the non-null
			// owner.
			YourUsernameLabel.Text = "Your username: " + account.Username;
			UpdateNoConversationsLabel();
			// The invitation list is refreshed in the same pass.
			await RefreshPendingInvitations();
		}
        // Only unanswered incoming work should alert the user.
		private void UpdateFriendRequestTabBadge(int incoming)
		{
			// Only friend requests are kept for the empty-conversation label. The badge also
			// counts direct chat requests, so 2 friend requests plus 1 chat request shows 3 and "3
			// incoming friend or chat requests".
			incomingFriendRequestCount = incoming;
			incoming += incomingDirectRequestCount;
			FriendRequestTabCount.Text = incoming.ToString();
			FriendRequestTabBadge.Visibility = incoming > 0 ? Visibility.Visible : Visibility.Collapsed;
			string label = incoming > 0 ? $"Add Friends · {incoming} incoming friend or chat request{(incoming == 1 ? "" : "s")}" : "Add Friends";
			FriendsTab.ToolTip = label;
			// The tooltip and the automation name carry the same text for screen readers.
			AutomationProperties.SetName(FriendsTab, label);
		}
        private async void AddFriend_Click(object sender, RoutedEventArgs e) => await Run(async () =>
		{
			// Connected in the outcome decides which message is shown. Poll(true) runs before it,
			// so the lists already reflect the change.
			FriendRequestOutcome outcome = await api!.Post<FriendRequestOutcome>("api/friend-requests", new FriendRequestInput(AddFriendUsername.Text.Trim()));
			AddFriendUsername.Clear(); await Poll(true);
			Status(outcome.Connected ? "You are now friends." : "Friend request sent. They can accept it in Add Friends.");
		}, "AddFriend_Click");
        private void AddFriendUsername_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Enter)
			{
				// Enter is marked handled and submits through the same path as the button.
				e.Handled = true;
				AddFriend_Click(sender, new RoutedEventArgs());
			}
		}
        private async Task RespondToFriend(object sender, string action)
		{
			await Run(async () =>
			{
				// The request comes from the clicked element's DataContext. Any other sender does
				// nothing.
				if (sender is not FrameworkElement { DataContext: FriendRequest request }) return;
				// action becomes the last path segment: "accept", "decline" or "cancel" from the
				// three handlers below.
				await api!.Post($"api/friend-requests/{request.Id}/{action}", new { });
				await Poll(true);
				// Any action other than accept or decline gets the cancellation message.
				Status(action == "accept" ? "You and " + request.DisplayName + " are now friends."
					: action == "decline" ? "Request hidden. The sender is not notified and still sees it as pending."
					: "Friend request canceled.");
			}, "RespondToFriend");
		}
        private async void AcceptFriend_Click(object sender, RoutedEventArgs e) => await RespondToFriend(sender, "accept");
        private async void DeclineFriend_Click(object sender, RoutedEventArgs e) => await RespondToFriend(sender, "decline");
        private async void CancelFriend_Click(object sender, RoutedEventArgs e) => await RespondToFriend(sender, "cancel");
        private static string? PictureCollectionName(Window owner, string title, string initial)
        {
            // A modal prompt that returns the trimmed name, or null when canceled or closed. Names
            // are capped at 80 characters.
            Window dialog = ValbenixDialog.Create(owner, title, 430, 230);
            DockPanel root = new() { Margin = new Thickness(18) };
            TextBox input = new() { Text = initial, MaxLength = 80, Margin = new Thickness(0, 6, 0, 10) };
            AutomationProperties.SetName(input, "Collection Name");
            // IsDefault lets Enter save and IsCancel lets Escape cancel. Save stays disabled while
            // the text is blank or whitespace.
            Button save = ChatButton("Save"); save.IsDefault = true; save.IsEnabled = !string.IsNullOrWhiteSpace(initial);
            Button cancel = ChatButton("Cancel"); cancel.IsCancel = true;
            DockPanel actions = ValbenixDialog.Actions(save, cancel);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            StackPanel content = new();
            content.Children.Add(AdminText("Collection Name", false)); content.Children.Add(input);
            root.Children.Add(content);
            input.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
            // The whitespace check is repeated, so Save can only close the dialog with a usable
            // name.
            save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
            cancel.Click += (_, _) => dialog.DialogResult = false;
            dialog.Content = root;
            dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
            // Only a true dialog result counts; false or null returns null.
            return ValbenixDialog.ShowTask(dialog) == true ? input.Text.Trim() : null;
        }
        private static bool ConfirmDeletePictureCollection(Window owner)
        {
            Window dialog = ValbenixDialog.Create(owner, "Delete Collection", 440, 220);
            DockPanel root = new() { Margin = new Thickness(18) };
            Button delete = ChatButton("Delete Collection"); Button cancel = ChatButton("Cancel"); cancel.IsCancel = true;
            DockPanel actions = ValbenixDialog.Actions(delete, cancel);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            root.Children.Add(AdminText("Delete this collection? Your pictures and their original posts or messages will remain.", false));
            delete.Click += (_, _) => dialog.DialogResult = true; cancel.Click += (_, _) => dialog.DialogResult = false;
            dialog.Content = root;
            // Returns true only after "Delete Collection" is clicked. Cancel, Escape or closing
            // the window returns false.
            return ValbenixDialog.ShowTask(dialog) == true;
        }
        private void OpenMyPictureLibrary()
        {
            ApiClient? client = api; Account? owner = account; LocalStore? store = local;
            if (client == null || owner == null || store == null) return;
            ShowAccountImagePicker(
                () => ReferenceEquals(api, client) && account?.UserId == owner.UserId && ReferenceEquals(local, store), null);
        }
        // Use a fresh friends roster if the source friend is newly added.
        private async Task OpenPictureOrigin(
            ImageLibraryOrigin origin, ImageLibraryItem image, ApiClient client, Guid viewer)
        {
            using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(20));
            // Every await is followed by this check. It compares the client and the viewer id, not
            // the local store.
            bool Current() => ReferenceEquals(api, client) && account?.UserId == viewer;
            // The 20-second deadline is passed only to the HTTP requests. When it expires, the
            // OperationCanceledException catch reports the timeout.
            try
            {
                if (!Current()) return;
                // Dispatches on origin.Source. An unrecognized source, or a room or direct origin
                // without a ContainerId, does nothing.
                if (origin.Source == "post")
                {
                    await OpenPersonalPostThread(origin.Id);
                    return;
                }
                if (origin.Source == "profile")
                {
                    OpenUserProfile(origin.Id, null, false);
                    return;
                }
                if (origin.Source == "room" && origin.ContainerId is Guid roomId)
                {
                    RoomSummary summary = await client.Get<RoomSummary>($"api/profiles/rooms/{roomId}", deadline.Token);
                    if (!Current()) return;
                    await OpenRoom(summary);
                    if (!Current() || !roomWindows.TryGetValue(roomId, out RoomChat? chat) || chat.Closed) return;
                    // The epoch is read before the message is fetched, so RoomResponseIsCurrent
                    // can reject a reply if the chat's access changed meanwhile.
                    long epoch = chat.VisibilityEpoch;
                    RoomMessage message = await client.Get<RoomMessage>(
                        $"api/rooms/{roomId}/messages/{origin.Id}", deadline.Token);
                    if (!Current() || chat.Closed) return;
                    if (!RoomResponseIsCurrent(chat, message, epoch))
                    {
                        chat.Status.Text = "Chat access changed. Open the original again after this chat refreshes.";
                        return;
                    }
                    // Re-rendering would disturb an edit in progress, so the user is asked to
                    // finish first.
                    if (chat.Editing)
                    {
                        chat.Status.Text = "Finish editing, then open the original picture again.";
                        return;
                    }
                    chat.Messages[message.Id] = message;
                    RenderRoomHistory(chat);
                    // The card is found by its Tag matching the message id, then highlighted with
                    // a 2-pixel accent border and scrolled into view.
                    Border? card = chat.History.Children.OfType<Border>()
                        .FirstOrDefault(card => card.Tag is Guid id && id == message.Id);
                    if (card != null)
                    {
                        card.BorderBrush = ThemePalette.Brush("Accent"); card.BorderThickness = new Thickness(2);
                        card.BringIntoView();
                    }
                    return;
                }
                if (origin.Source == "direct" && origin.ContainerId is Guid friendId)
                {
                    Friend? conversationFriend = friends.FirstOrDefault(x => x.UserId == friendId);
                    // A friend missing from the in-memory list triggers a roster fetch before
                    // giving up.
                    if (conversationFriend == null)
                    {
                        List<Friend> roster = await client.Get<List<Friend>>("api/friends", deadline.Token);
                        if (!Current()) return;
                        ApplyFriendRoster(roster);
                        conversationFriend = friends.FirstOrDefault(x => x.UserId == friendId);
                    }
                    if (conversationFriend == null) throw new InvalidOperationException("This conversation is no longer available.");
                    HistoryPage page = await client.Get<HistoryPage>(
                        $"api/images/library/direct/{image.Id}/message?revision={image.Revision}", deadline.Token);
                    if (!Current()) return;
                    foreach (HistoryRecord row in page.Items)
                    {
                        // Every returned row must be the viewer's own message, with this id, sent
                        // to this friend. Any mismatch aborts before the row is merged.
                        if (row.Id != origin.Id || row.From != viewer || row.To != friendId)
                            throw new InvalidOperationException("The original message does not match this picture.");
                        ApplyContentHistoryRow(row, page.ContentPolicyRevision);
                    }
                    // The merged rows are saved before the conversation is redrawn from local
                    // history.
                    if (local is { } currentLocal) await currentLocal.SaveAsync();
                    if (!Current()) return;
                    AppView.SelectedItem = ConversationTab;
                    RefreshFriends(true);
                    FriendTile tile = friendTiles.FirstOrDefault(x => x.UserId == friendId)
                        ?? throw new InvalidOperationException("This conversation is no longer available.");
                    FriendsList.SelectedItem = tile; FriendsList.ScrollIntoView(tile);
                    await RefreshConversation();
                    // Stops if the selection moved to another friend while the conversation was
                    // refreshing.
                    if (!Current() || FriendsList.SelectedItem is not Friend selected || selected.UserId != friendId) return;
                    ConversationMessage? opened = ConversationList.Items.OfType<ConversationMessage>()
                        .FirstOrDefault(m => m.Entry.From == viewer && m.Entry.Id == origin.Id);
                    if (opened != null)
                    {
                        ConversationList.SelectedItem = opened; ConversationList.ScrollIntoView(opened);
                        Status("Original picture message.");
                    }
                    else Status("The original conversation is open. This older message is still being restored on this device.");
                }
            }
            catch (OperationCanceledException)
            {
                // Errors are reported only if the session that started the request is still
                // current.
                if (Current()) Status("Opening the original took too long. Please try again.");
            }
            catch (Exception error)
            {
                if (Current()) Status("Could not open the original picture. " + Friendly(error));
            }
        }
        private void GenderDropdown_Opened(object? sender, EventArgs e)
        {
            // Looks up the ScrollViewer inside the dropdown's popup template. The same viewer as
            // last time needs no changes.
            ScrollViewer? scroll = GenderFindVisual<ScrollViewer>((GenderDropdown.Template
                .FindName("PART_Popup", GenderDropdown) as Popup)?.Child);
            if (ReferenceEquals(scroll, genderListScroll)) return;
            // Never retain a second wheel handler across replaced visual trees.
            if (genderListScroll != null) genderListScroll.PreviewMouseWheel -= GenderList_PreviewMouseWheel;
            genderListScroll = scroll;
            if (scroll != null)
            {
                // Turning off content scrolling makes the list scroll by pixels rather than by
                // items, which the fixed step below relies on.
                scroll.CanContentScroll = false;
                scroll.PreviewMouseWheel += GenderList_PreviewMouseWheel;
            }
        }
        // Scroll a fixed distance per wheel notch rather than Windows'
        // default three rows.
        private void GenderList_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scroll || e.Delta == 0) return;
            e.Handled = true;
            // One notch (Delta 120) scrolls 28 pixels. Delta 480 would give 112 and is clamped to
            // 56, and a touchpad delta of 40 gives about 9.3.
            double step = Math.Clamp(e.Delta / 120d * 28d, -56, 56);
            // Positive delta means wheel up, so it is subtracted to move the view toward the top.
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - step);
        }
        // A closed dropdown must not react to the wheel: hand the event
        // to the enclosing scroller.
        private void GenderDropdown_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            // While the list is open, the wheel is left to the popup's own handler.
            if (GenderDropdown.IsDropDownOpen || e.Delta == 0) return;
            e.Handled = true;
            // Walks up the visual tree to the nearest ScrollViewer. If none is found, the event is
            // still marked handled and dropped.
            DependencyObject? current = VisualTreeHelper.GetParent(GenderDropdown);
            while (current != null && current is not ScrollViewer) current = VisualTreeHelper.GetParent(current);
            // A new MouseWheel event is raised on the scroller, so the page scrolls instead of the
            // closed dropdown changing its selection.
            if (current is ScrollViewer scroll)
                scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    { RoutedEvent = Mouse.MouseWheelEvent, Source = scroll });
        }
        // Searches the visual tree recursively for the first element of type T.
        private static T? GenderFindVisual<T>(DependencyObject? parent) where T : DependencyObject
        {
            // Depth-first search that returns the parent itself if it matches, otherwise the first
            // match among its children in order, or null.
            if (parent == null) return null;
            if (parent is T found) return found;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                T? nested = GenderFindVisual<T>(VisualTreeHelper.GetChild(parent, index));
                if (nested != null) return nested;
            }
            return null;
        }
    }
}
