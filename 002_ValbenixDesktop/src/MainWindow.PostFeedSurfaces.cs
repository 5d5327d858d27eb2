using System;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfMedia = System.Windows.Media;
namespace Valbenix.Desktop;
public partial class MainWindow
{
    static async Task<OpenFileDialog> CreatePicturePicker(LocalStore store)
    {
        var picker = new OpenFileDialog
        {
            Title = "Choose Images · Up To 10 MB Each",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.tif;*.tiff;*.heic;*.heif;*.avif;*.ico|All Files|*.*"
        };
        var lastFolder = store.Data.LastImageUploadFolder;
        // The existence check runs off the UI thread. A folder that is gone falls back to the
        // dialog's default.
        if (!string.IsNullOrWhiteSpace(lastFolder) && await Task.Run(() => Directory.Exists(lastFolder)))
            picker.InitialDirectory = lastFolder;
        return picker;
    }

    /// <summary>
    /// Saves only when the folder changes. Relative paths are resolved before the directory is
    /// taken.
    /// </summary>
    static async Task RememberPictureFolder(LocalStore store, string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(folder) || store.Data.LastImageUploadFolder == folder)
            return;
        store.Data.LastImageUploadFolder = folder;
        await store.SaveAsync();
    }

    /// <summary>
    /// Direct-chat windows read their owner's settings. Settings not yet loaded count as off.
    /// </summary>
    bool PokemonEnabled => (directChatOwner ?? this).pokemonFeatureSettings?.Enabled ?? false;

    void InitializePokemonFeatureUI(StackPanel panel)
    {
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        pokemonFeatureChoice = new CheckBox
        {
            Content = "Enable Pokémon Collecting And Trading",
            ToolTip = "Optional and off by default. Turning this off hides Pokémon features without deleting your collection. Your first Pokémon is awarded only once when you enable it.",
            IsChecked = PokemonEnabled
        };
        panel.Children.Add(pokemonFeatureChoice);
        pokemonFeatureStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        panel.Children.Add(pokemonFeatureStatus);
        // Click, not Checked, so setting IsChecked from code does not send a save.
        pokemonFeatureChoice.Click += async (_, _) => await ChangePokemonFeature(pokemonFeatureChoice.IsChecked == true);
    }

    /// <summary>
    /// Skipped in child windows and while a change is in flight. A change or reset after the
    /// request, or a lower revision than the one held, discards the response. Only a switch from
    /// off or unknown to on refreshes the dependent data.
    /// </summary>
    async Task LoadPokemonFeatureSettings()
    {
        if (directChatOwner != null || pokemonFeatureBusy)
            return;
        var client = api;
        var owner = account;
        var generation = pokemonFeatureGeneration;
        if (client is null || owner is null)
            return;
        try
        {
            var loaded = await client.Get<PokemonFeatureSettings>("api/pokemon/settings");
            if (!ReferenceEquals(api, client) || account != owner || generation != pokemonFeatureGeneration)
                return;
            var previous = pokemonFeatureSettings;
            if (previous != null && loaded.Revision < previous.Revision)
                return;
            var wasEnabled = previous?.Enabled == true;
            var enabledLoaded = loaded.Enabled && !wasEnabled;
            pokemonFeatureSettings = loaded;
            ApplyPokemonFeatureUI();
            if (enabledLoaded)
                _ = RefreshEnabledPokemon();
        }
        catch (Exception e)
        {
            if (ReferenceEquals(api, client) && account == owner && pokemonFeatureStatus is not null)
                pokemonFeatureStatus.Text = "Could not check Pokémon settings. Try the setting again. " + Friendly(e);
        }
    }

    async Task RefreshEnabledPokemon()
    {
        try
        {
            await LoadMessengerChoice();
            await RefreshCollectionSafely(true);
        }
        catch
        {
            // The settings request has already confirmed the user's explicit choice.
        }
    }

    /// <summary>
    /// Settings are loaded first because the update sends the held revision. Raising the generation
    /// makes any pending load drop its result.
    /// </summary>
    async Task ChangePokemonFeature(bool enabled)
    {
        if (pokemonFeatureBusy || api is null || account is null)
            return;
        if (pokemonFeatureSettings is null)
        {
            await LoadPokemonFeatureSettings();
        }
        if (pokemonFeatureSettings is null)
        {
            ApplyPokemonFeatureUI();
            return;
        }
        var client = api;
        var owner = account;
        var generation = ++pokemonFeatureGeneration;
        pokemonFeatureBusy = true;
        if (pokemonFeatureChoice is not null)
            pokemonFeatureChoice.IsEnabled = false;
        try
        {
            var updated = await client.Put<PokemonFeatureSettings>(
                "api/pokemon/settings",
                new PokemonFeatureChoice(enabled, pokemonFeatureSettings.Revision), default);
            if (!ReferenceEquals(api, client) || account != owner || generation != pokemonFeatureGeneration)
                return;
            pokemonFeatureSettings = updated;
            ApplyPokemonFeatureUI();
            if (pokemonFeatureStatus is not null)
                pokemonFeatureStatus.Text = updated.Enabled
                    ? "Pokémon features are on."
                    : "Pokémon features are off. Your collection is saved.";
            if (updated.Enabled)
            {
                RestorePokemonReveals();
                if (updated.FirstPokemon is { } first)
                {
                    // The award is added to the known set before its reveal is queued.
                    knownCollection ??= [.. local?.Data.KnownPokemonIds ?? []];
                    knownCollection.Add(first.Id);
                    await QueuePokemonReveal(first, true);
                }
                await LoadMessengerChoice();
                await RefreshCollectionSafely(true);
            }
        }
        catch (Exception e)
        {
            if (ReferenceEquals(api, client) && account == owner && pokemonFeatureStatus is not null)
                pokemonFeatureStatus.Text = "Could not save Pokémon settings. " + Friendly(e);
        }
        finally
        {
            pokemonFeatureBusy = false;
            if (pokemonFeatureChoice is not null)
                pokemonFeatureChoice.IsEnabled = true;
            // After a failure the held settings are unchanged, so this resets the checkbox to the
            // saved value.
            ApplyPokemonFeatureUI();
        }
        // Reloads afterward so the UI matches the server's current revision.
        await LoadPokemonFeatureSettings();
    }

    /// <summary>
    /// The generation bump drops any in-flight response. Setting Applied to null makes the next
    /// apply run in full.
    /// </summary>
    void ResetPokemonFeature()
    {
        pokemonFeatureGeneration++;
        pokemonFeatureSettings = null;
        pokemonFeatureBusy = false;
        pokemonFeatureApplied = null;
        ApplyPokemonFeatureUI();
    }

    /// <summary>
    /// The checkbox is always synced. The rest runs only when the enabled state differs from the
    /// last applied one.
    /// </summary>
    void ApplyPokemonFeatureUI()
    {
        var enabled = PokemonEnabled;
        if (pokemonFeatureChoice is not null)
            pokemonFeatureChoice.IsChecked = enabled;
        if (pokemonFeatureApplied == enabled)
            return;
        pokemonFeatureApplied = enabled;
        FanNotice.Text = enabled
            ? "Kine is an unofficial, fan-made app, not affiliated with or endorsed by The Pokémon Company, Nintendo, Game Freak, or Creatures. Pokémon names, characters, and artwork belong to their respective owners. Distribution will stop if a rights holder requests removal."
            : "Kine is an independent community built around honesty and consent.";
        appearanceGallery?.RefreshCatalog(enabled);
        // When the feature is off and its theme is selected, the gallery and the theme fall back
        // to the default.
        appearanceGallery?.SetSelected(ThemePalette.Selected == "Pokémon" && !enabled ? "Kine" : ThemePalette.Selected);
        if (!enabled && ThemePalette.Selected == "Pokémon")
            ThemePalette.Apply("Kine");
        var visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        AlwaysProgress.Visibility = visibility;
        ConversationPokemonCards.Visibility = visibility;
        ConversationPokemonWatermark.Visibility = visibility;
        TradeActionPanel.Visibility = visibility;
        TradeStatus.Visibility = visibility;
        SetupCelebrationSection.Visibility = visibility;
        OwnerTab.Visibility = enabled && account != null && IsFeatureRequestOwner(account)
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (pokemonFeatureChoice is not null)
            pokemonFeatureChoice.IsChecked = enabled;
        if (!enabled)
        {
            StarterBanner.Visibility = Visibility.Collapsed;
            conversationPokemonPicker?.Close();
            CloseTrades();
            foreach (var popup in popups.ToArray())
                popup.Close();
            PokemonPreview.Source = null;
            FriendPokemonImage.Source = null;
            OwnPokemonImage.Source = null;
            // Clearing the signatures and raising the generations forces the sidebars and previews
            // to rebuild without the feature.
            conversationSidebarSignature = "";
            conversationSidebarGeneration++;
            messengerPreviewGeneration++;
        }
        // Only the main window pushes the state to the icons and to its direct-chat windows, so
        // they are updated once.
        if (directChatOwner == null)
        {
            ThemeIcons.PokemonEnabled = enabled;
            ThemeIcons.ApplyToOpenWindows();
            foreach (var child in directChatWindows.Values.ToArray())
                child.ApplyPokemonFeatureUI();
        }
        foreach (var active in AllProfileViews().ToArray())
        {
            // Photos that come from the feature avatar are cleared so they reload.
            if (active.Profile?.PokemonAvatar is not null && active.Photo is not null)
                active.Photo.Source = null;
            if (!active.Editing && ProfileCurrent(active))
                RefreshProfileOnEvent(active);
        }
        conversationSignature = "";
    }

    void InitializePostFeeds(FrameworkElement nearbyLayout, ContentControl resultsHost, FrameworkElement legacyResults)
    {
        nearbyResultsHost = resultsHost;
        legacyNearbyResults = legacyResults;
        nearbyPostFeed = CreatePostFeedSurface("nearby", compose: false);
        friendsPostFeed = CreatePostFeedSurface("friends", compose: true);
        myPostFeed = CreatePostFeedSurface("mine", compose: true);
        nearbyResultsHost.Content = nearbyPostFeed.Root;
        nearbyPostsTab.Content = nearbyLayout;
        friendsPostsTab.Content = friendsPostFeed.Root;
        myPostsTab.Content = myPostFeed.Root;
        postFeedTabs.Items.Add(nearbyPostsTab);
        postFeedTabs.Items.Add(friendsPostsTab);
        postFeedTabs.Items.Add(myPostsTab);
        postFeedTabs.SelectedItem = friendsPostsTab;
        nearbyTab.Header = "Posts";
        nearbyTab.Content = postFeedTabs;

        postFeedTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors, such as the time combo and the
            // inner tabs. Only this control's own changes count.
            if (!ReferenceEquals(e.Source, postFeedTabs))
                return;
            if (!ReferenceEquals(postFeedTabs.SelectedItem, nearbyPostsTab))
            {
                CloseNearbySuggestions();
                CloseNearbyLocations();
            }
            ClearInactivePostFeeds();
            _ = RefreshActivePostFeed();
        };
        AppView.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, AppView))
                return;
            ClearInactivePostFeeds();
            if (nearbyTab.IsSelected)
                _ = RefreshActivePostFeed();
        };
        Activated += (_, _) =>
        {
            if (nearbyTab.IsSelected)
                _ = RefreshActivePostFeed();
        };
        Deactivated += (_, _) =>
        {
            // While postGallerySaveOpen is set, losing focus keeps the feeds.
            if (postGallerySaveOpen) return;
            postFeedTimer.Stop();
            foreach (var feed in PostFeedSurfaces())
            {
                ClearPostFeed(feed);
                ResetFeedUnread(feed);
            }
        };
        Closed += (_, _) =>
        {
            postFeedTimer.Stop();
            foreach (var feed in PostFeedSurfaces())
            {
                ResetFeedUnread(feed);
                DisposePostFeed(feed);
            }
        };
        postFeedTimer.Tick += async (_, _) => await RefreshActivePostFeed();
        PreviewKeyDown += PostFeedRefresh_KeyDown;
        // Muting an author cancels loads in flight, removes that author's posts and replies at
        // once, resets discussions, and reloads the visible feed.
        personalPostAuthorMuted += author =>
        {
            foreach (var feed in PostFeedSurfaces())
            {
                var active = feed.View;
                if (active is null)
                    continue;
                // The epoch bump makes any page still arriving for the old load be ignored.
                active.Epoch++;
                active.LoadingCancellation?.Cancel();
                active.LoadingCancellation = null;
                active.Loading = false;
                feed.Batch = null;
                active.Items.RemoveAll(post => post.AuthorId == author);
                foreach (var thread in active.Threads.Values)
                    thread.Items.RemoveAll(post => post.AuthorId == author);
                ResetPostFeedDiscussions(feed);
                RenderPersonalPosts(active, true);
                feed.Loading.Text = "";
                if (PostFeedActive(feed))
                    _ = LoadPostFeed(feed, false);
            }
        };
    }

    /// <summary>
    /// Fixed order. Callers take the first active feed, and at most one can be active.
    /// </summary>
    IEnumerable<PostFeedSurface> PostFeedSurfaces()
    {
        if (nearbyPostFeed is not null)
            yield return nearbyPostFeed;
        if (friendsPostFeed is not null)
            yield return friendsPostFeed;
        if (myPostFeed is not null)
            yield return myPostFeed;
    }

    PostFeedSurface CreatePostFeedSurface(string scope, bool compose)
    {
        var feed = new PostFeedSurface(scope);
        feed.Root.Margin = new Thickness(scope == "nearby" ? 0 : 18);
        feed.Root.Background = ThemePalette.Brush("Surface");
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        toolbar.Children.Add(ScreenHelp.Heading(
            scope == "mine" ? "My Posts" : "Posts From",
            scope == "mine"
                ? "Your personal posts and photos. Choose an audience each time you create a post."
                : scope == "nearby"
                  ? "Public posts associated with the selected area. No personal location is detected. The selected time range never expands automatically."
                  : scope == "general"
                    ? "Public personal posts, respecting your content settings. Your time range stays fixed while you scroll."
                    : scope == "family"
                      ? "Posts you may see from people you privately marked as family on their profiles. Marking someone as family does not change who may see their posts."
                      : "Choose Friends, Family, and Other together or separately. Family is your private designation. Other includes public posts and discussions in your interests. Posts shows discussions you have posted in. Each author controls their audience.",
            14));
        // All sources start on. Sources is the comma-joined Tags in button order.
        if (scope == "friends")
        {
            var sources = new[] { ("Friends", "friends"), ("Family", "family"), ("Other", "other"), ("Posts", "posts") }
                .Select(choice => new ToggleButton
                {
                    Content = choice.Item1,
                    Tag = choice.Item2,
                    IsChecked = true,
                    Width = 88,
                    Height = 34,
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(10, 0, 10, 0),
                    Focusable = true,
                    ToolTip = "Show posts from this source in the selection"
                })
                .ToArray();
            foreach (var source in sources)
            {
                AttachFeedUnreadIndicator(feed, source);
                toolbar.Children.Add(source);
                source.Click += (_, _) =>
                {
                    // Sources changes only while at least one toggle is on. With none on, the feed
                    // keeps the previous set.
                    if (sources.Any(toggle => toggle.IsChecked == true))
                    {
                        feed.Sources = string.Join(",", sources.Where(toggle => toggle.IsChecked == true).Select(toggle => (string)toggle.Tag));
                        _ = ReloadPostFeed(feed);
                    }
                };
            }
            feed.Sources = string.Join(",", sources.Select(toggle => (string)toggle.Tag));
        }
        // A positive tag is a rolling window of that many days. A negative tag is a fixed band
        // ending where the previous one starts. 999 opens the custom range.
        foreach (var option in new[]
        {
            ("Last 24 Hours", 1),
            ("Last 7 Days", 7),
            ("Last 30 Days", 30),
            ("Last 90 Days", 90)
        })
            feed.Time.Items.Add(new ComboBoxItem { Content = option.Item1, Tag = option.Item2 });
        feed.Time.Items.Add(new Separator());
        foreach (var option in new[]
        {
            ("2–7 Days Ago", -7),
            ("8–30 Days Ago", -30),
            ("31–90 Days Ago", -90),
            ("Custom Date Range", 999)
        })
            feed.Time.Items.Add(new ComboBoxItem { Content = option.Item1, Tag = option.Item2 });
        // Default is the last 7 days. LoadPostFeed re-anchors rolling windows on each fresh load.
        feed.Time.SelectedValue = 7;
        feed.SinceUtc = DateTime.UtcNow.AddDays(-7);
        if (scope != "mine")
            toolbar.Children.Add(feed.Time);
        var reload = RoomButton("Reload");
        reload.ToolTip = "Reload the current feed (F5)";
        reload.Click += async (_, _) =>
        {
            await ReloadPostFeed(feed);
        };
        toolbar.Children.Add(reload);
        if (compose)
        {
            var post = RoomButton("New Post");
            post.Click += (_, _) => ShowComposePost();
            toolbar.Children.Add(post);
            if (scope == "mine")
            {
                var pictures = RoomButton("My Pictures");
                pictures.Click += (_, _) => OpenMyPictureLibrary();
                toolbar.Children.Add(pictures);
            }
        }
        feed.Time.SelectionChanged += (_, _) =>
        {
            if (feed.Time.SelectedValue is not int days)
                return;
            if (days == 999)
            {
                _ = ChoosePostFeedDateRange(feed);
                return;
            }
            feed.Days = days;
            // Example: -30 gives since = now − 30 days and until = now − 7 days.
            if (days < 0)
            {
                // "2–7", "8–30" and "31–90 Days Ago" end where the range before them begins.
                feed.UntilUtc = DateTime.UtcNow.AddDays(days switch { -7 => -1, -30 => -7, _ => -30 });
                feed.SinceUtc = DateTime.UtcNow.AddDays(days);
            }
            _ = ReloadPostFeed(feed);
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        feed.Root.Children.Add(toolbar);
        feed.Scroll.Content = feed.Host;
        feed.Root.Children.Add(feed.Scroll);
        feed.Scroll.ScrollChanged += (_, _) => _ = MarkFeedRead(feed);
        return feed;
    }

    void ShowComposePost() => _ = ComposePersonalPost(null, "", RefreshActivePostFeed);

    /// Each source toggle of the feed carries a dot that appears when that source has posts you have not scrolled past.
    void AttachFeedUnreadIndicator(PostFeedSurface feed, ToggleButton source)
    {
        // The label is read before Content becomes a panel. The automation name is set because the
        // content is no longer plain text.
        var label = (string)source.Content;
        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = ThemePalette.Brush("Accent"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            ToolTip = "New posts"
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(dot);
        source.Content = content;
        System.Windows.Automation.AutomationProperties.SetName(source, label);
        feed.UnreadIndicators[(string)source.Tag] = new FeedUnreadIndicator(source, label, dot);
    }

    void ResetFeedUnread(PostFeedSurface feed)
    {
        feed.UnreadEpoch++;
        feed.UnreadCancellation?.Cancel();
        feed.UnreadCancellation = null;
        feed.UnreadBusy = false;
        foreach (var indicator in feed.UnreadIndicators.Values)
        {
            indicator.Items.Clear();
            indicator.Discussions.Clear();
            indicator.Dot.Visibility = Visibility.Collapsed;
            System.Windows.Automation.AutomationProperties.SetName(indicator.Button, indicator.Label);
        }
    }

    /// <summary>
    /// One request per source fetches the first page from the window start to now. A dot means a
    /// post from someone else has a Sequence above the stored seen value for "scope/source".
    /// </summary>
    async Task RefreshFeedUnread(PostFeedSurface feed)
    {
        if (feed.UnreadBusy || feed.UnreadIndicators.Count == 0 || feed.View is not { } state || local is not { } store || !PostFeedActive(feed))
            return;
        feed.UnreadBusy = true;
        var epoch = feed.UnreadEpoch;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Profile.Cancellation.Token);
        feed.UnreadCancellation = cancellation;
        try
        {
            var since = Uri.EscapeDataString(feed.SinceUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            var until = Uri.EscapeDataString(DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var (source, indicator) in feed.UnreadIndicators.ToArray())
            {
                var page = await state.Profile.Client.Get<PersonalPostPage>(
                    $"api/posts/feed?scope={Uri.EscapeDataString(source)}&sinceUtc={since}&untilUtc={until}&before=0", cancellation.Token);
                // A reset, a store change or a replaced view during the request stops the update.
                if (epoch != feed.UnreadEpoch || !ReferenceEquals(local, store) || !PersonalCurrent(state))
                    return;
                var seen = store.Data.PostFeedSeenSequences.GetValueOrDefault(feed.Scope + "/" + source);
                var unread = page.Items.Any(post => post.Sequence > seen && post.AuthorId != state.Profile.Viewer);
                indicator.Dot.Visibility = unread ? Visibility.Visible : Visibility.Collapsed;
                System.Windows.Automation.AutomationProperties.SetName(indicator.Button, unread ? indicator.Label + ", new posts" : indicator.Label);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // The dots are a hint; the feed itself reports its own loading errors.
        }
        finally
        {
            if (ReferenceEquals(feed.UnreadCancellation, cancellation))
            {
                feed.UnreadCancellation = null;
                feed.UnreadBusy = false;
            }
            cancellation.Dispose();
        }
    }

    /// Posts scrolled into the feed count as seen for every source that is shown.
    async Task MarkFeedRead(PostFeedSurface feed)
    {
        if (feed.View is not { } state || local is not { } store || !PostFeedActive(feed) || state.Items.Count == 0)
            return;
        QueueFeedSeen(feed);
        // Uses the newest Sequence among all loaded posts, not only the rows on screen. Stored
        // values only ever rise, and unchecked sources are skipped.
        var newest = state.Items.Max(post => post.Sequence);
        var changed = false;
        foreach (var (source, indicator) in feed.UnreadIndicators)
        {
            if (indicator.Button.IsChecked != true)
                continue;
            var key = feed.Scope + "/" + source;
            if (store.Data.PostFeedSeenSequences.GetValueOrDefault(key) >= newest)
                continue;
            store.Data.PostFeedSeenSequences[key] = newest;
            indicator.Dot.Visibility = Visibility.Collapsed;
            System.Windows.Automation.AutomationProperties.SetName(indicator.Button, indicator.Label);
            changed = true;
        }
        if (changed)
            await store.SaveAsync();
    }

    async void PostFeedRefresh_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.F5 || Keyboard.Modifiers != ModifierKeys.None)
            return;
        var feed = PostFeedSurfaces().FirstOrDefault(PostFeedActive);
        if (feed is null)
            return;
        // Marked handled even on a key repeat, so holding F5 reloads once and the key does not
        // reach other handlers.
        e.Handled = true;
        if (e.IsRepeat)
            return;
        await ReloadPostFeed(feed);
    }

    /// <summary>
    /// Resets depth to one page and the cursor to the start before loading.
    /// </summary>
    async Task ReloadPostFeed(PostFeedSurface feed)
    {
        ClearPostFeed(feed);
        var active = feed.View;
        if (active is not null)
        {
            active.Pages = 1;
            active.Next = 0;
        }
        feed.Scroll.ScrollToTop();
        await LoadPostFeed(feed, false);
    }

    async Task ChoosePostFeedDateRange(PostFeedSurface feed)
    {
        var dialog = ValbenixDialog.Create(this, "Post Date Range", 460, 300, "ChoosePostFeedDateRange");
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(AdminText("From"));
        var start = new DatePicker { SelectedDate = feed.SinceUtc.ToLocalTime().Date };
        panel.Children.Add(start);
        panel.Children.Add(AdminText("Through"));
        var end = new DatePicker { SelectedDate = feed.UntilUtc.ToLocalTime().Date };
        panel.Children.Add(end);
        var status = AdminText("");
        panel.Children.Add(status);
        var apply = RoomButton("Apply");
        var cancel = RoomButton("Cancel");
        panel.Children.Add(ValbenixDialog.Actions(apply, cancel));
        cancel.Click += (_, _) => dialog.Close();
        apply.Click += (_, _) =>
        {
            // End dates after today and years before 1900 are rejected.
            if (start.SelectedDate is not { } first || end.SelectedDate is not { } last
                || first > last || last.Date > DateTime.Today || first.Year < 1900)
            {
                status.Text = "Choose a start date and an end date through today.";
                return;
            }
            ResetFeedUnread(feed);
            // 999 keeps LoadPostFeed from re-anchoring the custom window.
            feed.Days = 999;
            // The picked dates are local midnights. Until is the last tick of the last local day,
            // capped at now. Example: through today gives until = now.
            feed.SinceUtc = first.Date.ToUniversalTime();
            feed.UntilUtc = last.Date.AddDays(1).ToUniversalTime().AddTicks(-1);
            if (feed.UntilUtc > DateTime.UtcNow)
                feed.UntilUtc = DateTime.UtcNow;
            ClearPostFeed(feed);
            if (feed.View is { } active)
            {
                active.Pages = 1;
                active.Next = 0;
            }
            feed.Scroll.ScrollToTop();
            dialog.Close();
            _ = LoadPostFeed(feed, false);
        };
        dialog.Content = panel;
        // The dialog is not awaited. The work happens in the Apply handler.
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }

    /// <summary>
    /// True for exactly one feed at most: the one whose tab is selected in an active window. It is
    /// false during ResetPostFeeds, so handlers fired by the reset do not load.
    /// </summary>
    bool PostFeedActive(PostFeedSurface feed)
        => !postFeedsResetting && IsActive && nearbyTab.IsSelected
            && (feed == nearbyPostFeed
                && ReferenceEquals(postFeedTabs.SelectedItem, nearbyPostsTab) && !showingLegacyNearbyChats
                || feed == friendsPostFeed
                    && ReferenceEquals(postFeedTabs.SelectedItem, friendsPostsTab)
                || feed == myPostFeed
                    && ReferenceEquals(postFeedTabs.SelectedItem, myPostsTab));

    /// <summary>
    /// Reuses the view while it is current. Otherwise the old one is disposed and a new one is
    /// built. Host children go rows, then loading text, then end text.
    /// </summary>
    PersonalPostView? EnsurePostFeed(PostFeedSurface feed)
    {
        if (api is null || account is null)
            return null;
        if (feed.View is { } current && PersonalCurrent(current))
            return current;
        DisposePostFeed(feed);
        var active = CreatePersonalPostFeedView((_, more) => more
            ? LoadNextMergedFeedPage(feed)
            : LoadPostFeed(feed, false));
        feed.View = active;
        active.RowsRendered = () => MergePostFeedRows(feed);
        feed.Host.Children.Clear();
        feed.Host.Children.Add(active.Root);
        feed.Host.Children.Add(feed.Loading);
        feed.Host.Children.Add(feed.End);
        return active;
    }

    /// <summary>
    /// Keeps the view and its profile. DisposePostFeed also cancels the profile and drops the view.
    /// </summary>
    void ClearPostFeed(PostFeedSurface feed)
    {
        CancelPostFeedNotice(feed);
        ResetPostFeedDiscussions(feed);
        if (feed.View is { } active)
            ClearPersonalPostContent(active);
        feed.Batch = null;
        feed.Loading.Text = "";
        feed.End.Text = "";
    }

    void DisposePostFeed(PostFeedSurface feed)
    {
        CancelPostFeedNotice(feed);
        ResetPostFeedDiscussions(feed);
        if (feed.View is { } active)
        {
            ClearPersonalPostContent(active);
            active.Profile.Closed = true;
            active.Profile.Cancellation.Cancel();
            active.Profile.Cancellation.Dispose();
        }
        feed.View = null;
        feed.Batch = null;
        feed.Host.Children.Clear();
        feed.End.Text = feed.Loading.Text = "";
    }

    void ClearInactivePostFeeds()
    {
        foreach (var feed in PostFeedSurfaces())
            if (!PostFeedActive(feed))
            {
                ClearPostFeed(feed);
                ResetFeedUnread(feed);
            }
        if (!nearbyTab.IsSelected || !IsActive)
            postFeedTimer.Stop();
    }

    /// <summary>
    /// Setting the time combo raises SelectionChanged. The resetting flag makes PostFeedActive
    /// false, so that handler's reload does nothing, and Days is set directly.
    /// </summary>
    void ResetPostFeeds()
    {
        postFeedTimer.Stop();
        postFeedsResetting = true;
        try
        {
            foreach (var feed in PostFeedSurfaces())
            {
                ResetFeedUnread(feed);
                DisposePostFeed(feed);
                feed.Time.SelectedValue = 7;
                feed.Days = 7;
                feed.SinceUtc = DateTime.UtcNow.AddDays(-7);
            }
        }
        finally
        {
            postFeedsResetting = false;
        }
    }

    /// <summary>
    /// The timer runs only while a feed is on screen. It starts before the load so a failed load is
    /// still retried.
    /// </summary>
    async Task RefreshActivePostFeed()
    {
        if (!IsActive || !nearbyTab.IsSelected || account is null)
            return;
        var feed = PostFeedSurfaces().FirstOrDefault(PostFeedActive);
        if (feed is null)
        {
            postFeedTimer.Stop();
            return;
        }
        postFeedTimer.Start();
        await LoadPostFeed(feed, false);
        await RefreshFeedUnread(feed);
    }

    /// <summary>
    /// A reset drops the shown posts and depth so the nearby feed loads one page from the start.
    /// </summary>
    async Task RefreshNearbyContent(bool reset)
    {
        if (showingLegacyNearbyChats)
        {
            await LoadNearbyRooms(reset);
            return;
        }
        if (nearbyPostFeed is null)
            return;
        if (reset)
        {
            if (nearbyPostFeed.View is { } active)
            {
                ClearPersonalPostContent(active);
                active.Pages = 1;
                active.Next = 0;
                active.HasMore = false;
            }
        }
        await LoadPostFeed(nearbyPostFeed, false);
    }
}
