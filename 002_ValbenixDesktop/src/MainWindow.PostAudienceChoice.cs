/*
 * Fills the post-audience dialog. It loads the profile's post defaults, friends and audience
 * groups, then populates the exclusion list and group choices, preselects the current audience and
 * enables the choices. If no current audience was given, the stored default is used.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

partial class MainWindow
{
    sealed partial class PostAudienceState
    {
        internal async void Load()
        {
            try
            {
                defaults = await view.Client.Get<ProfilePostDefaults>("api/profile-post-defaults", dialogCancellation.Token);
                if (current is null)
                    current = defaults.Audience;
                people = await view.Client.Get<List<Friend>>("api/friends", dialogCancellation.Token);
                groups = await view.Client.Get<List<PostAudienceGroup>>("api/post-audience-groups", dialogCancellation.Token);
                // The requests can finish after the profile changed or the dialog closed, and then
                // no control is touched.
                if (!main.ProfileCurrent(view) || !dialog.IsVisible)
                    return;
                foreach (var friend in people.OrderBy(friend => friend.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var item = new ListBoxItem { Content = friend.DisplayName, Tag = friend.UserId };
                    except.Items.Add(item);
                    // Friends already excluded start selected, and a null audience or null id list
                    // leaves them unselected.
                    if (current?.ExceptUserIds?.Contains(friend.UserId) ?? false)
                        item.IsSelected = true;
                }
                foreach (var item in groups.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                    group.Items.Add(AudienceListChoice(item));
                group.SelectedValue = current?.GroupId;
                mode.SelectedValue = current?.Mode;
                ready = true;
                status.Text = "";
                RenderChoices();
                mode.Focus();
            }
            catch (Exception ex)
            {
                // Failures, including cancellation when the dialog closes, show a message only
                // while the dialog is open.
                if (dialog.IsVisible)
                    status.Text = Friendly(ex) + " Close and try choosing the audience again.";
            }
        }
    }
}
