/*
 * Gives the main window its post, attachment-picker and messenger-card actions, each built from
 * WPF controls whose handlers run later. Post actions (delete, report, reactions, mute, paging and
 * thread refresh) get their context from a PersonalPostView and its ProfileView. After each await
 * they check PersonalCurrent, ProfileCurrent or the view's Epoch, so results that come back after
 * the view changed are dropped. The picture pickers recheck that the caller is still current after
 * staging bytes, and remove the staged draft if it is not. Messenger-card images pass through an
 * in-memory cache, a shared in-flight request table and a versioned disk cache, and every step
 * checks that the active api client and local store are still the ones it started with.
 */
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Styles a compact RoomButton and adds it to parent, so the caller only needs to wire Click.
    /// </summary>
    private static Button SmallPostAction(string label, Panel parent)
    {
        var button = RoomButton(label);
        button.Padding = new(5, 1, 5, 1);
        button.Margin = new(2);
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Shows an inline confirmation under the post. The Delete button stays disabled while the
    /// prompt is open, so prompts cannot stack. Cancel removes the prompt and enables Delete again.
    /// </summary>
    private void ConfirmPersonalPostDelete(PersonalPostView state, PersonalPost post, Panel parent, Button delete)
    {
        delete.IsEnabled = false;
        var prompt = new StackPanel();
        prompt.Children.Add(AdminText("Delete this post? A copy remains available for moderation."));
        var cancel = RoomButton("Cancel");
        var confirm = RoomButton("Delete");
        prompt.Children.Add(ValbenixDialog.Actions(confirm, cancel));
        parent.Children.Add(prompt);
        cancel.Click += (_, _) => { parent.Children.Remove(prompt); delete.IsEnabled = true; };
        confirm.Click += async (_, _) =>
        {
            // Disabled during the request to prevent a double send; the catch re-enables it so the
            // user can retry.
            confirm.IsEnabled = false;
            try
            {
                // Sends the post's Revision with the request and uses the profile's cancellation
                // token, so closing the profile cancels the call.
                await state.Profile.Client.Post($"api/posts/{post.Id}/delete", new PersonalPostRevision(post.Revision), state.Profile.Cancellation.Token);
                if (PersonalCurrent(state)) await RefreshPersonalPostsAfterChange(state);
            }
            catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error); confirm.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Only opens the dialog and returns, without waiting for it to close or for a report to be
    /// sent. The send handler does the rest.
    /// </summary>
    private async Task ReportPersonalPost(PersonalPostView state, PersonalPost post)
    {
        var view = state.Profile;
        var window = ValbenixDialog.Create(view.Window, "Report Post", 520, 360, "ReportPersonalPost");
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(AdminText("Why are you reporting this post?"));
        var reason = new TextBox { MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100 };
        panel.Children.Add(reason);
        var status = AdminText("");
        panel.Children.Add(status);
        var send = RoomButton("Send Report");
        var cancel = RoomButton("Cancel");
        panel.Children.Add(ValbenixDialog.Actions(send, cancel));
        cancel.Click += (_, _) => window.Close();
        // Created once per dialog, so a retry after a failed send reuses the same report id.
        var reportId = Guid.NewGuid();
        send.Click += async (_, _) =>
        {
            // A reason that is empty or only whitespace is rejected here, before any request is
            // made.
            if (string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Enter a reason before sending."; return; }
            send.IsEnabled = false;
            // The dialog closes and the status changes only if the profile is still current. On
            // failure the error shows inside the dialog and Send is enabled again.
            try { await view.Client.Post<Guid>($"api/posts/{post.Id}/report", new PersonalPostReport(reportId, reason.Text), view.Cancellation.Token); if (ProfileCurrent(view)) { window.Close(); state.Status.Text = "Report sent."; } }
            catch (Exception error) { status.Text = Friendly(error); send.IsEnabled = true; }
        };
        window.Content = panel;
        window.Loaded += (_, _) => reason.Focus();
        ValbenixDialog.ShowTask(window);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Loads further pages automatically while the end of the list is near the viewport, up to 8
    /// automatic pages per view. AutoFillQueued stops a second dispatch from being queued before
    /// the first has run.
    /// </summary>
    private void QueuePersonalPostFill(PersonalPostView state)
    {
        if (state.AutomaticPages >= 8 || state.AutoFillQueued || state.Loading || !state.HasMore || !PersonalCurrent(state) || state.Profile.Scroll is not { } scroll || !PersonalPostRowsNearViewport(state, scroll)) return;
        state.AutoFillQueued = true;
        // Runs at Background priority, after pending layout, so the viewport test sees current
        // sizes. The conditions are checked again because loading or scrolling may have changed in
        // the meantime.
        _ = state.Rows.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            // Cleared before loading, so a fill requested once this page renders can queue again.
            state.AutoFillQueued = false;
            if (PersonalCurrent(state) && !state.Loading && state.HasMore && PersonalPostRowsNearViewport(state, scroll))
            {
                state.AutomaticPages++;
                await LoadPersonalPosts(state, true);
            }
        });
    }

    /// <summary>
    /// Returns false before layout (no viewport height, rows not loaded). When the rows are inside
    /// the scroller, it compares their bottom edge with the visible height plus 180 px: with
    /// ActualHeight 600, a bottom at 700 passes (700 &lt;= 780) and one at 900 fails. Otherwise it
    /// tests the remaining scroll distance: ScrollableHeight 1000 and offset 850 leave 150 &lt;=
    /// 180, which is near.
    /// </summary>
    private static bool PersonalPostRowsNearViewport(PersonalPostView state, ScrollViewer scroll)
    {
        if (scroll.ViewportHeight <= 0 || !state.Rows.IsLoaded) return false;
        if (scroll.IsAncestorOf(state.Rows))
            return state.Rows.TransformToAncestor(scroll).Transform(new(0, state.Rows.ActualHeight)).Y <= scroll.ActualHeight + 180;
        return scroll.ScrollableHeight - scroll.VerticalOffset <= 180;
    }

    /// <summary>
    /// Adds a card for each item whose id is not already a row Tag. HashSet.Add also skips ids
    /// repeated within Items. Existing rows are neither updated nor removed.
    /// </summary>
    private void AppendPersonalPostRows(PersonalPostView state)
    {
        var rendered = state.Rows.Children.OfType<FrameworkElement>().Select(row => row.Tag).OfType<Guid>().ToHashSet();
        foreach (var post in state.Items)
            if (rendered.Add(post.Id))
                state.Rows.Children.Add(PersonalPostCard(state, post));
        state.Signature = "";
        state.More.Visibility = state.HasMore ? Visibility.Visible : Visibility.Collapsed;
        state.RowsRendered?.Invoke();
    }

    /// <summary>
    /// Applies the server's default audience only while the view is still current and no audience
    /// has been chosen yet, so it never overwrites a choice the user already made.
    /// </summary>
    private async Task LoadPersonalPostDefault(PersonalPostView state)
    {
        try
        {
            var defaults = await state.Profile.Client.Get<ProfilePostDefaults>("api/profile-post-defaults", state.Profile.Cancellation.Token);
            if (!PersonalCurrent(state) || state.Audience is not null) return;
            state.Audience = defaults.Audience;
            state.AudienceLabel.Text = AudienceDescription(defaults.Audience);
        }
        catch (OperationCanceledException) when (state.Profile.Cancellation.IsCancellationRequested) { }
        catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error) + " Choose an audience for this post."; }
    }

    /// <summary>
    /// Builds one row per post: a strip of reaction buttons, then a hidden feedback line and a
    /// hidden Retry button. All of them share one PostReactionBar that holds the post, the optional
    /// image context and the button map.
    /// </summary>
    private void AddPersonalPostReactions(PersonalPostView state, PersonalPost post, Panel parent,
        Guid? imageId = null, PersonalPostImageOpen? imageAccess = null, PersonalPostImageContext? imageContext = null)
    {
        var row = new StackPanel { Margin = new(0, 6, 0, 0) };
        var strip = new WrapPanel();
        row.Children.Add(strip);
        parent.Children.Add(row);
        AutomationProperties.SetName(strip, "Reactions to " + post.DisplayName + "’s post");
        var feedback = AdminText("");
        feedback.Visibility = Visibility.Collapsed;
        row.Children.Add(feedback);
        var retry = RoomButton("Retry Reactions");
        retry.Visibility = Visibility.Collapsed;
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(retry);
        var bar = new PostReactionBar { row = row, owner = this, state = state, post = post, values = [], buttons = new(), imageId = imageId, imageAccess = imageAccess, imageContext = imageContext, feedback = feedback, retry = retry, visibleAttention = [], imageSeenSince = DateTime.MaxValue, nextRefresh = DateTime.MinValue };
        bar.tick = bar.OnTick; bar.activated = bar.OnActivated; bar.scrolled = bar.OnScrolled;
        // One button per entry in MessageReactionChoices. Each button's count TextBlock is stored
        // under its Kind, so Render can update counts without rebuilding the buttons.
        foreach (var choice in MessageReactionChoices)
        {
            var button = SmallPostAction("", strip);
            button.MinHeight = 26;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(ReactionIcon(choice.Kind, choice.Emoji));
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(count);
            button.Content = content;
            bar.buttons[choice.Kind] = (button, count);
            button.Click += new PostReactionToggle { bar = bar, choice = choice }.ToggleReaction;
        }
        // Called once so counts show before the row loads; after that the bar's handlers follow
        // the row in and out of the visual tree.
        bar.Render();
        row.Loaded += bar.OnLoaded;
        row.Unloaded += bar.OnUnloaded;
        retry.Click += bar.OnRetry;
    }

    private event Action<Guid>? personalPostAuthorMuted;

    /// <summary>
    /// The button starts disabled with placeholder text. The family state is fetched on Loaded,
    /// which WPF raises again whenever the button re-enters the visual tree.
    /// </summary>
    private void AttachFamilyPreference(ProfileView view)
    {
        var family = RoomButton("Checking Family List…");
        family.IsEnabled = false;
        view.Body.Children.Add(family);
        var preference = new FamilyPreference { family = family, view = view, window = this };
        family.Click += preference.ToggleFamily;
        family.Loaded += async (_, _) => await preference.LoadFamily();
    }

    private void AddPostMuteMenu(PersonalPostView state, PersonalPost post, Panel parent)
    {
        var mute = SmallPostAction("Mute Posts", parent);
        var menu = new ContextMenu();
        mute.ContextMenu = menu;
        // Each menu item passes its Duration string through a MuteChoice. "None" is the unmute
        // entry. A left click opens the menu through target.Open, so it is not limited to
        // right-click.
        var target = new MuteMenu { window = this, state = state, button = mute, post = post, menu = menu };
        (string Label, string Duration)[] choices = [("1 Hour", "1Hour"), ("8 Hours", "8Hours"), ("24 Hours", "24Hours"), ("7 Days", "7Days"), ("Until I Unmute", "Forever"), ("Unmute Posts", "None")];
        foreach (var pair in choices)
        {
            var item = new MenuItem { Header = pair.Label };
            menu.Items.Add(item);
            item.Click += new MuteChoice { pair = pair, target = target }.Mute;
        }
        mute.Click += target.Open;
    }

    /// <summary>
    /// Refetches every open reply thread. The dictionary is copied first because it can change
    /// during the awaits. If the view's Epoch changes or the profile stops being current, the whole
    /// refresh stops and the remaining threads keep their old replies.
    /// </summary>
    private async Task RefreshPersonalPostThreads(PersonalPostView state, CancellationToken cancellation = default)
    {
        var epoch = state.Epoch; var view = state.Profile;
        foreach (var pair in state.Threads.ToArray())
        {
            // A thread whose post is no longer listed is emptied instead of refreshed.
            if (!state.Items.Any(post => post.Id == pair.Key)) { pair.Value.Items.Clear(); continue; }
            var replies = new List<PersonalPost>();
            long next = 0;
            PersonalPostPage? page = null;
            // Every page the thread has already loaded, so a refresh does not
            // collapse a long thread back to its first page.
            for (var i = 0; i < pair.Value.Pages; i++)
            {
                page = await view.Client.Get<PersonalPostPage>($"api/posts/{pair.Key}/replies?before={next}", cancellation);
                if (!ProfileCurrent(view) || state.Epoch != epoch) return;
                replies.AddRange(page.Items);
                next = page.Next;
                if (!page.HasMore) break;
            }
            pair.Value.Items.Clear();
            pair.Value.Items.AddRange(replies);
            pair.Value.Next = next;
            pair.Value.HasMore = page?.HasMore ?? false;
        }
    }

    /// <summary>
    /// Gathers every post view from profiles, feed surfaces and open thread windows. Distinct and
    /// OfType drop repeats and nulls. It clears each view's content and restarts its timer only if
    /// the view is current and its window is active.
    /// </summary>
    private void InvalidatePersonalPostAudiences()
    {
        InvalidatePostNotificationPreviews();
        foreach (var state in AllProfileViews().Select(view => view.Posts).Concat(PostFeedSurfaces().Select(feed => feed.View)).Concat(personalPostThreadViews).Distinct().OfType<PersonalPostView>().ToArray())
        {
            ClearPersonalPostContent(state);
            if (PersonalCurrent(state) && state.Profile.Window.IsActive) state.Timer.Start();
        }
        // Dropping each feed's Batch makes the next nearby-feed tick rebuild it. That timer
        // restarts only while this window is active and the tab is selected.
        foreach (var feed in PostFeedSurfaces()) feed.Batch = null;
        if (IsActive && nearbyTab.IsSelected) postFeedTimer.Start();
    }

    /// <summary>
    /// Needs a client and a signed-in user, and uses that user as both viewer and target. The state
    /// is added to personalPostThreadViews so that audience invalidation also reaches this window.
    /// LoadOverride routes the normal post loading through the thread loader, and its handlers
    /// follow the window's activation, deactivation and close.
    /// </summary>
    private async Task OpenPersonalPostThread(Guid postId)
    {
        if (api is not { } client || account?.UserId is not { } owner) return;
        var window = ValbenixDialog.Create(this, "Post & Comments", 800, 820, "OpenPersonalPostThread");
        var root = new Grid { Margin = new(18) };
        var view = new ProfileView { Window = window, Root = root, Client = client, Viewer = owner, Target = owner };
        var state = new PersonalPostView { Profile = view };
        personalPostThreadViews.Add(state);
        view.Posts = state;
        var panel = new DockPanel();
        root.Children.Add(panel);
        DockPanel.SetDock(state.Status, Dock.Top);
        panel.Children.Add(state.Status);
        panel.Children.Add(new ScrollViewer { Content = state.Rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        var loader = new PostThreadLoader { owner = this, state = state, window = window, view = view, client = client, postId = postId, highlightInitially = true };
        state.LoadOverride = loader.Load;
        state.Timer.Tick += loader.Refresh;
        window.Activated += loader.Resume;
        window.Deactivated += loader.Clear;
        window.Closed += loader.Close;
        window.Show();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Walks the visual tree depth-first and returns the first Border whose Tag equals id, or null
    /// if none matches.
    /// </summary>
    private static Border? FindPostCard(DependencyObject parent, Guid id)
    {
        if (parent is Border { Tag: Guid found } && found == id) return (Border)parent;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (FindPostCard(VisualTreeHelper.GetChild(parent, index), id) is { } card) return card;
        return null;
    }

    /// <summary>
    /// Captures the store and the staging generation before the picker opens. A picture that
    /// arrives after the chat or its staging generation changed is discarded, and its staged draft
    /// is removed so it does not linger.
    /// </summary>
    private async Task ChooseMessageLibrary(Guid friend, Func<bool> current)
    {
        var store = local;
        if (api is not { } client || account is not { } owner || store is null || !current()) return;
        var generation = AttachmentStagingGeneration(owner.UserId, friend);
        ShowAccountImagePicker(() => current() && AttachmentStagingCurrent(store, owner, friend, generation), async (bytes, name, galleryCurrent) =>
        {
            if (!galleryCurrent()) return;
            var draft = await store.Attachments.StageBytes(bytes, name);
            if (!current() || !AttachmentStagingCurrent(store, owner, friend, generation) || !galleryCurrent()) { store.Attachments.RemoveDraft(draft.Id); return; }
            ReplaceStagedAttachment(owner.UserId, friend, draft, current, generation);
        });
    }

    // Adds a picture chosen from the library to this chat's staged images while the chat is still the one it was chosen for.
    private void ReplaceStagedAttachment(Guid owner, Guid friend, AttachmentDraft draft, Func<bool> current, long generation)
    {
        // Checks currency again on the UI path; a stale result removes the draft instead of adding
        // it.
        if (local is not { } store || !current() || !AttachmentStagingIsCurrent(owner, friend, generation)) { local?.Attachments.RemoveDraft(draft.Id); return; }
        // The friend's draft list is created when the first picture is staged for that chat.
        if (!store.Data.AttachmentBatches.TryGetValue(friend, out var drafts)) store.Data.AttachmentBatches[friend] = drafts = [];
        drafts.Add(draft);
        store.Save();
        RefreshAttachmentComposer();
        Status("Picture added. Review it below before sending.");
    }

    /// <summary>
    /// Stays valid only while the room is visible and open and its draft has not been cancelled
    /// since the picker opened. CancelVersion is compared again after staging.
    /// </summary>
    private async Task ChooseRoomLibrary(RoomChat s)
    {
        var cancelVersion = s.Draft.CancelVersion;
        ShowAccountImagePicker(() => s.Root.IsVisible && !s.Closed && s.Draft.CancelVersion == cancelVersion,
            async (bytes, name, galleryCurrent) =>
            {
                if (!galleryCurrent()) return;
                // The limit of 10 is checked before the bytes are staged, so a rejected picture is
                // never written.
                if (s.Draft.Attachments.Count >= 10) throw new InvalidOperationException("You can attach up to 10 images to one message.");
                var draft = await s.Store.Attachments.StageBytes(bytes, name);
                if (s.Draft.CancelVersion != cancelVersion || !galleryCurrent()) { s.Store.Attachments.RemoveDraft(draft.Id); return; }
                s.Draft.Attachments.Add(draft);
                await s.Store.SaveAsync();
                await RenderRoomDraftImages(s);
            });
    }

    /// <summary>
    /// Busy allows one picture to be prepared at a time, and the limit of four is checked before
    /// staging: with 3 drafts a fourth is accepted and a fifth throws. The finally clears Busy even
    /// when the result is stale or preparation fails.
    /// </summary>
    private async Task ChoosePostLibrary(PostImageComposer draft, TextBlock status)
    {
        if (draft.Busy || !PostDraftCurrent(draft)) return;
        ShowAccountImagePicker(() => PostDraftCurrent(draft), async (bytes, name, galleryCurrent) =>
        {
            if (!galleryCurrent()) return;
            if (draft.Busy) throw new InvalidOperationException("Wait for the current picture to finish preparing.");
            if (draft.Drafts.Count >= 4) throw new InvalidOperationException("You can attach up to four pictures to a post.");
            draft.Busy = true;
            try
            {
                var staged = await draft.Store.Attachments.StageBytes(bytes, name);
                if (!PostDraftCurrent(draft) || !galleryCurrent()) { draft.Store.Attachments.RemoveDraft(staged.Id); return; }
                draft.Drafts.Add(staged);
                await PreparePostImage(draft, staged, status);
            }
            finally { draft.Busy = false; }
        });
    }

    /// <summary>
    /// A result is discarded if the local store was replaced during the request. A null selection
    /// leaves the stored choice as it is. Recording the published store and id stops
    /// PublishMessenger from sending the same card back.
    /// </summary>
    private async Task LoadMessengerChoice()
    {
        if (!PokemonEnabled) return;
        var store = local;
        if (api is not { } client || store is null) return;
        var selection = await client.Get<PokemonCard?>("api/profile/messenger");
        if (local != store || selection is null) return;
        store.Data.SelectedPokemonId = selection.Id;
        store.Save(); publishedMessengerStore = store; publishedMessenger = selection.Id;
    }

    /// <summary>
    /// Finished images are cached by path. Requests in flight are shared by StorageScope plus path,
    /// so concurrent callers await one download. The entry is removed in finally, so a failed
    /// request is not reused and a later call starts a new one.
    /// </summary>
    private async Task<BitmapImage?> Picture(PokemonCard card, bool thumbnail = true)
    {
        if (!PokemonEnabled || api is not { } client) return null;
        var path = thumbnail ? card.ThumbnailPath : card.ImagePath;
        if (images.TryGetValue(path, out var image)) return image;
        var requestKey = client.StorageScope + path;
        if (imageRequests.TryGetValue(requestKey, out var existing)) return await existing;
        var request = LoadPicture(client, path, thumbnail);
        imageRequests[requestKey] = request;
        try { return await request; }
        finally { imageRequests.Remove(requestKey); }
    }

    /// <summary>
    /// Reads the processed artwork from disk. On a miss it takes the raw bytes from the raw cache
    /// or the network, caches them, processes them off the UI thread and caches the result under
    /// the transparency Version. A 403 or the tenth failure propagates; other I/O and HTTP failures
    /// remove the cache entry and try again.
    /// </summary>
    private async Task<BitmapImage?> LoadPicture(ApiClient client, string path, bool thumbnail)
    {
        const int Attempts = 10;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var bytes = await artworkCache.Read(client.StorageScope, path, PokemonArtworkTransparency.Version);
                if (bytes is null)
                {
                    // Thumbnails use GetBytesOrNull, so a missing thumbnail gives null and ends
                    // with no image instead of an exception.
                    var raw = await artworkCache.Read(client.StorageScope, path) ?? (thumbnail ? await client.GetBytesOrNull(path) : await client.GetBytes(path));
                    // Returns early, and caches nothing, if the client was swapped or no bytes
                    // came back.
                    if (!ReferenceEquals(api, client) || raw is not { Length: > 0 })
                        return null;
                    await artworkCache.Write(client.StorageScope, path, raw);
                    bytes = await Task.Run(() => PokemonArtworkTransparency.Process(BitmapFrame.Create(new MemoryStream(raw), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)));
                    await artworkCache.Write(client.StorageScope, path, bytes, PokemonArtworkTransparency.Version);
                }
                if (!ReferenceEquals(api, client))
                    return null;
                // Keep the active store while decoding, so a result is not cached
                // after local has been replaced.
                var active = local;

                // Decoding runs on the dispatcher, and the api/local check repeats there just
                // before the decode.
                var decoded = await Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(api, client) || !ReferenceEquals(active, local))
                        return null;
                    try
                    {
                        var decoded = new BitmapImage();
                        decoded.BeginInit();
                        decoded.StreamSource = new MemoryStream(bytes);
                        decoded.CacheOption = BitmapCacheOption.OnLoad;
                        decoded.EndInit();
                        // Freezing makes the bitmap read-only; an image that is already frozen is
                        // returned as it is.
                        if (decoded.IsFrozen)
                            return decoded;
                        decoded.Freeze();
                        return decoded;
                    }
                    catch (IOException) { return null; }
                });
                // Null while both references are unchanged means the cached bytes did not decode.
                // Throwing IOException sends the code through the retry path, which removes the
                // entry and fetches again.
                if (decoded is null)
                {
                    if (!ReferenceEquals(api, client) || !ReferenceEquals(active, local))
                        return null;
                    throw new IOException("The cached artwork could not be decoded.");
                }
                if (ReferenceEquals(api, client)) images[path] = decoded;
                return decoded;
            }
            catch (Exception error) when (attempt < Attempts && (error is IOException
                || (error is HttpRequestException request && request.StatusCode != HttpStatusCode.Forbidden)))
            {
                // Another process may be evicting this cache entry; re-fetch a
                // small bounded number of times.
                await artworkCache.Remove(client.StorageScope, path);
                // The backoff is attempt*75 ms plus up to 24 ms of jitter, capped at 400: attempt
                // 1 waits 75–99 ms, attempt 5 waits 375–399 ms, and attempt 6 or later waits 400
                // ms.
                await Task.Delay(Math.Min(400, attempt * 75 + Random.Shared.Next(25)));
            }
        }
    }

    /// <summary>
    /// Fetches cards concurrently, only for friends whose content policy allows images and does not
    /// hold them. Each failure is swallowed, so one bad picture does not fault the WhenAll.
    /// </summary>
    private async Task PrefetchFriendPictures()
    {
        if (!PokemonEnabled) return;
        await Task.WhenAll(friends.Where(friend => friend.Messenger is not null
            && activeContentPreferences is { } preferences && ContentPolicy.Evaluate(preferences, friend.UserId, ["images"], "") is { Allowed: true, Held: false }).Select(async friend =>
        {
            try { await Picture(friend.Messenger!); } catch (Exception) { }
        }));
    }

    /// <summary>
    /// publishingMessenger prevents overlapping runs. The loop posts again if chosenMessenger
    /// changed during the previous request, and stops when the published pair matches the current
    /// choice, the store changes or the feature is turned off.
    /// </summary>
    private async Task PublishMessenger()
    {
        if (!PokemonEnabled || publishingMessenger) return;
        var store = local; var client = api;
        if (store is null || client is null || account is null) return;
        publishingMessenger = true;
        try
        {
            while (PokemonEnabled && local == store && chosenMessenger is { } card
                   && !(publishedMessengerStore == store && publishedMessenger == card.Id))
            {
                await client.Post("api/profile/messenger", new MessengerChoice(card.Id));
                publishedMessengerStore = store; publishedMessenger = card.Id;
            }
        }
        catch (Exception error)
        {
            // The message shows only if the store that failed is still the active one.
            if (local == store)
                Status("Your Pokémon selection is saved here; sharing it with friends will retry. " + Friendly(error));
        }
        finally { publishingMessenger = false; }
    }

    /// <summary>
    /// Builds a menu under the anchor with one item for each source that is not null, so a null
    /// computer source leaves out the upload entry. Cancellation is silent; other errors go to
    /// status.
    /// </summary>
    private static void ShowPictureSources(FrameworkElement anchor, Func<Task> library, Func<Task>? computer, Action<string> status)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Item(string label, Func<Task>? choose)
        {
            if (choose is null) return;
            var item = new MenuItem { Header = label };
            item.Click += async (_, _) =>
            {
                try
                {
                    // The anchor's ContextMenu is cleared before the chosen source runs.
                    anchor.ContextMenu = null;
                    await choose();
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { status(Friendly(error)); }
            };
            menu.Items.Add(item);
        }
        Item("Add From Kine", library);
        Item("Upload From PC", computer);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Queued at Input priority. It returns focus to the composer only if the caller is still
    /// current, the box is loaded, visible, enabled and editable, its window is active, and no
    /// other TextBox holds keyboard focus.
    /// </summary>
    private static void RestorePictureComposerFocus(TextBox input, Func<bool> current) =>
        input.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!current() || !input.IsLoaded || !input.IsVisible || !input.IsEnabled || input.IsReadOnly
                || Window.GetWindow(input) is not { IsActive: true }
                || Keyboard.FocusedElement is TextBox focused && focused != input)
                return;
            // Sets logical focus first, then keyboard focus, so the caret lands in the input.
            input.Focus();
            Keyboard.Focus(input);
        });
}
