/*
 * Builds click and hover handlers for the window's discovery results and a moderation mute dialog.
 * Each handler is a small state object that captures the window, the signed-in account, the API
 * client and sometimes the selected discovery key when it is created. Before acting, and again
 * after each await, handlers compare these captured values with the window's current ones, so a
 * sign-out, client swap or new selection turns a stale click or reply into a no-op. The mute
 * dialog disables its inputs while a request runs and refuses to close until it returns. Person
 * rows run a hover preview whose load and periodic re-check are cancelled on Close and discarded
 * through a generation counter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>The hashtag whose chats were listed, with the session that listed them.</summary>
    private sealed class DiscoveryChatsScope
    {
        public MainWindow window;

        public Account owner;

        public ApiClient client;

        /// <summary>
        /// Selected discovery key at listing time, compared with window.discoverySelectedKey before
        /// a chat is opened.
        /// </summary>
        public string key;
    }

    /// <summary>
    /// Binds one listed chat to its Open button and to the scope it was listed in.
    /// </summary>
    private sealed class DiscoveryChatOpen
    {
        public RoomSummary chat;

        public Button open;

        public DiscoveryChatsScope chats;

        internal async void OpenChatClicked(object? sender, RoutedEventArgs e)
        {
            // A click from a listing made by another user, client or hashtag selection does
            // nothing, and the button stays enabled.
            if (chats.window.account?.UserId != chats.owner.UserId || chats.window.api != chats.client || chats.key != chats.window.discoverySelectedKey)
            {
                return;
            }
            // Disabling the button during the await keeps a double click from starting a second
            // OpenRoom; finally re-enables it whether or not opening failed.
            open.IsEnabled = false;
            try
            {
                await chats.window.OpenRoom(chat, false);
            }
            catch (Exception exception)
            {
                // The error text is shown only while the same user and client are still active.
                if (chats.window.account?.UserId == chats.owner.UserId && chats.window.api == chats.client)
                {
                    chats.window.discoveryChatsStatus.Text = Friendly(exception);
                }
            }
            finally
            {
                open.IsEnabled = true;
            }
        }
    }

    /// <summary>Mutes or unmutes the reported person of the open investigation; a reason is required and recorded.</summary>
    private void ShowUserMuteDialog(AdminUser user, Guid report, bool unmute)
    {
        // Returns silently unless an account and client exist and IsFeatureRequestOwner accepts
        // the account; the captured owner and client later let the state notice a sign-out or
        // client swap.
        if (account is not { } owner || api is not { } client || !IsFeatureRequestOwner(owner)) return;
        MuteDialogState state = new()
        {
            window = this, owner = owner, client = client, target = user, report = report, unmute = unmute,
            dialog = ValbenixDialog.Create(this, unmute ? "Unmute User" : "Mute User", 520, 420, nameof(ShowUserMuteDialog)),
            reason = new TextBox { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            duration = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 180 },
            feedback = AdminText(""),
            confirm = new Button { Content = unmute ? "Unmute User" : "Mute User", IsEnabled = false },
            cancel = new Button { Content = "Cancel", IsCancel = true }
        };
        // Only options with positive minutes are listed, and the first of them is preselected;
        // each item's Tag carries its minutes for ConfirmClicked.
        foreach (MuteDuration option in MuteDuration.Options.Where(option => option.Minutes > 0))
        {
            state.duration.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option.Minutes });
        }
        state.duration.SelectedIndex = 0;
        DockPanel panel = new() { Margin = new Thickness(20) };
        DockPanel actions = ValbenixDialog.Actions(state.confirm, state.cancel);
        // The docked action bar is added before the field stack so the stack, as the last child,
        // fills the space above it.
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        StackPanel field = new();
        field.Children.Add(AdminText($"{user.DisplayName} (@{user.Username})", true));
        // Unmuting hides the duration picker, and ConfirmClicked then sends null minutes.
        if (!unmute)
        {
            field.Children.Add(AdminText("Duration · The mute expires automatically"));
            field.Children.Add(state.duration);
        }
        field.Children.Add(AdminText("Reason · Required"));
        field.Children.Add(state.reason);
        field.Children.Add(state.feedback);
        panel.Children.Add(field);
        state.dialog.Content = panel;
        state.reason.TextChanged += state.ReasonChanged;
        state.confirm.Click += state.ConfirmClicked;
        state.cancel.Click += state.CancelClicked;
        state.dialog.Loaded += state.DialogLoaded;
        state.dialog.Closing += state.DialogClosing;
        state.dialog.Closed += state.DialogClosed;
        // Handlers are wired before ShowDialog because it blocks until the dialog closes.
        state.dialog.ShowDialog();
    }

    /// <summary>
    /// Holds the dialog's controls and flags: busy while a request is in flight, outcomeUnknown
    /// after a timeout, closed once the dialog has closed.
    /// </summary>
    private sealed class MuteDialogState
    {
        public bool closed;

        public MainWindow window;

        public Account owner;

        public ApiClient client;

        public Button confirm;

        public bool busy;

        public bool outcomeUnknown;

        public TextBox reason;

        public Window dialog;

        public Guid report;

        public TextBlock feedback;

        public bool unmute;

        public ComboBox duration;

        public Button cancel;

        public AdminUser target;

        /// <summary>
        /// True only while the dialog is open and the window still has the captured user, the same
        /// session token and the same API client.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!closed)
            {
                Account? account = window.account;
                Guid? userId = account?.UserId;
                Guid ownerUserId = owner.UserId;
                // The HasValue check keeps a window with no account from matching the owner.
                if (userId.GetValueOrDefault() == ownerUserId && userId.HasValue)
                {
                    account = window.account;
                    if (account?.SessionToken == owner.SessionToken)
                    {
                        return window.api == client;
                    }
                }
            }
            return false;
        }

        internal void ReasonChanged(object? sender, TextChangedEventArgs e)
        {
            // Confirm stays disabled while a request runs, after a timed-out request, or while the
            // reason is empty or whitespace.
            confirm.IsEnabled = !busy && !outcomeUnknown && !string.IsNullOrWhiteSpace(reason.Text);
        }

        internal void CancelClicked(object? sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }

        internal void DialogClosing(object? sender, CancelEventArgs e)
        {
            // Blocks every way of closing, including the title bar, until the request finishes.
            if (busy)
            {
                e.Cancel = true;
            }
        }

        internal void DialogClosed(object? sender, EventArgs e)
        {
            // Makes IsCurrent false, so a request still finishing no longer touches the dialog.
            closed = true;
        }

        internal async void ConfirmClicked(object? sender, RoutedEventArgs e)
        {
            if (!IsCurrent() || busy || string.IsNullOrWhiteSpace(reason.Text))
            {
                return;
            }
            // The report captured at open must still be the selected investigation, so the action
            // is never recorded against a different report.
            if (window.selectedModerationReportId != report)
            {
                feedback.Text = "The selected investigation changed. Cancel and open this action again.";
                return;
            }
            // Reads minutes from the selected item's Tag; for example an option with Minutes 60
            // yields 60, which goes into AccountMuteRequest.
            int? minutes = unmute ? null : (duration.SelectedItem as ComboBoxItem)?.Tag as int?;
            if (!unmute && minutes is null)
            {
                feedback.Text = "Choose a mute duration.";
                return;
            }
            // Every input is locked before the request so the reason and duration sent cannot
            // change mid-flight.
            busy = true;
            confirm.IsEnabled = false;
            cancel.IsEnabled = false;
            reason.IsEnabled = false;
            duration.IsEnabled = false;
            feedback.Text = unmute ? "Removing mute…" : "Saving mute…";
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            try
            {
                await client.Post($"api/admin/users/{target.UserId}/{(unmute ? "unmute" : "mute")}", new AccountMuteRequest(minutes, reason.Text.Trim(), report), timeout.Token);
                // If the session changed during the await, the UI is left alone here and finally
                // closes the dialog if it is still open.
                if (!IsCurrent())
                {
                    return;
                }
                // busy is cleared first so DialogClosing does not cancel the close that setting
                // DialogResult starts.
                busy = false;
                dialog.DialogResult = true;
                // The user list is reloaded after the dialog closes, and the status text is set
                // only if the same user and client remain.
                await window.LoadAdminUsers(true);
                if (window.account?.UserId == owner.UserId && window.api == client)
                {
                    window.adminAudit.Children.Clear();
                    window.adminStatus.Text = unmute ? "User unmuted. The reason and action are recorded." : "User muted. The mute expires automatically; the reason and action are recorded.";
                }
            }
            catch (OperationCanceledException)
            {
                // The host may already have applied the action, so outcomeUnknown keeps Confirm
                // disabled for the rest of this dialog to avoid a second submission.
                outcomeUnknown = true;
                if (IsCurrent())
                {
                    feedback.Text = "The host took too long to confirm. Your reason is kept. Close this dialog and reload Users before trying again; the action may already have completed.";
                }
            }
            catch (Exception exception)
            {
                // Other failures leave Confirm usable after finally, so the kept reason can be
                // resubmitted.
                if (IsCurrent())
                {
                    feedback.Text = "Could not confirm the action. Your reason is kept. " + Friendly(exception);
                }
            }
            finally
            {
                busy = false;
                // Re-enables the inputs if still current; if the session changed while the dialog
                // is open, it closes the dialog with a false result instead.
                if (IsCurrent())
                {
                    cancel.IsEnabled = true;
                    reason.IsEnabled = true;
                    duration.IsEnabled = true;
                    confirm.IsEnabled = !outcomeUnknown && !string.IsNullOrWhiteSpace(reason.Text);
                }
                else if (!closed)
                {
                    dialog.DialogResult = false;
                }
            }
        }

        internal void DialogLoaded(object? sender, RoutedEventArgs e)
        {
            reason.Focus();
        }
    }

    /// <summary>
    /// Matches a label when InterestLabels.Key of that label equals the stored key.
    /// </summary>
    private sealed class InterestKeyMatch
    {
        public string key;

        internal bool Matches(string label)
        {
            return InterestLabels.Key(label) == key;
        }
    }

    private sealed class MutualInterestLink
    {
        public string label;

        public MainWindow window;

        public string key;

        internal string CountLabel(int count)
        {
            // For example label "chess" with count 1 gives "#chess · 1 Other User"; counts 0 or 2
            // use "Other Users".
            return "#" + label + " · " + count + " " + ((count != 1) ? "Other Users" : "Other User");
        }

        internal async void OpenTagClicked(object? sender, RoutedEventArgs e)
        {
            // The mutual-interests window, if open, is closed before the tag opens in discovery.
            window.mutualInterestsWindow?.Close();
            await window.OpenDiscoveryTag(key, label);
        }
    }

    private sealed partial class DiscoveryPersonRow
    {
        /// <summary>
        /// Set during a tick's fetch so overlapping timer ticks do not start a second check.
        /// </summary>
        public bool watching;

        public ToolTip tooltip;

        public UserProfile? watchedProfile;

        public CancellationTokenSource? loading;

        /// <summary>
        /// Incremented by Close; async work remembers the value it started with and acts only if it
        /// is unchanged.
        /// </summary>
        public int previewGeneration;

        public CancellationTokenSource? checking;

        public ApiClient client;

        public DiscoveredPerson person;

        public MainWindow window;

        public Guid viewer;

        public string key;

        public Button name;

        public DispatcherTimer profileWatch;

        public StackPanel preview;

        public StackPanel row;

        public RoutedEventHandler routedHandler;

        /// <summary>
        /// While the tooltip shows a loaded profile, re-fetches it and closes the preview if the
        /// row is stale, the fetch fails, or the profile is no longer the same user.
        /// </summary>
        internal async void ProfileWatchTick(object? sender, EventArgs e)
        {
            // Skips while a check runs, the tooltip is closed, nothing is watched, or a preview
            // load is still pending.
            if (watching || !tooltip.IsOpen || watchedProfile == null || loading != null)
            {
                return;
            }
            if (!IsCurrent())
            {
                Close();
                return;
            }
            watching = true;
            // Remembering the generation means a check that finishes after Close cannot close a
            // newer preview.
            int generation = previewGeneration;
            UserProfile prior = watchedProfile;
            using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(3.0));
            checking = cancellation;
            try
            {
                UserProfile userProfile = await client.Get<UserProfile>($"api/profiles/{person.UserId}", cancellation.Token);
                if (generation == previewGeneration)
                {
                    if (!IsCurrent() || !SameUser(prior, userProfile))
                    {
                        Close();
                    }
                }
            }
            catch
            {
                if (generation == previewGeneration)
                {
                    Close();
                }
            }
            finally
            {
                // Clears checking only if it still points to this check's source, since a later
                // check may have replaced it.
                if (checking == cancellation)
                {
                    checking = null;
                }
                watching = false;
            }
        }

        /// <summary>
        /// Current only with the same client, viewer and selected key, and while the name button is
        /// still loaded.
        /// </summary>
        internal bool IsCurrent()
        {
            if (window.api == client)
            {
                Account? account = window.account;
                if (account != null && account.UserId == viewer && window.discoverySelectedKey == key)
                {
                    return name.IsLoaded;
                }
            }
            return false;
        }

        internal void Close()
        {
            // The generation is bumped first so in-flight loads and checks discard their results;
            // loading is nulled before cancelling so IsLoadCurrent already fails for that source.
            previewGeneration++;
            profileWatch.Stop();
            watchedProfile = null;
            checking?.Cancel();
            CancellationTokenSource? cancellationTokenSource = loading;
            loading = null;
            cancellationTokenSource?.Cancel();
            // Image sources are cleared before the preview children are removed.
            foreach (Image item in preview.Children.OfType<Image>())
            {
                item.Source = null;
            }
            preview.Children.Clear();
            tooltip.IsOpen = false;
        }

        internal void NameLoaded(object? sender, RoutedEventArgs e)
        {
            // Registers this row's Close with the window; Remove later finds it because delegates
            // for the same method and instance compare equal.
            window.discoveryProfilePreviewClosers.Add(Close);
        }

        internal void NameUnloaded(object? sender, RoutedEventArgs e)
        {
            Close();
            window.discoveryProfilePreviewClosers.Remove(Close);
        }

        internal void PreviewDismissed(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes the preview, then opens the profile with an "interest" origin carrying this key,
        /// only if the row is still current.
        /// </summary>
        internal void NameClicked(object? sender, RoutedEventArgs e)
        {
            Close();
            if (IsCurrent())
            {
                MainWindow mainWindow = window;
                Guid userId = person.UserId;
                string? source = "interest";
                string? interest = key;
                mainWindow.OpenUserProfile(userId, new FriendRequestOrigin(source, null, null, interest), false, null);
            }
        }

        /// <summary>
        /// A load result is applied only if the row is current, this source is still the active
        /// load and not cancelled, and the tooltip is open.
        /// </summary>
        internal bool IsLoadCurrent(CancellationTokenSource cancellation)
        {
            if (IsCurrent() && loading == cancellation && !cancellation.IsCancellationRequested)
            {
                return tooltip.IsOpen;
            }
            return false;
        }

        internal void AddPreviewSection(string title, IEnumerable<string> values)
        {
            // At most six values are shown and an empty sequence adds nothing; for example "art"
            // and "chess" become "#art · #chess".
            string[] array = values.Take(6).ToArray();
            if (array.Length != 0)
            {
                preview.Children.Add(new TextBlock
                {
                    Text = title,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
                });
                preview.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", array.Select((string label) => "#" + label)),
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        /// <summary>
        /// Same steps as NameClicked, for the open-profile button inside the preview.
        /// </summary>
        internal void OpenProfileClicked(object? sender, RoutedEventArgs e)
        {
            Close();
            if (IsCurrent())
            {
                MainWindow mainWindow = window;
                Guid userId = person.UserId;
                string? source = "interest";
                string? interest = key;
                mainWindow.OpenUserProfile(userId, new FriendRequestOrigin(source, null, null, interest), false, null);
            }
        }
    }
}
