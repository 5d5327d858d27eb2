/*
 * Builds and maintains a participant sidebar for each room chat, and also handles location-room
 * pinning, reply previews, pending-send rows and attachment cleanup. InitializeRoomParticipants
 * wraps the chat's conversation in a grid, registers a RoomPresenceView in roomPresenceViews, and
 * starts a timer. Each tick re-checks access, posts a presence heartbeat and makes sure a
 * long-poll watcher is running. The watcher asks the host for changes after a revision cursor and
 * then calls RefreshRoomParticipants, which re-reads every loaded page into fresh dictionaries
 * before swapping them into the view. The watch, pulse and read cancellation sources live on the
 * view, and each is cleared only by the call that created it.
 */
using System.Buffers.Binary;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes the chat root's first child out and re-inserts it inside a new grid at index 0.
    /// Assumes chat.Root is a Panel with at least one child. The extra row and column start at zero
    /// size, and LayoutRoomParticipants decides which of them holds the sidebar.
    /// </summary>
    private void InitializeRoomParticipants(RoomChat chat, Panel actions, Button members)
    {
        var conversation = (UIElement)((Panel)chat.Root).Children[0];
        ((Panel)chat.Root).Children.RemoveAt(0);
        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Row 1 holds the sidebar only in the narrow layout and has zero height otherwise.
        var sidebarRow = new RowDefinition { Height = new GridLength(0) };
        shell.RowDefinitions.Add(sidebarRow);
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 1 holds the sidebar only in the wide layout.
        var sidebarColumn = new ColumnDefinition { Width = new GridLength(0) };
        shell.ColumnDefinitions.Add(sidebarColumn);
        ((Panel)shell).Children.Add(conversation);
        ((Panel)chat.Root).Children.Insert(0, shell);

        // Wide rooms show a distinct column; narrow rooms show it below. Resize stays responsive.
        var panel = new StackPanel { Margin = new Thickness(10, 4, 0, 4) };
        var sidebar = new Border
        {
            BorderBrush = ThemePalette.Brush("Border"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            Visibility = Visibility.Collapsed
        };
        // Starts collapsed in column 1. RefreshRoomPresenceScope makes it visible once presence
        // may be viewed.
        Grid.SetColumn(sidebar, 1);
        ((Panel)shell).Children.Add(sidebar);

        var view = new RoomPresenceView
        {
            Chat = chat,
            Sidebar = sidebar,
            Column = sidebarColumn,
            Shell = shell,
            Conversation = conversation,
            SidebarRow = sidebarRow,
            Members = members,
            Actions = actions,
            Panel = panel
        };
        // Registered before the first scope refresh, because RefreshRoomPresenceScope returns
        // early for chats that are not in this map.
        roomPresenceViews[chat] = view;
        // Re-runs layout on every resize so the switch between wide and narrow at a width of 560
        // follows the window.
        shell.SizeChanged += (_, _) => LayoutRoomParticipants(view);
        var activeMore = view.MoreActive;
        var elsewhereMore = view.MoreElsewhere;
        activeMore.Margin = elsewhereMore.Margin =
            new Thickness(18, 2, 2, 6);
        panel.Children.Add(RoomText("Active"));
        panel.Children.Add(view.Active);
        panel.Children.Add(view.MoreActive);
        panel.Children.Add(RoomText("Elsewhere"));
        panel.Children.Add(view.Elsewhere);
        panel.Children.Add(view.MoreElsewhere);
        panel.Children.Add(view.Status);
        // The More buttons pass refresh false, so one extra page of the chosen list is requested.
        // The third argument false selects the Elsewhere list.
        view.MoreActive.Click += async (_, _) => await RefreshRoomParticipants(view, false);
        view.MoreElsewhere.Click += async (_, _) => await RefreshRoomParticipants(view, false, false);

        // Every tick reapplies scope, which may move the Members button and start or stop the
        // watcher. Only when presence is allowed and the window is visible and focused does it
        // send a heartbeat and restart a watcher that has ended.
        view.Timer.Tick += async (_, _) =>
        {
            RefreshRoomPresenceScope(chat);
            if (!CanViewRoomPresence(view) || !RoomSurfaceActive(chat)) return;
            await PulseRoomView(view, IsViewingRoom(view));
            StartRoomParticipantWatch(view);
        };
        // The pin button for location rooms is added to the actions bar before the first scope
        // refresh runs.
        InitializeLocationRoomPin(chat, actions);
        RefreshRoomPresenceScope(chat);
        view.Timer.Start();
    }

    /// <summary>
    /// Moves the Members button between the actions bar and the sidebar, depending on access. The
    /// Parent checks make each move happen only from the panel that actually holds the button.
    /// </summary>
    private void RefreshRoomPresenceScope(RoomChat chat)
    {
        if (!roomPresenceViews.TryGetValue(chat, out var view)) return;
        var can = CanViewRoomPresence(view);
        if (can && ReferenceEquals(view.Members.Parent, view.Actions))
        {
            view.Actions.Children.Remove(view.Members);
            view.Panel.Children.Insert(0, view.Members);
        }
        else if (!can && ReferenceEquals(view.Members.Parent, view.Panel))
        {
            view.Panel.Children.Remove(view.Members);
            view.Actions.Children.Insert(0, view.Members);
        }
        // Visibility is set before layout runs, because LayoutRoomParticipants reads it to choose
        // column, row or neither.
        view.Sidebar.Visibility = can ? Visibility.Visible : Visibility.Collapsed;
        LayoutRoomParticipants(view);
        // Reading is stopped when access disappears, and repeated after it returns.
        if (!can && view.Showing)
        {
            // Runs once, on the change from shown to hidden. It stops the watcher, cancels any
            // in-flight read, empties both lists and sends a fire-and-forget heartbeat with
            // viewing false.
            StopRoomParticipantWatch(view);
            view.ReadCancellation?.Cancel();
            view.ActivePeople.Clear();
            view.ElsewherePeople.Clear();
            view.Active.Children.Clear();
            view.Elsewhere.Children.Clear();
            _ = PulseRoomView(view, false);
        }
        // Showing records the last state so the clearing above happens only on that transition.
        view.Showing = can;
        // StartRoomParticipantWatch also requires an active surface, so with access but an
        // unfocused window no watcher starts.
        if (can) StartRoomParticipantWatch(view); else StopRoomParticipantWatch(view);
    }

    /// <summary>
    /// Narrow means visible with a measured width above 0 and below 560; an unmeasured width of 0
    /// counts as wide. Example: width 800 gives a column of clamp(192, 140, 220) = 192, and width
    /// 1000 is clamped to 220. Width 500 is narrow: the column becomes 0 and the row height is
    /// clamp(height × .25, 80, 150), so a height of 400 gives 100.
    /// </summary>
    private static void LayoutRoomParticipants(RoomPresenceView view)
    {
        var visible = view.Sidebar.Visibility == Visibility.Visible;
        var width = view.Shell.ActualWidth;
        var narrow = visible && width > 0 && width < 560;
        view.Column.Width = new GridLength(visible && !narrow ? Math.Clamp(width * .24, 140, 220) : 0);
        // A generous cap keeps the list readable without starving the conversation.
        view.SidebarRow.Height = narrow
            ? new GridLength(Math.Clamp(view.Shell.ActualHeight * .25, 80, 150))
            : new GridLength(0);
        // In the narrow layout the sidebar moves to row 1 and spans both columns. The conversation
        // spans both columns in that case, and the border moves from the left edge to the top.
        Grid.SetRow(view.Sidebar, narrow ? 1 : 0);
        Grid.SetColumn(view.Sidebar, narrow ? 0 : 1);
        Grid.SetColumnSpan(view.Sidebar, narrow ? 2 : 1);
        Grid.SetColumnSpan(view.Conversation, narrow ? 2 : 1);
        view.Sidebar.BorderThickness = narrow ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
    }

    /// <summary>
    /// Watching needs both presence access and a visible, focused chat window.
    /// </summary>
    private bool CanWatchRoomParticipants(RoomPresenceView view) => CanViewRoomPresence(view) && RoomSurfaceActive(view.Chat);

    /// <summary>
    /// The field is cleared before cancelling. That way the watcher's finally sees it no longer
    /// owns the field, and a new watcher can start at once.
    /// </summary>
    private static void StopRoomParticipantWatch(RoomPresenceView view)
    {
        var cancellation = view.WatchCancellation;
        view.WatchCancellation = null;
        cancellation?.Cancel();
    }

    private void StartRoomParticipantWatch(RoomPresenceView view)
    {
        // A non-null WatchCancellation marks a running watcher, which keeps each view to one
        // long-poll.
        if (!CanWatchRoomParticipants(view) || view.WatchCancellation != null) return;
        var cancellation = new CancellationTokenSource();
        view.WatchCancellation = cancellation;
        // Never inherit a previous room's cursor when the watcher restarts.
        view.ParticipantRevision = 0;
        // Fire-and-forget; the task clears WatchCancellation in its finally when it ends.
        _ = WatchRoomParticipants(view, cancellation);
    }

    /// <summary>
    /// Long-poll loop. Each request gets an 18-second deadline linked to the watch token. A
    /// deadline timeout while the watch itself is not cancelled does not match the cancellation
    /// filters, so it reaches the general catch and gets the same backoff as any other failure.
    /// </summary>
    private async Task WatchRoomParticipants(RoomPresenceView view, CancellationTokenSource cancellation)
    {
        var failures = 0;
        try
        {
            while (!cancellation.IsCancellationRequested && CanWatchRoomParticipants(view))
            {
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(18));
                    var change = await view.Chat.Client.Get<RoomPresenceChange>(
                        $"api/rooms/{view.Chat.Room.Id}/presence-changes?after={view.ParticipantRevision}", deadline.Token);
                    if (!CanWatchRoomParticipants(view)) return;
                    // The revision returned by the host becomes the cursor for the next request.
                    view.ParticipantRevision = change.Revision;
                    failures = 0;
                    // Refreshes when the host reports a change, or as a resync once 60 seconds
                    // have passed since the last successful refresh. Example: with the last
                    // refresh at t and an unchanged reply at t+61s, a refresh still runs.
                    if (change.Changed || DateTime.UtcNow - view.LastParticipantsRefreshUtc >= TimeSpan.FromSeconds(60))
                    {
                        // Coalesce an activity burst into one authoritative refresh.
                        while (view.Loading && CanWatchRoomParticipants(view))
                            await Task.Delay(100, cancellation.Token);
                        // RefreshRoomParticipants returns at once while Loading is set, so the
                        // wait loop above keeps this refresh from being dropped. With refresh true
                        // it re-reads the page counts already loaded.
                        if (CanWatchRoomParticipants(view)) await RefreshRoomParticipants(view, true);
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (UnauthorizedAccessException)
                {
                    // Losing authorization ends the watcher with no retry. The finally clears the
                    // field, so a later tick can start a new watcher if access returns.
                    if (CanWatchRoomParticipants(view)) ClearRoomParticipants(view, "This participant list is no longer available.");
                    return;
                }
                catch
                {
                    if (!CanWatchRoomParticipants(view)) return;
                    ClearRoomParticipants(view, "Participant updates are reconnecting automatically.");
                    // Failures are capped at 5, and the delay is 1 << failures seconds, capped at
                    // 30. Successive failures wait 2, 4, 8, 16 and then 30 seconds; a success
                    // resets the count.
                    failures = Math.Min(failures + 1, 5);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << failures)), cancellation.Token);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            // Clears the field only if it still holds this run's source, so a watcher started
            // after StopRoomParticipantWatch keeps its own.
            if (ReferenceEquals(view.WatchCancellation, cancellation)) view.WatchCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// A viewing heartbeat is skipped without access, but a viewing-false heartbeat is still sent.
    /// A newer pulse cancels the pending one, and each pulse has its own 6-second timeout. Revision
    /// goes up on every pulse, including pulses that are later cancelled.
    /// </summary>
    private async Task PulseRoomView(RoomPresenceView view, bool viewing)
    {
        if (viewing && !CanViewRoomPresence(view)) return;
        view.PulseCancellation?.Cancel();
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        view.PulseCancellation = cancellation;
        var revision = ++view.Revision;
        try
        {
            // Cancellation from either the timeout or a newer pulse cancels this source, so both
            // are caught silently by the filter below.
            await view.Chat.Client.Post(
                $"api/rooms/{view.Chat.Room.Id}/presence",
                new RoomPresenceHeartbeat(view.ViewId, revision, viewing),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch
        {
            // One failed pulse must not close a chat.
            if (!view.Closed && viewing) view.Status.Text = "Could not update this chat's presence. Retrying automatically.";
        }
        finally
        {
            // Same ownership rule as the watcher: only the pulse that created the source clears
            // the field.
            if (ReferenceEquals(view.PulseCancellation, cancellation)) view.PulseCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// With refresh true, it re-reads the same number of pages per list as before. With refresh
    /// false, it adds one page to the chosen list and returns if that list has no next offset. Both
    /// lists are read from offset 0 through combined requests. Example: with ActivePages 2 and
    /// ElsewherePages 1, More Active reads 3 pages. Elsewhere results are used only from the first
    /// of those.
    /// </summary>
    private async Task RefreshRoomParticipants(RoomPresenceView view, bool refresh, bool activePage = true)
    {
        // Because of the Loading guard, a concurrent call is dropped rather than queued.
        if (!CanViewRoomPresence(view) || view.Loading) return;
        if (!refresh && !(activePage ? view.ActiveOffset : view.ElsewhereOffset).HasValue) return;
        var activePages = view.ActivePages + (!refresh && activePage ? 1 : 0);
        var elsewherePages = view.ElsewherePages + (!refresh && !activePage ? 1 : 0);
        view.Loading = true;
        view.MoreActive.IsEnabled = view.MoreElsewhere.IsEnabled = false;
        // One 10-second budget covers every page of this read.
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        view.ReadCancellation = cancellation;
        // Results build up in local dictionaries, so the view's lists change only after every page
        // has been read.
        var activePeople = new Dictionary<Guid, RoomParticipant>();
        var elsewherePeople = new Dictionary<Guid, RoomParticipant>();
        // A null offset means the list has no further pages, which stops reading that list.
        int? activeOffset = 0;
        int? elsewhereOffset = 0;
        try
        {
            var recentParticipantsOnly = false;
            for (var pageIndex = 0; pageIndex < Math.Max(activePages, elsewherePages); pageIndex++)
            {
                var readActive = pageIndex < activePages && activeOffset.HasValue;
                var readElsewhere = pageIndex < elsewherePages && elsewhereOffset.HasValue;
                // Stops early when both lists run out before the page count is reached.
                if (!readActive && !readElsewhere) break;
                var page = await view.Chat.Client.Get<RoomParticipantsPage>(
                    $"api/rooms/{view.Chat.Room.Id}/participants?activeOffset={activeOffset.GetValueOrDefault()}" +
                    $"&elsewhereOffset={elsewhereOffset.GetValueOrDefault()}", cancellation.Token);
                // Catches a cancellation that lands after the response arrives, such as
                // RefreshRoomPresenceScope cancelling ReadCancellation.
                cancellation.Token.ThrowIfCancellationRequested();
                // If access is lost mid-read, nothing is published. The finally still resets
                // Loading.
                if (!CanViewRoomPresence(view))
                    return;
                // The flag from the last page read decides the status text.
                recentParticipantsOnly = page.RecentParticipantsOnly;
                if (readActive)
                {
                    // A participant may move between lists while pages are read.
                    foreach (var person in page.Active)
                    {
                        // A later entry replaces an earlier one for the same user, and the user is
                        // dropped from the other list. Active is processed before Elsewhere, so a
                        // user listed in both on one page ends up under Elsewhere.
                        activePeople[person.UserId] = person;
                        elsewherePeople.Remove(person.UserId);
                    }
                    activeOffset = page.NextActiveOffset;
                }
                if (readElsewhere)
                {
                    foreach (var person in page.Elsewhere)
                    {
                        elsewherePeople[person.UserId] = person;
                        activePeople.Remove(person.UserId);
                    }
                    elsewhereOffset = page.NextElsewhereOffset;
                }
            }
            // Replaces the view's contents only now that the whole read has succeeded.
            view.ActivePeople.Clear();
            view.ElsewherePeople.Clear();
            foreach (var person in activePeople) view.ActivePeople[person.Key] = person.Value;
            foreach (var person in elsewherePeople) view.ElsewherePeople[person.Key] = person.Value;
            // Page counts are committed only on success, so a failed More click does not raise
            // them.
            view.ActivePages = activePages;
            view.ElsewherePages = elsewherePages;
            view.LastParticipantsRefreshUtc = DateTime.UtcNow;
            view.ActiveOffset = activeOffset;
            view.ElsewhereOffset = elsewhereOffset;
            RenderRoomParticipants(view.Active, view.ActivePeople.Values, "No active participants.", view.Chat);
            RenderRoomParticipants(view.Elsewhere, view.ElsewherePeople.Values, "No other participants.", view.Chat);
            // Each More button shows only while its list has a next offset.
            view.MoreActive.Visibility = view.ActiveOffset.HasValue ? Visibility.Visible : Visibility.Collapsed;
            view.MoreElsewhere.Visibility = view.ElsewhereOffset.HasValue ? Visibility.Visible : Visibility.Collapsed;
            view.Status.Text = recentParticipantsOnly
                ? "Recent participants only. Pins and saved places stay private."
                : "Active means viewing this chat. Away and offline members appear under Elsewhere.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only this read's own timeout or cancellation reaches this branch. The list is
            // cleared only if the view may still show presence.
            if (CanViewRoomPresence(view)) ClearRoomParticipants(view, "Participant updates took too long. Retrying automatically.");
        }
        catch (UnauthorizedAccessException)
        {
            if (CanViewRoomPresence(view)) ClearRoomParticipants(view, "This participant list is no longer available.");
        }
        catch (Exception exception)
        {
            if (CanViewRoomPresence(view)) ClearRoomParticipants(view, "Could not update participants. " + Friendly(exception) + " Retrying automatically.");
        }
        finally
        {
            // Only the read that created the source clears the field.
            if (ReferenceEquals(view.ReadCancellation, cancellation)) view.ReadCancellation = null;
            view.Loading = false;
            // Both buttons are re-enabled even when hidden; visibility alone controls whether they
            // can be clicked.
            view.MoreActive.IsEnabled = view.MoreElsewhere.IsEnabled = true;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Offsets become null, so More clicks return immediately until a successful refresh sets them
    /// again. The page counts are kept.
    /// </summary>
    private static void ClearRoomParticipants(RoomPresenceView view, string status)
    {
        view.ActivePeople.Clear();
        view.ElsewherePeople.Clear();
        view.Active.Children.Clear();
        view.Elsewhere.Children.Clear();
        view.ActiveOffset = view.ElsewhereOffset = null;
        view.MoreActive.Visibility = view.MoreElsewhere.Visibility = Visibility.Collapsed;
        view.Status.Text = status;
    }

    /// <summary>
    /// Sorted by display name in the current culture, ignoring case, with ties broken by UserId for
    /// a stable order.
    /// </summary>
    private void RenderRoomParticipants(Panel panel, IEnumerable<RoomParticipant> people, string empty, RoomChat chat)
    {
        panel.Children.Clear();
        foreach (var person in people.OrderBy(person => person.DisplayName, StringComparer.CurrentCultureIgnoreCase).ThenBy(person => person.UserId))
        {
            var button = RoomProfileName(person.DisplayName + (person.UserId == chat.UserId ? " (You)" : ""));
            button.Click += (_, _) =>
            {
                // Opens a profile only while the chat is open and the current client and account
                // still match the chat's. A button left over from another sign-in does nothing.
                if (!chat.Closed && ReferenceEquals(api, chat.Client) && account?.UserId == chat.UserId)
                    OpenUserProfile(person.UserId, new FriendRequestOrigin("room", chat.Room.Id, null, null), false, null);
            };
            panel.Children.Add(button);
        }
        // Keep the list readable when it has no visible peer.
        if (panel.Children.Count == 0) panel.Children.Add(RoomText(empty));
    }

    /// <summary>
    /// Only location rooms get the button. The existing RenderAccess is wrapped, so the earlier
    /// renderer still runs before the label is updated.
    /// </summary>
    private void InitializeLocationRoomPin(RoomChat chat, Panel actions)
    {
        if (chat.Room.Kind != "location") return;
        var pin = ChatButton(chat.Room.Pinned ? "Unpin Chat" : "Pin Chat");
        actions.Children.Add(pin);
        pin.ToolTip = "Keep this chat under Pinned Location Chats in Nearby Chats.";
        var previousRenderer = chat.RenderAccess;
        chat.RenderAccess = () =>
        {
            previousRenderer?.Invoke();
            pin.Content = chat.Room.Pinned ? "Unpin Chat" : "Pin Chat";
        };
        pin.Click += async (_, _) =>
        {
            // Ignores clicks for a closed chat or a replaced client or store. The same check is
            // repeated after the await because either can change while the request runs.
            if (chat.Closed || !ReferenceEquals(api, chat.Client) || !ReferenceEquals(local, chat.Store)) return;
            pin.IsEnabled = false;
            try
            {
                // Requests the opposite of the room's current pinned state.
                var pinned = await chat.Client.Post<RoomSummary>($"api/rooms/{chat.Room.Id}/pin", new RoomPin(!chat.Room.Pinned));
                if (chat.Closed || !ReferenceEquals(api, chat.Client) ||
                    !ReferenceEquals(local, chat.Store)) return;
                ApplyRoomSummary(chat, pinned);
                pin.Content = pinned.Pinned ? "Unpin Chat" : "Pin Chat";
                chat.Status.Text = pinned.Pinned ? "Pinned in Nearby Chats." : "Removed from Pinned Location Chats.";
                // Reloads the nearby pin list after success. A failure here reaches the catch,
                // which replaces the success message.
                await LoadNearbyPins();
            }
            catch (Exception exception) { if (!chat.Closed) chat.Status.Text = Friendly(exception); }
            finally { pin.IsEnabled = true; }
        };
    }

    /// <summary>
    /// A preview stays current only while the chat is open, its visibility epoch is unchanged, and
    /// client, store and account all still match.
    /// </summary>
    private bool RoomReplyPreviewCurrent(RoomChat chat, long epoch) =>
        !chat.Closed && chat.VisibilityEpoch == epoch && ReferenceEquals(api, chat.Client) &&
        ReferenceEquals(local, chat.Store) && account?.UserId == chat.UserId;

    /// <summary>
    /// Uses a cached message only when its policy and visibility revisions match the chat's.
    /// Otherwise it fetches the message behind the roomReplyPreviewSlots semaphore. The epoch is
    /// captured first, and any change discards the result.
    /// </summary>
    private async Task SetRoomReplyPreview(RoomChat chat, Guid target, TextBlock label, bool composer)
    {
        var epoch = chat.VisibilityEpoch;
        if (!RoomReplyPreviewCurrent(chat, epoch)) { label.Text = ""; return; }
        if (chat.Messages.TryGetValue(target, out var cached) &&
            cached.PolicyRevision == chat.Policy && cached.VisibilityRevision == chat.Visibility)
        {
            if (RoomReplyPreviewCurrent(chat, epoch))
                label.Text = RoomReplyPreviewText(cached, composer);
            return;
        }
        label.Text = composer
            ? "Loading message you are replying to…"
            : "Loading replied-to message…";
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A named local function, so the same delegate can be unsubscribed in finally. Unloading
        // the label cancels the wait and the fetch.
        void UnloadPreview(object sender, RoutedEventArgs e) => cancellation.Cancel();
        label.Unloaded += UnloadPreview;
        // Tracks whether a slot was taken, so Release is not called when WaitAsync itself was
        // cancelled.
        var acquired = false;
        try
        {
            await roomReplyPreviewSlots.WaitAsync(cancellation.Token);
            acquired = true;
            if (!RoomReplyPreviewCurrent(chat, epoch)) return;
            var message = await chat.Client.Get<RoomMessage>(
                $"api/rooms/{chat.Room.Id}/messages/{target}", cancellation.Token);
            // Also checks cancellation, because the label may unload between the response and this
            // line.
            if (!RoomReplyPreviewCurrent(chat, epoch) || cancellation.IsCancellationRequested) return;
            // When the revisions do not match, a refresh message is shown instead of the fetched
            // text.
            label.Text = message.PolicyRevision == chat.Policy && message.VisibilityRevision == chat.Visibility
                ? RoomReplyPreviewText(message, composer)
                : "Replied-to message needs refreshed permissions.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (RoomReplyPreviewCurrent(chat, epoch)) label.Text = "Replied-to message preview unavailable.";
        }
        catch
        {
            if (RoomReplyPreviewCurrent(chat, epoch)) label.Text = "Replied-to message unavailable.";
        }
        finally
        {
            label.Unloaded -= UnloadPreview;
            if (acquired) roomReplyPreviewSlots.Release();
        }
    }

    /// <summary>
    /// Rebuilds every row from a snapshot of the draft's pending sends. The status shows a stop
    /// request first, then an in-flight send, then waiting.
    /// </summary>
    private void RenderRoomPendingSends(RoomChat s)
    {
        if (s.Closed) return;
        s.PendingSends.Children.Clear();
        foreach (var attempt in s.Draft.PendingSends.ToArray())
        {
            var row = new StackPanel();
            s.PendingSends.Children.Add(row);
            row.Children.Add(RoomText(attempt.StopRequested
                ? "Stopping this retry…"
                : activeRoomSends.Contains(attempt.Id)
                    ? "Sending this message…"
                    : "Not Sent Yet · Waiting For Retry"));
            // Long text is cut to 180 characters plus an ellipsis; a 200-character message shows
            // its first 180.
            var preview = attempt.Text.Length > 180 ? attempt.Text[..180] + "…" : attempt.Text;
            row.Children.Add(RoomText(preview + (attempt.Attachments.Count > 0 ? $"\n{attempt.Attachments.Count} image(s)" : "")));
            var retry = ChatButton("Retry Send");
            // Only one network attempt for a queued item runs at a time.
            retry.IsEnabled = !s.Sending && !activeRoomSends.Contains(attempt.Id) && !attempt.StopRequested;
            retry.Click += async (_, _) => await SendRoom(s, attempt);
            var stop = ChatButton("Stop Retry");
            // Once a stop is requested, the Stop button stays disabled for that attempt.
            stop.IsEnabled = !attempt.StopRequested;
            stop.Click += async (_, _) => await StopRoomRetry(s, attempt);
            row.Children.Add(ChatActions(retry, stop));
        }
    }

    /// <summary>
    /// Clears the draft and the input before saving. If the save fails, the cleared input stays and
    /// the status says the change is not yet saved.
    /// </summary>
    private async Task ClearRoomDraftText(RoomChat s)
    {
        if (s.Closed) return;
        s.Draft.Text = "";
        s.Input.Clear();
        s.Input.Focus();
        try
        {
            await s.Store.SaveAsync();
            if (!s.Closed) s.Status.Text = "Message text cleared.";
        }
        catch (Exception exception) { if (!s.Closed) s.Status.Text = Friendly(exception) + " The cleared text could not yet be saved."; }
    }

    /// <summary>
    /// Ignores attempts no longer queued. The stop flag is saved first, and attachment cleanup runs
    /// only when no network send for this attempt is in flight.
    /// </summary>
    private async Task StopRoomRetry(RoomChat s, RoomSendAttempt attempt)
    {
        if (!s.Draft.PendingSends.Contains(attempt)) return;
        attempt.StopRequested = true;
        try
        {
            await s.Store.SaveAsync();
            if (!activeRoomSends.Contains(attempt.Id)) { await RecoverRoomAttachmentCleanupDeletions(); await DrainRoomAttachmentCleanup(s.Client, s.Store); }
            if (!s.Closed) s.Status.Text = "Retries stopped. If the host already accepted this message, it remains in chat history.";
        }
        catch (Exception exception)
        {
            if (!s.Closed) s.Status.Text = Friendly(exception) + " The stop request is still waiting to be saved.";
        }
        // Re-renders after either outcome so the buttons reflect StopRequested.
        if (!s.Closed) RenderRoomPendingSends(s);
    }

    /// <summary>
    /// Returns if the image is not in the draft. The cleanup manifest maps the attachment id to its
    /// room id.
    /// </summary>
    private async Task RemoveRoomDraftImage(RoomChat s, AttachmentDraft image)
    {
        if (!s.Draft.Attachments.Remove(image)) return;
        s.Store.Data.RoomAttachmentCleanup[image.Id] = s.Room.Id;
        try
        {
            // Preserve restart safety: the cleanup entry is saved before the local copy is removed.
            await s.Store.SaveAsync();
            // Once the manifest is saved, the local draft copy is deleted, the images are
            // re-rendered and a cleanup sweep is tried. If the entry is still there, the host copy
            // is still pending discard.
            s.Store.Attachments.RemoveDraft(image.Id);
            await RenderRoomDraftImages(s);
            await DrainRoomAttachmentCleanup(s.Client, s.Store);
            if (!s.Closed && s.Store.Data.RoomAttachmentCleanup.ContainsKey(image.Id))
                s.Status.Text = "Image removed. Its uploaded copy will be discarded when the host is available.";
        }
        catch (Exception exception) { if (!s.Closed) s.Status.Text = Friendly(exception) + " Image cleanup is saved for retry."; }
    }

    /// <summary>
    /// If a sweep for the same store is running, callers get that task to await. For a different
    /// store they get a completed task, and no second sweep starts.
    /// </summary>
    private Task DrainRoomAttachmentCleanup(ApiClient client, LocalStore store)
    {
        // At most one cleanup sweep runs per account store; separate clients may share it.
        if (roomAttachmentCleanupTask is { IsCompleted: false })
            return ReferenceEquals(roomAttachmentCleanupStore, store)
                ? roomAttachmentCleanupTask
                : Task.CompletedTask;
        roomAttachmentCleanupStore = store;
        return roomAttachmentCleanupTask = DrainRoomAttachmentCleanup();
        async Task DrainRoomAttachmentCleanup()
        {
            // A snapshot, so removing entries during the loop does not disturb the iteration.
            var pending = store.Data.RoomAttachmentCleanup.ToArray();
            for (var offset = 0; offset < pending.Length; offset += 100)
            {
                try
                {
                    // Sends batches of 100; 250 entries go out at offsets 0, 100 and 200 with
                    // sizes 100, 100 and 50. Any failure ends the sweep, but batches already
                    // handled stay saved.
                    await client.Post("api/attachments/discard", new AttachmentDiscard(
                        pending.Skip(offset).Take(100).Select(item => item.Key)));
                    // DeleteDrafts returns the ids whose local deletion failed. Those stay in the
                    // manifest for a later sweep.
                    var failedIds = store.Attachments.DeleteDrafts(pending.Skip(offset).Take(100));
                    foreach (var attachment in pending.Skip(offset).Take(100).Where(item => !failedIds.Contains(item.Key)))
                        store.Data.RoomAttachmentCleanup.Remove(attachment.Key);
                    await store.SaveAsync();
                }
                catch { return; } // Preserve and retry the whole durable manifest later.
            }
        }
    }

    /// <summary>
    /// Visible means the chat is open, its root and window are shown, and the window is not
    /// minimized.
    /// </summary>
    private bool RoomSurfaceVisible(RoomChat chat) =>
        !chat.Closed && chat.Root.IsVisible && chat.Window.IsVisible &&
        chat.Window.WindowState != WindowState.Minimized;

    /// <summary>
    /// Active also requires the window to have focus. The timer only sends heartbeats and starts
    /// watchers in this state.
    /// </summary>
    private bool RoomSurfaceActive(RoomChat chat) => RoomSurfaceVisible(chat) && chat.Window.IsActive;
}
