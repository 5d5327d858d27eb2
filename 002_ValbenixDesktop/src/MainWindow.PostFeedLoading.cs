/*
 * Loads paged posts for the nearby, friends and own-post feeds of the main window, and for friends
 * feeds merges them with discussion cards into one list ordered by time. LoadPostFeed collects
 * pages into a batch keyed by an epoch and a context string, spends at most four requests per call
 * on root pages and then reply threads, and requeues itself on the dispatcher until the batch is
 * finished. LoadPostFeedDiscussions fetches discussion pages into a separate refresh buffer and
 * swaps them in once the target page count is reached. Both paths end in MergePostFeedRows or
 * QueueMergedFeedFill, which fetch the next page near the bottom of the scroll view from whichever
 * source is further behind in time. After every await the code drops stale results by checking
 * PersonalCurrent, PostFeedActive, epochs and which cancellation source still owns the load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{

    /// <summary>
    /// The flag is flipped before the null check, so it changes even when the feed host or post
    /// feed is not built yet.
    /// </summary>
    private async Task ToggleNearbyChats()
    {
        showingLegacyNearbyChats = !showingLegacyNearbyChats;
        if (nearbyResultsHost is null || nearbyPostFeed is null) return;
        nearbyResultsHost.Content = showingLegacyNearbyChats ? legacyNearbyResults : nearbyPostFeed.Root;
        nearbyCreate.Content = showingLegacyNearbyChats ? "New Chat" : "New Post";
        if (showingLegacyNearbyChats)
        {
            // Going back to chats clears the post feed and stops postFeedTimer so nothing
            // refreshes behind the hidden feed; rooms reload only when a place is selected.
            ClearPostFeed(nearbyPostFeed);
            postFeedTimer.Stop();
            if (nearbySelected is not null) await LoadNearbyRooms(true);
        }
        else
        {
            nearbyStatus.Text = "";
            await RefreshActivePostFeed();
        }
    }

    /// <summary>
    /// With more set, this appends one older page; otherwise it reloads as many pages as are shown
    /// now. A call that runs out of its request budget leaves work in feed.Batch for the next
    /// scheduled call.
    /// </summary>
    private async Task LoadPostFeed(PostFeedSurface feed, bool more)
    {
        if (!PostFeedActive(feed)) return;
        var state = EnsurePostFeed(feed);
        // Returns while a load is running, and for an append when the server has reported no more
        // pages.
        if (state is null || state.Loading || (more && !state.HasMore)) return;
        var place = feed.Scope == "nearby" ? nearbySelected : null;
        if (feed.Scope == "nearby" && place is null)
        {
            ClearPostFeed(feed);
            state.Status.Text = "Choose a city, neighborhood, or area to see nearby posts.";
            return;
        }
        // Only a fresh load with no pending batch and no discussion refresh in progress re-anchors
        // the window at the current time; Days of 0 or 999 and above keep the existing window.
        // Example: Days = 7 gives UntilUtc = now and SinceUtc = now minus 7 days.
        if (!more && feed.Batch is null && feed.DiscussionTargetPages == 0 && feed.Days is > 0 and < 999)
        {
            feed.AnchorUtc = DateTime.UtcNow;
            feed.UntilUtc = feed.AnchorUtc;
            feed.SinceUtc = feed.AnchorUtc.AddDays(-feed.Days);
        }
        // The radius falls back to 1 when the selector holds no int value.
        var range = nearbyRadius.SelectedValue is int selectedRange ? selectedRange : 1;
        var metric = nearbyMetric;
        var since = feed.SinceUtc;
        if (feed.Scope == "friends" && feed.Sources.Length == 0)
        {
            ClearPostFeed(feed);
            state.Status.Text = "Choose Friends, Family, Other, or Posts to see posts.";
            return;
        }
        var until = feed.UntilUtc;
        var sources = feed.Sources;
        // Joins every input that shapes the queries; if any of them or the epoch differs from the
        // pending batch, that batch is dropped and a new one is started.
        var context = $"{feed.Scope}/{sources}/{place?.Id}/{range}/{metric}/{since:O}/{until:O}";
        var batch = feed.Batch;
        if (batch is null || batch.Epoch != state.Epoch || batch.Context != context)
        {
            // Example: with state.Pages = 3, a reload wants 3 pages and an append wants 4; with
            // Pages = 0 a reload still wants 1.
            var targetPages = Math.Max(1, state.Pages) + (more ? 1 : 0);
            // An append starts at the current Next cursor with a copy of the shown items.
            // ThreadsPrepared is set so reply threads are not queued again.
            if (more) batch = new() { Epoch = state.Epoch, WantedPages = targetPages, Context = context, Before = state.Next, LoadedPages = state.Pages, Append = true, ThreadsPrepared = true,
                Items = [.. state.Items] };
            else
            {
                HidePersonalPostDisplay(state);
                batch = new() { Epoch = state.Epoch, WantedPages = targetPages, Context = context };
            }
            feed.Batch = batch;
        }
        var epoch = batch.Epoch;
        // Linked to the profile token so cancelling the profile cancels this load; storing it on
        // state lets the finally block tell whether this call still owns the load.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Profile.Cancellation.Token);
        state.LoadingCancellation = cancellation;
        state.Loading = true; state.More.IsEnabled = false; SchedulePostFeedNotice(feed, more); state.Status.Text = ""; feed.End.Text = "";
        // A fresh friends load also starts the discussion load; it is not awaited and runs beside
        // the post requests.
        if (!more && feed.Scope == "friends") _ = LoadPostFeedDiscussions(feed, false);
        try
        {
            var requests = 0;
            // Root and reply pages share a budget of four requests per call, which keeps each call
            // short; unfinished work stays in the batch.
            while (!batch.RootComplete && requests < 4)
            {
                var priorCursor = batch.Before;
                var sinceText = Uri.EscapeDataString(since.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                var untilText = Uri.EscapeDataString(until.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                if (feed.Scope == "nearby")
                {
                    var page = await state.Profile.Client.Get<NearbyPersonalPostPage>(
                        $"api/nearby-posts?placeId={place!.Id}&{DistanceQuery(range, metric)}&sinceUtc={sinceText}&untilUtc={untilText}&before={batch.Before}",
                        cancellation.Token);
                    // A profile switch or a closed feed during the request makes the result stale,
                    // so it is discarded.
                    if (!PersonalCurrent(state) || !PostFeedActive(feed)) return;
                    // No items are added while the server is still building the nearby cache for
                    // the area.
                    if (!page.CacheReady)
                    {
                        ClearPostFeed(feed);
                        state.Status.Text = "Preparing posts for this area… They will appear automatically.";
                        return;
                    }
                    batch.Items.AddRange(page.Items);
                    batch.Before = page.Next; batch.HasMore = page.HasMore;
                }
                else
                {
                    // The "mine" scope pages the viewer's own posts with no time window; other
                    // scopes send the source list and the since/until window.
                    var path = feed.Scope == "mine" ? $"api/profiles/{state.Profile.Viewer}/posts?before={batch.Before}" : $"api/posts/feed?scope={Uri.EscapeDataString(sources)}&sinceUtc={sinceText}&untilUtc={untilText}&before={batch.Before}";
                    var page = await state.Profile.Client.Get<PersonalPostPage>(path, cancellation.Token);
                    if (!PersonalCurrent(state) || !PostFeedActive(feed)) return;
                    batch.Items.AddRange(page.Items);
                    batch.Before = page.Next; batch.HasMore = page.HasMore;
                }
                requests++;
                batch.LoadedPages++;
                // Throws when the cursor fails to advance, which would otherwise loop on the same
                // page; the catch below turns this into a status message.
                ValidatePostFeedCursor(priorCursor, batch.Before, batch.HasMore);
                // The root pages are done when the server has no more, or when the wanted page
                // count is reached.
                batch.RootComplete = !batch.HasMore || batch.LoadedPages >= batch.WantedPages;
            }
            if (!PersonalCurrent(state) || !PostFeedActive(feed)) return;
            state.Items.Clear();
            // Removes duplicate ids that overlapping pages can return, then sorts newest first,
            // using Sequence to break ties in creation time.
            state.Items.AddRange(batch.Items.DistinctBy(post => post.Id).OrderByDescending(post => post.CreatedAtUtc).ThenByDescending(post => post.Sequence));
            state.Next = batch.Before; state.HasMore = batch.HasMore;
            // Only after a reload's root pages are done: each open thread whose root post is still
            // listed is queued to reload as many reply pages as it had, at least one.
            if (batch.RootComplete && !batch.ThreadsPrepared)
            {
                batch.ThreadsPrepared = true;
                foreach (var pair in state.Threads)
                    if (state.Items.Any(post => post.Id == pair.Key)) batch.Threads.Enqueue(new(pair.Key, Math.Max(1, pair.Value.Pages)));
            }
            // Reply pages use whatever is left of the four requests; when the budget runs out, the
            // queue stays in the batch for the next call.
            while (batch.RootComplete && batch.Threads.Count > 0 && requests < 4)
            {
                var thread = batch.Threads.Peek();
                var priorCursor = thread.Before;
                var reply = await state.Profile.Client.Get<PersonalPostPage>($"api/posts/{thread.Root}/replies?before={thread.Before}", cancellation.Token);
                if (!PersonalCurrent(state) || !PostFeedActive(feed)) return;
                requests++;
                thread.LoadedPages++;
                thread.Items.AddRange(reply.Items);
                thread.Before = reply.Next;
                thread.HasMore = reply.HasMore;
                ValidatePostFeedCursor(priorCursor, thread.Before, thread.HasMore);
                // An open thread view gets its replies and cursor updated after every page, not
                // only at the end.
                if (state.Threads.TryGetValue(thread.Root, out var view))
                {
                    view.Items.Clear(); view.Items.AddRange(thread.Items);
                    view.Next = thread.Before; view.HasMore = thread.HasMore;
                }
                // A thread leaves the queue once it has no more pages or has reached the page
                // count it had before.
                if (!thread.HasMore || thread.LoadedPages >= thread.WantedPages) batch.Threads.Dequeue();
            }
            if (!PersonalCurrent(state) || !PostFeedActive(feed)) return;
            var complete = batch.RootComplete && batch.Threads.Count == 0;
            // An append adds only the new rows; a reload renders the whole list again.
            if (batch.Append) AppendPersonalPostRows(state);
            else RenderPersonalPosts(state, true);
            QueueFeedSeen(feed);
            if (complete)
            {
                // Recording the loaded page count makes the next reload fetch the same depth;
                // clearing Batch marks the load as finished.
                state.Pages = Math.Max(1, batch.LoadedPages);
                feed.Batch = null;
                MergePostFeedRows(feed);
                // The end text stays empty while either source has more pages or the discussions
                // are not ready; otherwise it shows an empty-feed hint or a caught-up message.
                feed.End.Text = state.HasMore || feed.DiscussionHasMore ? ""
                    : WantsFeedDiscussions(feed) && !feed.DiscussionReady ? ""
                    : state.Items.Count == 0 && feed.DiscussionItems.Count == 0 ? feed.Scope == "mine" ? "You haven’t posted yet. Choose New Post to share something." : "No posts in this time range."
                    : feed.Scope == "mine" ? "You’re caught up." : "You’re caught up for this time range.";
            }
            else if (!string.IsNullOrEmpty(feed.Loading.Text)) feed.Loading.Text = "Loading posts…";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (PersonalCurrent(state) && PostFeedActive(feed))
            {
                ClearPostFeed(feed);
                state.Status.Text = Friendly(exception) + " Posts will retry automatically while this feed is open.";
            }
        }
        finally
        {
            // The load continues only when this call still owns the loading token and was not
            // cancelled.
            var resume = ReferenceEquals(state.LoadingCancellation, cancellation) && !cancellation.IsCancellationRequested;
            if (ReferenceEquals(state.LoadingCancellation, cancellation))
            {
                state.LoadingCancellation = null;
                state.Loading = false;
                // Append stays disabled while a batch is pending, so a scheduled continuation
                // cannot race with a user append.
                state.More.IsEnabled = feed.Batch is null;
                if (feed.Batch is null) { CancelPostFeedNotice(feed); feed.Loading.Text = ""; }
            }
            cancellation.Dispose();
            // A pending batch continues in a new call at Loaded priority with the same more flag;
            // a finished one may trigger an automatic fill.
            if (resume && PostFeedActive(feed) && feed.Batch is not null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => _ = LoadPostFeed(feed, more));
            else if (PostFeedActive(feed) && feed.Batch is null) QueueMergedFeedFill(feed);
        }
    }

    /// <summary>
    /// A previous cursor of 0 stands for the first page. Example: previous 120, next 120, hasMore
    /// true throws; with hasMore false any next value is accepted.
    /// </summary>
    private static void ValidatePostFeedCursor(long previous, long next, bool hasMore)
    {
        if (hasMore && (next <= 0 || previous > 0 && next == previous))
            throw new InvalidOperationException("The host returned an invalid posts page. Please try again.");
    }

    /// <summary>
    /// The status text appears only if, after 800 ms, the same epoch is still loading and the
    /// profile window is active.
    /// </summary>
    private async Task ShowDelayedPersonalPostLoading(PersonalPostView state, int epoch, bool more, CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(800, cancellation);
            if (PersonalCurrent(state) && state.Profile.Window.IsActive && state.Loading && state.Epoch == epoch)
                state.Status.Text = more ? "Loading older posts…" : "Loading posts…";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    private static void CancelPostFeedNotice(PostFeedSurface feed)
    {
        feed.LoadingNotice?.Cancel();
        feed.LoadingNotice = null;
    }

    /// <summary>
    /// Fire and forget: each call cancels the earlier notice, so only the latest one can write the
    /// loading text after its 800 ms delay.
    /// </summary>
    private async void SchedulePostFeedNotice(PostFeedSurface feed, bool more)
    {
        CancelPostFeedNotice(feed);
        feed.Loading.Text = "";
        using var notice = new CancellationTokenSource();
        feed.LoadingNotice = notice;
        try
        {
            await Task.Delay(800, notice.Token);
            if (ReferenceEquals(feed.LoadingNotice, notice) && PostFeedActive(feed)
                && feed.View is { Loading: true })
                feed.Loading.Text = more ? "Loading older posts…" : "Loading posts…";
        }
        catch (OperationCanceledException) when (notice.IsCancellationRequested) { }
        finally { if (ReferenceEquals(feed.LoadingNotice, notice)) feed.LoadingNotice = null; }
    }

    /// <summary>
    /// Incrementing the epoch makes any discussion load still in progress drop its results; the
    /// state goes back to one page, not ready.
    /// </summary>
    private static void ResetPostFeedDiscussions(PostFeedSurface feed)
    {
        feed.DiscussionEpoch++;
        feed.DiscussionCancellation?.Cancel();
        feed.DiscussionCancellation = null;
        feed.DiscussionBusy = false;
        feed.DiscussionItems.Clear();
        feed.DiscussionRows.Clear();
        feed.DiscussionCursor = null;
        feed.DiscussionHasMore = false;
        feed.Discussions.Children.Clear();
        feed.DiscussionRefreshItems.Clear();
        feed.DiscussionRefreshCursor = null;
        feed.DiscussionRefreshPages = feed.DiscussionTargetPages = 0;
        feed.DiscussionPages = 1;
        feed.DiscussionReady = false;
        feed.AutomaticMergedPages = 0;
    }

    /// <summary>
    /// Discussions are wanted only on the friends feed when "other" or "posts" is among the
    /// comma-separated sources.
    /// </summary>
    private static bool WantsFeedDiscussions(PostFeedSurface feed) =>
        feed.Scope == "friends" && feed.Sources.Split(',').Any(source => source is "other" or "posts");

    private async Task LoadPostFeedDiscussions(PostFeedSurface feed, bool more)
    {
        // Captures the client and account so that a change of account during an await can be
        // detected by comparing references.
        var client = api;
        var owner = account;
        if (feed.Scope != "friends" || !PostFeedActive(feed) || client is null || owner is null) return;
        // A friends feed without discussion sources is marked ready, so merging does not wait for
        // discussions.
        if (!WantsFeedDiscussions(feed))
        {
            ResetPostFeedDiscussions(feed);
            feed.DiscussionReady = true;
            MergePostFeedRows(feed);
            return;
        }
        // Appending needs a finished refresh and a remaining cursor; any call returns while
        // another discussion load is running.
        if (feed.DiscussionBusy || (more && (!feed.DiscussionReady || !feed.DiscussionHasMore))) return;
        // A reload fills a new buffer to the depth shown now; if a target is still set, an
        // unfinished refresh resumes from its refresh cursor.
        if (!more && feed.DiscussionTargetPages == 0)
        {
            feed.DiscussionReady = false;
            feed.DiscussionRefreshItems.Clear();
            feed.DiscussionRefreshCursor = null;
            feed.DiscussionRefreshPages = 0;
            feed.DiscussionTargetPages = Math.Max(1, feed.DiscussionPages);
        }
        var epoch = feed.DiscussionEpoch;
        var sources = feed.Sources;
        var since = feed.SinceUtc;
        var until = feed.UntilUtc;
        // A 25 second timeout; its cancellation is caught quietly by the filter below.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        feed.DiscussionCancellation = cancellation;
        feed.DiscussionBusy = true;
        // Merging here hides the rows while a refresh makes discussions not ready.
        MergePostFeedRows(feed);
        try
        {
            var requests = 0;
            // An append fetches one page; a refresh makes up to four requests per call, and a
            // refresh cut short keeps its target so a later call resumes it.
            while (requests < (more ? 1 : 4))
            {
                var path = $"api/posts/discussions?scope={Uri.EscapeDataString(sources)}"
                    + $"&sinceUtc={Uri.EscapeDataString(since.ToString("O", System.Globalization.CultureInfo.InvariantCulture))}"
                    + $"&untilUtc={Uri.EscapeDataString(until.ToString("O", System.Globalization.CultureInfo.InvariantCulture))}";
                // An append continues from the shown cursor; a refresh continues from its own
                // buffer cursor.
                var previous = more ? feed.DiscussionCursor : feed.DiscussionRefreshCursor;
                if (previous is not null) path += "&cursor=" + Uri.EscapeDataString(previous);
                var page = await client.Get<PostFeedDiscussionPage>(path, cancellation.Token);
                if (!PostFeedActive(feed) || !ReferenceEquals(owner, account) || epoch != feed.DiscussionEpoch) return;
                // Getting the same non-null cursor back would repeat a page forever, so it is
                // treated as an error.
                if (page.NextCursor == previous && previous is not null)
                    throw new InvalidOperationException("Reload to continue browsing discussions.");
                if (more)
                {
                    // Appended items without a last message time are skipped.
                    feed.DiscussionItems.AddRange(page.Items.Where(item => item.Chat.LastMessageAt is not null));
                    feed.DiscussionCursor = page.NextCursor;
                    feed.DiscussionHasMore = page.NextCursor is not null;
                    feed.DiscussionPages++;
                    break;
                }
                feed.DiscussionRefreshItems.AddRange(page.Items);
                feed.DiscussionRefreshCursor = page.NextCursor;
                feed.DiscussionRefreshPages++;
                // The refresh replaces the shown list only as a whole, after its last page or its
                // target. Duplicates by chat id are removed and cached cards are cleared so they
                // are built again. Example: DiscussionPages 3 gives a target of 3, so the swap
                // happens after the third page.
                if (page.NextCursor is null || feed.DiscussionRefreshPages >= feed.DiscussionTargetPages)
                {
                    feed.DiscussionItems.Clear();
                    feed.DiscussionItems.AddRange(feed.DiscussionRefreshItems.DistinctBy(item => item.Chat.Id));
                    feed.DiscussionRows.Clear();
                    feed.DiscussionCursor = page.NextCursor;
                    feed.DiscussionHasMore = page.NextCursor is not null;
                    feed.DiscussionPages = feed.DiscussionRefreshPages;
                    feed.DiscussionTargetPages = 0;
                    feed.DiscussionReady = true;
                    break;
                }
                requests++;
            }
            if (PostFeedActive(feed) && ReferenceEquals(owner, account) && epoch == feed.DiscussionEpoch) MergePostFeedRows(feed);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // On failure the discussions are emptied and the target is reset, so the next reload
            // starts from the first page.
            if (PostFeedActive(feed) && ReferenceEquals(owner, account) && epoch == feed.DiscussionEpoch)
            {
                feed.DiscussionItems.Clear(); feed.DiscussionRows.Clear();
                feed.DiscussionReady = false;
                feed.DiscussionTargetPages = 0;
                if (feed.View is { } state) state.Status.Text = Friendly(exception) + " Use Reload to try discussions again.";
                MergePostFeedRows(feed);
            }
        }
        finally
        {
            // Only the owning call clears the busy flag, so a newer load keeps its own.
            if (ReferenceEquals(feed.DiscussionCancellation, cancellation)) { feed.DiscussionCancellation = null; feed.DiscussionBusy = false; }
            if (PostFeedActive(feed) && ReferenceEquals(owner, account) && epoch == feed.DiscussionEpoch)
                QueueMergedFeedFill(feed);
        }
    }

    /// <summary>
    /// An empty post list gives MaxValue, so in LoadNextMergedFeedPage posts are fetched first when
    /// none are shown.
    /// </summary>
    private static DateTime OldestPersonalPost(PostFeedSurface feed) =>
        feed.View?.Items.Select(post => post.CreatedAtUtc).DefaultIfEmpty(DateTime.MaxValue).Min() ?? DateTime.MaxValue;

    /// <summary>
    /// A discussion with no message time counts as MinValue, the oldest possible; an empty list
    /// gives MaxValue.
    /// </summary>
    private static DateTime OldestDiscussion(PostFeedSurface feed) =>
        feed.DiscussionItems.Select(item => item.Chat.LastMessageAt ?? DateTime.MinValue).DefaultIfEmpty(DateTime.MaxValue).Min();

    /// <summary>
    /// Loads whichever source is newer at its oldest edge, so both lists go back in time together.
    /// Example: oldest post 10:00 and oldest discussion 09:00 means posts load next; a tie also
    /// favors posts.
    /// </summary>
    private async Task LoadNextMergedFeedPage(PostFeedSurface feed)
    {
        if (!PostFeedActive(feed) || feed.View is not { Loading: false } state || feed.Batch is not null || feed.DiscussionBusy) return;
        if (WantsFeedDiscussions(feed) && !feed.DiscussionReady) await LoadPostFeedDiscussions(feed, false);
        else if (state.HasMore && (!feed.DiscussionHasMore || OldestPersonalPost(feed) >= OldestDiscussion(feed))) await LoadPostFeed(feed, true);
        else if (feed.DiscussionHasMore) await LoadPostFeedDiscussions(feed, true);
    }

    /// <summary>
    /// At most one fill is queued at a time, with up to 8 automatic pages until the next discussion
    /// reset. Background priority runs the check after layout, and a page loads only within 160
    /// pixels of the bottom.
    /// </summary>
    private void QueueMergedFeedFill(PostFeedSurface feed)
    {
        if (feed.MergedFillQueued || feed.AutomaticMergedPages >= 8 || !PostFeedActive(feed)
            || feed.View is not { Loading: false } state || feed.DiscussionBusy || feed.Batch is not null
            || !(state.HasMore || feed.DiscussionHasMore)) return;
        feed.MergedFillQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, async () =>
        {
            feed.MergedFillQueued = false;
            if (PostFeedActive(feed) && !state.Loading && !feed.DiscussionBusy
                && feed.Scroll.ViewportHeight > 0 && feed.Scroll.ScrollableHeight - feed.Scroll.VerticalOffset < 160)
            {
                feed.AutomaticMergedPages++;
                await LoadNextMergedFeedPage(feed);
            }
        });
    }

    /// <summary>
    /// The title is the subject, or the chat name when there is no subject; the button shows the
    /// unread count when it is above zero.
    /// </summary>
    private FrameworkElement PostFeedDiscussionCard(PostFeedDiscussion item)
    {
        var panel = new StackPanel();
        var title = AdminText(string.IsNullOrWhiteSpace(item.Subject) ? item.Chat.Name : item.Subject, true);
        panel.Children.Add(title);
        panel.Children.Add(AdminText("Discussion in " + item.Chat.Name + (item.Chat.LastMessageAt is { } last ? " · " + last.ToLocalTime().ToString("g") : ""), false));
        if (!string.IsNullOrWhiteSpace(item.Chat.Preview)) panel.Children.Add(AdminText(item.Chat.Preview, false));
        var open = RoomButton(item.Chat.UnreadCount > 0 ? $"Open Discussion ({item.Chat.UnreadCount} New)" : "Open Discussion");
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Click += async (_, _) => await OpenRoom(item.Chat);
        panel.Children.Add(open);
        return new Border
        {
            Child = panel,
            Background = ThemePalette.Brush("Surface"),
            BorderBrush = ThemePalette.Brush("Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    // After the feed shows new rows or marks them read, re-checks the sources' new-post dots once the rows are laid out.
    private void QueueFeedSeen(PostFeedSurface feed)
    {
        // At most one check is queued at a time, and none when there are no indicators.
        if (feed.SeenQueued || feed.UnreadIndicators.Count == 0) return;
        feed.SeenQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            feed.SeenQueued = false;
            if (PostFeedActive(feed)) await RefreshFeedUnread(feed);
        });
    }

    /// <summary>
    /// Applies only to the friends feed. Rows stay hidden while a post batch is pending or
    /// discussions are still refreshing, so partial results are never shown.
    /// </summary>
    private void MergePostFeedRows(PostFeedSurface feed)
    {
        if (feed.View is not { } state || feed.Scope != "friends") return;
        var includeDiscussions = WantsFeedDiscussions(feed);
        if (feed.Batch is not null
            || (includeDiscussions && !feed.DiscussionReady))
        {
            state.Rows.Visibility = Visibility.Hidden;
            return;
        }
        state.Rows.Visibility = Visibility.Visible;
        // Entries older than the boundary are collapsed, since a source with more pages may still
        // hold entries between them. Example: posts have more with oldest 10:00 and discussions
        // have more with oldest 11:00, giving boundary 11:00.
        var boundary = DateTime.MinValue;
        if (includeDiscussions && state.HasMore) boundary = OldestPersonalPost(feed);
        if (includeDiscussions && feed.DiscussionHasMore && OldestDiscussion(feed) > boundary)
            boundary = OldestDiscussion(feed);
        var ordered = new List<(DateTime Time, string Kind, FrameworkElement Element)>();
        var posts = state.Items.ToDictionary(post => post.Id);
        // Post rows are found by their Guid tag; rows whose post is no longer in Items are left
        // out and removed below.
        foreach (var row in state.Rows.Children.OfType<FrameworkElement>().Where(row => row.Tag is Guid).ToArray())
            if (posts.TryGetValue((Guid)row.Tag, out var post)) ordered.Add((post.CreatedAtUtc, "p" + post.Id.ToString("N"), row));
        IEnumerable<PostFeedDiscussion> discussions = includeDiscussions ? feed.DiscussionItems : [];
        foreach (var item in discussions)
        {
            if (!feed.DiscussionRows.TryGetValue(item.Chat.Id, out var card))
            {
                card = PostFeedDiscussionCard(item);
                feed.DiscussionRows[item.Chat.Id] = card;
            }
            // The kind key sorts posts ahead of discussions at the same time, and orders by id
            // with ordinal comparison so the order stays stable.
            ordered.Add((item.Chat.LastMessageAt ?? DateTime.MinValue, "r" + item.Chat.Id.ToString("N"), card));
        }
        var visible = ordered.OrderByDescending(row => row.Time).ThenBy(row => row.Kind, StringComparer.Ordinal).ToArray();
        var keep = visible.Select(row => row.Element).ToHashSet();
        foreach (var removed in state.Rows.Children.OfType<FrameworkElement>().Where(row => !keep.Contains(row)).ToArray())
            state.Rows.Children.Remove(removed);
        // Only rows that are out of place are moved, so rows already in the right place stay in
        // the panel.
        for (var index = 0; index < visible.Length; index++)
        {
            var item = visible[index];
            item.Element.Visibility = item.Time >= boundary ? Visibility.Visible : Visibility.Collapsed;
            var current = state.Rows.Children.IndexOf(item.Element);
            if (current != index)
            {
                if (current >= 0) state.Rows.Children.RemoveAt(current);
                state.Rows.Children.Insert(index, item.Element);
            }
        }
        // The More button stays visible while either source has pages left.
        state.More.Visibility = state.HasMore || (includeDiscussions && feed.DiscussionHasMore) ? Visibility.Visible : Visibility.Collapsed;
        if (visible.Length > 0) feed.End.Text = "";
        QueueMergedFeedFill(feed);
    }
}
