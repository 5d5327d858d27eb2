/*
 * Builds the main window's notification list items, saves presence edits, checks whether
 * attachment staging is still current, and drives profile editing and photo actions. Most async
 * entry points first confirm that the signed-in account, the API client, the local store or an
 * epoch or generation counter still match the values captured when the work started, and do
 * nothing if they differ. Presence edits increment a revision and either save at once or restart a
 * shared delay timer. Profile actions return early while the view is busy and increment PhotoEpoch
 * before reloading or clearing the photo.
 */
using System.IO.Packaging;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one clickable notification card and appends it to notificationViews, paired with its
    /// UTC creation time, instead of adding it to the window.
    /// </summary>
    private void AddNotificationView(PersonalPostNotification item, List<(DateTime, FrameworkElement)> notificationViews, Func<bool> current)
    {
        var panel = new StackPanel();
        // Unread notifications get a leading "● " marker. The timestamp line uses the local short
        // date and time pattern "g".
        panel.Children.Add(new TextBlock { Text = (item.Read ? "" : "● ") + item.DisplayName + " " + PostNotificationContext(item), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = item.CreatedAtUtc.ToLocalTime().ToString("g"), Foreground = ThemePalette.Brush("Muted"), Margin = new Thickness(0, 3, 0, 3) });
        panel.Children.Add(new TextBlock { Text = PostNotificationPreview(item), TextWrapping = TextWrapping.Wrap });
        var button = new Button
        {
            Content = panel,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = ThemePalette.Brush("Surface"),
            Foreground = ThemePalette.Brush("Text")
        };
        button.Click += async (_, _) =>
        {
            // The check runs at click time, so a card left over from an older render does nothing.
            if (!current()) return;
            await OpenPostNotification(item);
        };
        notificationViews.Add((item.CreatedAtUtc, button));
    }

    private async void RefreshPostNotificationsIfCurrent(Func<bool> current)
    {
        if (!current()) return;
        await RefreshPostNotifications(true);
    }

    /// <summary>
    /// Keeps an item when the newest page is the last one, or when its Sequence is at least
    /// head.Next. For example, with HasMore true and Next 50, sequence 49 is dropped and 50 is
    /// kept.
    /// </summary>
    private static bool InNotificationWindow((PersonalPostNotification Value, DateTime FirstVerifiedUtc) value, PersonalPostNotificationPage head)
        => !head.HasMore || !(value.Value.Sequence < head.Next);

    private static bool IsNotification(PersonalPostNotification notification, Guid id)
        => notification.Id == id;

    /// <summary>
    /// Requires the same user, the same client and store instances by reference, an unchanged
    /// epoch, and a notification policy that allows the author at the current UTC time.
    /// </summary>
    private bool CanOpenNewestPostNotification(Account owner, object client, LocalStore store, long epoch, PersonalPostNotification newest)
        => account?.UserId == owner.UserId
            && ReferenceEquals(api, client)
            && ReferenceEquals(local, store)
            && epoch == postNotificationsEpoch
            && NotificationPolicy.Allows(store.Data, newest.AuthorId, DateTime.UtcNow);

    /// <summary>
    /// Repeats the identity and epoch checks but not the policy check. The returned task is
    /// discarded, so the open runs fire-and-forget.
    /// </summary>
    private void OpenNewestPostNotification(Account owner, object client, LocalStore store, long epoch, PersonalPostNotification newest)
    {
        if (account?.UserId == owner.UserId
            && ReferenceEquals(api, client)
            && ReferenceEquals(local, store)
            && epoch == postNotificationsEpoch)
        {
            _ = OpenPostNotification(newest);
        }
    }

    private async void SavePresenceNow(object? sender, EventArgs e)
    {
        // Stopping the timer first makes each delay period end in a single save.
        presenceSaveDelay.Stop();
        await SavePresenceChanges();
    }

    private void PresenceChanged(bool delay)
    {
        // Ignores changes made while presence values are being loaded, and changes to presence
        // owned by a different user than the signed-in account.
        if (presenceLoading || presenceOwner != account?.UserId) return;
        presenceEditRevision++;
        // Text edits restart the timer on every keystroke, so the save waits for a pause in
        // typing. Selection and check changes save at once and cancel any pending delayed save.
        presenceSaveDelay.Stop();
        if (delay)
        {
            presenceSaveDelay.Start();
            return;
        }
        _ = SavePresenceChanges();
    }

    private void PresenceSelectionChanged(object sender, SelectionChangedEventArgs e) => PresenceChanged(false);

    private void PresenceChecked(object sender, RoutedEventArgs e) => PresenceChanged(false);

    private void PresenceUnchecked(object sender, RoutedEventArgs e) => PresenceChanged(false);

    private void PresenceTextChanged(object sender, TextChangedEventArgs e) => PresenceChanged(true);

    private void PresenceInputSeen(object sender, PreProcessInputEventArgs e)
    {
        // Counts only keyboard and mouse input that passes through the WPF input manager.
        if (e.StagingItem.Input is KeyboardEventArgs or MouseEventArgs)
            presenceInput++;
    }

    private async void PresenceHeartbeatTick(object? sender, EventArgs e)
    {
        await RefreshPresenceHeartbeat();
    }

    /// <summary>
    /// The same handler instance that was attached must be passed in; otherwise the unsubscribe has
    /// no effect.
    /// </summary>
    private void StopPresenceTracking(DispatcherTimer heartbeat, PreProcessInputEventHandler input)
    {
        heartbeat.Stop();
        presenceSaveDelay.Stop();
        InputManager.Current.PreProcessInput -= input;
    }

    /// <summary>
    /// Staging stays valid only while the store, the user and that owner/friend generation counter
    /// are all unchanged.
    /// </summary>
    private bool AttachmentStagingCurrent(LocalStore store, Account owner, Guid friendId, long generation)
        => ReferenceEquals(local, store)
            && account?.UserId == owner.UserId
            && AttachmentStagingGeneration(owner.UserId, friendId) == generation;

    /// <summary>
    /// Matches drafts by Id, not by reference.
    /// </summary>
    private static bool BatchHoldsAttachment(List<AttachmentDraft> batch, AttachmentDraft staged)
        => batch.Any(draft => draft.Id == staged.Id);

    private async void ReloadProfileThumbnail(ProfileView view, Image image)
    {
        // Does nothing when the view is no longer current or the photo is marked for removal.
        if (!ProfileCurrent(view) || view.RemovePhoto) return;
        view.PhotoEpoch++;
        await LoadProfileThumbnail(view, image, true);
    }

    private async void ShowProfilePhoto(ProfileView view)
    {
        await OpenProfilePhoto(view, false);
    }

    private void FocusProfileInterests(ProfileView view)
    {
        if (view.Busy) return;
        // Switches to edit mode and re-renders first, so the interests control can exist before it
        // is focused.
        if (!view.Editing)
        {
            view.Editing = true;
            RenderUserProfile(view);
        }
        // The focus call is queued on the dispatcher so that it runs after the current work. The
        // null checks cover a render that produced no interests control.
        view.Window.Dispatcher.BeginInvoke(new Action(() =>
        {
            view.InterestsAudience?.BringIntoView();
            view.InterestsAudience?.Focus();
        }));
    }

    private static BitmapImage ProfileDraftBitmap(ProfileView view) => ProfileBitmap(view.PhotoDraft);

    private async void EditProfileInterests(ProfileView view)
    {
        if (view.Busy) return;
        await EditInterests(false);
        // The view may have closed during the await, so the status text is set only if it is still
        // current.
        if (ProfileCurrent(view))
            view.Status.Text = "Interests are saved separately. Reopen your profile to see the latest list.";
    }

    private static void AddProfileLabels(StackPanel details, string heading, IEnumerable<string> labels)
    {
        // The labels are materialized once, so an empty sequence adds neither a heading nor a
        // panel.
        var list = labels.ToList();
        if (list.Count == 0) return;
        details.Children.Add(AdminText(heading, true));
        var wrap = new WrapPanel();
        foreach (var label in list)
            wrap.Children.Add(ProfileInterestLabel(label));
        details.Children.Add(wrap);
    }

    private static bool NotShared(HashSet<string> shared, string label) => !shared.Contains(label);

    private void PromptHiddenProfilePhoto(ProfileView view, StackPanel photoPanel, Button reveal)
    {
        // The reveal button stays disabled while the prompt is shown, so prompts cannot stack.
        // Both answers remove the prompt and re-enable it.
        reveal.IsEnabled = false;
        var prompt = new StackPanel();
        prompt.Children.Add(AdminText("This photo may contain something you chose not to receive. Show it just this once?", false));
        var yes = RoomButton("Yes, Show Once");
        var keep = RoomButton("Keep Hidden");
        prompt.Children.Add(ValbenixDialog.Actions(yes, keep));
        photoPanel.Children.Add(prompt);
        keep.Click += (_, _) =>
        {
            photoPanel.Children.Remove(prompt);
            reveal.IsEnabled = true;
        };
        yes.Click += async (_, _) =>
        {
            // Disabled to stop a second click during the await.
            yes.IsEnabled = false;
            await OpenProfilePhoto(view, true);
            photoPanel.Children.Remove(prompt);
            reveal.IsEnabled = true;
        };
    }

    private static void UpdateHeadlineCount(TextBlock headlineCount, TextBox headline)
    {
        // The 120 limit appears only in the counter text; nothing here enforces it.
        headlineCount.Text = $"{headline.Text.Length}/120 characters";
    }

    private static void UpdateAboutCount(TextBlock counter, TextBox about)
    {
        counter.Text = $"{about.Text.Length}/1000 characters";
    }

    private static void RemoveProfilePhoto(ProfileView view, Image image, Image preview, TextBlock selection)
    {
        if (view.Busy) return;
        ClearProfileDraft(view);
        view.PhotoEpoch++;
        CloseProfileImage(view);
        // The photo is marked for removal only when the saved profile has one. For example, a null
        // Profile or HasPhoto false gives false, and only the draft is cleared, with the text "No
        // photo selected.".
        view.RemovePhoto = view.Profile?.HasPhoto ?? false;
        preview.Source = null;
        preview.Visibility = Visibility.Collapsed;
        image.Source = null;
        view.DisplayedPhotoRevision = null;
        ProfilePhotoState(view, image, view.RemovePhoto ? "Photo will be removed when you save." : "No photo selected.", false);
        selection.Text = view.RemovePhoto ? "Photo will be removed when you save." : "No photo selected.";
    }
}
