/*
 * Supports an admin review of retained interactions. A search dialog checks its filters, takes a
 * snapshot of them on reset, and pages results from a search endpoint using per-source cursors.
 * Results are merged newest-first into a card list without moving what the user is looking at.
 * Opening a result shows a context window that loads messages around the entry, then extends
 * earlier or later on button clicks or when scrolling near either edge. A generation counter and
 * cancellation sources drop stale responses, and IsCurrent/IsActive checks stop UI updates once
 * the owning view is no longer current. Smaller helpers render a mutual-interests tooltip and
 * control closing of an interest editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : System.Windows.Window
{
    private sealed partial class InteractionReviewDialog
    {
        /// <summary>
        /// Builds a throwaway result link and calls its click handler, so opening context from code
        /// passes the same IsCurrent check as a user click.
        /// </summary>
        internal void ShowSurroundingContext(InteractionReviewEntry entry) =>
            new InteractionResultLink { entry = entry, search = this }.Open_Click(this, new RoutedEventArgs());

        /// <summary>
        /// With reset true this validates the filters and starts a new search; with reset false it
        /// continues the current search from the stored cursors and snapshots.
        /// </summary>
        internal async Task LoadAsync(bool reset)
        {
            if (!IsCurrent()) return;
            // A continuation is ignored while a search is running, but a reset goes ahead and
            // cancels the running request below.
            if (loading && !reset) return;
            if (reset)
            {
                // Only the date parts are compared, so the same day for both bounds is allowed.
                if (from.SelectedDate is { } fromDate && through.SelectedDate is { } throughDate
                    && fromDate.Date > throughDate.Date)
                {
                    status.Text = "The through date must be on or after the from date.";
                    return;
                }
                var deviceText = device.Text.Trim();
                if (deviceText.Length > 0 && !Guid.TryParse(deviceText, out _))
                {
                    status.Text = "Enter the complete device / installation ID, or leave it blank.";
                    device.Focus();
                    return;
                }
                var ipText = ip.Text.Trim();
                if (ipText.Length > 0 && !IPAddress.TryParse(ipText, out _))
                {
                    status.Text = "Enter a complete IPv4 or IPv6 address, or leave it blank.";
                    ip.Focus();
                    return;
                }
                // The through date gets one day added below to form an exclusive bound, and
                // DateTime.MaxValue.Date.AddDays(1) would be out of range, so the last day is
                // refused here.
                if (through.SelectedDate?.Date == DateTime.MaxValue.Date)
                {
                    status.Text = "Choose a through date before December 31, 9999.";
                    return;
                }
                // Guid.Parse cannot fail here because TryParse succeeded above. These snapshots
                // are what later continuation requests send, so editing a field afterwards has no
                // effect until the next reset.
                installationId = deviceText.Length != 0 ? Guid.Parse(deviceText) : null;
                ipSnapshot = ipText;
                networkCursor = null;
                personSnapshot = first.Text.Trim();
                secondSnapshot = second.Text.Trim();
                querySnapshot = phrase.Text.Trim();
                sourceSnapshot = (sources.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
                firstId = window.SelectedAdminIdentity(first);
                secondId = window.SelectedAdminIdentity(second);
                // ToUniversalTime treats these unspecified-kind dates as local, so choosing the
                // 1st through the 3rd covers local midnight of the 1st up to, but not including,
                // local midnight of the 4th.
                fromUtc = from.SelectedDate?.Date.ToUniversalTime();
                toUtc = through.SelectedDate?.Date.AddDays(1).ToUniversalTime();
                // Clearing the cursors, the seen set and both result lists makes the next request
                // start from the beginning.
                cursors.Clear();
                shown.Clear();
                orderedResults.Clear();
                rows.Children.Clear();
                scanned = 0;
                more.Visibility = Visibility.Collapsed;
            }
            // The previous request is cancelled, and the new generation number lets any late
            // completion recognise that it is stale.
            cancellation?.Cancel();
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            var searchGeneration = ++generation;
            loading = true;
            cancel.IsEnabled = true;
            more.IsEnabled = false;
            status.Text = "Searching retained interactions…";
            try
            {
                // A typed person name is sent only when no identity is selected in that box, so a
                // selected identity takes precedence over the text. The cursor dictionary is sent
                // as a copy of the stored one.
                var page = await client.Post<InteractionReviewPage>("api/admin/interactions/search", new
                {
                    reportId,
                    firstPerson = firstId.HasValue ? null : personSnapshot,
                    secondPerson = secondId.HasValue ? null : secondSnapshot,
                    query = querySnapshot,
                    firstUserId = firstId,
                    secondUserId = secondId,
                    installationId,
                    ip = ipSnapshot,
                    networkCursor,
                    fromUtc,
                    toUtc,
                    sources = sourceSnapshot.Length == 0 ? null : new[] { sourceSnapshot },
                    cursors = new Dictionary<string, long>(cursors)
                }, token);
                // A reset or a closed dialog during the await makes this response stale, so it is
                // discarded untouched.
                if (!IsCurrent() || searchGeneration != generation) return;
                // The anchor is the first card whose bottom edge is at or below the top of the
                // viewport, which is the topmost card still visible. Its top position is recorded
                // before any inserts.
                var anchor = reset ? null : rows.Children.OfType<FrameworkElement>().FirstOrDefault(card =>
                    card.TranslatePoint(new Point(0, card.ActualHeight), scroll).Y >= 0);
                var anchorTop = anchor != null ? anchor.TranslatePoint(new Point(0, 0), scroll).Y : 0;
                foreach (var entry in page.Items)
                {
                    // Items are de-duplicated by source and id, so an item returned again on a
                    // later page adds no second card.
                    if (!shown.Add((entry.Source, entry.Id))) continue;
                    // Keeps newest first by inserting before the first item with an earlier time.
                    // For example, with 10:00 and 09:00 loaded, a 09:30 entry gets index 1.
                    // Nullable.Compare ranks null below every value, so undated entries go to the
                    // end and equal times go after existing ones.
                    var index = orderedResults.FindIndex(existing => Nullable.Compare(existing.AtUtc, entry.AtUtc) < 0);
                    if (index < 0) index = orderedResults.Count;
                    orderedResults.Insert(index, entry);
                    // The card panel is kept parallel to orderedResults, so the same index places
                    // the card.
                    rows.Children.Insert(index, CreateEntryCard(entry));
                }
                // Cards inserted above the anchor push it down. After a forced layout pass, the
                // offset is shifted by how far the anchor moved, so the visible content stays in
                // place.
                if (anchor != null)
                {
                    scroll.UpdateLayout();
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset
                        + anchor.TranslatePoint(new Point(0, 0), scroll).Y - anchorTop);
                }
                // The server's cursors replace the stored ones, so the next continuation resumes
                // where this page stopped.
                networkCursor = page.NetworkCursor;
                cursors = page.Cursors;
                // While the network step is resolving, the scanned count refers to access records,
                // so it is left out of the running content total.
                if (!page.NetworkResolving)
                    scanned += page.Scanned;
                more.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
                status.Text = page.NetworkResolving
                    ? $"Checked {page.Scanned} access records in this step. " + page.Notice
                    : $"{shown.Count} matching items · {scanned} records checked. "
                        + (page.HasMore ? "Continue searching to check more retained content. " : "End of this search. ")
                        + page.Notice;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The catch filter sends only cancellation of this search's own token here; any
                // other OperationCanceledException is reported by the general handler below.
                if (IsCurrent() && searchGeneration == generation)
                    status.Text = "Search canceled. Your filters and loaded results are retained.";
            }
            catch (Exception error)
            {
                if (IsCurrent() && searchGeneration == generation)
                    status.Text = "Your filters and loaded results are retained. " + Friendly(error);
            }
            finally
            {
                // Only the newest search clears the loading flag. An older search that finishes
                // after a reset therefore cannot unlock the buttons while the newer one is still
                // running.
                if (searchGeneration == generation)
                {
                    loading = false;
                    if (IsCurrent())
                    {
                        cancel.IsEnabled = false;
                        more.IsEnabled = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one result entry and its search dialog so the result card's click can open the context
    /// window.
    /// </summary>
    private sealed class InteractionResultLink
    {
        public InteractionReviewEntry entry = null!;
        public InteractionReviewDialog search = null!;

        internal async void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!search.IsCurrent()) return;
            // IsCurrent is passed as a delegate, so the context window can keep checking the
            // search dialog's state after it opens.
            await search.window.ShowInteractionContext(search.reportId, entry, search.client, search.IsCurrent, search.dialog);
        }
    }

    /// <summary>
    /// State for one context window. before and after are the server's paging cursors for each
    /// direction, and loaded maps message ids to their cards, which is used to skip duplicates and
    /// to find the selected entry.
    /// </summary>
    private sealed class InteractionContextView
    {
        public Window dialog = null!;
        public bool closed;
        public Func<bool> current = null!;
        public bool busy;
        public int retryDirection;
        public Button retry = null!;
        public Button earlier = null!;
        public Button later = null!;
        public TextBlock status = null!;
        public ScrollViewer scroll = null!;
        public ApiClient client = null!;
        public Guid reportId;
        public InteractionReviewEntry entry = null!;
        public string? before;
        public string? after;
        public CancellationToken token;
        public StackPanel history = null!;
        public Dictionary<Guid, FrameworkElement> loaded = null!;
        public MainWindow owner = null!;
        public bool hasEarlier;
        public bool hasLater;
        public CancellationTokenSource cancellation = null!;

        internal void Close_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        /// <summary>
        /// False once the window has closed or the parent's current check fails; every await result
        /// is checked against it before the UI is touched.
        /// </summary>
        internal bool IsActive()
        {
            return !closed && current();
        }

        /// <summary>
        /// direction is -1 for earlier, +1 for later and 0 for the first load around the entry. The
        /// busy flag blocks overlapping loads, and retryDirection remembers which load to repeat.
        /// </summary>
        internal async Task LoadAsync(int direction)
        {
            if (!IsActive() || busy) return;
            busy = true;
            retryDirection = direction;
            retry.Visibility = Visibility.Collapsed;
            earlier.IsEnabled = later.IsEnabled = false;
            status.Text = "Loading context…";
            // The extent and offset are recorded so that loading earlier messages can keep the
            // view steady.
            var oldHeight = scroll.ExtentHeight;
            var oldOffset = scroll.VerticalOffset;
            try
            {
                // Only the cursor for the requested direction is sent; the first load sends
                // neither.
                var result = await client.Post<InteractionContextResult>("api/admin/interactions/context", new
                {
                    reportId,
                    source = entry.Source,
                    id = entry.Id,
                    before = direction < 0 ? before : null,
                    after = direction > 0 ? after : null
                }, token);
                if (!IsActive()) return;
                // Earlier messages are inserted from index 1 and later ones before the last child,
                // so the panel's first and last children stay in place. With 5 children, later
                // inserts start at index 4.
                var index = direction < 0 ? 1 : history.Children.Count - 1;
                // Sorting by time and then id, combined with index++, keeps the new cards oldest
                // to newest.
                foreach (var context in result.Items.OrderBy(item => item.AtUtc).ThenBy(item => item.Id))
                {
                    if (loaded.ContainsKey(context.Id)) continue;
                    var panel = new StackPanel();
                    panel.Children.Add(AdminText(context.Author.DisplayName + " (@" + context.Author.Username + ") · "
                        + (context.AtUtc?.ToLocalTime().ToString("g") ?? "Date unavailable")
                        + (context.Id == entry.Id ? " · Selected Result" : ""), true));
                    if (context.Deleted)
                        panel.Children.Add(AdminText("Removed · Retained For Moderation", false));
                    // The last entry of Versions is shown as the message text.
                    panel.Children.Add(AdminText(context.Versions.LastOrDefault()?.Text ?? "No retained text is available.", false));
                    // The edit-history expander appears only when there is more than one version.
                    if (context.Versions.Count > 1)
                    {
                        var revisions = new StackPanel();
                        foreach (var version in context.Versions)
                        {
                            revisions.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}", true));
                            revisions.Children.Add(AdminText(version.Text, false));
                        }
                        panel.Children.Add(new Expander { Header = "Edit History", Content = revisions });
                    }
                    owner.AddInvestigationImageCaptions(panel, context.ImageCaptions);
                    var card = AdminCard(panel);
                    if (context.Id == entry.Id)
                    {
                        card.BorderBrush = ThemePalette.Brush("Accent");
                        card.BorderThickness = new Thickness(2);
                        AutomationProperties.SetName(card, "Selected investigation result");
                    }
                    loaded[context.Id] = card;
                    history.Children.Insert(index++, card);
                }
                // The first load updates both cursors, while a directional load updates only its
                // own side.
                if (direction <= 0)
                {
                    before = result.Before;
                    hasEarlier = result.HasEarlier;
                }
                if (direction >= 0)
                {
                    after = result.After;
                    hasLater = result.HasLater;
                }
                earlier.Visibility = hasEarlier ? Visibility.Visible : Visibility.Collapsed;
                later.Visibility = hasLater ? Visibility.Visible : Visibility.Collapsed;
                status.Text = loaded.Count == 0
                    ? "No retained context is available."
                    : "Reviewed messages and revisions are recorded in the investigation audit.";
                // Running at Loaded priority lets the new cards lay out before they are measured.
                // For earlier loads, the offset grows by the extent growth: with extent 1000,
                // offset 50 and a new extent of 1400, the offset becomes 450. The first load puts
                // the selected card a third of the way down the viewport, clamped at 0.
                await owner.Dispatcher.InvokeAsync(() =>
                {
                    if (!IsActive()) return;
                    scroll.UpdateLayout();
                    if (direction < 0)
                    {
                        scroll.ScrollToVerticalOffset(oldOffset + scroll.ExtentHeight - oldHeight);
                        return;
                    }
                    if (direction == 0 && loaded.TryGetValue(entry.Id, out var selected))
                        scroll.ScrollToVerticalOffset(Math.Max(0,
                            selected.TransformToAncestor(history).Transform(new Point(0, 0)).Y - scroll.ViewportHeight / 3));
                }, DispatcherPriority.Loaded);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (IsActive())
                {
                    status.Text = "Could not load context. " + Friendly(error);
                    retry.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // busy is always cleared so that later loads and retries can run.
                busy = false;
                if (IsActive())
                    earlier.IsEnabled = later.IsEnabled = true;
            }
        }

        internal async void Earlier_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(-1);
        }

        internal async void Later_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(1);
        }

        internal async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(retryDirection);
        }

        /// <summary>
        /// Loads more automatically when scrolling up within 100 px of the top or down within 100
        /// px of the bottom. A zero vertical change is ignored, so extent-only changes do not
        /// trigger loads.
        /// </summary>
        internal async void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!IsActive() || busy || e.VerticalChange == 0) return;
            if (e.VerticalChange < 0 && scroll.VerticalOffset < 100 && hasEarlier)
                await LoadAsync(-1);
            else if (e.VerticalChange > 0 && scroll.ScrollableHeight - scroll.VerticalOffset < 100 && hasLater)
                await LoadAsync(1);
        }

        /// <summary>
        /// closed is set first so pending continuations see the window as inactive. Cancelling the
        /// token stops requests in flight, and the cards are dropped.
        /// </summary>
        internal void Dialog_Closed(object? sender, EventArgs e)
        {
            closed = true;
            cancellation.Cancel();
            history.Children.Clear();
        }

        /// <summary>
        /// The first load waits until the content has rendered, so the scroll measurements in
        /// LoadAsync are meaningful.
        /// </summary>
        internal async void Dialog_ContentRendered(object? sender, EventArgs e)
        {
            await LoadAsync(0);
        }
    }

    private sealed class MutualInterestsButton
    {
        public MainWindow owner = null!;
        public Button button = null!;

        internal void Button_Click(object sender, RoutedEventArgs e)
        {
            owner.OpenMutualInterests();
        }

        /// <summary>
        /// The tooltip is rebuilt each time it opens, so it reflects the current friend selection.
        /// With no selected friend or no local store, null interests are rendered.
        /// </summary>
        internal void Button_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var content = new StackPanel { MaxWidth = 320 };
            var interests = owner.FriendsList.SelectedItem is Friend friend
                ? owner.local?.Data.MutualInterests.GetValueOrDefault(friend.UserId)
                : null;
            owner.RenderFriendInterestGroups(content, interests);
            button.ToolTip = new ToolTip
            {
                Content = new ScrollViewer
                {
                    Content = content, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            };
        }
    }

    private sealed partial class InterestEditor
    {
        public InterestEditorSurface state = null!;
        public MainWindow window = null!;
        public Account owner = null!;
        public ApiClient client = null!;
        public LocalStore cache = null!;
        public bool onboarding;
        public TextBlock feedback = null!;
        public Window dialog = null!;
        public int availableRenderGeneration;
        public string[]? renderedAvailable;
        public ListBox suggestions = null!;
        public TextBlock availableStatus = null!;
        public string[]? renderedSelected;
        public ListBox list = null!;
        public TextBlock count = null!;
        public Button addInterest = null!;
        public bool addingEnteredInterest;
        public TextBox entry = null!;
        public List<string>? renderedVocabulary;
        public string? renderedQuery;
        public string? renderedSelection;
        public MainWindow? saveOwner;
        public Button retry = null!;
        public Button addSelectedInterest = null!;
        public Button removeSelectedInterest = null!;
        public bool refreshing;

        /// <summary>
        /// The editor counts as current only while it is active and the window still has the same
        /// account, API client and local store objects; signing out or swapping any of them makes
        /// it stale.
        /// </summary>
        internal bool IsCurrent()
        {
            return state.Active
                && window.account?.UserId == owner.UserId
                && ReferenceEquals(window.api, client)
                && ReferenceEquals(window.local, cache);
        }

        internal void Retry_Click(object sender, RoutedEventArgs e)
        {
            window.FlushInterestChanges();
        }

        /// <summary>
        /// During onboarding, closing is blocked while changes are still pending. Otherwise Saved
        /// is set before Close, so it is already set when the window closes.
        /// </summary>
        internal void Done_Click(object sender, RoutedEventArgs e)
        {
            if (onboarding && cache.Data.PendingInterestChanges.Count > 0)
            {
                feedback.Text = "Your changes are still being saved. Retry if a connection error appears.";
                return;
            }
            state.Saved = true;
            dialog.Close();
        }
    }
}
