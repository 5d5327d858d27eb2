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
    private static Button SmallPostAction(string label, Panel parent)
    {
        var button = RoomButton(label);
        button.Padding = new(5, 1, 5, 1);
        button.Margin = new(2);
        parent.Children.Add(button);
        return button;
    }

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
            confirm.IsEnabled = false;
            try
            {
                await state.Profile.Client.Post($"api/posts/{post.Id}/delete", new PersonalPostRevision(post.Revision), state.Profile.Cancellation.Token);
                if (PersonalCurrent(state)) await RefreshPersonalPostsAfterChange(state);
            }
            catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error); confirm.IsEnabled = true; }
        };
    }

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
        var reportId = Guid.NewGuid();
        send.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Enter a reason before sending."; return; }
            send.IsEnabled = false;
            try { await view.Client.Post<Guid>($"api/posts/{post.Id}/report", new PersonalPostReport(reportId, reason.Text), view.Cancellation.Token); if (ProfileCurrent(view)) { window.Close(); state.Status.Text = "Report sent."; } }
            catch (Exception error) { status.Text = Friendly(error); send.IsEnabled = true; }
        };
        window.Content = panel;
        window.Loaded += (_, _) => reason.Focus();
        ValbenixDialog.ShowTask(window);
        await Task.CompletedTask;
    }

    private void QueuePersonalPostFill(PersonalPostView state)
    {
        if (state.AutomaticPages >= 8 || state.AutoFillQueued || state.Loading || !state.HasMore || !PersonalCurrent(state) || state.Profile.Scroll is not { } scroll || !PersonalPostRowsNearViewport(state, scroll)) return;
        state.AutoFillQueued = true;
        _ = state.Rows.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            state.AutoFillQueued = false;
            if (PersonalCurrent(state) && !state.Loading && state.HasMore && PersonalPostRowsNearViewport(state, scroll))
            {
                state.AutomaticPages++;
                await LoadPersonalPosts(state, true);
            }
        });
    }

    private static bool PersonalPostRowsNearViewport(PersonalPostView state, ScrollViewer scroll)
    {
        if (scroll.ViewportHeight <= 0 || !state.Rows.IsLoaded) return false;
        if (scroll.IsAncestorOf(state.Rows))
            return state.Rows.TransformToAncestor(scroll).Transform(new(0, state.Rows.ActualHeight)).Y <= scroll.ActualHeight + 180;
        return scroll.ScrollableHeight - scroll.VerticalOffset <= 180;
    }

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
        var buttons = new Dictionary<string, (Button Button, TextBlock Count)>();
        var values = new List<MessageReaction>();
        MessageReactionsSummary? imageSummary = null;
        List<Guid> visibleAttention = [];
        var imageSeenSince = DateTime.MaxValue;
        var busy = false; var known = false; var nextRefresh = DateTime.MinValue; CancellationTokenSource? pending = null; ProfileView? viewer = null; int epoch = 0;
        foreach (var choice in MessageReactionChoices)
        {
            var button = SmallPostAction("", strip);
            button.MinHeight = 26;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(ReactionIcon(choice.Kind, choice.Icon));
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(count);
            button.Content = content;
            buttons[choice.Kind] = (button, count);
            button.Click += async (_, _) =>
            {
                if (busy || viewer is not { } view || !ProfileCurrent(view) || !PersonalCurrent(state)) return;
                var token = view.Cancellation.Token;
                busy = true;
                row.IsEnabled = false;
                retry.Visibility = Visibility.Collapsed;
                var message = values.FirstOrDefault(value => value.MessengerId == account?.UserId);
                var toggledOn = message is null || message.Kind != choice.Kind;
                try
                {
                    var response = await view.Client.Post<MessageReactionsSummary>(
                        imageId is Guid selectedImage
                            ? $"api/posts/{post.Id}/images/{selectedImage}/reactions"
                            : $"api/posts/{post.Id}/reactions",
                        toggledOn ? new MessageReactionChoice(choice.Kind) : null, token);
                    if (!ProfileCurrent(view) || !PersonalCurrent(state))
                    {
                        feedback.Text = "Reaction saved. Open the post again to see it.";
                        feedback.Visibility = Visibility.Visible;
                        return;
                    }
                    feedback.Text = "";
                    feedback.Visibility = Visibility.Collapsed;
                    if (imageId is not null)
                    {
                        visibleAttention.Clear();
                        imageSummary = response;
                    }
                    values = response.Items.ToList();
                    Render();
                    state.ReactionUpdated?.Invoke(post.Id, imageId, response);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    if (!ProfileCurrent(view)) return;
                    feedback.Text = ReactionFailureMessage(error);
                    feedback.Visibility = Visibility.Visible;
                }
                finally { busy = false; if (PersonalCurrent(state)) row.IsEnabled = PokemonEnabled; }
            };
        }
        Render();
        EventHandler tick = async (_, _) =>
        {
            retry.Visibility = Visibility.Collapsed;
            if (!known)
            {
                feedback.Text = "Checking reactions…";
                feedback.Visibility = Visibility.Visible;
            }
            await Load(false);
        };
        EventHandler activated = (_, _) => { if (state.Timer.IsEnabled && DateTime.UtcNow >= nextRefresh) _ = Load(false); };
        ScrollChangedEventHandler scrolled = (_, _) => { if (state.Timer.IsEnabled && DateTime.UtcNow >= nextRefresh) _ = Load(false); };
        row.Loaded += (_, _) =>
        {
            if (!PersonalCurrent(state)) return;
            viewer = state.Profile; epoch = state.Epoch;
            viewer.Window.Activated += activated;
            if (viewer.Scroll is { } scroll) scroll.ScrollChanged += scrolled;
            state.Timer.Tick += tick;
            _ = Load(false);
        };
        row.Unloaded += (_, _) =>
        {
            epoch++;
            if (viewer is not null) { viewer.Window.Activated -= activated; if (viewer.Scroll is { } scroll) scroll.ScrollChanged -= scrolled; }
            state.Timer.Tick -= tick;
            pending?.Cancel();
            viewer = null;
        };
        retry.Click += (_, _) => _ = Load();

        void Render()
        {
            foreach (var entry in buttons)
            {
                var current = values.FirstOrDefault(value => value.MessengerId == account?.UserId);
                var active = current?.Kind == entry.Key;
                entry.Value.Button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
                entry.Value.Button.Background = active ? new SolidColorBrush(Color.FromRgb(220, 235, 253)) : null;
                entry.Value.Button.BorderBrush = active ? new SolidColorBrush(Color.FromRgb(100, 154, 202)) : null;
                entry.Value.Count.Text = values.Count(value => value.Kind == entry.Key).ToString();
            }
        }

        async Task Load(bool showError = true)
        {
            if (viewer is not { } view || !PersonalCurrent(state)) return;
            var loadEpoch = epoch;
            var selectedImage = imageAccess?.MessengerId ?? imageId;
            var client = imageContext?.Client ?? view.Client;
            pending?.Cancel(); pending?.Dispose(); var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token); pending = requestCancellation; var token = requestCancellation.Token;
            try
            {
                var reactionPath = selectedImage is Guid selected
                    ? $"api/posts/{post.Id}/images/{selected}/reactions"
                    : $"api/posts/{post.Id}/reactions";
                var reactions = await client.Get<MessageReactionsSummary>(reactionPath, token);
                if (epoch != loadEpoch || !ProfileCurrent(view) || !PersonalCurrent(state)) return;
                if (selectedImage is not null)
                {
                    if (!known) imageSeenSince = DateTime.UtcNow;
                    visibleAttention = reactions.Attention.ToList();
                    imageSummary = reactions;
                }
                values = reactions.Items.ToList();
                Render();
                state.ReactionUpdated?.Invoke(post.Id, selectedImage, reactions);
                known = true;
                feedback.Visibility = Visibility.Collapsed;
                retry.Visibility = Visibility.Collapsed;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                if (!ProfileCurrent(view)) return;
                if (!known || showError)
                {
                    feedback.Text = showError ? ReactionFailureMessage(error) : "Reactions are temporarily unavailable.";
                    feedback.Visibility = Visibility.Visible;
                    retry.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            finally
            {
                requestCancellation.Dispose();
                if (ReferenceEquals(pending, requestCancellation)) pending = null;
                nextRefresh = DateTime.UtcNow.AddMilliseconds(FreshDataPolicy.ReactionRefreshIntervalMilliseconds);
            }
        }
    }

    private event Action<Guid>? personalPostAuthorMuted;

    private void AttachFamilyPreference(ProfileView view)
    {
        var family = RoomButton("Checking Family List…");
        family.IsEnabled = false;
        view.Body.Children.Add(family);
        bool? current = null;
        family.Click += async (_, _) =>
        {
            if (current is not bool on || !ProfileCurrent(view)) return;
            family.IsEnabled = false;
            try
            {
                await Refresh();
                if (!ProfileCurrent(view)) return;
                var still = friends.Any(friend => friend.UserId == view.Target);
                if (on != still)
                {
                    current = still; view.Family = still; family.Content = still ? "Return to Withering Hills" : "Send to Family List";
                    view.Writing.Visibility = still ? Visibility.Visible : Visibility.Collapsed;
                    foreach (var state in ProfilePostStates(view)) _ = LoadPersonalPosts(state);
                    return;
                }
                await view.Client.Post($"api/profile/{view.Target}/family", new FamilyChange(!on), view.Cancellation.Token);
                if (!ProfileCurrent(view)) return;
                current = !on; view.Family = null;
                ApplyFamilyPreference(view, on);
                family.IsEnabled = true;
                await Refresh();
                if (!ProfileCurrent(view)) return;
                var actual = friends.Any(friend => friend.UserId == view.Target);
                family.Content = actual ? "Return to Withering Hills" : "Send to Family List";
                view.Writing.Visibility = actual ? Visibility.Visible : Visibility.Collapsed;
                foreach (var state in ProfilePostStates(view)) _ = LoadPersonalPosts(state);
            }
            catch (Exception error) { if (!ProfileCurrent(view)) return; family.IsEnabled = true; Info(Friendly(error)); }
        };
        family.Loaded += async (_, _) =>
        {
            try
            {
                var preference = await view.Client.Get<FamilyStatus>($"api/profile/{view.Target}/family", view.Cancellation.Token);
                if (!ProfileCurrent(view)) return;
                current = preference.IsFriend; view.Family = preference.IsFriend; family.Content = preference.IsFriend ? "Return to Withering Hills" : "Send to Family List"; family.IsEnabled = true;
                view.Writing.Visibility = preference.IsFriend ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception error) { if (ProfileCurrent(view)) { family.Content = "Family List unavailable"; Info(Friendly(error)); } }
        };
    }

    private void AddPostMuteMenu(PersonalPostView state, PersonalPost post, Panel parent)
    {
        var mute = SmallPostAction("Mute Posts", parent);
        var menu = new ContextMenu();
        mute.ContextMenu = menu;
        (string Label, string Duration)[] choices = [("1 Hour", "1Hour"), ("8 Hours", "8Hours"), ("24 Hours", "24Hours"), ("7 Days", "7Days"), ("Until I Unmute", "Forever"), ("Unmute Posts", "None")];
        foreach (var pair in choices)
        {
            var item = new MenuItem { Header = pair.Label };
            menu.Items.Add(item);
            item.Click += async (_, _) =>
            {
                if (!PersonalCurrent(state)) return;
                var client = state.Profile.Client; var token = state.Profile.Cancellation.Token;
                try
                {
                    await client.Post($"api/profile/{post.MessengerId}/mute", new PostMuteChoice(pair.Duration), token);
                    if (!PersonalCurrent(state) || state.Profile.Cancellation.IsCancellationRequested) return;
                    personalPostAuthorMuted?.Invoke(post.MessengerId);
                    state.Items.RemoveAll(item => item.MessengerId == post.MessengerId);
                    state.Status.Text = pair.Duration == "None" ? "" : $"Posts from {post.DisplayName} are hidden for {pair.Label.ToLowerInvariant()}. Comments remain visible.";
                    await LoadPersonalPosts(state);
                }
                catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error); }
            };
        }
        mute.Click += (_, _) => { menu.PlacementTarget = mute; menu.IsOpen = true; };
    }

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

    private void InvalidatePersonalPostAudiences()
    {
        InvalidatePostNotificationPreviews();
        foreach (var state in AllProfileViews().Select(view => view.Posts).Concat(PostFeedSurfaces().Select(feed => feed.View)).Concat(personalPostThreadViews).Distinct().OfType<PersonalPostView>().ToArray())
        {
            ClearPersonalPostContent(state);
            if (PersonalCurrent(state) && state.Profile.Window.IsActive) state.Timer.Start();
        }
        foreach (var feed in PostFeedSurfaces()) feed.Batch = null;
        if (IsActive && nearbyTab.IsSelected) postFeedTimer.Start();
    }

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
        var highlightInitially = true;
        state.LoadOverride = async silent =>
        {
            await LoadPersonalPosts(state, silent);
            if (!PersonalCurrent(state)) return;
            state.Threads.Clear();
            state.Rows.Children.Clear();
            state.Items.Clear();
            await LoadPersonalPosts(state);
            if (!PersonalCurrent(state)) return;
            var post = state.Items.FirstOrDefault(item => item.Id == postId);
            if (post is null) { state.Status.Text = "This post is no longer available."; return; }
            state.Threads[post.Id] = new PersonalThreadView();
            // Put a deep link's thread on screen in-line, rather than leaving the
            // reader to discover a "Show Comments" toggle they could not have known about.
            if (highlightInitially) await ExpandPersonalPostComments(state, post);
            if (highlightInitially && FindPostCard(state.Rows, postId) is { } card)
            {
                highlightInitially = false;
                card.Effect = new DropShadowEffect { Color = Color.FromRgb(255, 213, 74), Direction = 0,
                    ShadowDepth = 0, BlurRadius = 28, Opacity = 0.55 };
                card.BringIntoView();
                var fade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                fade.Tick += (_, _) => { card.Effect = null; fade.Stop(); };
                fade.Start();
            }
            await LoadPersonalPosts(state, true);
        };
        state.Timer.Tick += async (_, _) => { await LoadPersonalPosts(state, true); if (state.Timer.IsEnabled) await RefreshPersonalPostThreads(state); };
        window.Activated += (_, _) =>
        {
            if (state.Threads.Any(pair => pair.Value.Visible))
            {
                _ = state.Timer.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
                {
                    await LoadPersonalPosts(state, true);
                    if (state.Timer.IsEnabled) await RefreshPersonalPostThreads(state);
                });
                return;
            }
            state.Timer.Start();
            _ = state.Timer.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () => { if (state.Timer.IsEnabled) await LoadPersonalPosts(state, true); });
        };
        window.Deactivated += (_, _) => state.Timer.Stop();
        window.Closed += (_, _) => { state.Timer.Stop(); personalPostThreadViews.Remove(state); ClearPersonalPostContent(state); };
        window.Show();
        await Task.CompletedTask;
    }

    private static Border? FindPostCard(DependencyObject parent, Guid id)
    {
        if (parent is Border { Tag: Guid found } && found == id) return (Border)parent;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (FindPostCard(VisualTreeHelper.GetChild(parent, index), id) is { } card) return card;
        return null;
    }

    private async Task ChooseMessageLibrary(Guid friend, Func<bool> current)
    {
        var store = local;
        if (api is not { } client || account is not { } owner || store is null || !current()) return;
        var generation = AttachmentStagingGeneration(owner.UserId, friend);
        await ShowPictureLibrary(this, client, () => AttachmentStagingCurrent(owner.UserId, friend, store, current, generation), async (bytes, name, galleryCurrent) =>
        {
            if (!galleryCurrent()) return;
            var draft = await store.Attachments.StageBytes(bytes, name);
            if (!AttachmentStagingCurrent(owner.UserId, friend, store, current, generation) || !galleryCurrent()) { store.Attachments.RemoveDraft(draft.Id); return; }
            ReplaceStagedAttachment(owner.UserId, friend, draft, current, generation);
        });
    }

    private async Task ChooseRoomLibrary(RoomChat s)
    {
        var cancelVersion = s.Draft.CancelVersion;
        await ShowPictureLibrary(s.Window, s.Client, () => s.Root.IsVisible && s.Begin.Visibility != Visibility.Visible && s.Draft.CancelVersion == cancelVersion,
            async (bytes, name, galleryCurrent) =>
            {
                if (!galleryCurrent()) return;
                var draft = await s.Store.Attachments.StageBytes(bytes, name);
                if (s.Draft.CancelVersion != cancelVersion || !galleryCurrent()) { s.Store.Attachments.RemoveDraft(draft.Id); return; }
                s.Store.Attachments.RemoveDraft(s.Draft.ClearUnsent());
                s.Draft.Attachment = draft;
                s.DraftText.Focus(); s.DraftText.CaretIndex = s.DraftText.Text.Length; s.Draft.Dirty = true;
                var editing = s.EditingMessageIndex is int index && index >= 0 && index < s.Messages.Count ? s.Messages[index] : null;
                if (editing is not null) s.Store.Drafts.SetEdit(s.Item.MessengerId, editing.Item.MessengerId, s.Draft.Text, draft.Id);
                RenderMessages(s);
            });
    }

    private async Task ChoosePostLibrary(PostImageComposer draft, TextBlock status)
    {
        if (draft.Busy || !PostDraftCurrent(draft)) return;
        await ShowPictureLibrary(draft.View.Window, draft.View.Client, () => PostDraftCurrent(draft), async (bytes, name, galleryCurrent) =>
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

    private async Task ShowPictureLibrary(Window owner, ApiClient client, Func<bool> current, Func<byte[], string, Func<bool>, Task>? attach = null)
    {
        var window = ValbenixDialog.Create(owner, null, 780, 580);
        var page = new ProfilePictureLibraryPage(client, PokemonEnabled, attach);
        // Closing the picker invalidates the callback's gallery authority so
        // a later library selection cannot change state from this session.
        window.Closed += (_, _) => page.CloseRequested?.Invoke();
        var routeCancellation = new CancellationTokenSource();
        owner.Closed += (_, _) => { try { routeCancellation.Cancel(); } catch (ObjectDisposedException) { } };
        window.Closed += (_, _) => { try { routeCancellation.Cancel(); } catch (ObjectDisposedException) { } };
        window.Closed += (_, _) => routeCancellation.Dispose();
        void CurrentAction(Action action)
        {
            if (current() && !routeCancellation.IsCancellationRequested && client == api)
            {
                action();
                return;
            }
            routeCancellation.Cancel();
            page.CloseRequested?.Invoke();
            window.Close();
        }
        async Task Current<T>(Func<T> action)
        {
            if (current() && !routeCancellation.IsCancellationRequested && client == api)
            {
                action();
                return;
            }
            routeCancellation.Cancel();
            page.CloseRequested?.Invoke();
            window.Close();
            await Task.Delay(Timeout.Infinite, routeCancellation.Token);
        }

        page.CurrentContext = (token, libraryScope, attachScope) =>
            Current(() => PictureLibraryAuthority.Validate(current(), client, api, token,
                libraryScope, LibraryAttachmentScope(attach), attachScope));
        window.Content = page;
        try { await page.Load(new LibraryChange(LibraryChangeKind.Startup, null, null), routeCancellation.Token); }
        catch (OperationCanceledException) when (routeCancellation.IsCancellationRequested) { return; }
        if (!routeCancellation.IsCancellationRequested) ValbenixDialog.ShowTask(window);
    }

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

    private async Task<BitmapImage?> LoadPicture(ApiClient client, string path, bool thumbnail)
    {
        const int Attempts = 10;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var bytes = thumbnail ? await client.GetBytesOrNull(path) : await client.GetBytes(path);
                if (!ReferenceEquals(api, client) || bytes is not { Length: > 0 })
                    return null;
                // Keep the active store while decoding, so a result is not cached
                // after local has been replaced.
                var active = local;
                var image = active?.Pictures.File(path) ?? Pages.Html.Media.MaterializeResource(
                    LocalStore.Folder, path, bytes);
                if (image is null)
                    return null;

                var decoded = await Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(api, client) || !ReferenceEquals(active, local))
                        return null;
                    try
                    {
                        var decoded = new BitmapImage();
                        decoded.BeginInit();
                        decoded.UriSource = new(image, UriKind.Absolute);
                        decoded.CacheOption = BitmapCacheOption.OnLoad;
                        decoded.EndInit();
                        if (decoded.IsFrozen)
                            return decoded;
                        decoded.Freeze();
                        return decoded;
                    }
                    catch (IOException) { return null; }
                });
                if (decoded is null)
                    continue;
                if (ReferenceEquals(api, client)) images[path] = decoded;
                return decoded;
            }
            catch (Exception error) when (attempt < Attempts && (error is IOException
                || (error is HttpRequestException request && request.StatusCode != HttpStatusCode.Forbidden)))
            {
                // Another process may be evicting this cache entry; re-fetch a
                // small bounded number of times.
                client.AttachmentCache.ForgetContent(path);
                await Task.Delay(Math.Min(400, attempt * 75 + Random.Shared.Next(25)));
            }
        }
    }

    private async Task PrefetchFriendPictures()
    {
        if (!PokemonEnabled) return;
        await Task.WhenAll(friends.Where(friend => friend.Messenger is not null
            && activeContentPreferences?.Evaluate(friend.UserId, ["images"], "") is { Allowed: true, Held: false }).Select(async friend =>
        {
            try { await Picture(friend.Messenger!); } catch (Exception) { }
        }));
    }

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
            if (local == store)
                Status("Your Pokémon selection is saved here; sharing it with friends will retry. " + Friendly(error));
        }
        finally { publishingMessenger = false; }
    }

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

    private static void RestorePictureComposerFocus(TextBox input, Func<bool> current) =>
        input.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!current() || !input.IsLoaded || !input.IsVisible || !input.IsEnabled || input.IsReadOnly
                || Window.GetWindow(input) is not { IsActive: true }
                || Keyboard.FocusedElement is TextBox focused && focused != input)
                return;
            input.Focus();
            Keyboard.Focus(input);
        });
}
