/*
 * Adds a "My Profile" tab to the main window. On first selection it builds a ProfileView for the
 * signed-in account, and on later selections or F5 it reuses that view and refreshes it. It
 * discards the view when ProfileCurrent reports it stale. A 5-second DispatcherTimer, active only
 * while the tab is selected, re-checks the photo and reloads a profile that failed to load.
 * RevalidateProfileSnapshot re-fetches a profile and re-renders only when a compared field
 * differs, keeping the scroll position. The file also holds the photo-caption dialog, the Pokémon
 * avatar chooser, which only stores a draft until Save, and the trade-window opener, which
 * re-checks the account, client, cache and preference revision after every await.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Valbenix.Core;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Rechecks the open profile against the server without disturbing the user. It skips the check
    /// while they edit or save, while the window is minimized, or while an earlier check is still
    /// running. ContentChecking is the guard against overlapping checks, and the finally block
    /// always clears it.
    /// </summary>
    private async Task RevalidateProfileSnapshot(ProfileView view)
    {
        if (!ProfileCurrent(view) || view.Editing || view.Busy || view.ContentChecking || view.Window.WindowState == WindowState.Minimized) return;
        // The snapshot is compared with the profile that was on screen when the request started,
        // so it is captured before the await.
        var previous = view.Profile;
        view.ContentChecking = true;
        try
        {
            var snapshot = await view.Client.Get<UserProfile>(ProfilePath(view), view.Cancellation.Token);
            // The user may have started editing or the view may have been reset during the
            // request; rendering now would throw away their draft.
            if (!ProfileCurrent(view) || view.Editing || view.Busy) return;
            // Any single difference triggers a full re-render. Interest lists are compared in
            // order, so the same interests returned in a new order also count as a change. A null
            // previous profile, for example after a failed check, always re-renders.
            if (previous is null || snapshot.Revision != previous.Revision || snapshot.DisplayName != previous.DisplayName || snapshot.Headline != previous.Headline || snapshot.Pronouns != previous.Pronouns || snapshot.AboutMe != previous.AboutMe || snapshot.VisibleSections != previous.VisibleSections || snapshot.HasPhoto != previous.HasPhoto || snapshot.PhotoVisible != previous.PhotoVisible || snapshot.CanRevealPhoto != previous.CanRevealPhoto || snapshot.PhotoRevision != previous.PhotoRevision || snapshot.PokemonAvatar != previous.PokemonAvatar || snapshot.CanChoosePokemonAvatar != previous.CanChoosePokemonAvatar || snapshot.Relationship != previous.Relationship || snapshot.AuthorBanned != previous.AuthorBanned || !snapshot.Interests.SequenceEqual(previous.Interests) || !snapshot.SharedInterests.SequenceEqual(previous.SharedInterests))
            {
                // RenderUserProfile rebuilds the body and would reset scrolling, so the offset is
                // saved first; it is 0 when there is no scroll viewer.
                var offset = view.Scroll?.VerticalOffset ?? 0;
                InvalidateProfilePhoto(view);
                view.Profile = snapshot;
                RenderUserProfile(view);
                view.Status.Text = "";
                // Restoring is queued on the dispatcher so it runs after the new content has been
                // laid out, and only if the view is still current by then.
                view.Window.Dispatcher.BeginInvoke(() => { if (ProfileCurrent(view)) view.Scroll?.ScrollToVerticalOffset(offset); });
            }
        }
        catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any failure other than the view's own cancellation hides the content instead of
            // leaving possibly revoked data visible. For the My Profile tab, the photo timer then
            // sees the null Profile and calls RefreshProfileOnEvent again.
            if (ProfileCurrent(view) && !view.Editing && !view.Busy)
            {
                InvalidateProfilePhoto(view);
                view.Profile = null;
                view.Body.Children.Clear();
                view.Body.Children.Add(AdminText("This profile is unavailable. We’ll check again automatically.", false));
                view.Status.Text = "Profile access could not be confirmed. Retrying while this window is open.";
            }
        }
        finally { view.ContentChecking = false; }
    }
    /// <summary>
    /// The My Profile view is kept outside profileViews, so it is appended here when present to
    /// give callers every open profile view.
    /// </summary>
    private IEnumerable<ProfileView> AllProfileViews() => myProfileView is null ? profileViews.Values : profileViews.Values.Append(myProfileView);

    /// <summary>
    /// Places the tab at index 3, or last when fewer than three items exist. Selected and
    /// Unselected are routed events that also bubble up from selectable children inside the tab, so
    /// both handlers act only when the tab itself is the source.
    /// </summary>
    private void InitializeMyProfileTab()
    {
        PreviewKeyDown += MyProfileRefresh_KeyDown;
        AppView.Items.Insert(Math.Min(3, AppView.Items.Count), myProfileTab);
        myProfileTab.Content = new TextBlock { Text = "Sign in to view your profile.", Margin = new Thickness(24) };
        myProfileTab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(async (_, e) => { if (e.Source == myProfileTab) await ShowMyProfileTab(); }));
        myProfileTab.AddHandler(Selector.UnselectedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.Source != myProfileTab) return;
            myProfileView?.PhotoTimer?.Stop();
            // Leaving the tab stops the photo timer, advances PhotoEpoch, closes the profile image
            // and clears the personal post content, but keeps the view for the next visit.
            if (myProfileView is { } view) { view.PhotoEpoch++; CloseProfileImage(view); if (view.Posts is { } posts) ClearPersonalPostContent(posts); }
        }));
    }

    /// <summary>
    /// Hooked on the window's PreviewKeyDown so F5 works wherever focus sits, but only with no
    /// modifiers and only while this tab is selected. The key is marked handled before the repeat
    /// check, so holding F5 is swallowed yet refreshes just once.
    /// </summary>
    private async void MyProfileRefresh_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.F5 || Keyboard.Modifiers != ModifierKeys.None || !myProfileTab.IsSelected) return;
        e.Handled = true;
        if (e.IsRepeat) return;
        await ShowMyProfileTab();
    }

    /// <summary>
    /// Needs both an account and an API client. A view for which ProfileCurrent is false is torn
    /// down first, so a new one is built for the current login. Otherwise the existing view is
    /// reused, and each call only restarts its timer and refreshes.
    /// </summary>
    private async Task ShowMyProfileTab()
    {
        if (account is null || api is null) return;
        if (myProfileView is { } stale && !ProfileCurrent(stale)) ResetMyProfileTab();
        if (myProfileView is null)
        {
            var root = new Grid { Margin = new Thickness(24), MaxWidth = 1800, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Viewer and Target are both the signed-in user, which makes this the user's own
            // profile shown embedded in the tab.
            var view = new ProfileView { Window = this, Root = root, Client = api, Viewer = account.UserId, Target = account.UserId, Embedded = true };
            myProfileView = view;
            var layout = new DockPanel();
            root.Children.Add(layout);
            var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
            var edit = RoomButton("Edit Profile");
            edit.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(edit, Dock.Right);
            header.Children.Add(edit);
            header.Children.Add(new TextBlock { Text = "My Profile", FontSize = 26, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var caption = new StackPanel();
            DockPanel.SetDock(caption, Dock.Bottom);
            layout.Children.Add(caption);
            caption.Children.Add(view.Status);
            var save = RoomButton("Save Changes");
            var cancel = RoomButton("Cancel");
            // Save and Cancel start collapsed and are stored on the view as PrimaryAction and
            // CloseAction.
            save.Visibility = cancel.Visibility = Visibility.Collapsed;
            view.PrimaryAction = save;
            view.CloseAction = cancel;
            caption.Children.Add(ValbenixDialog.Actions(save, cancel));
            // The button is disabled during the save to block double submits and re-enabled in
            // finally even when saving throws.
            save.Click += async (_, _) =>
            {
                if (view.Busy || !view.Editing || view.Profile is null) return;
                save.IsEnabled = false;
                try { await SaveUserProfile(view); }
                finally { save.IsEnabled = true; }
            };
            // Cancel drops the draft, re-renders from the stored profile, then refreshes from the
            // server so the screen matches current data.
            cancel.Click += async (_, _) =>
            {
                if (view.Busy || !view.Editing) return;
                view.Editing = false;
                ClearProfileDraft(view);
                RenderUserProfile(view);
                await RefreshProfileOnEvent(view);
            };
            edit.Click += (_, _) => { if (ProfileCurrent(view)) OpenUserProfile(view.Target, null, true, null); };
            layout.Children.Add(CreateProfileScroll(view));
            // Ticks are ignored while another tab is selected. A missing profile is reloaded
            // before the photo is revalidated, so the tab recovers after an unavailable result.
            view.PhotoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            view.PhotoTimer.Tick += async (_, _) =>
            {
                if (!myProfileTab.IsSelected) return;
                if (ProfileCurrent(view)) { if (view.Profile is null) await RefreshProfileOnEvent(view); await RevalidateProfilePhoto(view); }
            };
            myProfileTab.Content = root;
        }
        var current = myProfileView;
        // The timer is started before the awaited refresh so photo checks resume even if the
        // refresh takes a while.
        current.PhotoTimer?.Start();
        await RefreshProfileOnEvent(current);
        // Personal posts exist only after a render has created them, so their timer and loading
        // are started last.
        if (current.Posts is { } posts) { posts.Timer?.Start(); LoadPersonalPosts(posts, false); }
    }

    /// <summary>
    /// Marks the view closed and cancels its token, so pending requests end and the handlers that
    /// filter on that token exit quietly. It then releases photo, draft and post content before
    /// showing the signed-out placeholder.
    /// </summary>
    private void ResetMyProfileTab()
    {
        if (myProfileView is { } current)
        {
            current.Closed = true;
            current.PhotoTimer?.Stop();
            current.Cancellation.Cancel();
            if (current.Posts is { } posts) ClearPersonalPostContent(posts);
            ClearProfileDraft(current);
            if (current.Photo is not null) current.Photo.Source = null;
            CloseProfileImage(current);
            current.Body.Children.Clear();
        }
        myProfileView = null;
        myProfileTab.Content = new TextBlock { Text = "Sign in to view your profile.", Margin = new Thickness(24) };
    }

    /// The same person is still signed in with the same session.
    private bool LoginIsCurrent(Account owner) => account?.UserId == owner.UserId && account.SessionToken == owner.SessionToken;

    /// <summary>
    /// Returns true when no privacy review is needed. Otherwise it opens the own-profile editor and
    /// waits for its callback, returning true only if the review was accepted and the same login is
    /// still active. The completion source runs continuations asynchronously so the awaiting code
    /// does not run inline inside the editor's callback. Failures from the profile request
    /// propagate to the caller.
    /// </summary>
    private async Task<bool> RunProfileOnboarding()
    {
        var owner = account; var client = api;
        if (owner is null || client is null) return false;
        var profile = await client.Get<UserProfile>($"api/profiles/{owner.UserId}");
        if (!LoginIsCurrent(owner)) return false;
        if (!profile.NeedsPrivacyReview) return true;
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OpenUserProfile(owner.UserId, null, true, accepted => finished.TrySetResult(accepted));
        return await finished.Task && LoginIsCurrent(owner);
    }

    /// <summary>
    /// Adds a discussion button only when the profile has a photo linked to a post. The owner
    /// always gets the caption editor. Other people get the comment thread only when the photo is
    /// visible to them.
    /// </summary>
    private void AddProfilePhotoDiscussion(ProfileView view, Panel parent)
    {
        if (view.Profile is not { HasPhoto: true, PhotoPostId: { } postId } profile) return;
        if (profile.IsSelf)
        {
            var edit = RoomButton("Photo Caption And Comments");
            parent.Children.Add(edit);
            edit.Click += async (_, _) => await EditProfilePhotoDiscussion(view, postId);
            return;
        }
        if (!profile.PhotoVisible) return;
        var open = RoomButton("Photo Comments");
        parent.Children.Add(open);
        open.Click += async (_, _) => await OpenPersonalPostThread(postId);
    }

    /// <summary>
    /// The dialog opens immediately and loads the post on its Loaded event. Save stays disabled
    /// until the load succeeds and the post reports CanEdit, so an unloaded or read-only post
    /// cannot be saved.
    /// </summary>
    private async Task EditProfilePhotoDiscussion(ProfileView view, Guid postId)
    {
        if (!ProfileCurrent(view)) return;
        var dialog = ValbenixDialog.Create(view.Window, "Photo Caption And Comments", 560, 390, nameof(EditProfilePhotoDiscussion));
        var body = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = body;
        var caption = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 5000, MinHeight = 100, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(new Label { Content = "Caption · Optional", Target = caption }); body.Children.Add(caption);
        var comments = new CheckBox { Content = "Allow Comments And Replies", Margin = new Thickness(0, 12, 0, 12) };
        body.Children.Add(comments);
        var status = AdminText("Loading photo settings…", false); body.Children.Add(status);
        var cancel = RoomButton("Cancel"); var save = RoomButton("Save Changes"); save.IsEnabled = false;
        body.Children.Add(ValbenixDialog.Actions(save, cancel));
        PersonalPost? post = null;
        cancel.Click += (_, _) => dialog.Close();
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                post = await view.Client.Get<PersonalPost>($"api/posts/{postId}", view.Cancellation.Token);
                // The dialog may have been closed or the view reset while the post loaded.
                if (!dialog.IsVisible || !ProfileCurrent(view)) return;
                caption.Text = post.Text ?? ""; comments.IsChecked = post.AllowComments; save.IsEnabled = post.CanEdit;
                status.Text = "The caption and comments follow your profile photo’s audience.";
                caption.Focus();
            }
            catch (Exception ex) { if (dialog.IsVisible) status.Text = Friendly(ex); }
        };
        save.Click += async (_, _) =>
        {
            if (post is null || !ProfileCurrent(view)) return;
            save.IsEnabled = false;
            try
            {
                // Sends the Revision read when the dialog loaded together with the edited caption
                // and comment setting.
                await view.Client.Post<PersonalPost>($"api/posts/{postId}/edit", new PersonalPostEdit(post.Revision, caption.Text, comments.IsChecked == true, null), view.Cancellation.Token);
                if (ProfileCurrent(view)) { dialog.Close(); if (view.Posts is { } personal) await RefreshPersonalPostsAfterChange(personal); }
            }
            catch (Exception ex) { if (dialog.IsVisible) { status.Text = Friendly(ex) + " Your changes are still here."; save.IsEnabled = true; } }
        };
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The image is assigned only if, after the load, the profile still shows the same avatar and
    /// the same Image is still the view's photo. This keeps a slow load from overwriting a newer
    /// render.
    /// </summary>
    private async Task LoadProfilePokemonAvatar(ProfileView view, Image image, PokemonCard card)
    {
        try
        {
            var bitmap = await Picture(card, true);
            if (ProfileCurrent(view) && PokemonEnabled && view.Profile?.PokemonAvatar?.Id == card.Id && view.Photo == image) image.Source = bitmap;
        }
        catch { if (ProfileCurrent(view)) view.Status.Text = "Could not load the Pokémon avatar. Reopen the profile to try again."; }
    }

    /// <summary>
    /// Choosing or removing sets only PokemonAvatarDraft and PokemonAvatarChanged. The Changed flag
    /// separates "remove" (null draft, flag set) from "untouched" (flag clear).
    /// </summary>
    private void AddProfilePokemonAvatarEditor(ProfileView view, StackPanel panel)
    {
        if (view.Profile is not { } profile || !PokemonEnabled || !profile.CanChoosePokemonAvatar) return;
        var choose = RoomButton("Choose Pokémon Avatar");
        var remove = RoomButton("Remove Avatar");
        panel.Children.Add(ValbenixDialog.Actions(choose, remove));
        var status = AdminText("Choose catalog artwork instead of uploading a personal photo. Your profile-photo audience also applies to this avatar.", false);
        panel.Children.Add(status);
        var preview = new Image { Width = 112, Height = 112, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        panel.Children.Add(preview);
        remove.Click += (_, _) =>
        {
            if (view.Busy) return;
            view.PokemonAvatarDraft = null; view.PokemonAvatarChanged = true;
            preview.Source = null; preview.Visibility = Visibility.Collapsed;
            status.Text = "Avatar will be removed when you save.";
        };
        choose.Click += async (_, _) =>
        {
            if (view.Busy) return;
            choose.IsEnabled = false;
            try
            {
                var choices = await view.Client.Get<List<PokemonCard>>("api/profiles/me/pokemon-avatars", view.Cancellation.Token);
                if (!ProfileCurrent(view) || !PokemonEnabled) return;
                var dialog = ValbenixDialog.Create(view.Window, "Choose Pokémon Avatar", 560, 520, nameof(AddProfilePokemonAvatarEditor));
                var layout = new DockPanel { Margin = new Thickness(16) };
                var search = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
                AutomationProperties.SetName(search, "Search Pokémon Avatars");
                DockPanel.SetDock(search, Dock.Top);
                layout.Children.Add(search);
                var list = new ListBox { ItemsSource = choices, DisplayMemberPath = "Name" };
                AutomationProperties.SetName(list, "Available Pokémon Avatars");
                var footer = new StackPanel();
                DockPanel.SetDock(footer, Dock.Bottom);
                layout.Children.Add(footer);
                var cancel = RoomButton("Cancel"); var select = RoomButton("Use Avatar"); select.IsEnabled = false;
                footer.Children.Add(ValbenixDialog.Actions(select, cancel));
                layout.Children.Add(list);
                // Each change filters the full list again rather than the current one, so deleting
                // text widens the results. Blank text matches every card, since every name
                // contains the empty string.
                search.TextChanged += (_, _) => list.ItemsSource = choices.Where(x => x.Name.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
                list.SelectionChanged += (_, _) => select.IsEnabled = list.SelectedItem is PokemonCard;
                cancel.Click += (_, _) => dialog.Close();
                select.Click += async (_, _) =>
                {
                    if (list.SelectedItem is not PokemonCard card || !ProfileCurrent(view) || view.Busy) return;
                    view.PokemonAvatarDraft = card; view.PokemonAvatarChanged = true;
                    status.Text = card.Name + " selected. Save Changes to use this avatar.";
                    // The dialog closes before the artwork loads. The preview is set only if this
                    // card is still the draft, so a slower earlier load cannot replace a later
                    // choice.
                    dialog.Close();
                    try
                    {
                        var bitmap = await Picture(card, true);
                        if (ProfileCurrent(view) && PokemonEnabled && view.PokemonAvatarDraft?.Id == card.Id)
                        {
                            preview.Source = bitmap;
                            preview.Visibility = Visibility.Visible;
                        }
                    }
                    catch
                    {
                        // The selection stands even when its preview cannot be loaded.
                    }
                };
                dialog.Content = layout;
                // The dialog is shown without waiting, so the finally block re-enables Choose as
                // soon as it appears.
                ValbenixDialog.ShowTask(dialog);
            }
            catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested) { }
            catch (Exception ex) { if (ProfileCurrent(view)) view.Status.Text = Friendly(ex); }
            finally { choose.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Needs a selected friend, an API client and the local cache. A non-null
    /// TradeUnavailableReason is shown as status instead of opening a trade.
    /// </summary>
    private async void OpenTrade_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsList.SelectedItem is not Friend friend || api is null || local is null) return;
        var unavailable = TradeUnavailableReason();
        if (unavailable is not null) { Status(unavailable); return; }
        await Run(() => OpenTrade(friend, null), nameof(OpenTrade_Click));
    }

    private async void HistoryTrade_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Only history entries that carry a TradeId reopen a trade. The friend is whichever side
        // of the message is not the signed-in user.
        if ((sender as FrameworkElement)?.DataContext is not ConversationMessage { Entry.TradeId: { } tradeId } message || account is null) return;
        var friendId = message.Entry.From == account.UserId ? message.Entry.To : message.Entry.From;
        // A missing friend throws so Run receives the error instead of a trade opening for a
        // stranger.
        var friend = friends.FirstOrDefault(f => f.UserId == friendId) ?? throw new InvalidOperationException("This person is no longer on your friends list.");
        await OpenTrade(friend, tradeId);
    }, nameof(HistoryTrade_Click));

    /// <summary>
    /// Opens a new trade when id is null, or rejoins the trade with that id. Account, client, cache
    /// and preferences are captured up front, then compared after every await. Any change abandons
    /// the open silently.
    /// </summary>
    private async Task OpenTrade(Friend friend, Guid? id)
    {
        if (!PokemonEnabled) return;
        var tradeOwner = account; var tradeClient = api; var tradeCache = local;
        if (tradeOwner is null || tradeClient is null || tradeCache is null) return;
        var preferences = activeContentPreferences;
        if (preferences is null) { Status("Load your content preferences before opening a trade."); return; }
        // Trading is evaluated under the "general" category. A held result asks the user to
        // confirm before their friend's Pokémon are revealed.
        var more = ContentPolicy.Evaluate(preferences, friend.UserId, new[] { "general" }, "");
        if (!more.Allowed) { Status("Trading shows your friend's Pokémon. Select General in Content Preferences to allow it."); return; }
        if (more.Held && ValbenixDialog.Confirm(this, "Reveal your friend's Pokémon names and artwork for this trade session?", "Reveal Trade Content", MessageBoxButton.YesNo, MessageBoxImage.None, "trade-reveal") != MessageBoxResult.Yes) return;
        // An active window for this friend is brought forward. An inactive one is closed, and its
        // Closed handler removes the dictionary entry, which frees the key for the Add below.
        if (tradeWindows.TryGetValue(friend.UserId, out var existing)) { if (existing.IsTradeActive) { existing.Activate(); return; } existing.Close(); }
        // A fresh visitor id marks each trade session, and the held flag and preference revision
        // go along with it.
        var visitor = Guid.NewGuid();
        var visit = new TradeVisit(visitor, more.Held, preferences.Revision);
        var room = id is { } existingId
            ? await api.Post<TradeRoom>($"api/trade-rooms/{existingId}/presence", visit)
            : await api.Post<TradeRoom>($"api/trade-rooms/start/{friend.UserId}", visit);
        if (!PokemonEnabled || account?.UserId != tradeOwner.UserId || api != tradeClient || local != tradeCache || activeContentPreferences?.Revision != preferences.Revision) return;
        await SyncServerHistory();
        RefreshHistory();
        if (!PokemonEnabled || account?.UserId != tradeOwner.UserId || api != tradeClient || local != tradeCache || activeContentPreferences?.Revision != preferences.Revision) return;
        // A room that did not become Active shows the server's reason instead of opening a window.
        if (room.Status != "Active") { Status(room.Reason); return; }
        // Captured so the pending-send check keeps reading the cache that existed when the window
        // opened.
        var cache = local;
        var window = new TradeWindow(
            friend,
            api,
            card => Picture(card, false),
            pokemonId => cache.Data.History.Any(m => m.PendingSend && m.Pokemon.Id == pokemonId),
            room,
            visitor,
            TradePokemonRevealed,
            () => PlayPokemonCelebration(false)) { Owner = this };
        tradeWindows.Add(friend.UserId, window);
        // Closing removes the window's entry and refreshes trade attention and queued Pokémon
        // reveals.
        window.Closed += (_, _) => { tradeWindows.Remove(friend.UserId); RefreshTradeAttention(); ShowNextPokemonReveal(); };
        window.Show();
        RefreshTradeAttention();
    }

    /// <summary>
    /// Reveals are reset first. The windows are copied to an array because each Close runs a
    /// handler that removes its entry from tradeWindows during the loop.
    /// </summary>
    private void CloseTrades()
    {
        ResetPokemonReveals();
        foreach (var window in tradeWindows.Values.ToArray()) window.Close();
    }
}
