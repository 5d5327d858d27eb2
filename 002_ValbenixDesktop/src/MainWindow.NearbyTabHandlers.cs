/*
 * Helper objects here hold the account, API client, local store and other values that an action
 * started with, and compare them with the window's current values before acting, so that work
 * begun for an older session, conversation or viewer opening is dropped. The attachment viewer
 * scope closes the viewer only when a click lands on its bare backdrop, and it posts the
 * attachment download. The message row scope decides whether a row still belongs to the visible
 * conversation. The reaction tooltip loads pages of reacting people while it is open, and a
 * generation counter drops responses from closed or superseded requests. The nearby-tab handlers
 * send search keys, list clicks, focus loss, tab changes and unit changes to the window's nearby
 * methods.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Holds what one opening of the attachment viewer depends on; generation is compared with the
    /// window's attachmentViewerGeneration so handlers left from an earlier opening stop acting.
    /// </summary>
    private sealed class AttachmentViewerScope
    {
        public MainWindow window;
        public Grid frame;
        public Grid overlay;
        public ApiClient client;
        public HistoryEntry entry;
        public int messageRevision;
        public long revision;
        public int generation;
        public Account owner;
        public LocalStore cache;

        internal void CloseClicked(object sender, RoutedEventArgs e)
        {
            window.CloseAttachmentViewer();
        }

        internal void FrameMouseDown(object sender, MouseButtonEventArgs args)
        {
            // Clicks on child content such as the image or buttons bubble up with a different
            // OriginalSource, so only a click on the bare frame closes the viewer.
            if (ReferenceEquals(args.OriginalSource, frame))
            {
                window.CloseAttachmentViewer();
            }
        }

        internal void OverlayMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (ReferenceEquals(args.OriginalSource, overlay))
            {
                window.CloseAttachmentViewer();
            }
        }

        internal Task<byte[]> Download()
        {
            // The entry id goes in the path, and the body carries the message revision and the
            // content-preferences revision this opening was made against.
            return client.PostBytes($"api/history/messages/{entry.Id}/attachment/download",
                new AttachmentOpen(true, messageRevision, revision));
        }

        internal bool IsCurrent()
        {
            // Returns false if a newer viewer opening exists, the signed-in user changed, the API
            // client or local store was replaced, the attachment can no longer be opened, or the
            // message was edited since the viewer opened.
            if (generation != window.attachmentViewerGeneration
                || window.account?.UserId != owner.UserId
                || !ReferenceEquals(window.api, client)
                || !ReferenceEquals(window.local, cache)
                || !window.CanOpenAttachment(entry)
                || entry.Revision != messageRevision)
            {
                return false;
            }

            // The preferences must also still exist and have the revision recorded at opening;
            // missing preferences count as not current.
            var preferences = window.activeContentPreferences;
            if (preferences == null)
            {
                return false;
            }
            return preferences.Revision == revision;
        }

        /// <summary>
        /// A looser check than IsCurrent: it looks only at the generation and whether the entry is
        /// openable, ignoring account, client, store and revisions.
        /// </summary>
        internal bool IsOpenable()
        {
            return generation == window.attachmentViewerGeneration && window.CanOpenAttachment(entry);
        }
    }

    private sealed class MessageRowScope
    {
        public MainWindow window;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
        public WrapPanel panel;
        public ConversationMessage row;
        public Guid? friend;

        internal bool IsCurrent()
        {
            if (window.account?.UserId != owner.UserId)
            {
                return false;
            }
            // The session token comparison also catches a fresh sign-in by the same user. The
            // DataContext check fails once the panel has been bound to a different message row.
            if (window.account?.SessionToken != owner.SessionToken
                || !ReferenceEquals(window.api, client)
                || !ReferenceEquals(window.local, cache)
                || !ReferenceEquals(panel.DataContext, row))
            {
                return false;
            }

            var selected = window.FriendsList.SelectedItem as Friend;
            // With nothing selected, the row counts only if it had no friend; otherwise the ids
            // must match. For example, friend null with no selection gives true, and friend set
            // with no selection gives false.
            bool sameFriend = selected == null ? !friend.HasValue : selected.UserId == friend;
            // Rows that are being deleted, still sending or cancelled are never treated as
            // current.
            return sameFriend
                && window.CanDisplayIncoming(row.Entry)
                && !row.Entry.DeletePending
                && !row.Entry.PendingSend
                && !row.Entry.SendCancelled;
        }
    }

    /// <summary>
    /// Shows who reacted with one reaction key, loading pages while the tooltip is open. generation
    /// marks the latest request, and busy blocks overlapping loads.
    /// </summary>
    private sealed class ReactionActorsTooltip
    {
        public bool busy;
        public ReactionSurface state;
        public ToolTip tip;
        public int generation;
        public CancellationTokenSource pending;
        public int offset;
        public StackPanel rows;
        public string label;
        public string key;

        internal async Task LoadAsync(bool more)
        {
            // A load already running, a reaction that is no longer current, or a closed tooltip
            // ends the call with no request.
            if (busy || !ReactionCurrent(state) || !tip.IsOpen)
            {
                return;
            }

            busy = true;
            // This request gets a new generation number. Any earlier request is cancelled, and the
            // new token also times out after 8 seconds.
            int request = ++generation;
            pending?.Cancel();
            pending?.Dispose();
            pending = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var cancellation = pending;

            // A first load resets the offset and writes the header row. A "more" load appends
            // after the rows already shown.
            if (!more)
            {
                offset = 0;
                rows.Children.Clear();
                rows.Children.Add(new TextBlock { Text = "(" + label + ")", FontWeight = FontWeights.SemiBold });
            }

            var loading = new TextBlock { Text = "Loading people…", Margin = new Thickness(0, 4, 0, 0) };
            rows.Children.Add(loading);

            try
            {
                // Room messages and history messages use different paths. Both carry the paging
                // offset as a query parameter.
                string path = state.Room is Guid room
                    ? $"api/rooms/{room}/messages/{state.Message}/reactions/{key}/actors?offset={offset}"
                    : $"api/history/{state.Message}/reactions/{key}/actors?offset={offset}";

                var context = state.ImageDiscussion;
                MessageReactionActors page;
                if (context != null)
                {
                    // With an image discussion context, the query string is cut off and "/query"
                    // is appended. For example, ".../actors?offset=0" becomes ".../actors/query",
                    // and the offset travels in the body with the context.
                    page = await state.Client.Post<MessageReactionActors>(path.Split('?')[0] + "/query",
                        new MessageReactionActorsQuery(context, offset), cancellation.Token);
                }
                else
                {
                    page = await state.Client.Get<MessageReactionActors>(path, cancellation.Token);
                }

                // A response is dropped if the tooltip closed, which bumps generation, or if a
                // newer request started.
                if (request != generation || !ReactionCurrent(state) || !tip.IsOpen)
                {
                    return;
                }

                rows.Children.Remove(loading);
                foreach (var actor in page.Items)
                {
                    rows.Children.Add(new TextBlock
                    {
                        Text = actor.DisplayName + (actor.UserId == state.Owner ? " (You)" : ""),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0)
                    });
                }

                // "No reactions remain." is shown only for an empty first page. An empty later
                // page just adds nothing.
                if (page.Items.Count == 0 && !more)
                {
                    rows.Children.Add(new TextBlock { Text = "No reactions remain." });
                }

                // The button is offered only when NextOffset moves forward, so a server repeating
                // the same offset cannot cause an endless loop. For example, offset 0 with
                // NextOffset 20 makes the next load start at 20.
                if (page.HasMore && page.NextOffset > offset)
                {
                    offset = page.NextOffset;
                    var next = new Button
                    {
                        Content = "More People",
                        Padding = new Thickness(6, 2, 6, 2),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    rows.Children.Add(next);
                    next.Click += async (_, _) =>
                    {
                        // The button is removed before loading so it cannot start a second load.
                        rows.Children.Remove(next);
                        await LoadAsync(true);
                    };
                }
            }
            catch
            {
                // Failures, including the 8-second timeout, replace all rows with a retry message,
                // but only when this request is still the latest and the tooltip is still open.
                if (request == generation && ReactionCurrent(state) && tip.IsOpen)
                {
                    rows.Children.Clear();
                    rows.Children.Add(new TextBlock
                    {
                        Text = "People could not load. Hover again to retry.",
                        TextWrapping = TextWrapping.Wrap
                    });
                }
            }
            finally
            {
                // Only the latest request clears busy and its loading line; a superseded request
                // leaves both to the newer one.
                if (request == generation)
                {
                    rows.Children.Remove(loading);
                    busy = false;
                }
            }
        }

        internal async void Opened(object sender, RoutedEventArgs e)
        {
            await LoadAsync(false);
        }

        internal void Closed(object sender, RoutedEventArgs e)
        {
            // Bumping generation makes an in-flight load ignore its result and skip its finally
            // cleanup. busy is reset here so the next opening can load.
            generation++;
            pending?.Cancel();
            rows.Children.Clear();
            busy = false;
        }

        internal void Unloaded(object sender, RoutedEventArgs e)
        {
            tip.IsOpen = false;
            // Cancels any outstanding request for a tooltip whose element left the visual tree.
            pending?.Cancel();
        }
    }

    private sealed partial class NearbyTabHandlers
    {
        public MainWindow window;
        public Button chats;

        internal void CancelSearch(object sender, EventArgs e)
        {
            window.nearbySearchCancellation?.Cancel();
        }

        internal void SearchResized(object sender, SizeChangedEventArgs e)
        {
            // Keeps the suggestion list 6 pixels narrower than the search box but at least 100
            // wide. For example, a width of 300 gives 294, and a width of 50 gives 100.
            window.nearbyPlaces.Width = Math.Max(100, window.nearbySearch.ActualWidth - 6);
        }

        internal async void SearchKeyDown(object sender, KeyEventArgs e)
        {
            // Arrow keys open the suggestions and move the selection, clamped to the list. From no
            // selection (-1), Down gives 0 and Up clamps -2 to 0.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (window.nearbyPlaces.Items.Count <= 0)
                {
                    return;
                }
                window.nearbySuggestions.IsOpen = true;
                window.nearbyPlaces.SelectedIndex = Math.Clamp(
                    window.nearbyPlaces.SelectedIndex + (e.Key == Key.Down ? 1 : -1),
                    0, window.nearbyPlaces.Items.Count - 1);
                window.nearbyPlaces.ScrollIntoView(window.nearbyPlaces.SelectedItem);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter picks the highlighted suggestion only while the popup is open; otherwise
                // it runs a fresh search.
                if (window.nearbySuggestions.IsOpen
                    && window.nearbyPlaces.SelectedItem is ListBoxItem item
                    && item.Tag is ChatPlace place)
                {
                    await window.SelectNearbyPlace(place);
                    return;
                }
                await window.SearchNearbyPlaces(false);
                return;
            }

            // Escape and Tab close the suggestions without marking the key handled, so Tab still
            // moves focus.
            if (e.Key == Key.Escape || e.Key == Key.Tab)
            {
                window.CloseNearbySuggestions();
            }
        }

        internal async void PlacesMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }
            // Maps the clicked visual to its containing list item. Clicks on empty space or the
            // scrollbar find no item and are ignored.
            if (ItemsControl.ContainerFromElement(window.nearbyPlaces, source) is not ListBoxItem item)
            {
                return;
            }
            if (item.Tag is not ChatPlace place)
            {
                return;
            }
            e.Handled = true;
            await window.SelectNearbyPlace(place);
        }

        internal void SearchFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Deferred through the dispatcher so the check runs after focus has settled on its new
            // element.
            window.Dispatcher.BeginInvoke(new Action(CloseIfUnfocused));
        }

        internal void CloseIfUnfocused()
        {
            // The mouse-over test keeps the list open while the pointer is on it, so a click on a
            // suggestion is not lost when the search box loses focus first.
            if (!window.nearbySearch.IsKeyboardFocusWithin
                && !window.nearbyPlaces.IsKeyboardFocusWithin
                && !window.nearbyPlaces.IsMouseOver)
            {
                window.CloseNearbySuggestions();
            }
        }

        internal void SuggestionsDismissed(object sender, RoutedEventArgs e)
        {
            window.CloseNearbySuggestions();
        }

        internal void WindowDeactivated(object sender, EventArgs e)
        {
            window.CloseNearbySuggestions();
        }

        internal void TabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors, so only changes raised by AppView
            // itself, leaving the nearby tab, close the suggestions.
            if (ReferenceEquals(e.Source, window.AppView) && !window.nearbyTab.IsSelected)
            {
                window.CloseNearbySuggestions();
            }
        }

        internal async void DistanceUnitChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while distanceUnitLoading is set. Otherwise cached locations are reset, and
            // the selected place's content is refreshed if there is one.
            if (window.distanceUnitLoading)
            {
                return;
            }
            window.ResetNearbyLocations();
            if (window.nearbySelected != null)
            {
                await window.RefreshNearbyContent(true);
            }
        }

        internal async void ChatsToggled(object sender, RoutedEventArgs e)
        {
            await window.ToggleNearbyChats();
            // The button label names the mode the user can switch to.
            chats.Content = window.showingLegacyNearbyChats ? "Nearby Posts" : "Location Chats";
        }

        internal async void ComposeClicked(object sender, RoutedEventArgs e)
        {
            // Legacy chat mode uses the nearby composer. Otherwise a personal post is written for
            // the selected place and refreshes the nearby content afterwards.
            if (window.showingLegacyNearbyChats)
            {
                window.ShowNearbyComposer();
                return;
            }
            var place = window.nearbySelected;
            if (place == null)
            {
                return;
            }
            await window.ComposePersonalPost(place.Id, place.Label, () => window.RefreshNearbyContent(true));
        }

        internal async void RoomsRefreshClicked(object sender, RoutedEventArgs e)
        {
            await window.LoadNearbyRooms(false);
        }

        internal async void TabVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on both showing and hiding, so pins load only when the tab
            // becomes visible with an account signed in.
            if (!window.nearbyTab.IsVisible || window.account == null)
            {
                return;
            }
            await window.LoadNearbyPins();
        }
    }
}
