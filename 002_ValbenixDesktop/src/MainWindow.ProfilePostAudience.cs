/*
 * Runs the dialog for creating and editing named post-audience lists. On load it fetches friends
 * and lists, then fills the member box and list picker. Picking a list copies its name and members
 * into the editor. Save posts a new list or puts an edit, merges the returned copy into the local
 * list and reselects it. Closing the dialog cancels the shared token used by every request.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    sealed class PostAudienceManager
    {
        public CancellationTokenSource dialogCancellation = null!;
        public Window dialog = null!;
        public PostAudienceGroup? selected;
        public TextBox name = null!;
        public ListBox members = null!;
        public TextBlock status = null!;
        /// <summary>
        /// True while ReplaceGroups rebuilds the picker, so the selection events it raises do not
        /// call Select midway.
        /// </summary>
        public bool loading;
        public ComboBox groupsList = null!;
        public List<PostAudienceGroup> groups = [];
        public MainWindow window = null!;
        public ProfileView view = null!;
        public Button save = null!;

        public void Dialog_Closed(object? sender, EventArgs e) => dialogCancellation.Cancel();

        public void Close_Click(object sender, RoutedEventArgs e) => dialog.Close();

        public void Select(PostAudienceGroup? item)
        {
            selected = item;
            name.Text = item?.Name ?? "";
            members.SelectedItems.Clear();
            foreach (ListBoxItem member in members.Items)
                member.IsSelected = item?.MemberIds.Contains((Guid)member.Tag!) ?? false;
            status.Text = item is null ? "Name your new list and choose its members." : "Changes apply to existing posts using this list.";
        }

        public void ReplaceGroups(Guid? focus)
        {
            // Select runs once at the end with the focus id. For example, null selects no list and
            // opens a blank new-list form.
            loading = true;
            groupsList.Items.Clear();
            foreach (var item in groups.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                groupsList.Items.Add(AudienceListChoice(item));
            groupsList.SelectedValue = focus;
            loading = false;
            Select(groups.FirstOrDefault(item => item.Id == focus));
        }

        public void GroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loading)
                Select(groups.FirstOrDefault(item => item.Id == groupsList.SelectedValue as Guid?));
        }

        public void New_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the picker and calling Select(null) make selected null, so Save will post a
            // new list.
            groupsList.SelectedIndex = -1;
            Select(null);
            name.Focus();
        }

        public async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!window.ProfileCurrent(view) || string.IsNullOrWhiteSpace(name.Text))
            {
                status.Text = "Enter a list name.";
                return;
            }
            save.IsEnabled = false;
            // Captured before awaiting, so a selection change during the request does not change
            // which list is updated.
            var editing = selected;
            try
            {
                var body = new PostAudienceGroupSave(name.Text.Trim(),
                    members.SelectedItems.Cast<ListBoxItem>().Select(item => (Guid)item.Tag!).ToList(), editing?.Revision ?? 0);
                PostAudienceGroup saved;
                if (editing is null)
                    saved = await view.Client.Post<PostAudienceGroup>("api/post-audience-groups", body, dialogCancellation.Token);
                else
                    saved = await view.Client.Put<PostAudienceGroup>($"api/post-audience-groups/{editing.Id}", body, dialogCancellation.Token);
                // Invalidated before the visibility check, so cached audiences refresh even if the
                // dialog already closed.
                window.InvalidatePersonalPostAudiences();
                if (!window.ProfileCurrent(view) || !dialog.IsVisible)
                    return;
                // Replaces the older copy with the returned one, so the next edit carries its new
                // revision.
                groups.RemoveAll(group => group.Id == saved.Id);
                groups.Add(saved);
                ReplaceGroups(saved.Id);
                status.Text = "List saved. Posts using this list now follow its updated membership.";
            }
            catch (Exception ex)
            {
                if (dialog.IsVisible)
                    status.Text = Friendly(ex) + " Your list choices are still here.";
            }
            finally
            {
                // Re-enabled on every path, including failure, so the user can retry.
                save.IsEnabled = true;
            }
        }

        public async void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var friends = await view.Client.Get<List<Friend>>("api/friends", dialogCancellation.Token);
                groups = await view.Client.Get<List<PostAudienceGroup>>("api/post-audience-groups", dialogCancellation.Token);
                if (!window.ProfileCurrent(view) || !dialog.IsVisible)
                    return;
                // Friends are sorted by name ignoring case, and each Tag carries the id that
                // Select and Save read.
                foreach (var friend in friends.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                    members.Items.Add(new ListBoxItem { Content = friend.DisplayName, Tag = friend.UserId });
                ReplaceGroups(null);
                // Save is enabled only after both loads succeed and the form is filled.
                save.IsEnabled = true;
            }
            catch (Exception ex)
            {
                if (dialog.IsVisible)
                    status.Text = Friendly(ex) + " Close and reopen to try again.";
            }
        }
    }
}
