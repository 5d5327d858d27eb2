/*
 * Shows one room's retained, read-only message history and keeps it behind a consent gate. The
 * view starts at the gate; once the user acknowledges a consent version, Refresh fetches pages,
 * merges them by sequence into a sorted map and re-renders the whole list. View.Epoch is bumped
 * whenever loaded state is dropped or re-rendered, so a response captured under an older epoch is
 * discarded, and Owner.RetainedCurrent is rechecked after every await. A changed consent version,
 * policy revision or visibility revision throws away loaded messages and either reloads from the
 * newest page or returns to the gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Per-room state and controls for the retained history view, with the controls supplied once
    /// through required init properties.
    /// </summary>
    private sealed class RetainedRoomView
    {
        public required MainWindow Owner { get; init; }
        public required RetainedHistoryView View { get; init; }
        public required RetainedRoomSummary Room { get; init; }
        /// <summary>
        /// Keyed by Sequence, so overlapping pages overwrite entries instead of duplicating them,
        /// and enumeration yields messages in ascending sequence.
        /// </summary>
        public required SortedDictionary<long, RoomMessage> Messages { get; init; }
        public required StackPanel Content { get; init; }
        public required StackPanel Gate { get; init; }
        public required ScrollViewer Scroll { get; init; }
        public required Button Older { get; init; }
        public required WrapPanel Toolbar { get; init; }
        public required Button Forget { get; init; }
        /// <summary>
        /// Consent version the gate currently shows, so RefreshConsent can avoid rebuilding an
        /// identical gate.
        /// </summary>
        public string? DisplayedReviewVersion { get; set; }
        /// <summary>
        /// Version the user acknowledged; null blocks Refresh from loading any messages.
        /// </summary>
        public string? ReviewedVersion { get; set; }
        /// <summary>
        /// Cursor for loading older pages; 0 means no cursor has been recorded yet.
        /// </summary>
        public long Before { get; set; }
        /// <summary>
        /// Highest LatestChange seen, sent as the after value for incremental refreshes.
        /// </summary>
        public long Change { get; set; }
        /// <summary>
        /// -1 means no page has been applied yet, which stops the first page from being treated as
        /// a policy change.
        /// </summary>
        public long Policy { get; set; }
        public string? VisibilityRevision { get; set; }
        public bool Loading { get; set; }
        public bool More { get; set; }
        public bool ConsentBusy { get; set; }

        public async void BackClicked(object sender, RoutedEventArgs e)
        {
            await Owner.ShowRetainedRoomList();
        }

        /// <summary>
        /// Drops every loaded message and rendered control and bumps the epoch so pending responses
        /// are ignored. It leaves ReviewedVersion alone, so callers clear that themselves when
        /// consent must be redone.
        /// </summary>
        public void ResetLoadedState()
        {
            DisplayedReviewVersion = null;
            View.Epoch++;
            Messages.Clear();
            Content.Children.Clear();
            foreach (var reveal in View.Reveals.ToArray()) reveal.Close();
            View.Reveals.Clear();
            Before = 0;
            Change = 0;
            Policy = -1;
            VisibilityRevision = "";
            Older.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Passing true asks for the page before the Before cursor, and false asks for changes
        /// after Change. For example, with Before 500 and earlier true the query is
        /// before=500&amp;after=0, and with Change 42 and earlier false it is
        /// before=0&amp;after=42.
        /// </summary>
        public async Task Refresh(bool earlier)
        {
            // Loading keeps refreshes from overlapping, and without an acknowledged version
            // nothing may be fetched.
            if (!Owner.RetainedCurrent(View) || Loading || ReviewedVersion is null) return;
            Loading = true; Older.IsEnabled = false;
            View.Status.Text = "Loading retained messages…";
            // The epoch and scroll metrics are captured before any await so that later steps can
            // detect a reset and keep the reading position.
            var captured = View.Epoch;
            var wasEmpty = Messages.Count == 0;
            var previousOffset = Scroll.VerticalOffset;
            var previousExtent = Scroll.ExtentHeight;
            try
            {
                var consent = await View.Client.Get<RetainedRoomConsent>($"api/rooms/{Room.Id}/retained-history/consent", View.Cancellation.Token);
                if (!Owner.RetainedCurrent(View) || captured != View.Epoch) return;
                // Consent is rechecked on every refresh, so a withdrawn acknowledgement or a new
                // boundary version sends the user back to the gate before any messages are
                // requested.
                if (!consent.YouAcknowledged || consent.Version != ReviewedVersion)
                {
                    ReviewedVersion = null;
                    ResetLoadedState();
                    ShowConsent(consent);
                    return;
                }
                var page = await View.Client.Get<RoomPage>($"api/rooms/{Room.Id}/retained-history/messages?before={(earlier ? Before : 0)}&after={(earlier ? 0 : Change)}", View.Cancellation.Token);
                if (!Owner.RetainedCurrent(View) || captured != View.Epoch) return;
                // An empty visibility revision raises an error, and the catch block then clears
                // everything and rechecks consent.
                if (string.IsNullOrEmpty(page.VisibilityRevision)) throw new InvalidOperationException("The host could not confirm this history's visibility.");
                // Once a page has been applied, a different policy or visibility revision means
                // cached messages may no longer match what the user may see. Everything is reset
                // and the newest page is fetched without cursors, and wasEmpty and earlier are
                // forced so that the cursor is recorded and the view scrolls to the end.
                if (Policy != -1 && (Policy != page.PolicyRevision || VisibilityRevision != page.VisibilityRevision))
                {
                    ResetLoadedState();
                    captured = View.Epoch; wasEmpty = true; earlier = false;
                    page = await View.Client.Get<RoomPage>($"api/rooms/{Room.Id}/retained-history/messages", View.Cancellation.Token);
                    if (!Owner.RetainedCurrent(View) || captured != View.Epoch) return;
                    if (string.IsNullOrEmpty(page.VisibilityRevision)) throw new InvalidOperationException("The host could not confirm this history's visibility.");
                }
                // New messages are merged and the whole list is re-rendered in sequence order. The
                // epoch bump and the closing of reveals come first so nothing tied to the old
                // controls survives.
                if (page.Messages.Count > 0)
                {
                    View.Epoch++;
                    foreach (var reveal in View.Reveals.ToArray()) reveal.Close();
                    View.Reveals.Clear();
                    foreach (var message in page.Messages) Messages[message.Sequence] = message;
                    Content.Children.Clear();
                    foreach (var message in Messages.Values) Owner.RenderRetainedMessage(View, Room.Id, message, Content, false);
                }
                Policy = page.PolicyRevision;
                VisibilityRevision = page.VisibilityRevision;
                // Change only moves forward, even if a page reports an older value.
                Change = Math.Max(Change, page.LatestChange);
                // The Before cursor moves only on an older-page load or when it was never set, so
                // incremental refreshes leave the older-page position alone.
                if (earlier || Before == 0) { Before = page.NextBefore; More = page.HasMore; Older.Visibility = More ? Visibility.Visible : Visibility.Collapsed; }
                View.Status.Text = "Read-only history. You cannot send messages or change this chat.";
                // A first load jumps to the newest message. Older messages are prepended, so the
                // offset is shifted by the growth in extent: an offset of 100 with the extent
                // going from 2000 to 2600 becomes 700. Newer messages keep the old offset.
                if (wasEmpty) Scroll.ScrollToEnd();
                else if (page.Messages.Count > 0) { Scroll.UpdateLayout(); Scroll.ScrollToVerticalOffset(previousOffset + (earlier ? Math.Max(0, Scroll.ExtentHeight - previousExtent) : 0)); }
            }
            catch (OperationCanceledException) { }
            catch (Exception caught)
            {
                // On failure the acknowledgement is dropped and loaded state is reset, and the
                // consent check may then bring back the gate.
                if (Owner.RetainedCurrent(View))
                {
                    ResetLoadedState();
                    ReviewedVersion = null;
                    View.Status.Text = Friendly(caught);
                    await RefreshConsent();
                }
            }
            finally { Loading = false; if (Owner.RetainedCurrent(View)) Older.IsEnabled = true; }
        }

        /// <summary>
        /// Rebuilds the gate from the host's consent data; the open button works only while the
        /// checkbox is ticked.
        /// </summary>
        public void ShowConsent(RetainedRoomConsent consent)
        {
            DisplayedReviewVersion = consent.Version;
            Content.Children.Clear();
            Content.Children.Add(Gate);
            Gate.Children.Clear();
            Gate.Children.Add(RoomText("Review the shared boundaries before reading this retained history. Current age restrictions and private content preferences still apply."));
            Gate.Children.Add(Owner.BuildRoomConsentGroups(consent.Shared));
            var accept = new CheckBox { Content = "I have reviewed these boundaries.", Margin = new Thickness(4) };
            Gate.Children.Add(accept);
            var open = ChatButton("Read Retained History"); open.IsEnabled = false;
            Gate.Children.Add(open);
            accept.Checked += (_, _) => open.IsEnabled = true;
            accept.Unchecked += (_, _) => open.IsEnabled = false;
            open.Click += async (_, _) =>
            {
                if (!Owner.RetainedCurrent(View) || accept.IsChecked != true) return;
                open.IsEnabled = false;
                try
                {
                    // Acknowledges exactly the version that was shown, then checks that the reply
                    // names this room and confirms the acknowledgement before unlocking.
                    var acknowledged = await View.Client.Post<RetainedRoomConsent>($"api/rooms/{Room.Id}/retained-history/consent", new RoomConsentAcknowledgment(consent.Version), View.Cancellation.Token);
                    if (!Owner.RetainedCurrent(View)) return;
                    if (acknowledged.RoomId != Room.Id || !acknowledged.YouAcknowledged) throw new InvalidOperationException("Review the current chat boundaries before reading history.");
                    // The version the host returns is stored, and later refreshes compare it with
                    // the current consent version.
                    ReviewedVersion = acknowledged.Version;
                    // Clearing removes the gate before the first page is loaded.
                    Content.Children.Clear();
                    await Refresh(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception caught) { if (Owner.RetainedCurrent(View)) View.Status.Text = Friendly(caught); }
                finally { if (Owner.RetainedCurrent(View)) open.IsEnabled = accept.IsChecked == true; }
            };
        }

        /// <summary>
        /// Polls consent without overlapping calls. The gate is rebuilt only when its displayed
        /// version differs, so a repeated poll of the same version keeps the checkbox state.
        /// </summary>
        public async Task RefreshConsent()
        {
            if (!Owner.RetainedCurrent(View) || ConsentBusy) return;
            ConsentBusy = true;
            try
            {
                var consent = await View.Client.Get<RetainedRoomConsent>($"api/rooms/{Room.Id}/retained-history/consent", View.Cancellation.Token);
                if (!Owner.RetainedCurrent(View)) return;
                if (consent.RoomId != Room.Id) throw new InvalidOperationException("The host returned boundaries for a different chat.");
                if (ReviewedVersion is null || ReviewedVersion != consent.Version || !consent.YouAcknowledged)
                {
                    ReviewedVersion = null;
                    if (DisplayedReviewVersion != consent.Version)
                    {
                        ResetLoadedState();
                        ShowConsent(consent);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception caught)
            {
                // Unlike Refresh, an error here does not show the gate, only the message.
                if (Owner.RetainedCurrent(View))
                {
                    ReviewedVersion = null;
                    ResetLoadedState();
                    View.Status.Text = Friendly(caught);
                }
            }
            finally { ConsentBusy = false; }
        }

        public async void OlderClicked(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }

        /// <summary>
        /// Shows an inline confirmation in the toolbar and disables Forget, so only one
        /// confirmation can exist at a time.
        /// </summary>
        public void ForgetClicked(object sender, RoutedEventArgs e)
        {
            if (!Owner.RetainedCurrent(View)) return;
            var confirmation = new StackPanel();
            confirmation.Children.Add(RoomText("Remove your access to this retained history? This does not delete anyone else’s messages or your drafts."));
            var cancel = ChatButton("Cancel");
            var remove = ChatButton("Remove History");
            confirmation.Children.Add(ValbenixDialog.Actions(remove, cancel));
            Toolbar.Children.Add(confirmation);
            Forget.IsEnabled = false;
            cancel.Click += (_, _) =>
            {
                Toolbar.Children.Remove(confirmation);
                Forget.IsEnabled = true;
            };
            remove.Click += async (_, _) =>
            {
                remove.IsEnabled = false;
                try
                {
                    // Access is removed on the host first, and only after that succeeds are the
                    // local state and cache cleared and the room list shown.
                    await View.Client.Delete($"api/rooms/{Room.Id}/retained-history", View.Cancellation.Token);
                    if (!Owner.RetainedCurrent(View)) return;
                    ResetLoadedState();
                    await Owner.ClearRetainedRoomCache(View.Store, Room.Id);
                    await Owner.ShowRetainedRoomList();
                }
                catch (OperationCanceledException) { }
                catch (Exception caught)
                {
                    if (Owner.RetainedCurrent(View))
                    {
                        View.Status.Text = Friendly(caught);
                        // Re-enabled only after a failure, so the removal can be retried.
                        remove.IsEnabled = true;
                    }
                }
            };
        }

        /// <summary>
        /// Acts only while the view is on screen: without an acknowledgement it rechecks consent,
        /// otherwise it fetches changes since Change.
        /// </summary>
        public async void RefreshIfVisible(object? sender, EventArgs e)
        {
            if (View.Root.IsVisible)
            {
                if (ReviewedVersion is null) await RefreshConsent();
                else await Refresh(false);
            }
        }
    }
}
