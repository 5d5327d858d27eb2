/*
 * Runs the interest discovery area of the main window: the discoverable opt-in, the searchable
 * paged interest catalog, the people list for a selected tag, adding tags to your own interests,
 * and batched count lookups for interest chips. Each async method captures account, api and
 * sometimes local before awaiting, then checks them again afterwards, so a reply that arrives
 * after a sign-out or client swap never touches the UI. Tag and people loads keep their
 * CancellationTokenSource in a field, and tag loads also use generation counters, so a newer
 * request replaces an older one. Successful tag pages queue a viewport fill that keeps loading
 * pages until the list overflows. Chips register as waiters, and RefreshDiscoveryChipCounts fills
 * in their counts in batches.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    async Task LoadDiscoverySettings()
    {
        var owner = account;
        var client = api;
        // Skipped while a save is in flight, because SaveDiscoverySetting reloads these settings
        // itself once its flag is cleared.
        if (owner is null || client is null || discoverySettingsLoading || discoveryChangingOptIn) return;
        discoverySettingsLoading = true;
        discoveryOptIn.IsEnabled = false;
        try
        {
            var settingsTask = client.Get<DiscoverySettings>("api/discovery/settings");
            var profileTask = client.Get<UserProfile>($"api/profiles/{owner.UserId}");
            // Both requests run at once; if either fails, the exception reaches the catch below.
            await Task.WhenAll(settingsTask, profileTask);
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            var settings = await settingsTask;
            var profile = await profileTask;
            discoveryOptIn.IsChecked = settings.Discoverable;
            // A pending privacy review takes precedence, then being hidden, then the default
            // audience. A null Privacy or any audience other than Friends or KineMembers gets the
            // Only Me text.
            discoveryPrivacyStatus.Text = profile.NeedsPrivacyReview
                ? "Your interests are private until you review Interest Privacy and save your audience."
                : !settings.Discoverable
                    ? "You are hidden from interest discovery. Your profile and Messages still follow your interest audience."
                    : (profile.Privacy?.Interests) switch
                    {
                        ProfileAudience.Friends => "Your default interest audience is Friends. Individual interest overrides also apply.",
                        ProfileAudience.KineMembers => "Your default interest audience is Kine Members. Individual interest overrides also apply.",
                        _ => "Your default interest audience is Only Me. Only interests you explicitly share using an override can appear in discovery."
                    };
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client))
            {
                discoveryPrivacyStatus.Text = "Your current discovery audience could not be checked. Review Interest Privacy before sharing.";
                discoveryStatus.Text = Friendly(ex);
            }
        }
        finally
        {
            // The loading flag and the checkbox are released only for the same account and client
            // that started the load.
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client))
            {
                discoverySettingsLoading = false;
                discoveryOptIn.IsEnabled = true;
            }
        }
    }

    async Task SaveDiscoverySetting()
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null || discoveryChangingOptIn) return;
        // The user has already toggled the checkbox, so this is the new value being requested.
        var desired = discoveryOptIn.IsChecked == true;
        discoveryChangingOptIn = true;
        discoveryOptIn.IsEnabled = false;
        try
        {
            var confirmed = await client.Post<DiscoverySettings>("api/discovery/settings", new DiscoverySettings(desired));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            // The server's confirmed value wins over the requested one.
            discoveryOptIn.IsChecked = confirmed.Discoverable;
            discoveryStatus.Text = confirmed.Discoverable
                ? "Discovery is enabled for people allowed by your interest audience."
                : "You are hidden from interest discovery.";
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client))
            {
                // On failure the checkbox reverts to the value it had before the toggle.
                discoveryOptIn.IsChecked = !desired;
                discoveryStatus.Text = Friendly(ex);
            }
        }
        finally
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client))
            {
                discoveryChangingOptIn = false;
                discoveryOptIn.IsEnabled = true;
                // This reload must follow clearing discoveryChangingOptIn, since
                // LoadDiscoverySettings returns early while that flag is set. It refreshes the
                // privacy text for the new state.
                _ = LoadDiscoverySettings();
            }
        }
    }

    /// <summary>
    /// reset=true starts a new search at offset 0; false appends the next page. A non-reset call
    /// does nothing when there are no more pages, a load is running, or the search debounce timer
    /// is pending.
    /// </summary>
    async Task LoadDiscoveryTags(bool reset)
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null || (!reset && (discoveryTagOffset is null || discoveryTagsLoading || discoverySearchTimer.IsEnabled))) return;
        // A reset for the same trimmed query while an uncancelled load is still running would only
        // repeat that load.
        if (reset && discoveryTagsLoading && discoverySearchCancellation is { IsCancellationRequested: false } && discoveryQuery == discoverySearch.Text.Trim()) return;
        if (reset)
        {
            // Bumping the generation invalidates pages still in flight and any viewport fill
            // already queued for the old search.
            discoveryTagGeneration++;
            discoveryQuery = discoverySearch.Text.Trim();
            discoveryTagOffset = 0;
            ClearDiscoverySections(); ResetDiscoveryChatActivity(); ReconcileDiscoverySections(); discoveryTagScroll.ScrollToTop();
        }
        var generation = discoveryTagGeneration;
        var offset = discoveryTagOffset ?? 0;
        var requestedQuery = discoveryQuery;
        discoveryTagsLoading = true;
        discoveryTagsFailed = false;
        discoveryTagRetry.Visibility = Visibility.Collapsed;
        // Any earlier request is cancelled, including a page load that a reset is replacing.
        discoverySearchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        discoverySearchCancellation = cancellation;
        discoveryTagLoading.Visibility = Visibility.Visible;
        discoveryStatus.Text = reset ? "Loading interests…" : "Most Popular First · Counts Exclude You";
        try
        {
            var page = await client.Get<InterestTagPage>("api/discovery/tags?q=" + Uri.EscapeDataString(requestedQuery) + "&offset=" + offset, cancellation.Token);
            // The page is dropped if it was cancelled, superseded by a newer search, or arrived
            // for a different account or client.
            if (cancellation.IsCancellationRequested || generation != discoveryTagGeneration || account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            var rendered = 0;
            foreach (var tag in page.Tags)
            {
                // Every 12th tag yields at Background priority to keep the UI responsive. For 30
                // tags it yields before the 12th and the 24th, and it re-checks staleness after
                // each yield.
                if (++rendered % 12 == 0)
                {
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    if (cancellation.IsCancellationRequested || generation != discoveryTagGeneration || account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
                }
                // The key set removes duplicates across pages, while the order list keeps the
                // order in which keys were first seen.
                if (discoveryCatalogKeys.Add(tag.Key)) discoveryCatalogOrder.Add(tag.Key);
                // The timestamp lets CreateDiscoveryInterestChip reuse this count for 30 seconds.
                discoveryCountCache[tag.Key] = (DateTime.UtcNow, tag.OtherUsers);
                EnsureDiscoveryCard(tag.Key, tag.Label, tag.OtherUsers);
            }
            ReconcileDiscoverySections();
            UpdateDiscoveryInterestAction();
            RefreshDiscoveryChatActivity();
            // A next offset is kept only if it moves forward. With offset 40, a reply of 40 or
            // null sets this to null, which stops paging and cannot loop.
            discoveryTagOffset = page.NextOffset is int next && next > offset ? next : null;
            discoveryStatus.Text = discoveryCards.Count == 0
                ? "No matching interests. You can add a new interest in Edit My Interests."
                : "Most Popular First · Counts Exclude You";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors are shown only for the current search, owner and client, and only if the
            // request wasn't cancelled.
            if (generation == discoveryTagGeneration && account?.UserId == owner.UserId && ReferenceEquals(api, client) && !cancellation.IsCancellationRequested)
            {
                discoveryTagsFailed = true;
                discoveryStatus.Text = Friendly(ex);
                discoveryTagRetry.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Only the request that still owns the field clears the loading state, so a superseded
            // request cannot hide the spinner of its replacement. Each source is disposed either
            // way.
            if (ReferenceEquals(discoverySearchCancellation, cancellation))
            {
                discoverySearchCancellation = null;
                discoveryTagsLoading = false;
                discoveryTagLoading.Visibility = Visibility.Hidden;
                // After a successful page, more pages are loaded until the visible area is filled.
                if (!cancellation.IsCancellationRequested && !discoveryTagsFailed)
                    QueueDiscoveryViewportFill();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Column count is floor(width / 210), clamped to 1–6. At width 900 that gives 4 columns and an
    /// item width of floor(899.5 / 4) = 224. Since 4 × 224 = 896, the row stays under the viewport
    /// width.
    /// </summary>
    void ResizeDiscoveryGrid()
    {
        var width = discoveryTagScroll.ViewportWidth;
        if (!double.IsFinite(width) || width <= 0) return;
        var columns = Math.Clamp((int)Math.Floor(width / 210), 1, 6);
        var itemWidth = Math.Max(1, Math.Floor((width - 0.5) / columns));
        // Widths are assigned only when they change by more than half a pixel, which avoids
        // needless relayouts.
        if (Math.Abs(discoveryTags.ItemWidth - itemWidth) > 0.5) discoveryTags.ItemWidth = itemWidth;
        if (Math.Abs(discoveryMyTags.ItemWidth - itemWidth) > 0.5) discoveryMyTags.ItemWidth = itemWidth;
        discoverySearch.MaxWidth = Math.Min(320, width);
    }

    /// <summary>
    /// Only one fill is queued at a time, and only while the list is visible. Background priority
    /// lets layout run first, so the extent has been measured. The captured generation discards a
    /// fill meant for an older search.
    /// </summary>
    void QueueDiscoveryViewportFill()
    {
        if (discoveryViewportFillQueued || !discoveryTagScroll.IsVisible) return;
        discoveryViewportFillQueued = true;
        var generation = discoveryTagGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            discoveryViewportFillQueued = false;
            if (generation == discoveryTagGeneration) _ = LoadDiscoveryTagsNearBottom(fillViewport: true);
        });
    }

    async Task LoadDiscoveryTagsNearBottom(bool fillViewport = false)
    {
        if (!discoveryTagScroll.IsVisible || discoveryTagsLoading || discoveryTagsFailed || discoveryTagOffset is null || discoverySearchTimer.IsEnabled) return;
        var viewport = discoveryTagScroll.ViewportHeight;
        bool measured = double.IsFinite(viewport) && viewport > 0 && double.IsFinite(discoveryTagScroll.ViewportWidth) && discoveryTagScroll.ViewportWidth > 0;
        // In fill mode, loading stops once the content is more than 0.5 taller than the viewport,
        // or, before layout has measured it, once 100 cards exist. In scroll mode, a page loads
        // only when measured and within 120 of the bottom. For example, ScrollableHeight 1000 and
        // VerticalOffset 900 leave 100, so a page loads.
        if (fillViewport ? measured ? discoveryTagScroll.ExtentHeight > viewport + 0.5 : discoveryTags.Children.Count >= 100 :
            !measured || discoveryTagScroll.ScrollableHeight - discoveryTagScroll.VerticalOffset > 120) return;
        await LoadDiscoveryTags(false);
    }

    /// <summary>
    /// Switches to the discovery tab and records the selection before the three loads start,
    /// because LoadDiscoveryPeople reads discoverySelectedKey.
    /// </summary>
    async Task OpenDiscoveryTag(string key, string label)
    {
        if (account is null) return;
        AppView.SelectedItem = discoveryTab;
        discoverySelectedKey = key;
        discoverySelectedLabel = label;
        ShowDiscoveryDetailsWindow(label);
        discoveryNewChat.Visibility = Visibility.Visible;
        await Task.WhenAll(LoadDiscoveryRecentChats(false), LoadDiscoveryPeople(true), LoadDiscoveryOwnInterests());
    }

    void UpdateDiscoveryInterestAction()
    {
        ReconcileDiscoverySections();
        // Own interests are capped at 100. Before they load, the count is treated as 0.
        var atLimit = (discoveryOwnInterests?.Labels.Count ?? 0) >= 100;
        if (atLimit && !discoveryAddingInterest) discoveryInterestStatus.Text = "You already have 100 interests.";
        foreach (var (key, button) in discoveryInterestButtons)
        {
            var hasTag = discoveryOwnInterests?.Labels.Any(new InterestKeyMatch { key = key }.Matches) == true;
            button.Content = hasTag ? "Added" : "Add";
            // Add buttons stay disabled until own interests have loaded, during an add, at the
            // limit, or when the tag is already present. Presence is checked by matching the
            // button key against each own label through InterestKeyMatch.
            button.IsEnabled = discoveryOwnInterests is not null && !hasTag && !atLimit && !discoveryAddingInterest;
            button.ToolTip = hasTag ? "This interest is already on your list."
                : atLimit ? "You already have 100 interests."
                : "Add this interest to your list.";
        }
    }

    async Task LoadDiscoveryOwnInterests()
    {
        var owner = account;
        var client = api;
        var cache = local;
        if (owner is null || client is null || cache is null) return;
        // Each call takes a new generation, so only the latest load may apply its result.
        var generation = ++discoveryInterestLoadGeneration;
        try
        {
            var profile = await client.Get<InterestProfile>("api/interests");
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache) || generation != discoveryInterestLoadGeneration) return;
            // A reply with a lower revision is ignored. For example, if an add already stored
            // revision 8, a slower load returning revision 7 is discarded.
            if (discoveryOwnInterests is null || profile.Revision >= discoveryOwnInterests.Revision)
                discoveryOwnInterests = profile;
            UpdateDiscoveryInterestAction();
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client) && generation == discoveryInterestLoadGeneration)
            {
                UpdateDiscoveryInterestAction();
                // The buttons are recomputed from whatever profile is held, and the retry hint is
                // shown.
                discoveryInterestStatus.Text = Friendly(ex) + " Select the interest again to retry.";
            }
        }
    }

    async Task AddDiscoveryInterest(string key, string label)
    {
        var owner = account;
        var client = api;
        var cache = local;
        // Only one add runs at a time. An empty key is rejected.
        if (owner is null || client is null || cache is null || key.Length == 0 || discoveryAddingInterest) return;
        discoveryAddingInterest = true;
        discoveryInterestStatus.Text = "Adding #" + label + "…";
        UpdateDiscoveryInterestAction();
        try
        {
            var profile = await client.Post<InterestProfile>("api/interests/add", new AddInterestRequest(key));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
            // Bumping the generation discards any own-interest load that started before this add.
            discoveryInterestLoadGeneration++;
            discoveryOwnInterests = profile;
            // The new profile is written to the local cache and its labels are merged into the
            // vocabulary before saving.
            cache.Data.Interests = profile;
            MergeInterestVocabulary(cache, profile.Labels, true);
            await cache.SaveAsync();
            // The save is awaited, so ownership is checked again before shared state changes.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return;
            // These lines invalidate other interest views: the generation moves on, refresh and
            // check state reset, and cached counts are cleared so chips fetch fresh counts.
            interestsGeneration++;
            interestsRefreshing = false;
            interestsCheckedAt = default;
            discoveryCountCache.Clear();
            RefreshOwnProfileAfterChange();
            RefreshMutualInterests();
            discoveryInterestStatus.Text = "Added #" + label + " to your interests.";
        }
        catch (Exception ex) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) discoveryInterestStatus.Text = Friendly(ex); }
        finally
        {
            // The adding flag is released before the buttons are recomputed, so they can be
            // enabled again.
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) { discoveryAddingInterest = false; UpdateDiscoveryInterestAction(); }
        }
    }

    Button CreateDiscoveryInterestChip(string label)
    {
        var key = InterestLabels.Key(label);
        var link = new MutualInterestLink { window = this, key = key, label = label };
        var chipLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 240 };
        // A cached count newer than 30 seconds is shown at once. Otherwise the chip shows a
        // placeholder and registers as a waiter for its key.
        if (discoveryCountCache.TryGetValue(key, out var cachedCount) && DateTime.UtcNow - cachedCount.checkedAt < TimeSpan.FromSeconds(30))
            chipLabel.Text = link.CountLabel(cachedCount.count);
        else
        {
            chipLabel.Text = "#" + label + " · Checking Count…";
            // The label text in Tag lets RefreshDiscoveryChipCounts rebuild "#label · count"
            // later.
            chipLabel.Tag = label;
            if (!discoveryCountWaiters.TryGetValue(key, out var waiters)) discoveryCountWaiters[key] = waiters = [];
            waiters.Add(chipLabel);
            // Restarting the timer resets its interval, so chips created in a burst share one
            // later batch.
            discoveryCountTimer.Stop();
            discoveryCountTimer.Start();
        }
        var chip = new Button { Content = chipLabel, Background = ThemePalette.Brush("Surface"), Padding = new(10, 7, 10, 7), Margin = new(0, 0, 8, 8) };
        chip.Click += link.OpenTagClicked;
        return chip;
    }

    async Task RefreshDiscoveryChipCounts()
    {
        var owner = account;
        var client = api;
        var generation = discoveryCountGeneration;
        if (owner is null || client is null) return;
        // Waiters are copied and cleared first, so chips that register during the awaits go into
        // the next batch.
        var waiting = discoveryCountWaiters.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        discoveryCountWaiters.Clear();
        try
        {
            // Keys are posted in chunks of 100; for example, 250 keys make three requests of 100,
            // 100 and 50.
            foreach (var keys in waiting.Keys.Chunk(100))
            {
                var counts = await client.Post<List<InterestTag>>("api/discovery/counts", new InterestTagCountRequest(keys.ToList()));
                if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != discoveryCountGeneration) return;
                foreach (var count in counts)
                {
                    discoveryCountCache[count.Key] = (DateTime.UtcNow, count.OtherUsers);
                    // Labels with a Tag get "#label · " before the count; labels without one show
                    // only the count.
                    foreach (var label in waiting.GetValueOrDefault(count.Key) ?? [])
                        label.Text = (label.Tag as string is { } name ? "#" + name + " · " : "") + DiscoveryOtherCount(count.OtherUsers);
                }
            }
            // Keys that are still not cached after every chunk fall back to "#label" for tagged
            // chips and "Count Unavailable" otherwise.
            foreach (var pair in waiting.Where(pair => !discoveryCountCache.ContainsKey(pair.Key)))
                foreach (var label in pair.Value)
                    label.Text = label.Tag as string is { } name ? "#" + name : "Count Unavailable";
        }
        catch (Exception)
        {
            // After a failure, every label in this batch is marked unavailable if the owner,
            // client and generation still match.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != discoveryCountGeneration) return;
            foreach (var label in waiting.Values.SelectMany(x => x))
                label.Text = (label.Tag as string is { } name ? "#" + name + " · " : "") + "Count Unavailable";
        }
    }

    async Task LoadDiscoveryPeople(bool reset)
    {
        var owner = account;
        var client = api;
        var key = discoverySelectedKey;
        // Nothing loads without a selected tag. A non-reset call stops once there are no more
        // pages.
        if (owner is null || client is null || key.Length == 0 || (!reset && discoveryPeopleOffset is null)) return;
        if (reset)
        {
            ResetDiscoveryProfilePreviews();
            discoveryPeopleOffset = 0;
            discoveryPeople.Children.Clear();
        }
        // Only one people request runs at a time; a newer one cancels the older.
        discoveryPeopleCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        discoveryPeopleCancellation = cancellation;
        discoveryMorePeople.IsEnabled = false;
        discoveryPeopleStatus.Text = "Loading #" + discoverySelectedLabel + "…";
        try
        {
            var page = await client.Get<InterestPeoplePage>("api/discovery/people?tag=" + Uri.EscapeDataString(key) + "&offset=" + (discoveryPeopleOffset ?? 0), cancellation.Token);
            // The reply is also dropped if a different tag was selected while it was in flight.
            if (cancellation.IsCancellationRequested || account?.UserId != owner.UserId || !ReferenceEquals(api, client) || key != discoverySelectedKey) return;
            foreach (var person in page.People) discoveryPeople.Children.Add(BuildDiscoveryPersonCard(person, key, owner.UserId, client));
            // A null next offset hides the More button and blocks further non-reset calls.
            discoveryPeopleOffset = page.NextOffset;
            discoveryMorePeople.Visibility = page.NextOffset is null ? Visibility.Collapsed : Visibility.Visible;
            discoveryPeopleStatus.Text = "#" + page.Label + (discoveryPeople.Children.Count == 0 ? " · No Discoverable People Yet" : " · Discoverable People");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client) && !cancellation.IsCancellationRequested)
                discoveryPeopleStatus.Text = Friendly(ex) + " Select the hashtag again to retry.";
        }
        finally
        {
            // Only the request that still owns the field re-enables the More button; each source
            // is disposed either way.
            if (ReferenceEquals(discoveryPeopleCancellation, cancellation))
            {
                discoveryPeopleCancellation = null;
                discoveryMorePeople.IsEnabled = true;
            }
            cancellation.Dispose();
        }
    }

    FrameworkElement BuildDiscoveryPersonCard(DiscoveredPerson person, string key, Guid viewer, ApiClient client)
    {
        // The row object holds the window, client and handlers for this person's name button, its
        // lazily filled preview tooltip, and a 5-second profile watch timer.
        var entry = new DiscoveryPersonRow
        {
            window = this, client = client, person = person, viewer = viewer, key = key,
            row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) },
            preview = new StackPanel { MaxWidth = 320 },
            profileWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) }
        };
        entry.tooltip = new ToolTip { Content = entry.preview };
        entry.name = RoomButton(person.DisplayName);
        entry.name.ToolTip = entry.tooltip;
        entry.routedHandler = entry.PreviewDismissed;
        entry.name.Click += entry.NameClicked;
        entry.name.Loaded += entry.NameLoaded;
        entry.name.Unloaded += entry.NameUnloaded;
        entry.name.ToolTipOpening += (_, _) => entry.LoadPreview();
        entry.tooltip.Closed += entry.routedHandler;
        entry.profileWatch.Tick += entry.ProfileWatchTick;
        entry.row.Children.Add(entry.name);
        // The relationship is shown as exactly one of three states: Friend, Request Sent, or an
        // Add Friend button.
        if (person.IsFriend) entry.row.Children.Add(new TextBlock { Text = "Friend", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        else if (person.RequestPending) entry.row.Children.Add(new TextBlock { Text = "Request Sent", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        else
        {
            var request = new FriendRequestButton { entry = entry, add = RoomButton("Add Friend") };
            request.add.Click += request.OnClick;
            entry.row.Children.Add(request.add);
        }
        return entry.row;
    }

    void ResetDiscoveryProfilePreviews()
    {
        // The loop runs over a copy, so a closer that changes the collection while it runs does
        // not break it.
        foreach (var close in discoveryProfilePreviewClosers.ToArray()) close();
    }
}
