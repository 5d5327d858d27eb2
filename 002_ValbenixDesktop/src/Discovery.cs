/*
 * Builds and drives the discovery tab: a browse surface listing interest hashtags as cards in "My
 * Interests" and "All Interests", and a details surface for one chosen hashtag with its public
 * chats and people. InitializeDiscoveryUI assembles both surfaces and wires their events, and
 * InitializeDiscoveryChatPages adds a date-range picker and paged chat loading to the details
 * panel. Chat pages are fetched with a cursor and an as-of timestamp. A generation counter plus
 * one cancellation source makes late responses from replaced loads be dropped.
 * QueueDiscoveryChatFill keeps requesting pages on background dispatcher passes while the list's
 * bottom is near the visible area, and ResetDiscoveryUI cancels pending work and clears the shared
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Must run after details already holds discoveryNewChat, because the More button is inserted
    /// at that child's index and an index of -1 would make Insert throw; Insert(1, …) likewise
    /// needs the heading to be the first child, so the range picker lands between heading and
    /// status.
    /// </summary>
    private void InitializeDiscoveryChatPages(Panel details, ScrollViewer scroll)
    {
        discoveryDetailsScroll = scroll;
        WrapPanel range = new() { Margin = new Thickness(0, 4, 0, 8) };
        range.Children.Add(new Label { Content = "Latest Activity", Target = discoveryChatRange, VerticalAlignment = VerticalAlignment.Center });
        range.Children.Add(discoveryChatRange);
        details.Children.Insert(1, range);
        // Rolling windows start at day 1 and end at the given day, e.g. days 1 gives "Last 24
        // Hours" with From 1 and To 1, and days 30 gives From 1 and To 30.
        foreach (int days in new[] { 1, 7, 30, 90 }) discoveryChatRange.Items.Add(new DiscoveryChatRange(1, days, days == 1 ? "Last 24 Hours" : $"Last {days} Days"));
        discoveryChatRange.Items.Add(new Separator());
        // These windows do not overlap, unlike the rolling ones above; the Separator between the
        // groups is not a DiscoveryChatRange, so the handlers below ignore it.
        foreach (DiscoveryChatRange option in new[] { new DiscoveryChatRange(2, 7, "2–7 Days Ago"), new(8, 30, "8–30 Days Ago"), new(31, 90, "31–90 Days Ago") }) discoveryChatRange.Items.Add(option);
        // From -1 marks the custom range; LoadDiscoveryChatPage then reads the two date pickers
        // instead of the day numbers.
        discoveryChatRange.Items.Add(new DiscoveryChatRange(-1, -1, "Custom Date Range"));
        discoveryChatCustomDates.Children.Add(new Label { Content = "From", Target = discoveryChatFrom });
        discoveryChatCustomDates.Children.Add(discoveryChatFrom);
        discoveryChatCustomDates.Children.Add(new Label { Content = "To", Target = discoveryChatTo });
        discoveryChatCustomDates.Children.Add(discoveryChatTo);
        range.Children.Add(discoveryChatCustomDates);
        System.Windows.Automation.AutomationProperties.SetName(discoveryChatFrom, "Chat activity from date, inclusive");
        System.Windows.Automation.AutomationProperties.SetName(discoveryChatTo, "Chat activity to date, inclusive");
        // Index 1 is "Last 7 Days". It is set before SelectionChanged is subscribed, so this
        // initial choice triggers no load.
        discoveryChatRange.SelectedIndex = 1;
        System.Windows.Automation.AutomationProperties.SetName(discoveryChatRange, "Show chats by latest activity date range");
        // Custom dates show only for the -1 range, and a reload happens only when a hashtag is
        // selected. Passing true keeps the existing as-of anchor.
        discoveryChatRange.SelectionChanged += async (_,_) => { discoveryChatCustomDates.Visibility = discoveryChatRange.SelectedItem is DiscoveryChatRange { From:-1 } ? Visibility.Visible : Visibility.Collapsed; if (discoveryChatRange.SelectedItem is DiscoveryChatRange && discoverySelectedKey.Length > 0) await LoadDiscoveryRecentChats(true); };
        // Date edits reload only while the custom range is active; other ranges ignore the
        // pickers.
        discoveryChatFrom.SelectedDateChanged += async (_,_) => { if (discoveryChatRange.SelectedItem is DiscoveryChatRange { From:-1 }) await LoadDiscoveryRecentChats(true); };
        discoveryChatTo.SelectedDateChanged += async (_,_) => { if (discoveryChatRange.SelectedItem is DiscoveryChatRange { From:-1 }) await LoadDiscoveryRecentChats(true); };
        details.Children.Insert(details.Children.IndexOf(discoveryNewChat), discoveryChatMoreButton);
        discoveryChatMoreButton.Click += async (_,_) => await LoadDiscoveryChatPage(false);
        // Only downward scrolling or a viewport size change can expose empty space at the bottom,
        // so upward scrolling queues nothing.
        scroll.ScrollChanged += (_,e) => { if (e.VerticalChange > 0 || e.ViewportHeightChange != 0) QueueDiscoveryChatFill(); };
        scroll.Loaded += (_,_) => QueueDiscoveryChatFill();
    }
    /// <summary>
    /// Always restarts from the first page. Without preserveAnchor the as-of anchor is dropped, so
    /// the server response sets a fresh one.
    /// </summary>
    private Task LoadDiscoveryRecentChats(bool preserveAnchor = false)
    {
        if (!preserveAnchor) discoveryChatAsOf = null;
        return LoadDiscoveryChatPage(true);
    }
    private async Task LoadDiscoveryChatPage(bool reset)
    {
        // API client, account and hashtag key are captured once so every later step of this
        // request uses the same values even if the fields change during the await.
        ApiClient? client = api; Account? owner = account; string key = discoverySelectedKey;
        // A reset call goes ahead even while a page is loading, because it cancels that load
        // below. A follow-up call is skipped while loading or after the last page. A selected
        // Separator also ends here.
        if (owner is null || client is null || key.Length == 0 || discoveryChatRange.SelectedItem is not DiscoveryChatRange range || !reset && (discoveryChatsLoading || !discoveryChatMore)) return;
        DateTime? startUtc = null, endUtc = null;
        if (range.From == -1)
        {
            // Rejects a missing date, From after To, a year before 1753, or a To on the last
            // representable day, since adding one day to it below would overflow.
            if (discoveryChatFrom.SelectedDate is not { } fromDay || discoveryChatTo.SelectedDate is not { } toDay || fromDay > toDay || fromDay.Year < 1753 || toDay.Date == DateTime.MaxValue.Date)
            {
                // Bumping the generation and cancelling makes any in-flight page be discarded. The
                // failed flag and cleared More flag stop QueueDiscoveryChatFill from retrying the
                // bad range.
                discoveryChatPageGeneration++; discoveryChatsCancellation?.Cancel();
                discoveryChatsFailed = true;
                discoveryChatMore = false;
                discoveryRecentChats.Children.Clear(); discoveryChatMoreButton.Visibility = Visibility.Collapsed;
                discoveryChatsStatus.Text = "Choose a valid From and To date.";
                return;
            }
            // Picker days are local calendar days turned into a UTC half-open interval. From and
            // To on the same day give local midnight of that day up to local midnight of the next,
            // so the To day is included.
            startUtc = DateTime.SpecifyKind(fromDay.Date, DateTimeKind.Local).ToUniversalTime();
            endUtc = DateTime.SpecifyKind(toDay.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        }
        discoveryChatsFailed = false;
        discoveryChatMoreButton.Content = "Show More Chats";
        // A reset invalidates older requests, forgets the cursor and clears the de-duplication set
        // and rows, so the first page starts an empty list.
        if (reset)
        {
            discoveryChatPageGeneration++; discoveryChatsCancellation?.Cancel();
            discoveryChatCursor = null; discoveryChatMore = true;
            discoveryChatIds.Clear();
            discoveryRecentChats.Children.Clear();
        }
        // Compared after the await; a differing value means a reset happened while this request
        // was in flight.
        int generation = discoveryChatPageGeneration;
        // Each request gets its own source. The field names the latest one, which finally uses to
        // tell whether this request still owns the loading state.
        CancellationTokenSource cancellation = new(); discoveryChatsCancellation = cancellation;
        discoveryChatsLoading = true; discoveryChatMoreButton.IsEnabled = false;
        discoveryChatsStatus.Text = reset ? "Loading public chats…" : "Loading more chats…";
        // Cancellation from this request's own token is swallowed quietly. Other errors are shown
        // only if no reset came since, and turn the More button into a retry. Finally releases the
        // loading flag only when this request still owns discoveryChatsCancellation, then queues
        // another fill check.
        try
        {
            // Custom ranges send fromDay=-1 and toDay=-1 together with the explicit UTC bounds
            // added next.
            string path = $"api/rooms/topics/{Uri.EscapeDataString(key)}/page?fromDay={range.From}&toDay={range.To}";
            // Round-trip "O" format keeps full precision and the UTC marker. Escaping protects
            // characters such as ':' in the query string.
            if (startUtc is { } interval) path += $"&startUtc={Uri.EscapeDataString(interval.ToString("O"))}&endUtc={Uri.EscapeDataString(endUtc!.Value.ToString("O"))}";
            if (discoveryChatCursor is not null) path += $"&cursor={Uri.EscapeDataString(discoveryChatCursor)}";
            // Sending the server's as-of time on later pages keeps paging tied to one snapshot, so
            // new activity does not shift rows between pages.
            if (discoveryChatAsOf is { } chatAsOf) path += $"&asOfUtc={Uri.EscapeDataString(chatAsOf.ToString("O"))}";
            InterestChatPage page = await client.Get<InterestChatPage>(path, cancellation.Token);
            // A stale page is dropped so rows from an older range or hashtag never mix into the
            // current list.
            if (generation != discoveryChatPageGeneration) return;
            discoveryChatAsOf = page.AsOfUtc;
            // One scope per page carries the window, account, client and key captured for this
            // request to every row's click handler.
            DiscoveryChatsScope chats = new() { window = this, owner = owner, client = client, key = key };
            // HashSet.Add returns false for an id already listed, so a chat repeated on a later
            // page is skipped.
            foreach (RoomSummary chat in page.Items) if (discoveryChatIds.Add(chat.Id))
            {
            // A leading dot marks chats with unread messages.
            StackPanel text = new(); text.Children.Add(new TextBlock { Text = (chat.UnreadCount>0?"● ":"")+chat.Name, FontWeight=FontWeights.SemiBold, TextWrapping=TextWrapping.Wrap });
            // Adults-only chats never show their preview; a null preview shows a placeholder.
            // MaxHeight clips long previews.
            text.Children.Add(new TextBlock { Text = chat.AdultsOnly?"Adults Only · Preview Hidden" : chat.Preview ?? "No messages yet.", TextWrapping=TextWrapping.Wrap, MaxHeight=44});
            // Last activity is shown in local time using the short "g" date-and-time pattern;
            // chats without it get no timestamp line.
            if (chat.LastMessageAt is { } at) text.Children.Add(new TextBlock { Text = at.ToLocalTime().ToString("g"), FontSize=11, Foreground=ThemePalette.Brush("Muted")});
            Button open=new(){Content=text,HorizontalContentAlignment=HorizontalAlignment.Left,HorizontalAlignment=HorizontalAlignment.Left,MinHeight=0,Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,0,4),Background=ThemePalette.Brush("Surface")};
            System.Windows.Automation.AutomationProperties.SetName(open, "Open "+chat.Name + (chat.AdultsOnly ? ", adults only" : ""));
            // After the open handler runs, a fill check is queued because the panel may need more
            // rows once control returns here.
            open.Click += new DiscoveryChatOpen { chat = chat, open = open, chats = chats }.OpenChatClicked; open.Click += (_,_) => QueueDiscoveryChatFill(); discoveryRecentChats.Children.Add(open); }
            // A null cursor marks the last page: paging stops and the More button hides.
            discoveryChatCursor = page.NextCursor; discoveryChatMore = page.NextCursor is not null;
            discoveryChatMoreButton.Visibility = discoveryChatMore ? Visibility.Visible : Visibility.Collapsed;
            // The count covers every page since the last reset, so the empty message appears only
            // when nothing has been listed at all.
            discoveryChatsStatus.Text = discoveryChatIds.Count==0 ? "No chats in this date range. Choose another range or start a New Chat." : "Latest activity first";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) { if (generation==discoveryChatPageGeneration){discoveryChatsFailed=true;discoveryChatsStatus.Text=Friendly(exception);discoveryChatMoreButton.Content="Retry Loading Chats";discoveryChatMoreButton.Visibility=Visibility.Visible;} }
        finally { if (discoveryChatsCancellation==cancellation){discoveryChatsCancellation=null; discoveryChatsLoading=false; discoveryChatMoreButton.IsEnabled=true; QueueDiscoveryChatFill();} cancellation.Dispose(); }
    }
    /// <summary>
    /// The queued flag merges many scroll events into one callback. Background priority runs it
    /// after pending layout, so ActualHeight is current when measured.
    /// </summary>
    private void QueueDiscoveryChatFill()
    {
        // Nothing is queued after a failure, while loading, after the last page, when the list is
        // hidden, or before the details scroller exists.
        if (discoveryChatsFailed || discoveryChatFillQueued || discoveryChatsLoading || !discoveryChatMore || !discoveryRecentChats.IsVisible || discoveryDetailsScroll is null) return;
        // The captured generation lets the callback skip itself if a reset happens before it runs.
        discoveryChatFillQueued = true; int generation = discoveryChatPageGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Cleared first so later events can queue again even when this callback returns early.
            discoveryChatFillQueued = false;
            if (discoveryChatsFailed || generation != discoveryChatPageGeneration || discoveryChatsLoading || !discoveryChatMore || !discoveryRecentChats.IsVisible || discoveryDetailsScroll is not { } scroll) return;
            // TransformToAncestor throws InvalidOperationException when the list is not a
            // descendant of the scroller; such a pass is skipped.
            try
            {
                // The list is scrolled inside a page, so use the outer scroller's
                // actual viewport instead of the list's internal viewport height.
                double bottom = discoveryRecentChats.TransformToAncestor(scroll)
                    .Transform(new Point(0, discoveryRecentChats.ActualHeight)).Y;
                // Loads when the list ends within 160 units below the viewport's bottom. Viewport
                // 600 and list bottom 700 gives 700 ≤ 760 and loads; a bottom of 800 waits for
                // more scrolling.
                if (bottom <= scroll.ViewportHeight + 160)
                {
#pragma warning disable CS4014 // A completed/existing request intentionally turns this into a no-op.
                    // Not awaited: LoadDiscoveryChatPage's own guard returns at once if a load is
                    // already running, and its finally queues the next check.
                    LoadDiscoveryChatPage(false);
#pragma warning restore CS4014
                }
            }
            catch (InvalidOperationException) { }
        });
    }
    /// <summary>
    /// The browse surface and, added later, the details surface share one cell of the layout grid;
    /// only one is visible at a time.
    /// </summary>
    private void InitializeDiscoveryUI()
    {
        Grid layout = new() { Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Stretch };
        DockPanel browse = new();
        Grid.SetIsSharedSizeScope(browse, true);
        InitializeDiscoveryChatActivity();
        StackPanel top = new();
        top.Children.Add(ScreenHelp.Heading("Browse Interests", "Explore hashtags by popularity. Counts show other discoverable people; adults and teens can both appear. Only your display name and selected interests are shown. Turn discovery off to stop appearing in interest-based people searches. Your interest audience also applies here: Only Me hides them, Friends limits them to friends, and Kine Members lets eligible signed-in members discover them. Review your audience in My Profile → Interest Privacy."));
        top.Children.Add(discoveryOptIn);
        top.Children.Add(discoveryPrivacyStatus);
        top.Children.Add(AdminText("Search Interests", false));
        top.Children.Add(discoverySearch);
        WrapPanel discoveryActions = new();
        Button editInterests = new() { Content = "Edit My Interests" };
        // Tags and own interests are reloaded only when EditInterests reports true.
        editInterests.Click += async (_,_) => { if (await EditInterests(false)) { await LoadDiscoveryTags(true); await LoadDiscoveryOwnInterests(); } };
        discoveryActions.Children.Add(editInterests);
        top.Children.Add(discoveryActions);
        top.Children.Add(discoveryStatus);
        top.Children.Add(discoveryInterestStatus);
        DockPanel.SetDock(top,Dock.Top);
        browse.Children.Add(top);
        discoveryTagLoading.Children.Add(new TextBlock { Text = "Loading more interests…", Margin = new Thickness(0,4,0,4) });
        discoveryTagLoading.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3 });
        StackPanel bottom = new(); bottom.Children.Add(discoveryTagLoading); bottom.Children.Add(discoveryTagRetry);
        DockPanel.SetDock(bottom, Dock.Bottom);
        browse.Children.Add(bottom);
        InitializeDiscoverySections();
        // Width changes resize the card grid, any viewport change may leave room to fill, downward
        // scrolling loads more tags, and any movement refreshes chat activity.
        discoveryTagScroll.ScrollChanged += (_, e) =>
        {
            if (e.ViewportWidthChange != 0) ResizeDiscoveryGrid();
            if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) QueueDiscoveryViewportFill();
            if (e.VerticalChange > 0) _ = LoadDiscoveryTagsNearBottom();
            if (e.VerticalChange != 0 || e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0) _ = RefreshDiscoveryChatActivity();
        };
        discoveryTagScroll.Loaded += (_,_) => { ResizeDiscoveryGrid(); QueueDiscoveryViewportFill(); };
        // A downward wheel turn also requests tags, which covers the case where the view is
        // already at the bottom and cannot scroll.
        discoveryTagScroll.PreviewMouseWheel += (_,e) => { if (e.Delta<0) _ = LoadDiscoveryTagsNearBottom(); };
        // Retry starts over when no tags are shown, otherwise it continues loading from the
        // current position.
        discoveryTagRetry.Click += async (_,_) => await LoadDiscoveryTags(discoveryTags.Children.Count == 0);
        browse.Children.Add(discoveryTagScroll);
        layout.Children.Add(browse);
        discoveryBrowseSurface = browse;
        // Stored before the details surface is built, because
        // InitializeDiscoveryDetailsWindowContent adds its surface to this grid.
        discoveryLayout = layout;
        StackPanel details = new(); Grid.SetColumn(details, 1);
        details.Children.Add(AdminText("Public Chats"));
        details.Children.Add(discoveryChatsStatus);
        details.Children.Add(discoveryRecentChats);
        details.Children.Add(discoveryNewChat);
        Button allChats = new() { Content = "All Public Chats", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 0, 6, 0), MinHeight = 0, ToolTip = "See every public chat for this hashtag, whatever its latest activity" };
        allChats.Click += (_,_) => { if (discoverySelectedKey.Length > 0) ShowTopicRooms(discoverySelectedKey, discoverySelectedLabel); };
        details.Children.Add(allChats);
        details.Children.Add(AdminText("People With This Interest"));
        details.Children.Add(discoveryPeopleStatus);
        details.Children.Add(discoveryPeople);
        details.Children.Add(discoveryMorePeople);
        ScrollViewer detailsScroll = new() { Content=details, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        // Needs discoveryNewChat already in details, since the More button is inserted in front of
        // it.
        InitializeDiscoveryChatPages(details, detailsScroll);
        InitializeDiscoveryDetailsWindowContent(detailsScroll);
        // The discovery tab is inserted just after the My Profile tab.
        discoveryTab.Content=layout; AppView.Items.Insert(AppView.Items.IndexOf(myProfileTab)+1,discoveryTab);
        discoveryTagScroll.IsVisibleChanged += async (_,_) =>
        {
            // Loading waits until the tab is visible and an account exists.
            if(!discoveryTagScroll.IsVisible || account is null)return;
            ResizeDiscoveryGrid();
            // Settings, tags (a full load when empty, otherwise the next page) and own interests
            // load in parallel.
            await Task.WhenAll(LoadDiscoverySettings(), discoveryTags.Children.Count == 0 ? LoadDiscoveryTags(true) : LoadDiscoveryTagsNearBottom(true), LoadDiscoveryOwnInterests());
        };
        // Debounce: each keystroke cancels the running search and restarts the timer, so only a
        // pause in typing triggers a search.
        discoverySearch.TextChanged += (_,_) => { discoverySearchCancellation?.Cancel(); discoverySearchTimer.Stop(); discoverySearchTimer.Start(); };
        // The tick stops the timer first, making each debounce fire once.
        discoverySearchTimer.Tick += async (_,_) => { discoverySearchTimer.Stop(); await LoadDiscoveryTags(true); };
        discoveryMorePeople.Click += async (_,_) => await LoadDiscoveryPeople(false);
        discoveryNewChat.Click += (_,_) => { if (discoverySelectedKey.Length > 0) ShowRoomComposer(discoverySelectedKey); };
        discoveryOptIn.Click += async (_,_) => await SaveDiscoverySetting();
        discoveryCountTimer.Tick += async (_,_) => { discoveryCountTimer.Stop(); await RefreshDiscoveryChipCounts(); };
        discoveryPeopleStatus.Text = "Choose a hashtag to find people with this interest.";
        discoveryChatsStatus.Text = "Choose a hashtag to see its latest public chats.";
    }
    /// <summary>
    /// 1 gives "1 Other User", and 0 or 2 give "0 Other Users" or "2 Other Users".
    /// </summary>
    private static string DiscoveryOtherCount(int count) => count + (count == 1 ? " Other User" : " Other Users");
    private void InitializeDiscoverySections()
    {
        StackPanel sections = new();
        sections.Children.Add(AdminText("My Interests"));
        sections.Children.Add(discoveryMyEmpty);
        sections.Children.Add(discoveryMyTags);
        sections.Children.Add(AdminText("All Interests"));
        sections.Children.Add(discoveryTags);
        discoveryTagScroll.Content = sections;
    }
    /// <summary>
    /// Clears the card cache and catalog bookkeeping with the panels, so EnsureDiscoveryCard builds
    /// new cards afterwards.
    /// </summary>
    private void ClearDiscoverySections()
    {
        discoveryTags.Children.Clear(); discoveryMyTags.Children.Clear();
        discoveryCards.Clear(); discoveryCatalogKeys.Clear(); discoveryCatalogOrder.Clear(); discoveryInterestButtons.Clear();
        discoveryMyEmpty.Text = "Loading your interests…"; discoveryMyEmpty.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// One card per key is cached; a repeat call only updates the count text and ignores the new
    /// label. The card is not placed in a panel here; ReconcileDiscoverySections places it.
    /// </summary>
    private void EnsureDiscoveryCard(string key, string label, int otherUsers)
    {
        if (discoveryCards.TryGetValue(key, out var existing)) { existing.count.Text = DiscoveryOtherCount(otherUsers); return; }
        TextBlock count = new() { Text = DiscoveryOtherCount(otherUsers), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        StackPanel text = new(); text.Children.Add(new TextBlock { Text = "#" + label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }); text.Children.Add(count);
        Button open = new() { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Background = ThemePalette.Brush("Surface"), Padding = new Thickness(8, 5, 8, 5) };
        System.Windows.Automation.AutomationProperties.SetName(open, "Open #" + label);
        open.Click += async (_,_) => await OpenDiscoveryTag(key, label);
        // The Add button starts disabled and is kept in discoveryInterestButtons by key.
        Button add = new() { Content = "Add", IsEnabled = false, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 0, 8, 0) };
        System.Windows.Automation.AutomationProperties.SetName(add, "Add #" + label + " to my interests");
        add.Click += async (_,_) => await AddDiscoveryInterest(key, label);
        discoveryInterestButtons[key] = add;
        StackPanel content = new(); content.Children.Add(open); content.Children.Add(CreateDiscoveryPublicChatsButton(key, label)); content.Children.Add(add);
        Border card = new() { Child = content, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(4) };
        discoveryCards[key] = (card, count);
    }
    /// <summary>
    /// Places each cached card in My Interests or All Interests following catalog order, moving
    /// only cards that are in the wrong panel or position.
    /// </summary>
    private void ReconcileDiscoverySections()
    {
        // Own labels are turned into keys with ordinal comparison so they match catalog keys
        // exactly; a null interest set counts as none.
        HashSet<string> mine = (discoveryOwnInterests?.Labels ?? []).Select(InterestLabels.Key).ToHashSet(StringComparer.Ordinal);
        int myIndex = 0, otherIndex = 0;
        foreach (string key in discoveryCatalogOrder)
        {
            if (!discoveryCards.TryGetValue(key, out var entry)) continue;
            WrapPanel target = mine.Contains(key) ? discoveryMyTags : discoveryTags;
            // Separate counters give each card's position within its own panel.
            int index = ReferenceEquals(target, discoveryMyTags) ? myIndex++ : otherIndex++;
            if (ReferenceEquals(entry.card.Parent, target) && target.Children.IndexOf(entry.card) == index) continue;
            (entry.card.Parent as Panel)?.Children.Remove(entry.card);
            // The index is clamped so Insert never passes the end of the panel.
            target.Children.Insert(Math.Min(index, target.Children.Count), entry.card);
        }
        // The placeholder reads "Loading…" until own interests arrive and shows only while My
        // Interests is empty.
        discoveryMyEmpty.Text = discoveryOwnInterests is null ? "Loading your interests…" : "None of your interests are in this list yet.";
        discoveryMyEmpty.Visibility = discoveryMyTags.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The detail surface starts collapsed, with a header holding the back button and hashtag title
    /// docked above the chat and people scroller.
    /// </summary>
    private void InitializeDiscoveryDetailsWindowContent(ScrollViewer detailsScroll)
    {
        DockPanel surface = new() { Margin = new Thickness(20), Visibility = Visibility.Collapsed };
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(discoveryBack); header.Children.Add(discoveryDetailTitle);
        DockPanel.SetDock(header, Dock.Top);
        surface.Children.Add(header); surface.Children.Add(detailsScroll);
        discoveryBack.Click += (_,_) => CloseDiscoveryDetailsWindow();
        discoveryDetailSurface = surface; discoveryDetailsContent = detailsScroll;
        discoveryLayout?.Children.Add(surface);
    }
    /// <summary>
    /// Profile previews are reset and the scroller returns to the top so a new hashtag never opens
    /// mid-page.
    /// </summary>
    private void ShowDiscoveryDetailsWindow(string label)
    {
        ResetDiscoveryProfilePreviews();
        discoveryDetailTitle.Text = "#" + label;
        if (discoveryBrowseSurface is not null) discoveryBrowseSurface.Visibility = Visibility.Collapsed;
        if (discoveryDetailSurface is not null) discoveryDetailSurface.Visibility = Visibility.Visible;
        discoveryDetailsScroll?.ScrollToTop();
    }
    private void CloseDiscoveryDetailsWindow()
    {
        ResetDiscoveryProfilePreviews();
        if (discoveryDetailSurface is not null) discoveryDetailSurface.Visibility = Visibility.Collapsed;
        if (discoveryBrowseSurface is not null) discoveryBrowseSurface.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Cancels pending searches and loads, bumps the count, tag and interest generation counters,
    /// and clears caches, panels, selection and status texts.
    /// </summary>
    private void ResetDiscoveryUI()
    {
        CloseDiscoveryDetailsWindow();
        ResetDiscoveryProfilePreviews();
        ResetDiscoveryChatActivity();
        discoverySearchTimer.Stop();
        discoverySearchCancellation?.Cancel();
        discoveryPeopleCancellation?.Cancel();
        discoveryChatsCancellation?.Cancel();
        discoveryCountGeneration++;
        discoveryCountCache.Clear(); discoveryCountWaiters.Clear(); discoveryCountTimer.Stop();
        ClearDiscoverySections();
        discoveryPeople.Children.Clear();
        discoveryRecentChats.Children.Clear();
        discoverySearch.Text = "";
        // Clearing the search text above fires TextChanged, which restarts the debounce timer, so
        // it is stopped again here.
        discoverySearchTimer.Stop();
        discoveryTagGeneration++;discoveryTagsLoading=false;discoveryTagsFailed=false;
        discoveryTagLoading.Visibility = Visibility.Hidden;
        discoveryTagRetry.Visibility = Visibility.Collapsed;
        discoveryTagOffset = null;discoveryPeopleOffset=null;
        discoverySelectedKey = "";
        discoverySelectedLabel = "";
        discoveryPrivacyStatus.Text = "";discoverySettingsLoading=false;discoveryChangingOptIn=false;
        // Opt-in is shown checked and disabled.
        discoveryOptIn.IsChecked = true;discoveryOptIn.IsEnabled=false;
        discoveryStatus.Text = "";
        discoveryPeopleStatus.Text = "Choose a hashtag to find people with this interest.";
        discoveryChatsStatus.Text = "Choose a hashtag to see its latest public chats.";
        discoveryMorePeople.Visibility = discoveryNewChat.Visibility = Visibility.Collapsed;
        discoveryOwnInterests = null; discoveryAddingInterest = false; discoveryInterestLoadGeneration++;
        discoveryInterestStatus.Text = "";
    }
}
