/*
 * Three dialogs for group chats: searching and joining Open groups, answering pending group
 * invitations, and reviewing a chat's shared boundaries before chatting. Each dialog records the
 * API client, local store and, for consent, the user at the start, then checks them again after
 * every await. A response that arrives after the window closed or the session changed is dropped.
 * Consent fetches share a per-chat epoch counter, so only the newest fetch may update state. An
 * open boundaries window registers callbacks on the chat, and each fetch renders into the window
 * through them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds the join dialog. All handlers share the local `pending`, which holds the cancellation
    /// source of the search that currently owns the results list. Starting, refreshing or picking a
    /// result cancels it first.
    /// </summary>
    async void JoinRoom(object sender, RoutedEventArgs e)
    {
        if (api == null) return;
        // `client` and `ownerStore` are compared with `api` and `local` after each await. If a
        // different client or store has been installed, late results are not shown in this window.
        ApiClient client = api;
        LocalStore ownerStore = local;
        CancellationTokenSource pending = null;
        Window window = UIWindow<MainWindow>(LanguageManager.text("M_547"), 830, 670);
        Brush accent = Frames.accentBrush();
        StackPanel panel = new() { Margin = new Thickness(18) };
        TextBlock heading = new() { Text = "Join an Open group", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = accent };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        panel.Children.Add(heading);
        panel.Children.Add(new TextBlock { Text = "Type at least three letters. Suggestions dim names already on your friend lists; nearer identical matches are listed first. Choose a name to fill the field. No message, member list, or owner detail is shown before you join. Closed, Invite Only, and hidden groups still need an invitation.", Margin = new Thickness(0, 8, 0, 16), TextWrapping = TextWrapping.Wrap });
        TextBox search = new() { AcceptsReturn = false, Margin = new Thickness(0, 0, 0, 10) };
        search.SetResourceReference(FrameworkElement.StyleProperty, "UniversalFieldTheme");
        AutomationProperties.SetName(search, "Search Open group names");
        panel.Children.Add(search);
        Button find = RoomButton("Search / Retry"), refresh = RoomButton("Refresh Search");
        // The left margin only matters when both buttons share one action row. In the stacked
        // layout the refresh button sits flush under Search.
        refresh.Margin = new Thickness(started ? 8 : 0, 0, 0, 12);
        if (started) panel.Children.Add(ValbenixDialog.Actions(find, refresh));
        else { find.HorizontalAlignment = HorizontalAlignment.Left; panel.Children.Add(find); panel.Children.Add(refresh); }
        TextBlock status = new() { Text = "Search starts after you pause typing. You can also retry immediately.", Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        ScrollViewer scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 385 };
        StackPanel results = new() { Margin = new Thickness(0, 8, 0, 0) };
        scroller.Content = results;
        panel.Children.Add(scroller);
        Button next = RoomButton(LanguageManager.text("J_51")); next.HorizontalAlignment = HorizontalAlignment.Left; next.Margin = new Thickness(0, 10, 0, 0); next.Visibility = Visibility.Collapsed;
        panel.Children.Add(next);
        Button close = RoomButton(LanguageManager.text("J_06")); close.HorizontalAlignment = HorizontalAlignment.Left; close.Margin = new Thickness(0, 10, 0, 0);
        close.Click += (_, _) => window.Close();
        panel.Children.Add(close);
        window.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        // Paging state shared by every `Fill` call. `offset` is the next page start and
        // `querySnapshot` is the query those pages belong to.
        bool active = true;
        int offset = 0;
        string querySnapshot = null;
        // Closing marks the dialog inactive and cancels any in-flight search. `Current()` then
        // fails, and late pages never touch the closed window.
        window.Closed += (_, _) => { active = false; pending?.Cancel(); };
        // Set while a suggestion writes its name into the box. The TextChanged handler then skips
        // `Fill`, so choosing a name does not start a new search that would wipe the chosen row.
        bool filling = false;
        // Every keystroke starts a debounced `Fill`, and each new call cancels the previous one's
        // delay. For example, typing "abcd" quickly cancels the waits for "abc" and leaves only
        // the last 300 ms wait to reach the network.
        search.TextChanged += async (_, _) => { if (!filling) await Fill(reset: true, debounce: true); };
        find.Click += async (_, _) => await Fill(reset: true);
        next.Click += async (_, _) => await Fill(reset: false);
        // Only cancels the current request and does not start a new one. The user must choose
        // Search / Retry to search again.
        refresh.Click += (_, _) => { pending?.Cancel(); status.Text = "Search canceled. Use Search / Retry to try again."; };
        window.Loaded += (_, _) => search.Focus();
        // With `reset` true, this starts a fresh query from the box at offset 0 and clears the
        // list. With `reset` false, it fetches the next page of `querySnapshot`, appending to the
        // existing rows.
        async Task Fill(bool reset, bool debounce = false)
        {
            // A completed or canceled Fill closes the shared cancellation source. Replace it
            // before every new network request so Search/Retry and Load More remain usable.
            pending?.Cancel();
            // Load More reuses the snapshot rather than the box text, so text edited but not yet
            // searched never mixes pages of two queries.
            string query = reset ? search.Text.Trim() : querySnapshot;
            if (reset) { results.Children.Clear(); offset = 0; querySnapshot = query; next.Visibility = Visibility.Collapsed; }
            // Queries under three characters return before a new source is created. The earlier
            // request has already been canceled, and on reset the list is already empty.
            if (query.Length < 3) { status.Text = "Enter at least three characters of a group name."; return; }
            CancellationTokenSource cancellation = new();
            pending = cancellation;
            // The page start is captured before the await. `offset` only advances when this page
            // arrives, so a canceled request leaves it unchanged for a retry.
            int take = offset;
            next.IsEnabled = false;
            status.Text = debounce ? "Waiting for typing…" : "Searching open groups…";
            // True only while this request still owns the UI: the window is open, the request is
            // neither canceled nor replaced in `pending`, the session is unchanged and no newer
            // query has been snapshotted. It is checked after each await.
            bool Current() => active && !cancellation.IsCancellationRequested && pending == cancellation && api == client && local == ownerStore && querySnapshot == query;
            try
            {
                // A canceled delay throws OperationCanceledException, which the filtered catch
                // below absorbs silently.
                if (debounce) await Task.Delay(300, cancellation.Token);
                if (!Current()) return;
                status.Text = "Searching open groups…";
                // The query is URL-escaped, and pages are 25 items. For example, after a first
                // page whose NextOffset is 25, Load More requests offset=25&limit=25 for the same
                // query.
                RoomDiscoveryPage page = await client.Get<RoomDiscoveryPage>($"api/rooms/discover?q={Uri.EscapeDataString(query)}&offset={take}&limit=25", cancellation.Token);
                if (!Current()) return;
                // Rows are appended, never replaced, so each Load More extends the list under the
                // earlier pages.
                foreach (RoomDiscoveryItem group in page.Items)
                {
                    StackPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
                    results.Children.Add(row);
                    Button name = RoomButton(group.Name);
                    name.HorizontalContentAlignment = HorizontalAlignment.Left;
                    name.Content = GroupNameLabel(group.Name, "Group Chat", double.NaN);
                    row.Children.Add(name);
                    row.Children.Add(RoomText($"{group.MemberCount} members · Open"));
                    Button join = RoomButton("Join Group");
                    row.Children.Add(join);
                    TextBlock feedback = RoomText("");
                    row.Children.Add(feedback);
                    // Picking a name cancels any pending search, fills the box with `filling` set
                    // and then trims the list to this one row. The Join button stays reachable
                    // without a new search.
                    name.Click += (_, _) =>
                    {
                        pending?.Cancel();
                        filling = true;
                        // The finally clears `filling` even if setting the text throws, so later
                        // typing still triggers searches.
                        try { search.Text = group.Name; search.CaretIndex = search.Text.Length; }
                        finally { filling = false; }
                        results.Children.Clear();
                        results.Children.Add(row);
                        next.Visibility = Visibility.Collapsed;
                        status.Text = "Group name filled. Choose Join Group when ready.";
                    };
                    // Joining cancels searches first so no page can repopulate the list. The
                    // button is disabled until the post finishes, which blocks a second join
                    // request.
                    join.Click += async (_, _) =>
                    {
                        pending?.Cancel();
                        if (!active || api != client || local != ownerStore) return;
                        join.IsEnabled = false;
                        feedback.Text = "Joining group…";
                        try
                        {
                            // The join response is the room summary that `OpenRoom` needs. The
                            // dialog closes before the room opens.
                            RoomSummary room = await client.Post<RoomSummary>($"api/rooms/{group.Id}/join", new { });
                            // A session change or closed window during the post leaves the dialog
                            // as it is, and the room is not opened.
                            if (!active || api != client || local != ownerStore) return;
                            feedback.Text = "Joined";
                            join.Content = "Joined";
                            window.Close();
                            await OpenRoom(room);
                        }
                        catch (Exception ex)
                        {
                            // Errors are shown only while the window is open and the session
                            // unchanged, and the button is re-enabled for a retry.
                            if (active && api == client && local == ownerStore)
                            {
                                feedback.Text = Friendly(ex) + " Retry when ready.";
                                join.IsEnabled = true;
                            }
                        }
                    };
                }
                // The server decides the next start, and `HasMore` alone controls whether Load
                // More is offered.
                offset = page.NextOffset;
                next.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
                // The count covers all pages shown so far, so "No matching" appears only when even
                // the first page was empty.
                status.Text = results.Children.Count == 0 ? "No matching Open groups. Try another name." : "Select a suggested group name, or choose Join Group.";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // A newer search or Refresh Search owns the user-visible state.
            }
            catch (Exception ex)
            {
                // The message suggests both retry paths, because `querySnapshot` and `offset`
                // still describe the failed page.
                if (active && api == client && local == ownerStore) status.Text = Friendly(ex) + " Use Search / Retry, or Load More Groups to retry the next page.";
            }
            finally
            {
                // Only the request still recorded in `pending` clears it and re-enables Load More.
                // A superseded request leaves the newer request's state alone, but its own source
                // is always disposed.
                if (pending == cancellation)
                {
                    pending = null;
                    next.IsEnabled = true;
                }

                cancellation.Dispose();
            }
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Lists pending invitations on load and on Refresh. Each row carries its own accept and
    /// decline handlers, which remove the row once the server answers.
    /// </summary>
    async Task GroupInvitations()
    {
        if (api == null) return;
        ApiClient client = api;
        LocalStore ownerStore = local;
        Window window = UIWindow<MainWindow>("Group Invitations", 760, 500);
        StackPanel panel = new() { Margin = new Thickness(18) };
        TextBlock title = new() { Text = "Pending Group Invitations", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Frames.accentBrush() };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        panel.Children.Add(title);
        panel.Children.Add(new TextBlock { Text = "Groups and hidden Private Kine rooms appear here after an authorized friend or RSA member invites you. Each confirmation names who invites, who may see activity, and how the host identifies you.", Margin = new Thickness(0, 8, 0, 16), TextWrapping = TextWrapping.Wrap });
        StackPanel results = new();
        ScrollViewer scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = results, MaxHeight = 370 };
        panel.Children.Add(scroller);
        Button refresh = RoomButton("Refresh Invitations"), close = RoomButton(LanguageManager.text("J_06"));
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.Click += (_, _) => window.Close();
        panel.Children.Add(refresh);
        TextBlock status = new() { Text = "Loading invitations…", Margin = new Thickness(0, 10, 0, 8), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        panel.Children.Add(close);
        window.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        bool active = true;
        // Set false on close so that a list fetched late, or a late answer, does not rebuild or
        // close a dialog that is gone.
        window.Closed += (_, _) => active = false;
        refresh.Click += async (_, _) => await Refresh();
        window.Loaded += async (_, _) => await Refresh();
        // Disables Refresh for the duration of a fetch and restores it in the finally whether the
        // fetch succeeds, fails or is discarded.
        async Task Refresh()
        {
            refresh.IsEnabled = false;
            status.Text = "Loading invitations…";
            try
            {
                var invitations = await client.Get<List<RoomInvitation>>("api/room-invitations");
                // The old rows are cleared only after a fresh list arrived for the same session. A
                // failed refresh keeps the previous rows visible.
                if (!active || api != client || local != ownerStore) return;
                results.Children.Clear();
                foreach (var invitation in invitations)
                {
                    StackPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
                    results.Children.Add(row);
                    row.Children.Add(GroupNameLabel(invitation.RoomName, "Group Chat", double.NaN));
                    row.Children.Add(RoomText(GroupAccessLabel(invitation.AccessMode) + "\nInvited by " + invitation.InviterName));
                    Button accept = RoomButton("Accept Invitation"), decline = RoomButton("Decline");
                    TextBlock feedback = RoomText("");
                    row.Children.Add(ValbenixDialog.Actions(accept, decline));
                    row.Children.Add(feedback);
                    accept.Click += async (_, _) => await Answer(true);
                    decline.Click += async (_, _) => await Answer(false);
                    // Per-row local function that captures this row's invitation, buttons and
                    // feedback text. Every row answers only for itself.
                    async Task Answer(bool joining)
                    {
                        if (api != client || local != ownerStore) return;
                        accept.IsEnabled = decline.IsEnabled = false;
                        feedback.Text = joining ? "Accepting invitation…" : "Declining invitation…";
                        try
                        {
                            RoomSummary room = null;
                            // Only acceptance returns a room summary. After a decline `room` stays
                            // null, so the dialog remains open.
                            if (joining) room = await client.Post<RoomSummary>($"api/room-invitations/{invitation.Id}/accept", new { });
                            else await client.Post($"api/room-invitations/{invitation.Id}/decline", new { });
                            if (!active || api != client || local != ownerStore) return;
                            // The answered row is removed before the room opens. After a decline,
                            // the status reflects the remaining count; for example, removing the
                            // last of one row shows "No pending invitations."
                            results.Children.Remove(row);
                            if (room != null) { window.Close(); await OpenRoom(room); }
                            status.Text = results.Children.Count == 0 ? "No pending invitations." : "Your pending invitations:";
                        }
                        catch (Exception ex)
                        {
                            // Both buttons are re-enabled so the user can retry either answer or
                            // refresh the list.
                            feedback.Text = Friendly(ex) + " Refresh invitations or retry.";
                            accept.IsEnabled = true;
                            decline.IsEnabled = true;
                        }
                    }
                }

                // The rows were just rebuilt from `invitations`, so its count matches what is
                // shown.
                status.Text = invitations.Count == 0 ? "No pending invitations." : "Your pending invitations:";
            }
            catch (Exception ex) { status.Text = Friendly(ex) + " Use Refresh Invitations to retry."; }
            finally { refresh.IsEnabled = true; }
        }
    }
}

public partial class MainWindow
{
    // MARK: Group Chats — multi-party, host-authoritative confidential chats.
    async Task EnsureRoomConsent(RoomChat s)
    {
        // Each call increments the chat's epoch and remembers its own generation, and only the
        // call whose generation is still current may apply a result. For example, if fetch A
        // (generation 1) returns after fetch B (generation 2) started, A sees 2 != 1 and is
        // ignored.
        RoomConsentEpoch epoch = roomConsentEpochs.GetValue(s, _ => new RoomConsentEpoch());
        long generation = ++epoch.Value;
        try
        {
            RoomConsent fetched = await s.Client.Get<RoomConsent>($"api/rooms/{s.Room.Id}/consent");
            // A response is also ignored if the chat closed or the client, store or signed-in user
            // changed while it was in flight.
            if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId || epoch.Value != generation) return;
            // A payload for another room is thrown into the catch below. It is handled like a
            // failed fetch: consent is cleared and the error shown.
            if (fetched.RoomId != s.Room.Id) throw new InvalidOperationException("The host returned consent for a different chat.");
            // The gate is updated first. Then any open boundaries window is re-rendered through
            // its registered `Shown` callback.
            s.Consent = fetched; s.ConsentError = ""; RenderRoomConsentGate(s); s.RenderConsent?.Invoke(fetched);
        }
        catch (Exception ex)
        {
            if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId || epoch.Value != generation) return;
            // Clearing `Consent` keeps Agree disabled, because `Gate` requires a loaded consent.
            // The open window is told to uncheck its box and show the error.
            s.Consent = null; s.ConsentError = "Could not check chat boundaries. Choose Review Before Chatting to retry. " + Friendly(ex); RenderRoomConsentGate(s); s.ConsentUnavailable?.Invoke();
        }
    }

    /// <summary>
    /// Opens, or re-activates, the single boundaries window for a chat. While it is open, its
    /// `Shown` callback receives every consent fetch for that chat.
    /// </summary>
    void RoomConsentWindow(RoomChat s)
    {
        // Nothing can be reviewed until a consent payload has been fetched.
        if (s.Consent == null) return;
        // A window already registered and still present is reused, so two windows never compete
        // for the chat's callbacks.
        if (s.ConsentWindow != null && s.ReviewTalkRoute.IsPresent(s.ConsentWindow)) { s.ConsentWindow.Activate(); return; }
        Window window = UIWindow<MainWindow>("Chat Boundaries", 760, 520);
        StackPanel panel = new() { Margin = new Thickness(20) };
        TextBlock heading = new() { Text = "Chat Boundaries", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = accentBrush() };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        panel.Children.Add(heading);
        TextBlock status = new() { Foreground = accentBrush(), TextWrapping = TextWrapping.Wrap };
        TextBlock introduction = new() { TextWrapping = TextWrapping.Wrap, Opacity = .9, Margin = new Thickness(0, 8, 0, 10) };
        CheckBox reviewed = new() { IsThreeState = false };
        reviewed.SetResourceReference(FrameworkElement.StyleProperty, "CheckBoxTheme");
        AutomationProperties.SetName(reviewed, "I Reviewed Boundaries");
        AutomationProperties.SetDescription(reviewed, "Required; is required before you can agree and chat.");
        ContentControl mapFrame = new() { Margin = new Thickness(0, 12, 0, 8), MinHeight = 190, Background = panelColor(0.28), BorderBrush = accentBrush(), BorderThickness = new Thickness(1) };
        AutomationProperties.SetName(mapFrame, "Shared chat boundaries");
        AutomationProperties.SetDescription(mapFrame, "Preview only. Named choices here belong to one participant. Only groups and the final agreed status summarized below are enforced.");
        TextBlock feedback = new() { Foreground = accentBrush(), TextWrapping = TextWrapping.Wrap };
        Button agree = Button("Agree - Metadata Only"), refresh = Button("Refresh Boundaries"), close = Button("Review Later");
        // `shown` is the payload last displayed and `version` is its version, used to detect a
        // change. `submitting` keeps the checkbox locked while an agreement is being posted.
        RoomConsent shown = s.Consent; bool submitting = false; string version = s.Consent.Version;
        void Gate()
        {
            // The checkbox is usable only when agreement is needed (shared boundaries or an adult
            // with a teen present), age setup is not pending, the user has not already
            // acknowledged and nothing is being submitted.
            reviewed.IsEnabled = !submitting && (shown.RequiresAgreement || shown.AdultTalkingToTeen) && !shown.AgeSetupRequired && !shown.YouAcknowledged;
            // An unloaded review cannot become agreeable from a prior Consent snapshot. Refresh and age
            // setup keep Agree closed until the exact current host payload has been acknowledged.
            agree.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true && s.Consent != null;
        }
        // Renders a payload into the window. It is called on load and by `EnsureRoomConsent`
        // through `RenderConsent` after every successful fetch.
        void Shown(RoomConsent consent)
        {
            shown = consent;
            // A new version unchecks the box, so an acknowledgement of an older version never
            // carries over to the new one.
            if (version != consent.Version)
            {
                if (version.Length > 0) feedback.Text = "The group’s shared boundaries changed. Review the current version before agreeing.";
                version = consent.Version;
                reviewed.IsChecked = false;
            }
            status.Text = RoomConsentStatus(consent);
            introduction.Text = consent.AdultTalkingToTeen ? (consent.PublicTeenAudience ? "Teenagers and adults may participate in this public chat. " : "You are an adult, and this chat includes someone aged 13–17. ") + "Keep conversation appropriate for teenagers. Do not send sexual content, ask for intimate images, pressure anyone to meet or leave home, or encourage unsafe behavior. Use Report if something concerns you." : "These shared choices come from everyone’s defaults and any existing friend choices. Review the matches; no changes are required. Not Agreed does not reveal anyone’s private choices.";
            reviewed.Content = new TextBlock { Text = consent.AdultTalkingToTeen ? "I understand teenagers may be here, and I will keep this conversation appropriate for them." : "I have reviewed the shared choices and agree to respect these boundaries.", TextWrapping = TextWrapping.Wrap };
            // The shared groups are shown only when agreement is required and age setup is done.
            // Otherwise the frame stays empty.
            mapFrame.Content = consent.RequiresAgreement && !consent.AgeSetupRequired ? BuildRoomConsentGroups(consent.Shared) : null;
            // The checkbox and Agree appear under the same condition that `Gate` uses to enable
            // the checkbox, apart from the already-acknowledged case.
            reviewed.Visibility = agree.Visibility = (consent.RequiresAgreement || consent.AdultTalkingToTeen) && !consent.AgeSetupRequired ? Visibility.Visible : Visibility.Collapsed;
            Gate(); // Re-enable the new, unconfirmed version; an old acknowledgement cannot carry over.
        }
        // These callbacks are cleared on success and on close, so fetches stop rendering into this
        // window once it is gone.
        s.RenderConsent = Shown;
        // When a fetch fails, the tick is removed and the error shown. `Gate` then disables Agree
        // because `Consent` is now null.
        s.ConsentUnavailable = () => { reviewed.IsChecked = false; feedback.Text = s.ConsentError; Gate(); };
        reviewed.Checked += (_, _) => Gate();
        reviewed.Unchecked += (_, _) => Gate();
        // Closes the window if the chat has ended. Otherwise it locks the controls, refetches
        // (which re-renders through `Shown`), unlocks Refresh and reapplies the gate.
        async Task Refresh()
        {
            if (s.Closed) { window.Close(); return; }
            refresh.IsEnabled = agree.IsEnabled = reviewed.IsEnabled = false;
            feedback.Text = "Refreshing current boundaries…";
            await EnsureRoomConsent(s);
            refresh.IsEnabled = true; submitting = false;
            if (s.Consent != null) feedback.Text = ""; Gate();
        }
        Button report = Button("Report Conversation");
        panel.Children.AddRange(new UIElement[] { status, introduction, reviewed, mapFrame, feedback, Actions(agree, report, refresh, close) });
        agree.Click += async (_, _) =>
        {
            // The agreement belongs to the session that opened the window. If the chat closed or
            // the session changed, the window closes without posting.
            if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId) { window.Close(); return; }
            if (s.Consent == null || reviewed.IsChecked != true) return;
            // With `submitting` set, any `Gate` call during the post keeps the checkbox, and
            // therefore Agree, disabled.
            submitting = true; agree.IsEnabled = refresh.IsEnabled = reviewed.IsEnabled = false;
            // The client, lifetime token and reviewed version are captured before the await. The
            // server is asked to confirm exactly the version the user saw, even if a newer payload
            // arrives meanwhile.
            var owner = s.Client; CancellationToken lifetime = s.Lifetime.Token; string expected = s.Consent.Version;
            feedback.Text = "Recording your version-bound agreement…";
            try
            {
                var confirmation = await owner.Post<RoomConsentConfirmation>($"api/rooms/{s.Room.Id}/consent/confirm", new RoomConsentAcknowledgement { ExpectedVersion = expected }, lifetime);
                if (s.Closed || api != owner || local != s.Store || account?.UserId != s.UserId) return;
                // When agreement is required, the reply must echo the expected version, report
                // that same version and be confirmed. For example, expecting "v3" but getting
                // Version "v4" raises RoomConsentChangedException, and the user is not treated as
                // agreed.
                if (s.Consent.RequiresAgreement && (confirmation.ExpectedVersion != expected || confirmation.Version != confirmation.ExpectedVersion || !confirmation.Confirmed)) throw new RoomConsentChangedException(confirmation.Version);
                // The callbacks are unregistered before closing, so no further fetch renders into
                // this window, and the room is then marked readable.
                s.RenderConsent = null; s.ConsentUnavailable = null; s.ConsentWindow = null; window.Close(); MarkRoomReadable(s);
            }
            catch (RoomConsentChangedException changed)
            {
                submitting = false; agree.IsEnabled = refresh.IsEnabled = true;
                // Use a monotonic epoch so an older response cannot reuse an equal CommittedAt timestamp as its identity.
                RoomConsentEpoch epoch = roomConsentEpochs.GetValue(s, _ => new RoomConsentEpoch());
                // Shares the chat's epoch with `EnsureRoomConsent`. This fetch and any concurrent
                // refresh supersede each other, so only the latest applies.
                long fetch = ++epoch.Value;
                RoomConsent latest = null;
                // If the chat's lifetime ends, the handler stops silently. Any other fetch error
                // leaves `latest` null and falls to the "could not refresh" message.
                try { latest = await owner.Get<RoomConsent>($"api/rooms/{s.Room.Id}/consent", lifetime); } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; } catch { }
                if (lifetime.IsCancellationRequested || epoch.Value != fetch || s.Closed || api != owner || local != s.Store || account?.UserId != s.UserId) return;
                // A fetched payload that compares as older than the version named in the exception
                // is discarded rather than shown.
                if (latest != null && RoomConsentPayloadCompare(latest, changed.Latest, true) < 0) latest = null;
                // A payload newer than the reviewed one replaces the chat's consent, and `Shown`
                // unchecks the box for it. The exception is a payload that requires agreement,
                // that the user already acknowledged and for which Acknowledged + 2 is at least
                // AcknowledgedTotal; there the server-kept message is shown instead.
                if (latest != null && RoomConsentPayloadCompare(latest, expected, true) > 0 && !(latest.RequiresAgreement && latest.YouAcknowledged && latest.Acknowledged + 2 >= latest.AcknowledgedTotal)) { s.Consent = latest; s.ConsentError = ""; Shown(latest); feedback.Text = "A newer group boundary has arrived; review required. You were not marked as agreed."; }
                else feedback.Text = latest == null ? "Could not refresh the newer boundary. Choose Refresh Boundaries; you were not marked as agreed." : "The server kept a more recent boundary. Review it before agreeing.";
                // Refresh was re-enabled at the start of this catch, so unless a refresh started
                // in the meantime, the retry note is appended and `RefreshRetryPassed` receives
                // `Refresh` and a fallback message.
                if (refresh.IsEnabled) { feedback.Text += " Refresh Boundaries failed — retry automatically; you were not marked as agreed."; RefreshRetryPassed(refresh, Refresh, () => feedback.Text = "Could not refresh the newer boundary. Retry required; you were not marked as agreed."); }
                if (window.IsLoaded) agree.Focus();
            }
            catch (Exception ex)
            {
                // For any other failure, the handler refetches first so the window reflects the
                // server's current payload before explaining the failure.
                if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId) return;
                await EnsureRoomConsent(s);
                if (s.Closed || api != s.Client || local != s.Store || account?.UserId != s.UserId) return;
                submitting = false;
                // An unchanged version means the same boundaries still apply and the error alone
                // is shown. For example, a timeout while posting "v3" with "v3" still current
                // keeps the tick for a retry.
                bool unchanged = s.Consent != null && RoomConsentPayloadCompare(s.Consent, expected, true) == 0;
                feedback.Text = unchanged ? Friendly(ex) + " Nobody was marked as agreed." : "Choose Refresh Boundaries for the current version.";
                Gate();
                if (!unchanged && s.Consent != null && window.IsLoaded) agree.Focus();
            }
        };
        refresh.Click += async (_, _) => await Refresh();
        report.Click += (_, _) => ReportRoomConversation(s);
        close.Click += (_, _) => window.Close();
        // Clearing the registration lets the next `RoomConsentWindow` call open a fresh window,
        // and stops fetches from rendering into this one.
        window.Closed += (_, _) => { s.ConsentWindow = null; s.RenderConsent = null; s.ConsentUnavailable = null; };
        s.ConsentWindow = window;
        s.ReviewTalkRoute.OpenWindow(window, AutomationProperties.GetAutomationId(refresh));
        // On load, a chat without consent completes the route offer as Review and focuses Close. A
        // changed session closes the window. Otherwise the current payload is rendered and focus
        // goes to the first enabled of the checkbox, Refresh and Close.
        window.Loaded += (_, _) => { if (s.Consent == null) CompleteRoomRouteOffer(s, ReviewTalkExit.Review); if (s.Consent == null) { if (window.IsLoaded) close.Focus(); return; } if (s.Closed || api == null || api != s.Client || local == null || local != s.Store || account?.UserId != s.UserId) { window.Close(); return; } Shown(s.Consent); if (window.IsLoaded) { if (reviewed.IsEnabled) reviewed.Focus(); else if (refresh.IsEnabled) refresh.Focus(); else close.Focus(); } };
        window.Show();
        window.Activate();
    }
}
