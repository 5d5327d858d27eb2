/*
 * Handles the desktop client's notification settings and the menus and panels that change them.
 * Most settings live in `local.Data`, and every change is written through `SaveNotificationChange`
 * (or `local.SaveAsync` directly). The settings are app-wide on/off and mute, per-friend mutes,
 * pin and unread marks, sound choice and quiet hours. The per-conversation notification mode is
 * read and written on the server through `ApiClient`. Loading flags (`loadingNotifications`,
 * `loadingNotificationSound`, `quietHoursLoading`, and a local `loading` per panel) make change
 * handlers ignore events raised while controls are filled from stored values.
 * `AutomaticNotificationsAllowed` and `NotificationPolicy` decide whether incoming messages may
 * play a sound or raise a desktop notification.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Fills the sound and quiet-hours controls first; each has its own loading guard. The
    /// `finally` clears `loadingNotifications` even if filling throws, so
    /// `EnableNotifications_Click` does not stay disabled.
    /// </summary>
    private void LoadNotificationPreferences()
    {
        InitializePostNotifications();
        LoadNotificationSoundPreferences();
        LoadQuietHoursPreferences();
        loadingNotifications = true;
        try
        {
            EnableNotifications.IsChecked = local.Data.NotificationsEnabled;
            AppMuteDuration.ItemsSource = MuteDuration.Options;
            // Preselects the second mute duration as the default for the app-wide mute picker.
            AppMuteDuration.SelectedIndex = 1;
            RefreshMuteLabels();
        }
        finally
        {
            loadingNotifications = false;
        }
    }

    /// <summary>
    /// Returns "Not muted" for null or any time already past. Year 9999 is treated as "until turned
    /// back on". Any other time is converted from UTC to local and shown in the general short
    /// format.
    /// </summary>
    private static string UntilLabel(DateTime? until) =>
        until == null || until <= DateTime.UtcNow
            ? "Not muted"
            : until.Value.Year == 9999 ? "Muted until you turn notifications back on" : $"Muted until {until.Value.ToLocalTime():g}";

    private void RefreshMuteLabels()
    {
        if (local == null)
        {
            return;
        }

        AppMuteStatus.Text = UntilLabel(local.Data.NotificationsMutedUntil);
    }

    /// <summary>
    /// Failures are turned into a status message instead of being thrown, so the `async void`
    /// handlers that await this cannot crash the dispatcher. The in-memory change in `local.Data`
    /// stays even when saving fails.
    /// </summary>
    private async Task SaveNotificationChange()
    {
        if (local == null)
        {
            return;
        }

        try
        {
            await local.SaveAsync();
        }
        catch (Exception ex)
        {
            Status("Could not save notification preferences: " + ex.Message);
        }
    }

    private async void EnableNotifications_Click(object sender, RoutedEventArgs e)
    {
        if (loadingNotifications || local == null)
        {
            return;
        }

        // `== true` maps an unchecked or indeterminate box to false.
        local.Data.NotificationsEnabled = EnableNotifications.IsChecked == true;
        await SaveNotificationChange();
    }

    private async void MuteApp_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the picker's selection is a `MuteDuration`.
        if (local == null || AppMuteDuration.SelectedItem is not MuteDuration duration)
        {
            return;
        }

        // The end time is computed from the current UTC time, which matches `UntilLabel` and the
        // UTC comparisons elsewhere.
        local.Data.NotificationsMutedUntil = duration.Until(DateTime.UtcNow);
        // Muting also stops a celebration sound that is already playing. The label is refreshed
        // before saving, so it updates even if the save fails.
        CatchCelebrationSound.Stop();
        RefreshMuteLabels();
        await SaveNotificationChange();
    }

    private async void UnmuteApp_Click(object sender, RoutedEventArgs e)
    {
        if (local == null)
        {
            return;
        }

        // Clearing to null is what `UntilLabel` and `AutomaticNotificationsAllowed` read as not
        // muted.
        local.Data.NotificationsMutedUntil = null;
        RefreshMuteLabels();
        await SaveNotificationChange();
    }

    /// <summary>
    /// A new menu is built every time one opens (from `FriendContextMenuOpening` or
    /// `FriendActions_Click`), so pin, unread and mute labels reflect the state at open time. The
    /// first item is disabled and serves only as a status header.
    /// </summary>
    private ContextMenu BuildFriendMenu(Friend friend)
    {
        var menu = new ContextMenu { DataContext = friend };
        menu.Opened += static (_, _) => UserProfileCard.HideWarmFlyout();
        menu.Closed += static (_, _) => UserProfileCard.ReleaseDataContextAfterMenu();
        // One `FriendMenu` instance holds the friend, this window and the API client for the
        // handlers attached below.
        var handlers = new FriendMenu { owner = this, friend = friend, notificationClient = api! };
        menu.Opened += handlers.Menu_Opened;
        menu.Closed += handlers.Menu_Closed;
        // Null when no store exists or the friend has no mute entry; `UntilLabel` shows both as
        // "Not muted".
        DateTime? mutedUntil = local != null && local.Data.FriendMutedUntil.TryGetValue(friend.UserId, out var u) ? u : null;
        menu.Items.Add(new MenuItem { Header = $"{friend.DisplayName} — {UntilLabel(mutedUntil)}", IsEnabled = false });
        menu.Items.Add(ConversationPinAction(friend));
        AddConversationOrganizationActions(menu, friend);
        menu.Items.Add(UserBlockMenuItem(friend.UserId, friend.DisplayName));
        var openInWindow = new MenuItem { Header = "Open In New Window" };
        openInWindow.Click += handlers.OpenChat_Click;
        menu.Items.Add(openInWindow);

        var contentPreferences = new MenuItem { Header = "Content Preferences" };
        contentPreferences.Click += handlers.ContentPreferences_Click;
        menu.Items.Add(contentPreferences);

        var muteMenu = new MenuItem { Header = "Mute Notifications" };
        foreach (var d in MuteDuration.Options)
        {
            var item = new MenuItem { Header = d.Label };
            // Each iteration's `d` is a fresh variable, so every item mutes for its own duration.
            // A new mute overwrites the friend's previous entry.
            item.Click += async (_, _) =>
            {
                if (local == null)
                {
                    return;
                }

                local.Data.FriendMutedUntil[friend.UserId] = d.Until(DateTime.UtcNow);
                try
                {
                    await local.SaveAsync();
                }
                catch (Exception ex)
                {
                    Status("Could not save notification preferences: " + ex.Message);
                    // Returning here skips the success message, but the mute already written to
                    // `local.Data` remains in memory.
                    return;
                }
                Status($"{friend.DisplayName} notifications muted for {d.Label.ToLowerInvariant()}.");
            };
            muteMenu.Items.Add(item);
        }
        menu.Items.Add(muteMenu);
        // The Notification Options submenu is only added when an API client exists at build time.
        var notificationClient = api;
        if (notificationClient != null)
        {
            // The captured user id lets the `current` callback return false after the signed-in
            // account changes, so late server replies are dropped.
            var owner = account?.UserId;
            var notificationOptions = new MenuItem { Header = "Notification Options" };
            // `StaysOpenOnClick` keeps the menu open while the radio buttons inside are used.
            notificationOptions.Items.Add(new MenuItem
            {
                StaysOpenOnClick = true,
                Header = BuildConversationNotificationPreferences(
                    "direct",
                    friend.UserId,
                    notificationClient,
                    () => Equals(account?.UserId, owner),
                    Status)
            });
            menu.Items.Add(notificationOptions);
        }

        // A lifted comparison with a null `mutedUntil` yields false, so friends without an active
        // mute get a disabled Unmute item.
        var unmute = new MenuItem { Header = "Unmute Notifications", IsEnabled = mutedUntil > DateTime.UtcNow };
        unmute.Click += handlers.Unmute_Click;
        menu.Items.Add(unmute);
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "Remove Friend" };
        remove.Click += async (_, _) => await RemoveFriend(friend);
        menu.Items.Add(remove);
        return menu;
    }

    /// <summary>
    /// Guid "N" format is 32 hex digits without hyphens. `NotifyMessage` builds the same string as
    /// its notification tag.
    /// </summary>
    private static string FriendConversationKey(Friend friend) => "friend:" + friend.UserId.ToString("N");

    // Pinned conversations stay at the top of the list on this PC.
    private MenuItem ConversationPinAction(Friend friend)
    {
        var key = FriendConversationKey(friend);
        // The pinned state is captured when the menu is built; this is accurate because the menu
        // is rebuilt on each open.
        var pinned = ConversationPinned(key);
        var item = new MenuItem { Header = pinned ? "Unpin Conversation" : "Pin Conversation" };
        item.Click += async (_, _) =>
        {
            if (local == null)
            {
                return;
            }
            // Unpinning also records the key in `UnpinnedDefaultConversations`, and pinning
            // removes it from there. After a click the key is in exactly one of the two
            // collections.
            if (pinned)
            {
                local.Data.PinnedConversations.Remove(key);
                local.Data.UnpinnedDefaultConversations.Add(key);
            }
            else
            {
                local.Data.PinnedConversations.Add(key);
                local.Data.UnpinnedDefaultConversations.Remove(key);
            }
            // The list is refreshed before the save is awaited, so the new order shows at once
            // even if saving is slow or fails.
            RefreshFriends(true);
            await SaveNotificationChange();
        };
        return item;
    }

    // A conversation can be marked unread again, as a reminder on this PC.
    private void AddConversationOrganizationActions(ContextMenu menu, Friend friend)
    {
        var key = FriendConversationKey(friend);
        // Toggles membership of the key in `ManuallyUnreadConversations`, using the state captured
        // when the menu was built.
        var markedUnread = ConversationMarkedUnread(key);
        var item = new MenuItem { Header = markedUnread ? "Mark As Read" : "Mark As Unread" };
        item.Click += async (_, _) =>
        {
            if (local == null)
            {
                return;
            }
            if (markedUnread) local.Data.ManuallyUnreadConversations.Remove(key);
            else local.Data.ManuallyUnreadConversations.Add(key);
            RefreshFriends(true);
            await SaveNotificationChange();
        };
        menu.Items.Add(item);
    }

    // Which messages of one conversation notify: all, only mentions and replies, or none. Saved on the host.
    private FrameworkElement BuildConversationNotificationPreferences(string kind, Guid id, ApiClient client, Func<bool> current, Action<string> status)
    {
        // The radio buttons start disabled and are enabled only after the saved mode arrives from
        // the server. A failed first load therefore leaves them unusable rather than showing a
        // guessed value.
        var panel = new StackPanel { Margin = new Thickness(4) };
        // The same path serves the `Get` when the panel loads and the `Put` when a button is
        // checked.
        var path = $"api/conversations/{kind}/{id}/notifications";
        var choices = new Dictionary<string, RadioButton>();
        // Shared by both handlers below. While true, a `Checked` event comes from filling in the
        // server value and must not be sent back as a change.
        var loading = true;
        foreach (var (mode, label) in new[] { ("All", "All Messages"), ("RepliesAndMentions", "Only Mentions And Replies"), ("Muted", "No Notifications") })
        {
            // The group name includes kind and id, so panels for different conversations never
            // share one radio group.
            var button = new RadioButton { Content = label, GroupName = "notifications-" + kind + id, IsEnabled = false, Margin = new Thickness(0, 2, 0, 2) };
            button.Checked += async (_, _) =>
            {
                if (loading || !current())
                {
                    return;
                }
                // All choices are disabled while the `Put` runs, which prevents a second request
                // from overlapping. The `finally` re-enables them whether the save succeeded or
                // failed.
                foreach (var choice in choices.Values) choice.IsEnabled = false;
                try
                {
                    await client.Put<ConversationNotificationChoice>(path, new ConversationNotificationChoice(mode), CancellationToken.None);
                    // Status messages are only shown if the same account is still signed in.
                    if (current()) status("Notification choice saved.");
                }
                catch (Exception ex)
                {
                    if (current()) status("Could not save the notification choice. " + Friendly(ex));
                }
                finally
                {
                    foreach (var choice in choices.Values) choice.IsEnabled = true;
                }
            };
            choices[mode] = button;
            panel.Children.Add(button);
        }
        // WPF can raise `Loaded` more than once, for example each time the submenu is reopened, so
        // the saved mode is fetched again each time.
        panel.Loaded += async (_, _) =>
        {
            try
            {
                var saved = await client.Get<ConversationNotificationChoice>(path);
                // Returns without touching the buttons if the account changed during the request;
                // the `finally` still clears `loading`.
                if (!current())
                {
                    return;
                }
                // Set again because an earlier load's `finally` may have cleared it, and checking
                // a button here must not trigger a `Put`.
                loading = true;
                // A mode the server returns that is not one of the three keys leaves every button
                // unchecked.
                if (choices.TryGetValue(saved.Mode, out var chosen)) chosen.IsChecked = true;
                foreach (var choice in choices.Values) choice.IsEnabled = true;
            }
            catch (Exception ex)
            {
                if (current()) status("Notification choices could not be loaded. " + Friendly(ex));
            }
            finally
            {
                loading = false;
            }
        };
        return panel;
    }

    /// <summary>
    /// Builds a fresh menu for either a friend row or a room row and opens it directly. `e.Handled`
    /// stops WPF from opening a menu itself, and for any other row it suppresses a menu entirely.
    /// </summary>
    private void FriendContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement row && row.DataContext is Friend friend)
        {
            row.ContextMenu = BuildFriendMenu(friend);
        }
        else if (sender is FrameworkElement roomRow && roomRow.DataContext is RoomConversationTile room)
        {
            roomRow.ContextMenu = RoomConversationMenu(room);
        }
        else
        {
            e.Handled = true;
            return;
        }
        // The cast cannot fail because both branches above already matched a `FrameworkElement`.
        var menu = ((FrameworkElement)sender).ContextMenu!;
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Same menus as the right-click path, but anchored below the clicked button; any other data
    /// context does nothing.
    /// </summary>
    private void FriendActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button)
        {
            return;
        }

        var menu = button.DataContext is Friend friend
            ? BuildFriendMenu(friend)
            : button.DataContext is RoomConversationTile room
                ? RoomConversationMenu(room)
                : null;
        if (menu is null)
        {
            return;
        }

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        button.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }
}

public partial class MainWindow
{
    private async Task RemoveFriend(Friend friend)
    {
        // Runs under `Run` with the name "RemoveFriend". Declining the confirmation returns before
        // any request is sent.
        await Run(async () =>
        {
            if (ValbenixDialog.Confirm(this, $"Remove {friend.DisplayName} from your friends? Your saved message history will be kept.", "Remove Friend", MessageBoxButton.YesNo, MessageBoxImage.Question, "remove-friend") != MessageBoxResult.Yes)
            {
                return;
            }
            await api.Post($"api/friends/{friend.UserId}/remove", new { });
            // The friends list is refreshed by polling after the removal request, before the
            // status message is shown.
            await Poll(false);
            Status("Friend removed. Your saved message history has been preserved.");
        }, "RemoveFriend");
    }
}

public partial class MainWindow
{
    /// <summary>
    /// True only while both the overlay and the main app view are shown.
    /// </summary>
    private bool NotificationPanelVisible =>
        notificationPanel.Visibility == Visibility.Visible &&
        AppView.Visibility == Visibility.Visible;

    /// <summary>
    /// Builds the bell button (glyph, title and count badge) and inserts it just before the logout
    /// button, then builds the overlay panel with a Close button docked on top. Theme colours are
    /// attached with `SetResourceReference`, so they follow theme changes. The bell's visibility is
    /// bound to `AppView`.
    /// </summary>
    private void InitializeNotificationPanel(FrameworkElement content)
    {
        var iconAndTitle = new StackPanel { Orientation = Orientation.Horizontal };
        iconAndTitle.Children.Add(new TextBlock
        {
            Text = "\uE7F4", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0)
        });
        iconAndTitle.Children.Add(new TextBlock { Text = "Notifications", VerticalAlignment = VerticalAlignment.Center });
        notificationCountBadge.SetResourceReference(Border.BackgroundProperty, "Valbenix.Theme.Accent");
        notificationCountText.SetResourceReference(TextBlock.ForegroundProperty, "Valbenix.Theme.OnAccent");
        notificationCountText.HorizontalAlignment = HorizontalAlignment.Center;
        notificationCountBadge.Child = notificationCountText;
        iconAndTitle.Children.Add(notificationCountBadge);
        notificationBell.Content = iconAndTitle;
        notificationBell.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = AppView });
        if (LogoutButton.Parent is Panel logoutParent)
        {
            logoutParent.Children.Insert(logoutParent.Children.IndexOf(LogoutButton), notificationBell);
        }

        var shell = new DockPanel();
        var close = new Button
        {
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10, 8, 10, 0)
        };
        System.Windows.Automation.AutomationProperties.SetName(close, "Close notifications");
        close.Click += (_, _) => CloseNotificationPanel(true);
        DockPanel.SetDock(close, Dock.Top);
        shell.Children.Add(close);
        shell.Children.Add(content);
        notificationPanel.Child = shell;
        notificationPanel.SetResourceReference(Border.BackgroundProperty, "Valbenix.Theme.Surface");
        notificationPanel.SetResourceReference(Border.BorderBrushProperty, "Valbenix.Theme.Border");
        System.Windows.Automation.AutomationProperties.SetName(notificationPanel, "Notifications");
        // Spans four grid rows with a high Z-index, so it lies over the main shell instead of
        // taking layout space.
        Grid.SetRowSpan(notificationPanel, 4);
        Panel.SetZIndex(notificationPanel, 100);
        MainShell.Children.Add(notificationPanel);
        // `Cycle` keeps Tab inside the panel while it is open.
        KeyboardNavigation.SetTabNavigation(notificationPanel, KeyboardNavigationMode.Cycle);

        // The bell toggles the panel, and opening requires a signed-in account. Before showing, it
        // saves the focused element, resets paging to one page and sizes the panel. Focus moves to
        // Close before the refresh is awaited, so keyboard focus is inside the panel while it
        // loads.
        notificationBell.Click += async (_, _) =>
        {
            if (NotificationPanelVisible)
            {
                CloseNotificationPanel(true);
            }
            else if (account != null)
            {
                notificationPreviousFocus = Keyboard.FocusedElement;
                SuspendPostNotificationRows();
                postNotificationPages = 1;
                FitNotificationPanel();
                notificationPanel.Visibility = Visibility.Visible;
                postNotificationStatus.Text = "Loading notifications…";
                close.Focus();
                await RefreshPostNotifications(false);
            }
        };
        notificationPanel.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseNotificationPanel(true);
            }
        };
        // `PreviewMouseDown` tunnels, so this sees the press before any child handles it. A press
        // outside both the panel and the bell closes the panel without restoring focus, leaving
        // focus where the user clicked. The bell is excluded so its own handler toggles the panel
        // instead of it closing and reopening.
        MainShell.PreviewMouseDown += (_, e) =>
        {
            if (!NotificationPanelVisible || e.OriginalSource is not DependencyObject target)
            {
                return;
            }
            if (!IsNotificationDescendant(target, notificationPanel) &&
                !IsNotificationDescendant(target, notificationBell))
            {
                CloseNotificationPanel(false);
            }
        };
        // Leaving the main view, for example on sign-out, closes the panel.
        AppView.IsVisibleChanged += (_, _) =>
        {
            if (!AppView.IsVisible)
            {
                CloseNotificationPanel(false);
            }
        };
        SizeChanged += (_, _) =>
        {
            if (NotificationPanelVisible)
            {
                FitNotificationPanel();
            }
        };
        UpdateNotificationCount();
    }

    /// <summary>
    /// Walks up the visual parent for `Visual` and `Visual3D` nodes and the logical parent
    /// otherwise. This covers content elements, such as text runs, that can be a mouse event's
    /// `OriginalSource`. The target itself counts as a descendant.
    /// </summary>
    private static bool IsNotificationDescendant(DependencyObject target, DependencyObject ancestor)
    {
        for (var current = target; current != null; current = current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Caps the panel at 440 by 620, and the height also leaves the top margin plus 8 inside the
    /// shell. For example, a 900×500 shell with a 40 top margin gives 440 wide and min(620, 452) =
    /// 452 high. The floor of 1 keeps sizes positive when the shell is tiny or not yet measured.
    /// </summary>
    private void FitNotificationPanel()
    {
        notificationPanel.Width = Math.Max(1, Math.Min(440, MainShell.ActualWidth));
        notificationPanel.Height = Math.Max(1, Math.Min(620, MainShell.ActualHeight - notificationPanel.Margin.Top - 8));
    }

    private void CloseNotificationPanel(bool restoreFocus)
    {
        // Returning early makes repeated closes from several triggers harmless.
        if (notificationPanel.Visibility != Visibility.Visible)
        {
            return;
        }
        notificationPanel.Visibility = Visibility.Collapsed;
        SuspendPostNotificationRows();
        // Focus is moved only when the window is active; if the saved element was not a
        // `UIElement`, the bell gets focus.
        if (restoreFocus && IsActive)
        {
            (notificationPreviousFocus as UIElement ?? notificationBell).Focus();
        }
        notificationPreviousFocus = null;
    }
}

public partial class MainWindow
{
    private void LoadNotificationSoundPreferences()
    {
        // Skipped entirely when `directChatOwner` is set or there is no store.
        if (local == null || directChatOwner != null)
        {
            return;
        }
        // The flag makes controls and handlers be added once, however often this method is called;
        // later calls only refill the values.
        if (!notificationSoundSettingsReady)
        {
            notificationSoundSettingsReady = true;
            SetupNotificationsSection.Children.Add(notificationSoundEnabled);
            SetupNotificationsSection.Children.Add(typingSoundEnabled);
            typingSoundEnabled.Click += async (_, _) =>
            {
                if (loadingNotificationSound || local == null)
                {
                    return;
                }
                local.Data.TypingSoundEnabled = typingSoundEnabled.IsChecked == true;
                await SaveNotificationChange();
            };
            var soundActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            notificationSoundChoice.ItemsSource = NotificationSoundOptions.All;
            System.Windows.Automation.AutomationProperties.SetName(notificationSoundChoice, "Notification Sound");
            soundActions.Children.Add(notificationSoundChoice);
            var notificationSoundReplay = new Button { Content = "Replay", Margin = new Thickness(0) };
            notificationSoundReplay.Click += (_, _) => PreviewNotificationSound();
            soundActions.Children.Add(notificationSoundReplay);
            SetupNotificationsSection.Children.Add(soundActions);
            notificationSoundEnabled.Click += async (_, _) =>
            {
                if (loadingNotificationSound || local == null)
                {
                    return;
                }
                local.Data.NotificationSoundEnabled = notificationSoundEnabled.IsChecked == true;
                // Turning sounds off also stops a celebration sound that is playing.
                if (!local.Data.NotificationSoundEnabled)
                {
                    IncomingMessageSound.StopForCelebration();
                }
                await SaveNotificationChange();
            };
            notificationSoundChoice.SelectionChanged += async (_, _) =>
            {
                if (loadingNotificationSound || local == null || notificationSoundChoice.SelectedItem is not NotificationSoundOption selected)
                {
                    return;
                }
                local.Data.NotificationSoundId = selected.Id;
                // Picking a sound plays it at once as a preview; while values are being filled,
                // the loading flag prevents that.
                PreviewNotificationSound();
                await SaveNotificationChange();
            };
        }

        loadingNotificationSound = true;
        try
        {
            typingSoundEnabled.IsChecked = local.Data.TypingSoundEnabled;
            notificationSoundEnabled.IsChecked = local.Data.NotificationSoundEnabled;
            // Falls back to the first option when the stored id matches none of the options.
            notificationSoundChoice.SelectedItem = NotificationSoundOptions.All.FirstOrDefault(x => x.Id == local.Data.NotificationSoundId)
                ?? NotificationSoundOptions.All[0];
        }
        finally
        {
            loadingNotificationSound = false;
        }
    }

    // Sounds and desktop notifications that Kine starts by itself (not a preview the person asked for).
    internal bool AutomaticNotificationsAllowed =>
        account is not null && local is { } store && store.Data.NotificationsEnabled &&
        !(store.Data.NotificationsMutedUntil is { } mutedUntil && mutedUntil > DateTime.UtcNow) &&
        !NotificationPolicy.QuietHoursActive(store.Data, DateTime.UtcNow);

    // A desktop notification for a newly delivered message, unless its conversation is already in front of the person.
    private async Task NotifyMessage(HistoryEntry entry)
    {
        // The account and store are captured here so that, after the yield below, a sign-out or
        // store swap can be detected.
        var owner = account;
        var cache = local;
        // Skips messages the user sent, entries flagged to suppress notification, and senders
        // blocked by the policy.
        if (owner is null || cache is null || entry.From == owner.UserId || entry.SuppressNotification || entry.NotificationPreferenceSuppressed
            || !NotificationPolicy.Allows(cache.Data, entry.From, DateTime.UtcNow)) return;
        // No notification when the window is active on the conversation tab with this sender
        // selected, or when this sender's pop-out chat window is active.
        if (IsActive && ReferenceEquals(AppView.SelectedItem, ConversationTab) && (FriendsList.SelectedItem as Friend)?.UserId == entry.From) return;
        if (directChatWindows.TryGetValue(entry.From, out var popout) && popout.IsActive) return;
        // Yields at `Background` priority so pending UI work runs first; the following check drops
        // the notification if the account or store changed meanwhile.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        if (account != owner || !ReferenceEquals(local, cache)) return;
        // An attachment with empty text is described as an image; anything else is a generic
        // message.
        var body = entry.Attachment is not null && entry.Text.Length == 0 ? "Sent you an image." : "Sent you a message.";
        try
        {
            // The `WindowsNotifications` instance is created on first use and reused.
            notifications ??= new WindowsNotifications(this);
            notifications.Show("Kine · " + entry.Person, body,
                new NotificationCheck { owner = this, cache = cache, recipient = owner.UserId, profanityStamp = cache.Data.ProfanityStamp, entry = entry }.Allowed,
                () =>
                {
                    // Activating the notification after an account switch does nothing; otherwise
                    // it opens the conversation tab and selects the sender if listed.
                    if (account != owner) return;
                    AppView.SelectedItem = ConversationTab;
                    if (FriendsList.Items.OfType<Friend>().FirstOrDefault(friend => friend.UserId == entry.From) is { } sender)
                        FriendsList.SelectedItem = sender;
                },
                "friend:" + entry.From.ToString("N"));
        }
        catch (InvalidOperationException) { /* Windows refused the notification; the message is in the conversation list. */ }
    }

    private sealed record QuietHourOption(int Minute)
    {
        /// <summary>
        /// Shows minutes after midnight as a culture-formatted short time, for example 90 → 1:30 in
        /// the morning.
        /// </summary>
        public override string ToString() => DateTime.Today.AddMinutes(Minute).ToString("t");
    }

    // Quiet hours silence sounds, the celebration music and desktop notifications between two local times.
    private void LoadQuietHoursPreferences()
    {
        // Built once: 48 half-hour options, minutes 0 to 1410, shared by both combo boxes. A timer
        // then keeps the status and celebration-sound stop in step with the clock.
        if (!quietHoursReady)
        {
            quietHoursReady = true;
            var options = Enumerable.Range(0, 48).Select(half => new QuietHourOption(half * 30)).ToArray();
            quietHoursStart.ItemsSource = options;
            quietHoursEnd.ItemsSource = options;
            quietHoursEnabled.Content = "Quiet hours: no sounds or desktop notifications";
            var times = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            times.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            times.Children.Add(quietHoursStart);
            times.Children.Add(new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
            times.Children.Add(quietHoursEnd);
            SetupNotificationsSection.Children.Add(quietHoursEnabled);
            SetupNotificationsSection.Children.Add(times);
            SetupNotificationsSection.Children.Add(quietHoursStatus);
            quietHoursEnabled.Click += async (_, _) => await SaveQuietHours();
            quietHoursStart.SelectionChanged += async (_, _) => await SaveQuietHours();
            quietHoursEnd.SelectionChanged += async (_, _) => await SaveQuietHours();
            quietHoursTimer.Tick += (_, _) => QuietHoursTick();
            quietHoursTimer.Start();
        }
        quietHoursLoading = true;
        try
        {
            // Relies on `ItemsSource` having been set to the option array during the one-time
            // setup above.
            var options = (QuietHourOption[])quietHoursStart.ItemsSource;
            quietHoursEnabled.IsChecked = local?.Data.QuietHoursEnabled == true;
            // A stored minute that is not a multiple of 30, or a missing store, leaves the box
            // without a selection.
            quietHoursStart.SelectedItem = options.FirstOrDefault(option => option.Minute == local?.Data.QuietHoursStartMinute);
            quietHoursEnd.SelectedItem = options.FirstOrDefault(option => option.Minute == local?.Data.QuietHoursEndMinute);
        }
        finally { quietHoursLoading = false; }
        // The reset makes the following tick treat quiet hours already in force as newly started,
        // so a playing celebration sound is stopped.
        quietHoursWasActive = false;
        QuietHoursTick();
    }

    private async Task SaveQuietHours()
    {
        // Ignores changes raised while values are being filled. Start and end are overwritten only
        // when a time is selected.
        if (quietHoursLoading || local is null) return;
        local.Data.QuietHoursEnabled = quietHoursEnabled.IsChecked == true;
        if (quietHoursStart.SelectedItem is QuietHourOption start) local.Data.QuietHoursStartMinute = start.Minute;
        if (quietHoursEnd.SelectedItem is QuietHourOption end) local.Data.QuietHoursEndMinute = end.Minute;
        // The tick runs before the save so the status line and sound stop apply even if saving
        // fails.
        QuietHoursTick();
        await SaveNotificationChange();
    }

    /// <summary>
    /// Stops the celebration sound only on the change from inactive to active, not on every tick.
    /// It then sets one of three status texts: off, active now, or set but not active.
    /// </summary>
    private void QuietHoursTick()
    {
        var active = local is not null && NotificationPolicy.QuietHoursActive(local.Data, DateTime.UtcNow);
        if (active && !quietHoursWasActive) CatchCelebrationSound.Stop();
        quietHoursWasActive = active;
        quietHoursStatus.Text = local?.Data.QuietHoursEnabled != true ? "Quiet hours are off."
            : active ? "Quiet hours are on now." : "Quiet hours are set; notifications are on right now.";
    }

    /// <summary>
    /// A manual preview ignores mute and quiet hours but still needs `ManualSoundPreviewAllowed`;
    /// otherwise the user is asked to unlock Windows.
    /// </summary>
    private void PreviewNotificationSound()
    {
        if (notificationSoundChoice.SelectedItem is not NotificationSoundOption option)
        {
            return;
        }
        if (!WindowsNotifications.ManualSoundPreviewAllowed())
        {
            Status("Unlock Windows to preview a sound.");
            return;
        }
        IncomingMessageSound.TryPlay(option.Id, manualPreview: true);
    }

    /// <summary>
    /// Automatic playback needs both `AutomaticNotificationsAllowed` and the sound setting turned
    /// on.
    /// </summary>
    internal void PlaySelectedNotificationSound()
    {
        if (AutomaticNotificationsAllowed && local?.Data.NotificationSoundEnabled == true)
        {
            IncomingMessageSound.TryPlay(local.Data.NotificationSoundId);
        }
    }
}

public partial class MainWindow
{
    private void ResetFeatureDiscussion()
    {
        // Closes any open discussion through its stored callback, then drops all unsent drafts.
        closeFeatureDiscussion?.Invoke();
        featureDiscussionDrafts.Clear();
    }

    private void UpdateFeatureCommentCount(Guid feature, int count)
    {
        // Unknown feature ids are ignored. Otherwise the record is replaced by a copy with the new
        // count and the list is redrawn.
        if (officialFeatures.TryGetValue(feature, out var loaded))
        {
            officialFeatures[feature] = loaded with { CommentCount = count };
            RenderOfficialFeatures();
        }
    }

}
