/*
 * Backs several modal dialogs of the main window: editing official features, setting a birth date,
 * acknowledging teen safety guidance and choosing a post audience. Each state object holds the
 * controls its handlers touch and the session or view it was opened for. After an awaited server
 * call succeeds, each handler checks that session, or the dialog's visibility, before writing
 * anything back, so a late reply after an account switch or close changes nothing. Buttons are
 * disabled while a request runs and restored in finally blocks. Outcomes reach the opener through
 * fields such as completed, accepted and result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow : Window {
    /// <summary>State shared by the handlers of the official feature editor window.</summary>
    private sealed class OfficialFeatureEditorState {
        public MainWindow main;
        public ApiClient client;
        public Account user;
        /// <summary>
        /// Compared against main.officialFeaturesGeneration in IsCurrent; any change to that
        /// counter after opening silences every handler of this editor.
        /// </summary>
        public int generation;
        public Window window;
        public TextBox title;
        /// <summary>
        /// Set while a save or delete request is in flight, so repeated clicks can't send a second
        /// request.
        /// </summary>
        public bool busy;
        public TextBox description;
        public TextBlock status;
        public Button save;
        public Button remove;
        public Button cancel;
        public Guid id;
        /// <summary>
        /// When null, Save sends revision 0 and Remove returns without doing anything.
        /// </summary>
        public OfficialFeature? feature;
        /// <summary>
        /// The first Remove click only sets this flag. It is never reset, so after a failed delete
        /// the next click deletes straight away.
        /// </summary>
        public bool confirmed;

        /// <summary>The editor only acts while the same session may still manage official features.</summary>
        internal bool IsCurrent() =>
            ReferenceEquals(main.api, client) && main.account?.UserId == user.UserId &&
            generation == main.officialFeaturesGeneration && main.officialFeaturesCanManage;

        internal void Cancel_Click(object sender, RoutedEventArgs e) => window.Close();

        internal void Window_Closed(object sender, EventArgs e) {
            // Clears the reference only if it still points to this window, so closing an older
            // editor can't drop a newer one the main window has since stored.
            if (ReferenceEquals(main.officialFeatureEditor, window)) main.officialFeatureEditor = null;
        }

        internal void Window_ContentRendered(object sender, EventArgs e) => title.Focus();

        internal async void Save_Click(object sender, RoutedEventArgs e) {
            if (!IsCurrent() || busy) return;
            var titleText = title.Text.Trim();
            var descriptionText = description.Text.Trim();
            // Both fields are required after trimming; for example, a title of three spaces trims
            // to empty and blocks the save.
            if (titleText.Length == 0 || descriptionText.Length == 0) {
                status.Text = "Enter a title and description.";
                return;
            }
            busy = true;
            save.IsEnabled = remove.IsEnabled = cancel.IsEnabled = false;
            status.Text = "Saving feature…";
            try {
                // Sends the revision of the loaded feature, or 0 when no feature was loaded.
                await client.Put("api/official-features/" + id, new OfficialFeatureInput(titleText, descriptionText, feature?.Revision ?? 0L));
                // If the session changed during the request, this returns without closing; the
                // finally block still clears busy but leaves the buttons disabled.
                if (!IsCurrent()) return;
                busy = false;
                window.Close();
                // Refreshes the main window's feature list after the editor has closed.
                await main.LoadOfficialFeatures(true, false);
            } catch (Exception ex) {
                // The text boxes are untouched on failure, so the user can retry without retyping.
                if (IsCurrent()) status.Text = Friendly(ex) + " Your text is still here.";
            } finally {
                busy = false;
                // Buttons come back only while the session is still current.
                if (IsCurrent()) save.IsEnabled = remove.IsEnabled = cancel.IsEnabled = true;
            }
        }

        internal async void Remove_Click(object sender, RoutedEventArgs e) {
            if (!IsCurrent() || feature == null || busy) return;
            // The first click turns the button into a confirmation prompt instead of deleting.
            if (!confirmed) {
                confirmed = true;
                remove.Content = "Confirm Delete";
                status.Text = "Delete this official feature and its votes?";
                return;
            }
            busy = true;
            save.IsEnabled = remove.IsEnabled = cancel.IsEnabled = false;
            try {
                // The loaded feature's revision goes in the query string alongside the id.
                await client.Delete("api/official-features/" + id + "?revision=" + feature.Revision);
                if (!IsCurrent()) return;
                busy = false;
                window.Close();
                await main.LoadOfficialFeatures(true, false);
            } catch (Exception ex) {
                if (IsCurrent()) status.Text = Friendly(ex);
            } finally {
                busy = false;
                if (IsCurrent()) save.IsEnabled = remove.IsEnabled = cancel.IsEnabled = true;
            }
        }
    }

    /// <summary>The account, client and cache a dialog was opened for.</summary>
    private sealed class AccountScope {
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;

        /// <summary>
        /// Returns false when the main window has no account, because a null UserId never equals
        /// owner.UserId. The user id, the API client and the local store must all still match.
        /// </summary>
        internal bool IsCurrent() =>
            main.account?.UserId == owner.UserId && ReferenceEquals(main.api, client) && ReferenceEquals(main.local, cache);
    }

    /// <summary>State shared by the handlers of the birth date dialog.</summary>
    private sealed class AgeSetupState {
        public Window dialog;
        public DatePicker date;
        public TextBlock feedback;
        public Button save;
        public bool completed;
        public AccountScope scope;

        internal void Cancel_Click(object sender, RoutedEventArgs e) => dialog.Close();

        internal async void Save_Click(object sender, RoutedEventArgs e) {
            // SelectedDate is null until a date is picked; the pattern also unwraps it into
            // birthDate.
            if (date.SelectedDate is not { } birthDate) {
                feedback.Text = "Choose your birth date.";
                return;
            }
            save.IsEnabled = false;
            try {
                // Only the date part is sent; any time of day on the picked value is dropped.
                var ageStatus = await scope.client.Post<AgeStatus>("api/age/setup", new AgeSetup(DateOnly.FromDateTime(birthDate)));
                if (!scope.IsCurrent()) return;
                // The IsCurrent check above guarantees main.account is not null here. The with
                // expression copies the record, replacing only the two age-related flags.
                scope.main.account = scope.main.account with { AgeSetupRequired = ageStatus.SetupRequired, CanExchangeImages = ageStatus.CanExchangeImages };
                completed = true;
                dialog.Close();
            } catch (Exception ex) {
                feedback.Text = Friendly(ex);
            } finally {
                // Also runs after a successful close and after the early return for a stale scope.
                save.IsEnabled = true;
            }
        }
    }

    /// <summary>State shared by the handlers of the teen safety acknowledgement dialog.</summary>
    private sealed class TeenSafetyState {
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
        public Window dialog;
        public Button accept;
        public CheckBox read;
        public TextBlock feedback;
        public TeenSafetyStatus safety;
        public bool accepted;

        internal bool IsCurrent() =>
            main.account?.UserId == owner.UserId && ReferenceEquals(main.api, client) && ReferenceEquals(main.local, cache);

        internal void Cancel_Click(object sender, RoutedEventArgs e) => dialog.Close();

        /// <summary>
        /// The checkbox gates the accept button, and Accept_Click checks IsChecked again before
        /// doing anything.
        /// </summary>
        internal void Read_Checked(object sender, RoutedEventArgs e) => accept.IsEnabled = true;

        internal void Read_Unchecked(object sender, RoutedEventArgs e) => accept.IsEnabled = false;

        internal async void Accept_Click(object sender, RoutedEventArgs e) {
            if (read.IsChecked != true || !IsCurrent()) return;
            accept.IsEnabled = false;
            read.IsEnabled = false;
            feedback.Text = "Saving your acknowledgement…";
            try {
                // Sends the version of the guidance shown in this dialog.
                var safetyStatus = await client.Post<TeenSafetyStatus>("api/teen-safety/accept", new TeenSafetyAcceptance(safety.Version));
                if (!IsCurrent()) return;
                // A reply that still says Required means the accepted version isn't the one the
                // server wants, so accepted stays false and the dialog stays open.
                if (safetyStatus.Required) {
                    feedback.Text = "The safety guidance changed. Close this window and try again to read the latest version.";
                    return;
                }
                accepted = true;
                dialog.Close();
            } catch (Exception ex) {
                feedback.Text = Friendly(ex);
            } finally {
                read.IsEnabled = true;
                // Accept is re-enabled only if the box is still checked, matching the Read_Checked
                // and Read_Unchecked rule.
                accept.IsEnabled = read.IsChecked == true;
            }
        }
    }

    /// <summary>State shared by the handlers of the post audience dialog.</summary>
    private sealed partial class PostAudienceState {
        /// <summary>
        /// Cancelled by Dialog_Closed, which aborts an in-flight default-audience save.
        /// </summary>
        public CancellationTokenSource dialogCancellation;
        public Window dialog;
        public StackPanel choices;
        public ComboBox mode;
        public Button accept;
        /// <summary>
        /// While false, Accept stays disabled and Accept_Click treats the mode as unselected.
        /// </summary>
        public bool ready;
        public ListBox except;
        public ComboBox group;
        public List<PostAudienceGroup> groups;
        public TextBlock status;
        public CheckBox makeDefault;
        public ProfilePostDefaults? defaults;
        public ProfileView view;
        public MainWindow main;
        /// <summary>
        /// Set only after a successful accept; it stays null when the dialog is cancelled or
        /// closed.
        /// </summary>
        public PersonalPostAudience? result;
        public PersonalPostAudience? current;
        public List<Friend> people;

        internal void Dialog_Closed(object sender, EventArgs e) => dialogCancellation.Cancel();

        internal void Cancel_Click(object sender, RoutedEventArgs e) => dialog.Close();

        /// <summary>
        /// Rebuilds the explanation panel for the chosen mode. The except list and group combo are
        /// reused instances, so their selections survive switching between modes.
        /// </summary>
        internal void RenderChoices() {
            choices.Children.Clear();
            var selected = mode.SelectedValue as string;
            accept.IsEnabled = ready && selected != null;
            if (selected == "Public") {
                choices.Children.Add(AdminText("Anyone who can access public posts in Kine can see this post.", false));
            }
            if (selected == "Friends") {
                choices.Children.Add(AdminText("Your current friends can see this post.", false));
            }
            if (selected == "FriendsExcept") {
                choices.Children.Add(AdminText("Select the friends to exclude. Ctrl-click or Shift-click to select several.", false));
                choices.Children.Add(except);
            }
            if (selected == "SelectedGroup") {
                choices.Children.Add(AdminText("Choose a private audience list. This selects who can see the post; it does not start a chat or notify the list.", false));
                choices.Children.Add(group);
                // With no audience lists there is nothing to choose, so Accept is disabled.
                if (groups.Count == 0) {
                    choices.Children.Add(AdminText("Create an audience list first.", false));
                    accept.IsEnabled = false;
                }
            }
        }

        internal void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e) => RenderChoices();

        internal async void Accept_Click(object sender, RoutedEventArgs e) {
            var selected = ready ? mode.SelectedValue as string : null;
            if (selected == null) {
                status.Text = "Choose an audience first.";
                return;
            }
            // A missing selection yields null rather than a Guid and fails this check.
            if (selected == "SelectedGroup" && group.SelectedValue is not Guid) {
                status.Text = "Choose an audience list.";
                return;
            }
            // Only the active mode's extra data is filled. For example, FriendsExcept with two
            // highlighted friends gives a null group and a list of the two Guids read from the
            // items' Tag values.
            var audience = new PersonalPostAudience(selected,
                selected == "SelectedGroup" ? (Guid?)group.SelectedValue : null,
                selected == "FriendsExcept" ? except.SelectedItems.Cast<ListBoxItem>().Select(item => (Guid)item.Tag).ToList() : null);
            accept.IsEnabled = false;
            mode.IsEnabled = false;
            choices.IsEnabled = false;
            makeDefault.IsEnabled = false;
            try {
                // The default is saved before the choice is returned, so a failed save keeps the
                // dialog open.
                if (makeDefault.IsChecked == true) {
                    if (defaults == null) throw new InvalidOperationException("Your default audience is unavailable. Reopen the audience choices.");
                    status.Text = "Saving your default audience…";
                    // The returned defaults replace the stored ones, so a second save from this
                    // dialog sends the new revision.
                    defaults = await view.Client.Put<ProfilePostDefaults>("api/profile-post-defaults", new ProfilePostDefaultsSave(audience, defaults.Revision), dialogCancellation.Token);
                }
                // Returns without a result if the profile view is no longer current or the dialog
                // was closed during the save.
                if (!main.ProfileCurrent(view) || !dialog.IsVisible) return;
                result = audience;
                dialog.Close();
            } catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested) {
            } catch (Exception ex) {
                if (dialog.IsVisible) status.Text = Friendly(ex) + " Your choices are still here.";
            } finally {
                // Controls are restored only while the dialog is still open.
                if (dialog.IsVisible) {
                    mode.IsEnabled = true;
                    choices.IsEnabled = true;
                    makeDefault.IsEnabled = true;
                    accept.IsEnabled = ready;
                }
            }
        }
    }
}
