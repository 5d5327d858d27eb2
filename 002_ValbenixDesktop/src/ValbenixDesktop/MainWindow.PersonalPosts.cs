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
    private async Task<PersonalPostAudience?> ChoosePostAudience(ProfileView view, PersonalPostAudience? current = null)
    {
        if (!ProfileCurrent(view)) return null;
        var dialog = ValbenixDialog.Create(view.Window, "Choose Post Audience", 560, 600, "ChoosePostAudience");
        using var dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
        dialog.Closed += (_, _) => dialogCancellation.Cancel();
        var panel = new StackPanel { Margin = new Thickness(20d) };
        panel.Children.Add(ScreenHelp.Heading("Who Can See This Post?", "Choose an audience for this post. Changing its audience later also changes who can read its comments and replies. Audience-list membership stays live for existing posts.", 22d));
        panel.Children.Add(AdminText("People may already have seen or captured a post before its audience changes.", false));
        var mode = new ComboBox { SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 180d };
        foreach (var choice in new[] { ("Public", "Public"), ("Friends", "Friends"), ("Friends Except", "FriendsExcept"), ("Audience List", "SelectedGroup") })
            mode.Items.Add(new ComboBoxItem { Content = choice.Item1, Tag = choice.Item2 });
        panel.Children.Add(mode);
        var choices = new StackPanel();
        panel.Children.Add(choices);
        var status = AdminText("Loading audience choices…", false);
        panel.Children.Add(status);
        var group = new ComboBox { SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Stretch };
        var except = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 260d, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var people = new List<Friend>();
        var groups = new List<PostAudienceGroup>();
        bool ready = false;
        PersonalPostAudience? result = null;
        PersonalPostAudience? defaults = null;
        var makeDefault = new CheckBox { Content = "Use This As My Default For Future Posts", Margin = new Thickness(0, 12d, 0, 8d), IsChecked = false };
        AutomationProperties.SetHelpText(makeDefault, "Updates the audience preselected for future posts. Existing posts keep their own audience.");
        panel.Children.Add(makeDefault);
        var accept = RoomButton("Use This Audience");
        accept.IsEnabled = false;
        var cancel = RoomButton("Cancel");
        panel.Children.Add(ValbenixDialog.Actions(accept, cancel));
        cancel.Click += (_,_) => dialog.Close();

        void Emit()
        {
            choices.Children.Clear();
            var selected = mode.SelectedValue as string;
            if (selected == "FriendsExcept" && people.Count != 0)
            {
                choices.Children.Add(AdminText("Select the people who should not see it.", false));
                foreach (var item in people)
                {
                    var check = new CheckBox { Content = item.DisplayName, Tag = item.Id, IsChecked = current?.ExcludedUserIds.Contains(item.Id) == true, Margin = new Thickness(0, 0, 0, 4) };
                    AutomationProperties.SetName(check, "Do not show to " + item.DisplayName);
                    choices.Children.Add(check);
                }
            }
            if (selected == "FriendsExcept" && people.Count == 0)
            {
                choices.Children.Add(AdminText("You do not have any friends to exclude yet.", false));
            }
            if (selected == "SelectedGroup")
            {
                group.Items.Clear();
                foreach (var item in groups) group.Items.Add(AudienceListChoice(item));
                if (group.Items.Count != 0) group.SelectedIndex = 0;
                choices.Children.Add(AdminText("Visible to everyone in this list.", false));
                choices.Children.Add(group);
                status.Text = groups.Count == 0 ? "Create a private list below to use this audience." : "";
            }
            else if (ready) status.Text = "";
            accept.IsEnabled = ready && (selected != "SelectedGroup" || group.SelectedItem is ComboBoxItem);
        }
        mode.SelectionChanged += (_, _) => Emit(); accept.Click += (_, _) =>
        {
            result = new PersonalPostAudience { Mode = mode.SelectedValue as string ?? "Friends", ExcludedUserIds = except.SelectedItems.OfType<ListBoxItem>().Select(x => (Guid)x.Tag!).ToList(), GroupId = group.SelectedValue as Guid? };
            if (makeDefault.IsChecked == true) defaults = result;
            dialog.Close();
        };
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                var page = await view.Client.Get<FriendshipPage>($"api/friendships?state={FriendshipState.Accepted}&limit=100", dialogCancellation.Token);
                people = page.Items.Select(x => x.Requester.Id == view.Viewer ? x.Addressee : x.Requester).Where(x => x.Id != view.Viewer).ToList();
                groups = await view.Client.Get<List<PostAudienceGroup>>("api/post-audiences/groups", dialogCancellation.Token);
                ready = ProfileCurrent(view);
                if (ready) { Emit(); var currentGroup = current?.Mode == "SelectedGroup" && current.GroupId is Guid id ? groups.FirstOrDefault(item => item.Id == id) : null; var defaultGroup = currentGroup ?? groups.FirstOrDefault(item => item.IsDefault); foreach (var item in except.Items.OfType<ListBoxItem>()) item.IsSelected = current?.ExcludedUserIds.Contains((Guid)item.Tag!) == true; if (defaultGroup is not null) group.SelectedItem = group.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag is Guid id && id == defaultGroup.Id); Emit(); }
            }
            catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested) { }
            catch (Exception error) { status.Text = Friendly(error); }
        };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
        return result;
    }
    private static ComboBoxItem AudienceListChoice(PostAudienceGroup group)
    {
        var label = GroupNameLabel(group.Name, "Audience List", double.NaN);
        var item = new ComboBoxItem { Content = label, Tag = group.Id };
        AutomationProperties.SetName(item, "Audience List: " + group.Name);
        return item;
    }
    private async Task ManagePostAudienceGroups(ProfileView view)
    {
        if (!ProfileCurrent(view)) return;
        var dialog = ValbenixDialog.Create(view.Window, "Audience Lists", 620, 720, "ManagePostAudienceGroups");
        using var dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
        dialog.Closed += (_, _) => dialogCancellation.Cancel();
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
        close.Click += (_, _) => dialog.Close();
        List<PostAudienceGroup> groups = new();
        PostAudienceGroup? selected = null;
        bool loading = true;

        async Task Reload(bool updateEditor)
        {
            var cached = groups.FirstOrDefault(item => item.Id == selected?.Id);
            groups = await view.Client.Get<List<PostAudienceGroup>>("api/post-audiences/groups", dialogCancellation.Token);
            if (cached is not null && cached.MemberVersion != (await view.Client.Get<PostAudienceGroup?>($"api/post-audiences/groups/{cached.Id}", dialogCancellation.Token))?.MemberVersion)
                await view.Client.Get<List<PostAudienceGroup>>("api/post-audiences/groups?refresh=true", dialogCancellation.Token);
            if (!ProfileCurrent(view)) return;
            groupsList.Items.Clear();
            foreach (var group in groups) groupsList.Items.Add(AudienceListChoice(group));
            selected = selected is null ? groups.FirstOrDefault() : groups.FirstOrDefault(item => item.Id == selected.Id);
            groupsList.SelectedItem = groupsList.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag is Guid id && id == selected?.Id);
            if (loading || updateEditor)
            {
                loading = true;
                name.Text = selected?.Name ?? "";
                foreach (var item in members.Items.OfType<ListBoxItem>())
                    item.IsSelected = selected?.MemberIds.Contains((Guid)item.Tag!) == true;
                loading = false;
            }
            save.IsEnabled = selected is not null && name.Text.Trim().Length != 0 && name.Text.Trim().Length <= 80;
            status.Text = groups.Count == 0 ? "Create a private list." : "";
        }
        add.Click += (_,_) => { groupsList.SelectedItem = null; selected = null; name.Clear(); foreach (var item in members.Items.OfType<ListBoxItem>()) item.IsSelected = false; save.IsEnabled = false; status.Text = "Choose a name."; name.Focus(); };
        groupsList.SelectionChanged += async (_, _) =>
        {
            var id = (groupsList.SelectedValue as Guid?) ?? Guid.Empty;
            if (id != Guid.Empty) { selected = groups.FirstOrDefault(item => item.Id == id); await Reload(true); LoadMembers(); }
            void LoadMembers()
            {
                foreach (var item in members.Items.OfType<ListBoxItem>())
                    item.IsSelected = selected?.MemberIds.Contains((Guid)item.Tag!) == true;
            }
        };
        members.SelectionChanged += async (_, e) =>
        {
            if (loading || selected is null) return;
            var changed = e.AddedItems.OfType<ListBoxItem>().Concat(e.RemovedItems.OfType<ListBoxItem>()).FirstOrDefault();
            if (changed?.Tag is not Guid id) return;
            bool add = changed.IsSelected;
            try
            {
                var updated = await view.Client.Put<PostAudienceGroup>($"api/post-audiences/groups/{selected.Id}/members/{id}", add ? "Add" : "Remove", dialogCancellation.Token);
                if (ProfileCurrent(view)) { selected = updated; await Reload(false); }
            }
            catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested) { }
            catch (Exception error) { if (ProfileCurrent(view)) status.Text = Friendly(error); }
        };
        name.TextChanged += (_, _) => save.IsEnabled = selected is not null && name.Text.Trim().Length != 0 && name.Text.Trim().Length <= 80;
        save.Click += async (_,_) =>
        {
            save.IsEnabled = false;
            try
            {
                var created = selected is null ? await view.Client.Post<PostAudienceGroup>("api/post-audiences/groups", new PostAudienceGroupSave(name.Text, new()), dialogCancellation.Token) : await view.Client.Put<PostAudienceGroup>($"api/post-audiences/groups/{selected.Id}", new PostAudienceGroupSave(name.Text, new()), dialogCancellation.Token);
                if (!ProfileCurrent(view)) return;
                groups = groups.Where(item => item.Id != created.Id).Concat(new[] { created }).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList(); selected = created;
                await Reload(true);
            }
            catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested) { }
            catch (Exception error) { if (ProfileCurrent(view)) status.Text = Friendly(error) + " Your changes are still selected."; save.IsEnabled = true; }
        };
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                var page = await view.Client.Get<FriendshipPage>($"api/friendships?state={FriendshipState.Accepted}&limit=100", dialogCancellation.Token);
                if (!ProfileCurrent(view)) return;
                foreach (var friend in page.Items.Select(item => item.Requester.Id == view.Viewer ? item.Addressee : item.Requester).Where(item => item.Id != view.Viewer)) members.Items.Add(new ListBoxItem { Content = friend.DisplayName, Tag = friend.Id });
                await Reload(true);
                loading = false;
            }
            catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested) { }
            catch (Exception error) { if (ProfileCurrent(view)) status.Text = Friendly(error); }
        };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }
    private async Task ComposePersonalPost(Guid? placeId, string placeLabel, Func<Task> refreshed)
    {
        var api = this.api; Guid? viewer = account?.UserId;
        if (api is null || viewer is null) return;
        var dialog = ValbenixDialog.Create(this, "New Post", 620d, 600d, "ComposePersonalPost");
        var outer = new Grid();
        var view = new ProfileView { Window = dialog, Root = outer, Client = api, Viewer = viewer.Value, Target = viewer.Value };
        var panel = new StackPanel { Margin = new Thickness(20d) };
        outer.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(ScreenHelp.Heading("New Post", placeId is not null ? "This is a public post about the selected place. It does not save that place as your personal location." : "Choose an audience for this post. Comments and replies follow its current audience.", 22d));
        if (placeId is not null) panel.Children.Add(AdminText("Place: " + placeLabel, true));
        var text = new TextBox { MaxLength = 5000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 150d, MaxHeight = 280d, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        MessageMarkup.EnableComposer(text); panel.Children.Add(text);
        PersonalPostAudience? audience = null;
        var audienceLabel = AdminText("Choose who can see this post.", false); panel.Children.Add(audienceLabel);
        if (placeId is not null)
        {
            var publicOnly = new CheckBox { Content = new TextBlock { Text = "Public · Anyone who can access public posts in Kine can see this post.", TextWrapping = TextWrapping.Wrap }, IsChecked = false };
            panel.Children.Add(publicOnly);
            publicOnly.Checked += (_,_) => { audience = new() { Mode = "Public" }; audienceLabel.Text = AudienceDescription(audience); };
            publicOnly.Unchecked += (_,_) => { audience = null; audienceLabel.Text = "Choose who can see this post."; };
        }
        else
        {
            var chooseAudience = RoomButton("Choose Audience"); var manageGroups = RoomButton("Manage Audience Lists");
            var buttons = new WrapPanel(); buttons.Children.Add(chooseAudience); buttons.Children.Add(manageGroups); panel.Children.Add(buttons);
            chooseAudience.Click += async (_,_) => { var chosen = await ChoosePostAudience(view, audience); if (ProfileCurrent(view) && chosen is not null) { audience = chosen; audienceLabel.Text = AudienceDescription(chosen); } };
            manageGroups.Click += async (_,_) => await ManagePostAudienceGroups(view);
        }
        var allowComments = new CheckBox { Content = "Allow Comments And Replies", IsChecked = true, Margin = new Thickness(0d, 6d, 0d, 6d) };
        panel.Children.Add(allowComments);
        var status = AdminText("", false);
        var images = CreatePostImageComposer(view, text, panel, status);
        panel.Children.Add(status);
        var close = RoomButton("Cancel");
        var send = RoomButton("Post");
        panel.Children.Add(PostComposeActions(send, close, images));
        close.Click += (_, _) => dialog.Close();
        var attemptId = Guid.NewGuid(); string attemptPayload = ""; bool sending = false;
        send.Click += async (_, _) =>
        {
            if (sending || string.IsNullOrWhiteSpace(text.Text) && images.Drafts.Count == 0) { status.Text = "Write something before posting."; return; }
            if (audience is null) { status.Text = "Choose an audience for this post first."; return; }
            List<Guid> imageIds;
            try { imageIds = PostImageIds(images); } catch (Exception error) { status.Text = Friendly(error); return; }
            string content = text.Text; var currentAudience = audience; bool withComments = allowComments.IsChecked == true;
            Dictionary<Guid,string> captions = PostImageCaptions(images);
            string payload = JsonSerializer.Serialize(new { content, currentAudience, imageIds, withComments, captions });
            if (payload != attemptPayload) { attemptPayload = payload; attemptId = Guid.NewGuid(); }
            sending = true; send.IsEnabled = false; SetPostImageSending(images, true);
            try
            {
                await view.Client.Post<PersonalPost>("api/posts", new PersonalPostCreate(attemptId, content, currentAudience, null, null, imageIds, withComments, captions, placeId), view.Cancellation.Token);
                if (!ProfileCurrent(view)) return;
                if (text.Text == content) text.Clear();
                if (audience == currentAudience) { audience = null; audienceLabel.Text = "Choose who can see this post."; }
                CommitPostImages(images); attemptPayload = "";
                status.Text = "Posted.";
                await refreshed();
            }
            catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested) { }
            catch (Exception error) { if (ProfileCurrent(view)) status.Text = Friendly(error) + " Your draft is still here."; }
            finally
            {
                sending = false;
                SetPostImageSending(images, false);
                send.IsEnabled = true;
            }
        };
        dialog.Content = outer; ValbenixDialog.ShowTask(dialog);
        await Task.CompletedTask;
    }
    private bool PersonalCurrent(PersonalPostView state) => ProfileCurrent(state.Profile) && (!state.Profile.Embedded || myProfileTab.IsSelected);
    private void AttachPersonalPosts(ProfileView view)
    {
        if (view.Posts is not null) { ArrangeProfilePosts(view, view.Posts); if (view.Window.IsActive) view.Posts.Timer.Start(); QueuePersonalPostFill(view.Posts); LoadPersonalPosts(view.Posts); return; }
        var state = new PersonalPostView { Profile = view }; view.Posts = state;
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
                var chosen = await ChoosePostAudience(view, state.Audience);
                if (chosen is not null && PersonalCurrent(state)) { state.Audience = chosen; state.AudienceLabel.Text = AudienceDescription(chosen); }
            };
            manageGroups.Click += async (_,_) => await ManagePostAudienceGroups(view);
            clear.Click += (_,_) => { state.Draft.Clear(); state.Audience = null; state.AudienceLabel.Text = "Choose who can see this post."; LoadPersonalPostDefault(state); };
            send.Click += async (_,_) =>
            {
                if (!PersonalCurrent(state) || string.IsNullOrWhiteSpace(state.Draft.Text) && (state.ImageDraft?.Drafts.Count ?? 0) == 0) { state.Status.Text = "Write something before posting."; return; }
                if (state.Audience is null) { state.Status.Text = "Choose an audience for this post first."; return; }
                List<Guid> imageIds;
                try { imageIds = PostImageIds(state.ImageDraft); } catch (Exception error) { state.Status.Text = Friendly(error); return; }
                string content = state.Draft.Text;
                var audience = state.Audience;
                bool withComments = state.AllowComments.IsChecked == true;
                string payload = JsonSerializer.Serialize(new { Content = content, Audience = audience, ImageIds = imageIds, Comments = withComments, Captions = PostImageCaptions(state.ImageDraft) });
                if (payload != state.DraftAttemptPayload) { state.DraftAttemptPayload = payload; state.DraftAttemptId = Guid.NewGuid(); }
                send.IsEnabled = false;
                SetPostImageSending(state.ImageDraft, true);
                try
                {
                    await view.Client.Post<PersonalPost>("api/posts", new PersonalPostCreate(state.DraftAttemptId, content, audience, null, null, imageIds, withComments, PostImageCaptions(state.ImageDraft)), view.Cancellation.Token);
                    if (!PersonalCurrent(state)) return;
                    if (state.Draft.Text == content) state.Draft.Clear();
                    if (state.Audience == audience) { state.Audience = null; state.AudienceLabel.Text = "Choose who can see this post."; LoadPersonalPostDefault(state); }
                    CommitPostImages(state.ImageDraft); state.DraftAttemptPayload = "";
                    state.Status.Text = "Posted.";
                    await RefreshPersonalPostsAfterChange(state);
                }
                catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested) { }
                catch (Exception error) { if (PersonalCurrent(state)) state.Status.Text = Friendly(error) + " Your draft is still here."; }
                finally
                {
                    SetPostImageSending(state.ImageDraft, false);
                    send.IsEnabled = true;
                }
            };
        }
        state.Root.Children.Add(ScreenHelp.Heading("Recent Posts", "", 22d));
        state.Root.Children.Add(state.Status);
        state.Root.Children.Add(state.Rows);
        state.Root.Children.Add(state.More);
        state.More.Click += async (_, _) => await LoadPersonalPosts(state, true);
        state.Timer.Tick += async (_, _) => { if (view.Window.IsActive) await LoadPersonalPosts(state, false); };
        view.Window.Activated += (_, _) => { if (PersonalCurrent(state)) { state.Timer.Start(); _ = LoadPersonalPosts(state); } };
        view.Window.Deactivated += (_, _) => ClearPersonalPostContent(state);
        if (view.Scroll is { } scroll) scroll.ScrollChanged += (_, e) => { if (e.VerticalChange != 0d) state.AutomaticPages = 0; QueuePersonalPostFill(state); };
        view.Window.Closed += (_, _) => { ClearPersonalPostImages(state); state.Timer.Stop(); state.LoadingCancellation?.Cancel(); state.Rows.Children.Clear(); state.Items.Clear(); state.Threads.Clear(); };
        ArrangeProfilePosts(view, state);
        if (view.Window.IsActive) state.Timer.Start(); QueuePersonalPostFill(state); _ = LoadPersonalPosts(state);
    }
    private PersonalPostView CreatePersonalPostFeedView(Func<PersonalPostView, bool, Task> load)
    {
        if (api is null || account is null) throw new InvalidOperationException("Sign in first.");
        var viewer = new ProfileView { Window = this, Root = new(), Client = api, Viewer = account.UserId, Target = account.UserId };
        var state = new PersonalPostView { Profile = viewer };
        state.LoadOverride = more => load(state, more);
        state.Root.Children.Add(state.Status); state.Root.Children.Add(state.Rows); state.Root.Children.Add(state.More);
        state.More.Click += async (_, _) => await LoadPersonalPosts(state, true);
        return state;
    }
    private static string AudienceDescription(PersonalPostAudience audience) => audience.Mode switch
    {
        "Public" => "Audience: Public",
        "Friends" => "Audience: Friends",
        "FriendsExcept" => "Audience: Friends, Except Selected People",
        "SelectedGroup" => "Audience: Selected Audience List",
        _ => "Choose who can see this post.",
    };
    private void HidePersonalPostDisplay(PersonalPostView state)
    {
        ClearPersonalPostImages(state);
        state.PinnedPost = null; state.Items.Clear(); state.Rows.Children.Clear();
        foreach (var thread in state.Threads.Values) thread.Items.Clear();
        state.Signature = "";
    }
    private void ClearPersonalPostContent(PersonalPostView state)
    {
        ClearPersonalPostImages(state);
        state.Timer.Stop();
        state.Epoch++;
        state.LoadingCancellation?.Cancel(); state.LoadingCancellation = null; state.Loading = false;
        state.PinnedPost = null;
        state.Items.Clear(); state.Rows.Children.Clear();
        foreach (var thread in state.Threads.Values) thread.Items.Clear();
        state.Signature = ""; state.Status.Text = "";
    }
    private async Task RefreshPersonalPostsAfterChange(PersonalPostView state)
    {
        if (!PersonalCurrent(state)) return;
        InvalidatePersonalPostAudiences();
        ClearPersonalPostContent(state);
        if (state.Profile.Window.IsActive) state.Timer.Start();
        await LoadPersonalPosts(state);
    }
}
