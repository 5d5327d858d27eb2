/*
 * Builds the dialogs for group chats: creating a group and inviting friends, changing who can
 * join, searching for Open groups, and answering invitations. It also gates each room window
 * behind the consent review and orders public room messages into reply threads. Each dialog
 * captures the current api and local objects when it opens. Before and after every awaited server
 * call, it compares them by reference to the live fields, so work started under one account never
 * touches another. Room windows share RoomChat state: summaries, consent, callbacks and the open
 * consent dialog are stored on it, and the render helpers read it back.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serves two modes. A null room creates a new group and needs a subject and an opening post.
    /// An existing room only sends invitations to the checked friends, and only when its summary
    /// allows inviting.
    /// </summary>
    private void ShowGroupComposer(RoomChat? existing)
    {
        if (api is null || local is null) return;
        if (existing is not null && !existing.Room.CanInvite)
        {
            existing.Status.Text = "Your current role cannot invite people to this group.";
            return;
        }
        // The new-chat terms review only applies when creating a group; inviting into an existing
        // group skips it.
        if (existing is null && !ReviewNewChatTerms()) return;
        var client = api;
        var store = local;
        // Invitations are parented to the room's own window so the dialog opens over the chat it
        // affects.
        var owner = existing?.Window ?? this;
        var window = ValbenixDialog.Create(owner, existing is null ? "Create Group" : "Invite Friends", 560, 640, "ShowGroupComposer");
        // Set false by the Closed handler, so code that resumes after an await can tell whether
        // the dialog's controls are still on screen.
        var active = true;
        window.Closed += (_, _) => active = false;
        var panel = new StackPanel { Margin = new Thickness(18) };
        window.Content = new ScrollViewer { Content = panel };
        var name = new TextBox { MaxLength = 100, Margin = new Thickness(4) };
        System.Windows.Automation.AutomationProperties.SetName(name, "Subject");
        // A new group starts from Closed, and the explanation below is refreshed whenever the
        // choice changes.
        var mode = GroupAccessChooser("Closed");
        if (existing is null)
        {
            panel.Children.Add(ScreenHelp.Heading("Create Group", "Create a group for any topic. Choose who can discover it and invite people.", 16));
            panel.Children.Add(RoomText("Subject"));
            panel.Children.Add(name);
            panel.Children.Add(RoomText("Group access"));
            panel.Children.Add(mode);
            var explanation = RoomText(GroupAccessDescription("Closed"));
            panel.Children.Add(explanation);
            mode.SelectionChanged += (_, _) => explanation.Text = GroupAccessDescription(SelectedGroupAccess(mode));
        }
        else
        {
            // An existing group's access mode is only shown here; changing it goes through
            // ShowGroupAccess, which only the owner can open.
            panel.Children.Add(RoomText($"{GroupAccessLabel(existing.Room.AccessMode)} · {GroupAccessDescription(existing.Room.AccessMode)}"));
        }
        panel.Children.Add(RoomText("Choose friends to invite. Invitations stay pending until accepted; selecting a friend does not add them to the group. New members can read retained group history."));
        var choices = new List<CheckBox>();
        foreach (var f in store.Data.Friends)
        {
            var box = new CheckBox { Content = f.DisplayName, Tag = f.UserId, Margin = new Thickness(6) };
            choices.Add(box);
            panel.Children.Add(box);
        }
        // Creating a group with no friends is allowed; the create request then carries an empty
        // member list.
        if (choices.Count == 0) panel.Children.Add(RoomText("Your friend list is empty. You can create the group now and invite friends later."));
        // The opening-post field is built for both modes, but its text is only required and used
        // when creating.
        var opening = NewChatOpeningPost(panel, existing is null);
        var status = RoomText("");
        panel.Children.Add(status);
        var save = RoomButton(existing is null ? "Create Group" : "Send Invitations");
        var cancel = RoomButton("Cancel");
        cancel.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(save, cancel));
        save.Click += async (_, _) =>
        {
            // The dialog may outlive an account switch. Saving with the captured client would act
            // for the previous account, so the save is refused instead.
            if (!ReferenceEquals(api, client) || !ReferenceEquals(local, store))
            {
                status.Text = "Your account changed. Close this window and try again.";
                return;
            }
            if (existing is null && string.IsNullOrWhiteSpace(name.Text)) { status.Text = "Enter a subject."; return; }
            if (existing is null && string.IsNullOrWhiteSpace(opening.Text)) { status.Text = "Enter an original post."; return; }
            // Each checkbox's Tag holds the friend's user id as a Guid, set when the list was
            // built.
            var selected = choices.Where(x => x.IsChecked == true).Select(x => (Guid)x.Tag!).ToList();
            // An empty selection is rejected only for invitations; a new group may start with just
            // its creator.
            if (existing is not null && selected.Count == 0) { status.Text = "Choose at least one friend."; return; }
            save.IsEnabled = false; status.Text = existing is null ? "Creating group…" : "Sending invitations…";
            try
            {
                if (existing is null)
                {
                    // The checked friends are sent with the create request, and the access mode
                    // comes from the chooser at the moment Save is pressed.
                    var summary = await client.Post<RoomSummary>("api/rooms", new RoomCreate(name.Text.Trim(), "group", null, null,
                        selected, SelectedGroupAccess(mode), false));
                    // The opening post is only sent if the dialog is still open and the account is
                    // unchanged. Otherwise the group exists on the server without an opening post.
                    if (active && ReferenceEquals(api, client) && ReferenceEquals(local, store))
                    {
                        window.Close();
                        await CompleteNewChat(summary, opening.Text, client, store);
                    }
                }
                else
                {
                    await client.Post($"api/rooms/{existing.Room.Id}/invitations", new RoomMembers(selected));
                }
                // This close call is guarded by active, so it is skipped if the dialog has already
                // been closed.
                if (active) window.Close();
                // A forced poll makes the room list show the new group or the updated invitations
                // without waiting for the next scheduled poll.
                if (ReferenceEquals(api, client) && ReferenceEquals(local, store))
                    await PollRoomsSafely(force: true);
            }
            catch (Exception exception) when (active)
            {
                // The exception filter checks active as the exception is caught: an open dialog
                // shows the error next to the Save button, while a closed one falls through to the
                // main window status below.
                status.Text = Friendly(exception) + " Retry when ready.";
            }
            catch (Exception exception)
            {
                Status(Friendly(exception));
            }
            finally { save.IsEnabled = true; }
        };
        ValbenixDialog.ShowTask(window);
    }

    /// <summary>
    /// Only group rooms get the access label and the Group Access button. For other kinds,
    /// RenderAccess stays unset, so ApplyRoomSummary's null-conditional call does nothing.
    /// </summary>
    private void InitializeRoomAccess(RoomChat state, Panel top, Panel actions, Button invite)
    {
        if (state.Room.Kind != "group") return;
        var label = RoomText("");
        // Index 1 places the access label directly after the first child of the header panel.
        top.Children.Insert(1, label);
        var manage = ChatButton("Group Access");
        actions.Children.Add(manage);
        // Stored on the room state so ApplyRoomSummary can redraw the label and buttons whenever a
        // newer summary arrives. Invite follows CanInvite and Group Access follows IsOwner.
        state.RenderAccess = () =>
        {
            label.Text = GroupAccessLabel(state.Room.AccessMode) + " Group";
            label.ToolTip = GroupAccessDescription(state.Room.AccessMode);
            invite.Visibility = state.Room.CanInvite ? Visibility.Visible : Visibility.Collapsed;
            manage.Visibility = state.Room.IsOwner ? Visibility.Visible : Visibility.Collapsed;
        };
        state.RenderAccess();
        manage.Click += (_, _) => ShowGroupAccess(state);
    }

    /// <summary>
    /// Replaces a room window's summary and redraws what depends on it. Summaries for rooms whose
    /// window is already closed are ignored.
    /// </summary>
    private void ApplyRoomSummary(RoomChat state, RoomSummary summary)
    {
        if (state.Closed) return;
        // A change in access revision or mode means membership rules changed, so the loaded
        // history is discarded before the new summary takes effect.
        if (state.Room.AccessRevision != summary.AccessRevision || state.Room.AccessMode != summary.AccessMode)
            InvalidateRoomHistory(state);
        state.Room = summary;
        state.RenderAccess?.Invoke();
        RefreshRoomPresenceScope(state);
    }

    /// <summary>
    /// Fetches every room summary, saves and redraws the room list, then pushes each open window's
    /// matching summary into it.
    /// </summary>
    private async Task RefreshGroupSummaries(ApiClient client, LocalStore store)
    {
        var rooms = await client.Get<List<RoomSummary>>("api/rooms");
        // The fetch may finish after an account switch. Its result is dropped rather than written
        // into the newer account's store.
        if (!ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
        store.Data.Rooms = rooms;
        await store.SaveAsync();
        RenderRoomList(rooms);
        // A snapshot of the open room windows is iterated. Windows whose room is missing from the
        // response keep their current summary.
        foreach (var state in roomWindows.Values.ToArray())
        {
            var summary = rooms.FirstOrDefault(x => x.Id == state.Room.Id);
            if (summary is not null) ApplyRoomSummary(state, summary);
        }
    }
    /// <summary>
    /// Lets only the owner change the access mode. If the room window is closed or the user isn't
    /// the owner, nothing opens.
    /// </summary>
    private void ShowGroupAccess(RoomChat state)
    {
        if (state.Closed || !state.Room.IsOwner) return;
        var window = ValbenixDialog.Create(state.Window, "Group Access", 550, 440, "ShowGroupAccess");
        var panel = new StackPanel { Margin = new Thickness(18) };
        window.Content = new ScrollViewer { Content = panel };
        var mode = GroupAccessChooser(state.Room.AccessMode);
        panel.Children.Add(RoomText("Who can join and invite"));
        panel.Children.Add(mode);
        var explanation = RoomText(GroupAccessDescription(state.Room.AccessMode));
        panel.Children.Add(explanation);
        mode.SelectionChanged += (_, _) => explanation.Text = GroupAccessDescription(SelectedGroupAccess(mode));
        panel.Children.Add(RoomText("Opening this group makes its name discoverable and lets anyone join. New members can read retained group history, including messages sent before this change. Closing it later does not remove existing members or undo what they have seen."));
        var confirm = new CheckBox { Content = "I understand that new members can read retained history.", Margin = new Thickness(4) };
        panel.Children.Add(confirm);
        var status = RoomText("");
        panel.Children.Add(status);
        var save = RoomButton("Save Access");
        var cancel = RoomButton("Cancel");
        cancel.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(save, cancel));
        // The access revision this dialog last saw is sent with each change. It advances after a
        // successful save, and after a refresh when a save fails, so a retry always carries the
        // latest known revision.
        var revision = state.Room.AccessRevision;
        save.Click += async (_, _) =>
        {
            if (state.Closed || !ReferenceEquals(api, state.Client) || !ReferenceEquals(local, state.Store)) return;
            var policy = SelectedGroupAccess(mode);
            // Explicit confirmation is required only when a group moves into Open from another
            // mode. Staying Open, or moving to Closed or InviteOnly, needs no checkbox.
            if (policy == "Open" && state.Room.AccessMode != "Open" && confirm.IsChecked != true)
            {
                status.Text = "Confirm the history disclosure before opening this group.";
                return;
            }
            save.IsEnabled = false;
            status.Text = "Saving group access…";
            try
            {
                // The room's own client is used, not the field, which is why the check above
                // compares the two first.
                var updated = await state.Client.Post<RoomSummary>($"api/rooms/{state.Room.Id}/access",
                    new RoomAccessChange(policy, revision));
                ApplyRoomSummary(state, updated);
                revision = updated.AccessRevision;
                // After a successful change, all summaries are refreshed and the room is reloaded,
                // because InvalidateRoomHistory may have cleared its messages when the revision
                // changed.
                await RefreshGroupSummaries(state.Client, state.Store);
                await LoadRoom(state, false);
                window.Close();
            }
            catch (Exception exception)
            {
                // On failure the dialog reloads the server's current setting, so the user retries
                // against what is actually in force.
                status.Text = Friendly(exception) + " Refreshing the current access setting…";
                try
                {
                    await RefreshGroupSummaries(state.Client, state.Store);
                    revision = state.Room.AccessRevision;
                    // Sets the chooser from the refreshed mode: Open selects index 2, InviteOnly
                    // selects 1, and any other mode selects 0.
                    mode.SelectedIndex = state.Room.AccessMode == "Open" ? 2 :
                        state.Room.AccessMode == "InviteOnly" ? 1 : 0;
                    status.Text = Friendly(exception) + " Current access refreshed. Review it and retry.";
                }
                catch
                {
                    // Shown when both the save and the follow-up refresh fail; the chooser and
                    // revision then keep their earlier values.
                    status.Text = Friendly(exception) + " Close and reopen Group Access to retry.";
                }
            }
            finally { save.IsEnabled = true; }
        };
        ValbenixDialog.ShowTask(window);
    }

    /// <summary>
    /// The search runs in two steps. A suggestions request checks that the name matches anything,
    /// then a search request loads result pages. Each page replaces the previous one rather than
    /// adding to it.
    /// </summary>
    private void ShowOpenGroups()
    {
        if (api is null || local is null) return;
        var client = api; var store = local;
        var window = ValbenixDialog.Create(this, "Discover Open Groups", 600, 580, "ShowOpenGroups");
        var panel = new StackPanel { Margin = new Thickness(16) };
        window.Content = new ScrollViewer { Content = panel };
        panel.Children.Add(ScreenHelp.Heading("Find Groups", "Type at least three characters of a group name for suggestions from the server. Only Open groups appear. Selecting a name fills the field; Join Group explicitly joins and gives access to retained history.", 16));
        var search = new TextBox { MaxLength = 100, Margin = new Thickness(4) };
        panel.Children.Add(RoomText("Group name"));
        panel.Children.Add(search);
        var status = RoomText("");
        var results = new StackPanel();
        panel.Children.Add(status); panel.Children.Add(results);
        var searchButton = RoomButton("Search / Retry");
        // Load More Groups stays hidden until a page reports further results.
        var next = RoomButton("Load More Groups"); next.Visibility = Visibility.Collapsed;
        var clear = RoomButton("Cancel Search");
        var close = RoomButton("Close"); close.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(searchButton, close, next, clear));
        // offset mirrors the next page position from the last page; active drops to false when the
        // window closes.
        var offset = 0; var active = true;
        // filling stops a second request from starting while one is in flight, whether it comes
        // from a button or the window's Loaded event.
        var filling = false; var querySnapshot = "";
        // Non-null only while a search has pages left to load. Clearing it makes Load More start a
        // fresh search instead.
        PendingOpenGroupQuery? pending = null;
        window.Closed += (_, _) => active = false;
        // Any edit to the name abandons the current results, because they no longer match the text
        // in the box.
        search.TextChanged += (_, _) => ClearOpenGroupDiscovery("Select Find Groups to search again.");
        searchButton.Click += async (_, _) => await fill(false);
        // If the paging state was cleared, Load More falls back to a full new search of the
        // current text.
        next.Click += async (_, _) => { if (pending is null) await fill(false); else await loadPage(false); };
        clear.Click += (_, _) => ClearOpenGroupDiscovery("Search canceled. Select Find Groups to try again.");
        void ClearOpenGroupDiscovery(string message)
        {
            pending = null;
            offset = 0;
            querySnapshot = "";
            results.Children.Clear();
            next.Visibility = Visibility.Collapsed;
            clear.Visibility = Visibility.Collapsed;
            status.Text = message;
        }
        // Requests the page at pending's current offset and shows it. It does nothing without a
        // pending search, or while another request is running.
        async Task loadPage(bool incremental = true)
        {
            if (!active || filling || pending is null || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
            filling = true; next.IsEnabled = false; clear.IsEnabled = false;
            status.Text = incremental ? "Loading more safe open groups…" : "Searching again…";
            try
            {
                // The request body is built from pending's stored query and NextOffset, not from
                // the search box, so paging continues the original search even if the box has
                // since changed.
                var page = await client.Post<OpenGroupDirectoryPage>("api/rooms/open/search",
                    new OpenGroupDirectoryRequest(pending.SnapshotQuery));
                // The search may have been canceled or the window closed while awaiting. The late
                // page is then discarded.
                if (!active || pending is null) return;
                // Worked example: a page with HasMore true and NextOffset 20 gives 20, and the
                // next request asks from 20. With HasMore false, or a NextOffset of 0 or less, the
                // result is 0, and the search ends.
                offset = GroupDirectoryCursor.On(page);
                pending.NextOffset = offset;
                if (offset == 0) pending = null;
                // Results are replaced, not appended, so each page shows only its own groups.
                results.Children.Clear();
                foreach (var group in page.Groups)
                {
                    var border = new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Margin = new Thickness(4), Padding = new Thickness(10) };
                    var row = new StackPanel();
                    row.Children.Add(RoomText(group.Name));
                    row.Children.Add(RoomText(GroupAccessLabel(group.AccessMode)));
                    row.Children.Add(RoomText(GroupAccessDescription(group.AccessMode)));
                    row.Children.Add(RoomText($"{group.MemberCount} active members"));
                    var use = RoomButton("Use Name");
                    // Use Name only copies the name into the box. That edit raises TextChanged,
                    // which clears the results and paging state.
                    use.Click += (_, _) => search.Text = group.Name;
                    row.Children.Add(use);
                    var join = RoomButton("Join Group");
                    join.Click += async (_, _) =>
                    {
                        if (!active || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
                        join.IsEnabled = false;
                        status.Text = "Joining group…";
                        try
                        {
                            var room = await client.Post<RoomSummary>($"api/rooms/{group.Id}/join", new { });
                            // If the window closed or the account changed during the join, the
                            // joined room is not opened here.
                            if (!active || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
                            window.Close();
                            await OpenRoom(room);
                        }
                        catch (Exception exception) { if (active) { status.Text = Friendly(exception) + " Retry when ready."; join.IsEnabled = true; } }
                    };
                    row.Children.Add(join);
                    border.Child = row; results.Children.Add(border);
                }
                // More results exist only if the page cursor kept pending alive. Both Load More
                // and Cancel Search follow that.
                var more = pending is not null;
                next.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
                clear.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
                status.Text = results.Children.Count == 0 ? "No Open groups matched that name." : "";
            }
            catch (Exception exception) { if (active) status.Text = Friendly(exception) + " Select the button again to retry, or change the name."; }
            finally { filling = false; next.IsEnabled = true; clear.IsEnabled = true; }
        }
        // Starts a new search from the trimmed box text, resetting paging to the first page before
        // loading it.
        async Task fill(bool incremental)
        {
            if (!active || filling || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
            var query = search.Text.Trim();
            // Names shorter than three characters after trimming never reach the server.
            if (query.Length < 3) { status.Text = "Continue typing at least three characters, then press Enter or Search."; return; }
            // A new pending query starts at offset 0, because its NextOffset field starts at zero.
            pending = new PendingOpenGroupQuery(query);
            offset = 0;
            filling = true;
            querySnapshot = query;
            next.Visibility = Visibility.Collapsed;
            clear.Visibility = Visibility.Collapsed;
            searchButton.IsEnabled = false; clear.IsEnabled = true;
            status.Text = "Searching…";
            results.Children.Clear();
            try
            {
                // The suggestions call only decides whether to continue. Its groups are counted,
                // never displayed, and the page request that follows does the listing.
                var response = await client.Post<OpenGroupDirectoryResponse>("api/rooms/open/suggestions",
                    new OpenGroupDirectoryRequest(pending.SnapshotQuery));
                if (!active || pending is null) return;
                // An empty suggestion list stops here, and the finally block still runs to release
                // filling and re-enable Search.
                if (response.Groups.Count == 0) { status.Text = "No Open groups matched that name."; return; }
            }
            catch (Exception exception) { if (active) status.Text = Friendly(exception) + " Select the button again to retry, or change the name."; return; }
            finally { filling = false; searchButton.IsEnabled = true; }
            // Runs after the finally block has cleared filling; otherwise loadPage would see a
            // request in progress and return without loading.
            await loadPage(incremental);
        }
        // A search runs as soon as the dialog loads. With an empty box, that only shows the
        // three-character hint.
        window.Loaded += async (_, _) => await fill(false);
        ValbenixDialog.ShowTask(window);
    }
    /// <summary>
    /// Holds one search's text together with the offset of its next page. Each read of
    /// SnapshotQuery builds a fresh request from both.
    /// </summary>
    private sealed class PendingOpenGroupQuery(string query)
    {
        public int NextOffset;
        public OpenGroupQuery SnapshotQuery => new(query, NextOffset);
    }

    private static class GroupDirectoryCursor
    {
        /// <summary>
        /// A page counts as continuing only when the server says there is more and gives a positive
        /// offset; every other case returns 0, which ends paging.
        /// </summary>
        internal static int On(OpenGroupDirectoryPage page) => page.HasMore && page.NextOffset > 0 ? page.NextOffset : 0;
    }

    /// <summary>
    /// Lists pending invitations with Join and Don't Join buttons, and reloads the list after each
    /// answer.
    /// </summary>
    private void ShowRoomInvitations()
    {
        if (api is null || local is null) return;
        var client = api; var store = local;
        var window = ValbenixDialog.Create(this, "Group Invitations", 580, 560, "ShowRoomInvitations");
        var panel = new StackPanel { Margin = new Thickness(16) };
        window.Content = new ScrollViewer { Content = panel };
        panel.Children.Add(RoomText("Accepting joins the group and gives you access to its retained history. Declining does not join the group."));
        var status = RoomText(""); var results = new StackPanel();
        panel.Children.Add(status); panel.Children.Add(results);
        var refresh = RoomButton("Refresh Invitations");
        var close = RoomButton("Close"); close.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(refresh, close));
        var active = true;
        window.Closed += (_, _) => active = false;
        refresh.Click += async (_, _) => await fill();
        // Clears the list before fetching, so a failed fetch leaves an empty list with the error
        // as status.
        async Task fill()
        {
            if (!active || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
            refresh.IsEnabled = false;
            status.Text = "Checking…";
            results.Children.Clear();
            try
            {
                var invitations = await client.Get<List<RoomInvitation>>("api/rooms/invitations");
                // The list is only drawn if the window is still open and the account is unchanged
                // after the fetch.
                if (!active || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
                foreach (var invitation in invitations)
                {
                    var border = new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Margin = new Thickness(4), Padding = new Thickness(10) };
                    var row = new StackPanel();
                    row.Children.Add(RoomText(invitation.RoomName));
                    row.Children.Add(RoomText(invitation.InviterName is null ? "Group invitation" : "From " + invitation.InviterName));
                    row.Children.Add(RoomText(GroupAccessLabel(invitation.AccessMode) + " group · " +
                        GroupAccessDescription(invitation.AccessMode)));
                    var accept = ChatButton("Join Group");
                    accept.IsDefault = true;
                    // Each button captures its own invitation's id, so answering one invitation
                    // never affects another.
                    accept.Click += async (_, _) => await Respond(invitation.Id, true);
                    var decline = ChatButton("Don't Join");
                    decline.Click += async (_, _) => await Respond(invitation.Id, false);
                    var actions = ChatActions(accept, decline);
                    row.Children.Add(actions);
                    border.Child = row; results.Children.Add(border);
                }
                status.Text = invitations.Count == 0 ? "No pending group invitations." : "";
            }
            catch (Exception exception) { if (active) status.Text = Friendly(exception); }
            finally { refresh.IsEnabled = true; }
        }
        // Posts the accept or decline choice, forces a room poll so an accepted group appears in
        // the room list, then reloads the invitations.
        async Task Respond(Guid id, bool accept)
        {
            if (!active || !ReferenceEquals(api, client) || !ReferenceEquals(local, store)) return;
            status.Text = accept ? "Joining…" : "Declining…";
            try
            {
                await client.Post($"api/rooms/invitations/{id}/{(accept ? "accept" : "decline")}", new { });
                await PollRoomsSafely(force: true);
                await fill();
            }
            catch (Exception exception) { if (active) status.Text = Friendly(exception); }
        }
        window.Loaded += async (_, _) => await fill();
        ValbenixDialog.ShowTask(window);
    }
    /// <summary>
    /// Messaging needs a loaded consent with age setup complete. An agreement requirement or an
    /// adult-and-teen notice each need YouAcknowledged as well. A null Consent always returns
    /// false.
    /// </summary>
    private static bool RoomAllowsMessages(RoomChat s) => s.Consent is { AgeSetupRequired: false } consent
        && (!consent.RequiresAgreement || consent.YouAcknowledged)
        && (!consent.AdultTalkingToTeen || consent.YouAcknowledged);

    /// <summary>
    /// Picks one status line in priority order: incomplete age setup, then the teen notice, then no
    /// agreement needed, then agreement pending, and finally agreement given.
    /// </summary>
    private static string RoomConsentStatus(RoomConsent consent) =>
        consent.AgeSetupRequired ? "Group age setup is incomplete. Messaging will be available once private age setup is complete." :
        consent.AdultTalkingToTeen ? consent.YouAcknowledged ? "You reviewed the teen-safety notice. Age restrictions continue to apply." :
            consent.PublicTeenAudience ? "This public chat is open to teenagers and adults. Review the teen-safety notice before chatting." :
            "This chat includes a teenager. Review the teen-safety notice before chatting." :
        !consent.RequiresAgreement ? "You can chat now. Age restrictions continue to apply." :
        !consent.YouAcknowledged ? "Review the shared choices from everyone’s defaults before chatting. You do not need to change your choices or wait for anyone else." :
        "You reviewed the current shared boundaries. You can chat now.";

    /// <summary>
    /// Inserts the consent gate at the top of the room's bottom panel and adds a Chat Boundaries
    /// button. Both open the same review dialog.
    /// </summary>
    private void InitializeRoomConsent(RoomChat s, StackPanel bottom, WrapPanel actions)
    {
        var gate = new StackPanel();
        gate.Children.Add(RoomText("Before You Start Chatting"));
        s.ConsentText = RoomText("");
        gate.Children.Add(s.ConsentText);
        var review = ChatButton("Review Before Chatting");
        review.Click += async (_, _) => await OpenRoomConsent(s);
        gate.Children.Add(review);
        s.ConsentGate = new Border { Child = gate, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        bottom.Children.Insert(0, s.ConsentGate);
        var settings = ChatButton("Chat Boundaries");
        settings.Click += async (_, _) => await OpenRoomConsent(s);
        actions.Children.Add(settings);
        // Draws the gate once at once, so the room starts hidden until a consent result permits
        // messaging.
        RenderRoomConsentGate(s);
    }

    /// <summary>
    /// Shows either the message list and input or the consent gate, never both, according to
    /// RoomAllowsMessages.
    /// </summary>
    private static void RenderRoomConsentGate(RoomChat s)
    {
        var allowed = RoomAllowsMessages(s);
        // Loaded messages are discarded whenever messaging is not allowed, so they are not kept
        // behind a hidden list.
        if (!allowed) InvalidateRoomHistory(s);
        s.Scroll.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        s.Input.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        // The send controls follow the input box, so they appear and disappear together.
        if (s.SendActions is not null) s.SendActions.Visibility = s.Input.Visibility;
        if (s.ConsentGate is not null) s.ConsentGate.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
        // A stored error takes priority over the consent status. With neither, the gate invites a
        // retry and notes that the draft stays saved.
        if (s.ConsentText is not null)
            s.ConsentText.Text = s.ConsentError.Length > 0 ? s.ConsentError :
                s.Consent is not null ? RoomConsentStatus(s.Consent) :
                "Checking chat boundaries… Choose Review Before Chatting to retry. Your draft stays saved.";
    }

    /// <summary>
    /// Fetches the room's consent state, and combines concurrent calls: while a refresh is still
    /// running, callers get that same task instead of starting a second request.
    /// </summary>
    private Task RefreshRoomConsent(RoomChat s)
    {
        if (s.Closed) return Task.CompletedTask;
        if (s.ConsentRefresh is { IsCompleted: false } running) return running;
        s.ConsentRefresh = RefreshRoomConsentCore();
        return s.ConsentRefresh;
        // On success, stores the consent, clears the error and passes the result to any open
        // review dialog through RenderConsent. Afterwards it always redraws the gate and restarts
        // the draft save timer, unless the room closed meanwhile.
        async Task RefreshRoomConsentCore()
        {
            try
            {
                var consent = await s.Client.Get<RoomConsent>($"api/rooms/{s.Room.Id}/agreement");
                if (s.Closed) return;
                s.Consent = consent;
                s.ConsentError = "";
                s.RenderConsent?.Invoke(consent);
            }
            catch (OperationCanceledException) when (s.Closed)
            {
                // Cancellation caused by closing the room ends quietly, without an error, redraw
                // or timer restart.
                return;
            }
            catch (Exception exception)
            {
                if (s.Closed) return;
                // The error text is stored only when no consent has loaded yet. A refresh that
                // fails after an earlier success keeps the earlier consent in force.
                if (s.Consent is null) s.ConsentError = "Could not check chat boundaries. Choose Review Before Chatting to retry. " + Friendly(exception);
                // Tells an open review dialog that this refresh failed, so it can uncheck its
                // confirmation and show the error.
                s.ConsentUnavailable?.Invoke();
            }
            if (s.Closed) return;
            RenderRoomConsentGate(s);
            // The draft save timer restarts only after a completed refresh, whatever its outcome.
            s.DraftSaveTimer?.Start();
        }
    }

    /// <summary>
    /// Opens one review dialog per room. A second request brings the existing dialog forward and
    /// refreshes its data instead of opening another.
    /// </summary>
    private async Task OpenRoomConsent(RoomChat s)
    {
        if (s.Closed) return;
        if (s.ConsentWindow is { } open) { open.Activate(); await RefreshRoomConsent(s); return; }
        await RefreshRoomConsent(s);
        // Without a loaded consent there is nothing to review, so no dialog opens; the gate shows
        // the error instead.
        if (s.Closed || s.Consent is not {} loaded) return;
        // Checked again after the await, because another call may have opened the dialog while
        // this one waited for the refresh.
        if (s.ConsentWindow is { } activeDialog) { activeDialog.Activate(); return; }
        var dialog = ValbenixDialog.Create(s.Window, s.Room.Name + " · Before You Chat", 720, 760, "OpenRoomConsent");
        // Stored on the room before any await so later calls find this dialog; the Closed handler
        // clears it.
        s.ConsentWindow = dialog;
        var frame = new DockPanel { Margin = new Thickness(18) };
        var body = new StackPanel();
        var introduction = RoomText("");
        body.Children.Add(introduction);
        body.Children.Add(RoomText("Shared choices are not blanket permission. Anyone may change their mind. Changes to shared boundaries or membership require a new review. You can change your defaults in Setup or existing friend choices from Messages."));
        var status = RoomText("");
        body.Children.Add(status);
        var table = new ContentControl();
        body.Children.Add(table);
        var footer = new StackPanel();
        var feedback = RoomText("");
        footer.Children.Add(feedback);
        var reviewed = new CheckBox { Content = new TextBlock { Text = "I have reviewed the group's shared choices and agree to respect these boundaries.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(4) };
        footer.Children.Add(reviewed);
        var agree = RoomButton("Continue To Chat");
        var refresh = RoomButton("Refresh");
        var cancel = RoomButton("Cancel");
        footer.Children.Add(ValbenixDialog.Actions(agree, cancel, refresh));
        var shown = loaded;
        // The review object gets every control and the consent shown at opening. Its handlers
        // drive the Continue and Refresh buttons below.
        var review = new RoomConsentReview { owner = this, s = s, shown = shown, dialog = dialog, reviewed = reviewed, agree = agree, refresh = refresh, status = status, feedback = feedback };
        // Redraws the dialog for a consent result. It is stored as RenderConsent so each later
        // refresh updates this dialog too.
        void Render(RoomConsent consent)
        {
            if (s.Closed) return;
            introduction.Text = consent.AdultTalkingToTeen
                ? (consent.PublicTeenAudience ? "Teenagers and adults may participate in this public chat. " : "This chat includes someone aged 13–17. ") + "Keep conversation appropriate for teenagers. Do not send sexual content, ask for intimate images, pressure anyone to meet or leave home, or encourage unsafe behavior. Use Report if something concerns you."
                : "These shared choices come from everyone’s defaults and any existing friend choices. Review the matches; no changes are required.";
            // The table of shared choices appears only when agreement is required and age setup is
            // complete.
            table.Content = consent.RequiresAgreement && !consent.AgeSetupRequired ? BuildRoomConsentGroups(consent.Shared) : null;
            // The confirmation checkbox and Continue button appear when either an agreement or the
            // teen notice needs acknowledgment, and only after age setup is complete.
            reviewed.Visibility = agree.Visibility = (consent.RequiresAgreement || consent.AdultTalkingToTeen) && !consent.AgeSetupRequired ? Visibility.Visible : Visibility.Collapsed;
            review.ShowConsent(consent);
        }
        s.RenderConsent = Render;
        s.ConsentUnavailable = () => { if (s.Closed) return; reviewed.IsChecked = false; feedback.Text = s.ConsentError; review.UpdateControls(); };
        Render(shown);
        reviewed.Checked += (_, _) => review.UpdateControls();
        reviewed.Unchecked += (_, _) => review.UpdateControls();
        agree.Click += review.Acknowledge;
        refresh.Click += review.RefreshConsent;
        cancel.Click += (_, _) => { dialog.DialogResult = false; dialog.Close(); };
        // Closing unhooks the callbacks and the window reference, so later refreshes no longer
        // touch this dialog and the next open creates a new one.
        dialog.Closed += (_, _) =>
        {
            s.RenderConsent = null;
            s.ConsentUnavailable = null;
            s.ConsentWindow = null;
        };
        // The footer is added first and docked at the bottom, so the remaining space goes to the
        // scrolling body and the buttons stay visible.
        DockPanel.SetDock(footer, Dock.Bottom);
        frame.Children.Add(footer);
        frame.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = frame;
        ValbenixDialog.ShowTask(dialog);
    }
    /// <summary>
    /// Lists categories in two sections, Agreed then Not Agreed, each grouped by
    /// ConversationConsentGroup. Only a mode of exactly "Blocked" counts as not agreed.
    /// </summary>
    private StackPanel BuildRoomConsentGroups(ContentSummary summary)
    {
        var panel = new StackPanel();
        foreach (var allowed in new[] { true, false })
        {
            panel.Children.Add(new TextBlock { Text = allowed ? "Agreed" : "Not Agreed", FontWeight = FontWeights.Bold,
                FontSize = 18, Margin = new Thickness(4, 16, 4, 4) });
            // "propositions" and "gender-sharing" never appear in either section. A section with
            // no categories shows "None.".
            var cats = ContentPolicy.Categories.Where(c => c.Id != "propositions" && c.Id != "gender-sharing" && (AgreementMode(summary, c) != "Blocked") == allowed).ToArray();
            if (cats.Length == 0) panel.Children.Add(RoomText("None."));
            foreach (var group in cats.GroupBy(ConversationConsentGroup))
            {
                panel.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(4, 8, 4, 4) });
                // "general" is shown as Basic Messages. "Ask Me First" is added only in the Agreed
                // section, for categories whose mode is "Ask Before Showing".
                foreach (var c in group) panel.Children.Add(RoomText((c.Id == "general" ? "Basic Messages" : c.Name) + (allowed && AgreementMode(summary, c) == "Ask Before Showing" ? " · Ask Me First" : "")));
            }
        }
        return panel;
    }
    /// <summary>
    /// Orders messages into depth-first reply threads. Example: root A, replies B then C to A, and
    /// D replying to C yield A at depth 0, B and C at 1, and D at 2.
    /// </summary>
    private static IEnumerable<(RoomMessage Message, int Depth)> PublicRoomThreadOrder(IEnumerable<RoomMessage> source)
    {
        // Deleted messages are dropped first, and for a repeated Id only the first copy is kept.
        var messages = source
            .Where(message => !message.Deleted)
            .GroupBy(message => message.Id).Select(group => group.First())
            .ToList();
        var ids = messages.Select(message => message.Id).ToHashSet();
        // Replies are indexed only under parents still in the list, each sibling group sorted by
        // time and then Id.
        var children = messages.Where(message => message.ReplyToId is { } reply && ids.Contains(reply))
            .GroupBy(message => message.ReplyToId!.Value)
            .ToDictionary(group => group.Key, group => group.OrderBy(message => message.CreatedAt).ThenBy(message => message.Id).ToList());
        // A message becomes a root if it replies to nothing or its parent is absent, for example
        // because the parent was deleted. Roots are ordered by time and then Id.
        foreach (var root in messages.Where(message => message.ReplyToId is not { } reply || !ids.Contains(reply))
            .OrderBy(message => message.CreatedAt).ThenBy(message => message.Id))
        {
            // An explicit stack walks each thread, so deep reply chains don't need recursion.
            var stack = new Stack<(RoomMessage Message, int Depth)>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;
                if (!children.TryGetValue(current.Message.Id, out var replies)) continue;
                // Replies are pushed in reverse so the earliest one pops first and keeps
                // chronological order among siblings.
                for (var i = replies.Count - 1; i >= 0; i--) stack.Push((replies[i], current.Depth + 1));
            }
        }
    }
}
