/*
 * Builds the personal-post UI for the main window: a dialog for choosing a post's audience, a
 * dialog for managing audience lists, a standalone composer dialog, and the profile's inline
 * composer with its post feed. Each dialog method creates its controls and hands them to a state
 * object (PostAudienceState, PostAudienceManager or PostComposer), which owns the event handlers,
 * and then calls ValbenixDialog.ShowTask. The inline composer posts through view.Client and keeps
 * one attempt id for as long as the serialized draft stays the same. A PersonalPostView holds the
 * feed state that the timer, scroll, activation and close handlers all share;
 * ClearPersonalPostContent stops and resets that state before RefreshPersonalPostsAfterChange
 * reloads it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Packaging;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns null at once when the profile view is no longer current; otherwise it returns
    /// state.result as it stands right after ShowTask is called.
    /// </summary>
    private async Task<PersonalPostAudience?> ChoosePostAudience(ProfileView view, PersonalPostAudience? current = null)
    {
        if (!ProfileCurrent(view)) return null;
        var dialog = ValbenixDialog.Create(view.Window, "Choose Post Audience", 560, 600, "ChoosePostAudience");
        // Linked to the view's token, so cancelling the profile view also cancels this dialog's
        // token; the using statement disposes it when this method returns.
        using var dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
        var panel = new StackPanel { Margin = new Thickness(20d) };
        panel.Children.Add(ScreenHelp.Heading("Who Can See This Post?", "Choose an audience for this post. Changing its audience later also changes who can read its comments and replies. Audience-list membership stays live for existing posts.", 22d));
        panel.Children.Add(AdminText("People may already have seen or captured a post before its audience changes.", false));
        var mode = new ComboBox { SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 180d };
        // The first string is the visible label and the second becomes the Tag that
        // SelectedValuePath reads, so picking "Friends Except" yields "FriendsExcept". These tag
        // strings are the same ones AudienceDescription switches on.
        foreach (var choice in new[] { ("Public", "Public"), ("Friends", "Friends"), ("Friends Except", "FriendsExcept"), ("Audience List", "SelectedGroup") })
            mode.Items.Add(new ComboBoxItem { Content = choice.Item1, Tag = choice.Item2 });
        panel.Children.Add(mode);
        var choices = new StackPanel();
        panel.Children.Add(choices);
        var status = AdminText("Loading audience choices…", false);
        panel.Children.Add(status);
        // group and except are not added to the panel here; they go to the state object together
        // with the empty choices panel.
        var group = new ComboBox { SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Stretch };
        var except = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 260d, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var makeDefault = new CheckBox { Content = "Use This As My Default For Future Posts", Margin = new Thickness(0, 12d, 0, 8d), IsChecked = false };
        AutomationProperties.SetHelpText(makeDefault, "Updates the audience preselected for future posts. Existing posts keep their own audience.");
        panel.Children.Add(makeDefault);
        var accept = RoomButton("Use This Audience");
        // Accept stays disabled until one of the state object's handlers enables it.
        accept.IsEnabled = false;
        var cancel = RoomButton("Cancel");
        panel.Children.Add(ValbenixDialog.Actions(accept, cancel));
        // Every control, the view and this window go into one state object, so the handlers wired
        // below read and write shared fields instead of captured locals.
        var state = new PostAudienceState { dialogCancellation = dialogCancellation, dialog = dialog, choices = choices, mode = mode, accept = accept, except = except, group = group, groups = [], status = status, makeDefault = makeDefault, view = view, main = this, current = current, people = [] };
        dialog.Closed += state.Dialog_Closed;
        cancel.Click += state.Cancel_Click;
        mode.SelectionChanged += state.Mode_SelectionChanged;
        accept.Click += state.Accept_Click;
        // Choices load only once the dialog raises Loaded, so the status text "Loading audience
        // choices…" is already in the dialog when loading starts.
        dialog.Loaded += (_, _) => state.Load();
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
        return state.result;
    }
    /// <summary>
    /// The Tag holds the group Id, so a ComboBox that uses SelectedValuePath "Tag" returns the Id.
    /// The automation name adds a prefix so the item is announced as an audience list.
    /// </summary>
    private static ComboBoxItem AudienceListChoice(PostAudienceGroup group)
    {
        var label = GroupNameLabel(group.Name, "Audience List", double.NaN);
        var item = new ComboBoxItem { Content = label, Tag = group.Id };
        AutomationProperties.SetName(item, "Audience List: " + group.Name);
        return item;
    }
    /// <summary>
    /// Uses the same build-then-delegate pattern as ChoosePostAudience. Save starts disabled and
    /// list names are capped at 80 characters.
    /// </summary>
    private async Task ManagePostAudienceGroups(ProfileView view)
    {
        if (!ProfileCurrent(view)) return;
        var dialog = ValbenixDialog.Create(view.Window, "Audience Lists", 620, 720, "ManagePostAudienceGroups");
        using var dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
        var panel = new StackPanel { Margin = new Thickness(20d) };
        panel.Children.Add(ScreenHelp.Heading("Audience Lists", "Create private lists for your posts. Adding or removing people changes access to posts using that list. Lists do not create chats or notify their members.", 22d));
        var groupsList = new ComboBox { SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(groupsList);
        var add = RoomButton("New List");
        panel.Children.Add(add);
        panel.Children.Add(AdminText("List Name", false));
        var name = new TextBox { MaxLength = 80 };
        panel.Children.Add(name);
        panel.Children.Add(AdminText("Members · Select Your Friends", false));
        var members = new ListBox { SelectionMode = SelectionMode.Multiple, MinHeight = 120d, MaxHeight = 280d, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(members);
        var status = AdminText("Loading lists…", false);
        panel.Children.Add(status);
        var save = RoomButton("Save List");
        save.IsEnabled = false;
        var close = RoomButton("Close");
        panel.Children.Add(ValbenixDialog.Actions(save, close));
        var manager = new PostAudienceManager { dialogCancellation = dialogCancellation, dialog = dialog, name = name, members = members, status = status, groupsList = groupsList, window = this, view = view, save = save };
        dialog.Closed += manager.Dialog_Closed;
        close.Click += manager.Close_Click;
        groupsList.SelectionChanged += manager.GroupsList_SelectionChanged;
        add.Click += manager.New_Click;
        save.Click += manager.Save_Click;
        dialog.Loaded += manager.Dialog_Loaded;
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }
    /// <summary>
    /// Returns without showing anything when there is no API client or signed-in user. The
    /// ProfileView it builds targets the viewer, with the dialog as its window and the grid as its
    /// root, so helpers written for profiles also work inside this dialog.
    /// </summary>
    private async Task ComposePersonalPost(Guid? placeId, string placeLabel, Func<Task> refreshed)
    {
        var api = this.api; Guid? viewer = account?.UserId;
        if (api is null || viewer is null) return;
        var dialog = ValbenixDialog.Create(this, "New Post", 620d, 600d, "ComposePersonalPost");
        var outer = new Grid();
        var view = new ProfileView { Window = dialog, Root = outer, Client = api, Viewer = viewer.Value, Target = viewer.Value };
        var panel = new StackPanel { Margin = new Thickness(20d) };
        outer.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // A post with a place gets a single Public checkbox instead of the audience buttons, and
        // the heading text changes to match.
        panel.Children.Add(ScreenHelp.Heading("New Post", placeId is not null ? "This is a public post about the selected place. It does not save that place as your personal location." : "Choose an audience for this post. Comments and replies follow its current audience.", 22d));
        if (placeId is not null) panel.Children.Add(AdminText("Place: " + placeLabel, true));
        var text = new TextBox { MaxLength = IdentityLimits.PostBodyMaximum, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 150d, MaxHeight = 280d, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        MessageMarkup.EnableComposer(text); panel.Children.Add(text);
        var audienceLabel = AdminText("Choose who can see this post.", false); panel.Children.Add(audienceLabel);
        // Starts with a new attempt id and an empty attempt payload. The controls created further
        // down are assigned at a later line.
        var composer = new PostComposer { owner = this, view = view, dialog = dialog, text = text, audienceLabel = audienceLabel, placeId = placeId, attemptId = Guid.NewGuid(), attemptPayload = "", client = api, viewer = viewer, refreshed = refreshed };
        if (placeId is not null)
        {
            var publicOnly = new CheckBox { Content = new TextBlock { Text = "Public · Anyone who can access public posts in Kine can see this post.", TextWrapping = TextWrapping.Wrap }, IsChecked = false };
            panel.Children.Add(publicOnly);
            // Checking the box sets the audience to public and unchecking it clears the audience,
            // so a place post has no audience until the box is checked.
            publicOnly.Checked += composer.SetPublic;
            publicOnly.Unchecked += composer.ClearAudience;
        }
        else
        {
            var chooseAudience = RoomButton("Choose Audience"); var manageGroups = RoomButton("Manage Audience Lists");
            var buttons = new WrapPanel(); buttons.Children.Add(chooseAudience); buttons.Children.Add(manageGroups); panel.Children.Add(buttons);
            chooseAudience.Click += composer.ChooseAudience;
            manageGroups.Click += composer.ManageGroups;
        }
        var allowComments = new CheckBox { Content = "Allow Comments And Replies", IsChecked = true, Margin = new Thickness(0d, 6d, 0d, 6d) };
        panel.Children.Add(allowComments);
        var status = AdminText("", false);
        var images = CreatePostImageComposer(view, text, panel, status);
        panel.Children.Add(status);
        var close = RoomButton("Cancel");
        var send = RoomButton("Post");
        panel.Children.Add(PostComposeActions(send, close, images));
        // These fields are set before the Cancel, Post, Closed and Loaded handlers are attached
        // below.
        composer.allowComments = allowComments; composer.status = status; composer.images = images; composer.send = send;
        close.Click += composer.Cancel;
        send.Click += composer.Send;
        dialog.Closed += composer.OnClosed;
        dialog.Loaded += composer.OnLoaded;
        dialog.Content = outer; ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }
    /// <summary>
    /// Moves the image composer's browse button, if it has one, out of the panel it was placed in
    /// and into the secondary actions, ahead of any extra buttons.
    /// </summary>
    private static DockPanel PostComposeActions(Button send, Button cancel, PostImageComposer? images, params Button[] more)
    {
        var secondary = new List<Button>();
        // A WPF element can have only one logical parent, so it must be removed from its old panel
        // before ValbenixDialog.Actions can host it.
        if (images?.Browse is { } browse) { (browse.Parent as Panel)?.Children.Remove(browse); secondary.Add(browse); }
        secondary.AddRange(more);
        return ValbenixDialog.Actions(send, cancel, secondary.ToArray());
    }
    /// <summary>
    /// True only when the profile is still current and, for an embedded profile, the My Profile tab
    /// is selected. Handlers check it after awaits so that results for a view the user has left are
    /// dropped.
    /// </summary>
    private bool PersonalCurrent(PersonalPostView state) => ProfileCurrent(state.Profile) && (!state.Profile.Embedded || myProfileTab.IsSelected);
    private static void ArrangeProfilePosts(ProfileView view, PersonalPostView state)
    {
        // The composer is added before the feed root, so the composer always sits above the posts
        // in view.Body. Each part is first detached from any earlier parent, which lets a saved
        // state be shown again.
        foreach (var part in new FrameworkElement[] { state.Composer, state.Root })
        {
            if (part.Parent is Panel previous) previous.Children.Remove(part);
            view.Body.Children.Add(part);
        }
    }
    private void AttachPersonalPosts(ProfileView view)
    {
        // When the view already has a state, it is moved back into place and reloaded instead of
        // rebuilt, so its handlers are not attached a second time.
        if (view.Posts is not null) { ArrangeProfilePosts(view, view.Posts); if (view.Window.IsActive) view.Posts.Timer.Start(); QueuePersonalPostFill(view.Posts); LoadPersonalPosts(view.Posts); return; }
        var state = new PersonalPostView { Profile = view }; view.Posts = state;
        // The composer is built only when viewing your own profile; other profiles get the feed
        // alone.
        if (view.Target == view.Viewer)
        {
            state.Composer.Children.Add(ScreenHelp.Heading("Make a New Post", "Add text and up to four pictures. Each post has its own audience. Comments and replies follow that audience.", 22d));
            AutomationProperties.SetName(state.Draft, "Write a post");
            MessageMarkup.EnableComposer(state.Draft); state.Composer.Children.Add(state.Draft);
            state.ImageDraft = CreatePostImageComposer(view, state.Draft, state.Composer, state.Status);
            state.Composer.Children.Add(state.AudienceLabel);
            state.Composer.Children.Add(state.AllowComments);
            LoadPersonalPostDefault(state);
            var chooseAudience = RoomButton("Choose Audience"); var manageGroups = RoomButton("Manage Audience Lists");
            var send = RoomButton("Post"); var clear = RoomButton("Clear");
            var composeActions = PostComposeActions(send, clear, state.ImageDraft, chooseAudience, manageGroups);
            state.Composer.Children.Add(composeActions);
            chooseAudience.Click += async (_,_) =>
            {
                // The current audience is passed in as the preselection. The choice is applied
                // only if the dialog returned one and this view is still current.
                var chosen = await ChoosePostAudience(view, state.Audience);
                if (chosen is not null && PersonalCurrent(state)) { state.Audience = chosen; state.AudienceLabel.Text = AudienceDescription(chosen); }
            };
            manageGroups.Click += async (_,_) => await ManagePostAudienceGroups(view);
            // Clearing drops the chosen audience and then reloads the saved default, so the label
            // may change again once that default arrives.
            clear.Click += (_,_) => { state.Draft.Clear(); state.Audience = null; state.AudienceLabel.Text = "Choose who can see this post."; LoadPersonalPostDefault(state); };
            send.Click += async (_,_) =>
            {
                // Because && binds tighter than ||, this rejects the send when the view is not
                // current, or when the text is blank and there are no images. A post with only
                // images therefore passes.
                if (!PersonalCurrent(state) || string.IsNullOrWhiteSpace(state.Draft.Text) && (state.ImageDraft?.Drafts.Count ?? 0) == 0) { state.Status.Text = "Write something before posting."; return; }
                if (state.Audience is null) { state.Status.Text = "Choose an audience for this post first."; return; }
                List<Guid> imageIds;
                // Any exception while collecting image ids is shown in the status line and stops
                // the send before anything is disabled.
                try { imageIds = PostImageIds(state.ImageDraft); } catch (Exception error) { state.Status.Text = Friendly(error); return; }
                string content = state.Draft.Text;
                var audience = state.Audience;
                bool withComments = state.AllowComments.IsChecked == true;
                // The payload snapshot covers content, audience, image ids, the comments flag and
                // the captions.
                string payload = JsonSerializer.Serialize(new { Content = content, Audience = audience, ImageIds = imageIds, Comments = withComments, Captions = PostImageCaptions(state.ImageDraft) });
                // A new attempt id is made only when the payload differs from the last attempt.
                // Clicking Post again after a failure with nothing changed sends the same
                // DraftAttemptId, while editing even one character creates a new one.
                if (payload != state.DraftAttemptPayload) { state.DraftAttemptPayload = payload; state.DraftAttemptId = Guid.NewGuid(); }
                send.IsEnabled = false;
                SetPostImageSending(state.ImageDraft, true);
                try
                {
                    await view.Client.Post<PersonalPost>("api/posts", new PersonalPostCreate(state.DraftAttemptId, content, audience, null, null, imageIds, withComments, PostImageCaptions(state.ImageDraft)), view.Cancellation.Token);
                    // After the await, the UI is touched only if the view is still current.
                    if (!PersonalCurrent(state)) return;
                    // The text and the audience are reset only if they are unchanged since the
                    // request started, so edits made during the send are kept.
                    if (state.Draft.Text == content) state.Draft.Clear();
                    if (state.Audience == audience) { state.Audience = null; state.AudienceLabel.Text = "Choose who can see this post."; LoadPersonalPostDefault(state); }
                    // Resetting the payload means the next post gets a new attempt id, even if it
                    // has the same text.
                    CommitPostImages(state.ImageDraft); state.DraftAttemptPayload = "";
                    state.Status.Text = "Posted.";
                    await RefreshPersonalPostsAfterChange(state);
                }
                catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested) { }
                catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error) + " Your draft is still here."; }
                finally
                {
                    // Runs even after the early return above, so the images and the button never
                    // stay locked.
                    SetPostImageSending(state.ImageDraft, false);
                    send.IsEnabled = true;
                }
            };
        }
        state.Root.Children.Add(ScreenHelp.Heading("Recent Posts", "", 22d));
        state.Root.Children.Add(state.Status);
        state.Root.Children.Add(state.Rows);
        state.Root.Children.Add(state.More);
        // true asks for the next page instead of a refresh.
        state.More.Click += async (_, _) => await LoadPersonalPosts(state, true);
        // Ticks load only while the window is active.
        state.Timer.Tick += async (_, _) => { if (view.Window.IsActive) await LoadPersonalPosts(state, false); };
        view.Window.Activated += (_, _) => { if (PersonalCurrent(state)) { state.Timer.Start(); _ = LoadPersonalPosts(state); } };
        // Leaving the window wipes the displayed posts, unless the gallery save flow is open.
        view.Window.Deactivated += (_, _) => { if (!postGallerySaveOpen) ClearPersonalPostContent(state); };
        // Only a real vertical scroll resets AutomaticPages; any scroll event queues a fill check.
        if (view.Scroll is { } scroll) scroll.ScrollChanged += (_, e) => { if (e.VerticalChange != 0d) state.AutomaticPages = 0; QueuePersonalPostFill(state); };
        // Teardown stops the timer, cancels any load in progress and empties every collection held
        // by the view state.
        view.Window.Closed += (_, _) => { ClearPersonalPostImages(state); state.Timer.Stop(); state.LoadingCancellation?.Cancel(); state.Rows.Children.Clear(); state.Items.Clear(); state.Threads.Clear(); };
        ArrangeProfilePosts(view, state);
        // The if statement guards only Timer.Start; the fill queue and the initial load run
        // whether or not the window is active.
        if (view.Window.IsActive) state.Timer.Start(); QueuePersonalPostFill(state); _ = LoadPersonalPosts(state);
    }
    private PersonalPostView CreatePersonalPostFeedView(Func<PersonalPostView, bool, Task> load)
    {
        // Throws when signed out. The feed is built for the signed-in user's own identity and has
        // no composer.
        if (api is null || account is null) throw new InvalidOperationException("Sign in first.");
        var viewer = new ProfileView { Window = this, Root = new(), Client = api, Viewer = account.UserId, Target = account.UserId };
        var state = new PersonalPostView { Profile = viewer };
        // LoadOverride routes every load to the caller's loader while passing the more flag
        // through.
        state.LoadOverride = more => load(state, more);
        state.Root.Children.Add(state.Status); state.Root.Children.Add(state.Rows); state.Root.Children.Add(state.More);
        state.More.Click += async (_, _) => await LoadPersonalPosts(state, true);
        return state;
    }
    /// <summary>
    /// Any mode other than the four tags falls back to the prompt text.
    /// </summary>
    private static string AudienceDescription(PersonalPostAudience audience) => audience.Mode switch
    {
        "Public" => "Audience: Public",
        "Friends" => "Audience: Friends",
        "FriendsExcept" => "Audience: Friends, Except Selected People",
        "SelectedGroup" => "Audience: Selected Audience List",
        _ => "Choose who can see this post.",
    };
    /// <summary>
    /// Hides posts without stopping anything: the timer, Epoch, any load in progress and the status
    /// text stay as they are.
    /// </summary>
    private void HidePersonalPostDisplay(PersonalPostView state)
    {
        ClearPersonalPostImages(state);
        state.PinnedPost = null; state.Items.Clear(); state.Rows.Children.Clear();
        // The Threads dictionary is kept and only each thread's items are emptied.
        foreach (var thread in state.Threads.Values) thread.Items.Clear();
        state.Signature = "";
    }
    private void ClearPersonalPostContent(PersonalPostView state)
    {
        ClearPersonalPostImages(state);
        state.Timer.Stop();
        // Epoch is incremented at the same time as the load token is cancelled and Loading is
        // reset.
        state.Epoch++;
        state.LoadingCancellation?.Cancel(); state.LoadingCancellation = null; state.Loading = false;
        state.PinnedPost = null;
        state.Items.Clear(); state.Rows.Children.Clear();
        foreach (var thread in state.Threads.Values) thread.Items.Clear();
        state.Signature = ""; state.Status.Text = "";
    }
    /// <summary>
    /// Does nothing if the view is no longer current. Otherwise it invalidates cached audiences,
    /// wipes the feed, restarts the timer only while the window is active, and reloads.
    /// </summary>
    private async Task RefreshPersonalPostsAfterChange(PersonalPostView state)
    {
        if (!PersonalCurrent(state)) return;
        InvalidatePersonalPostAudiences();
        ClearPersonalPostContent(state);
        if (state.Profile.Window.IsActive) state.Timer.Start();
        await LoadPersonalPosts(state);
    }
}
