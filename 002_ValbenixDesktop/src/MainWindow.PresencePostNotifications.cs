/*
 * Builds and runs the main window's post notification panel, online-status controls, sign-in and
 * startup preference handlers, and consent dialogs. Notification wiring happens once per window;
 * each later call re-scopes paging, previews and polling to the signed-in account and starts a
 * settings load and a refresh without awaiting them. Async work captures the account and API
 * client before awaiting and compares them afterwards, often with an epoch or revision counter
 * too, so results from an earlier sign-in or a superseded request are dropped. Presence edits bump
 * a revision that a save loop and a 15-second heartbeat both check, and consent dialogs run the
 * community agreement before the privacy terms.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Sets up the notification panel on first use, then resets notification state for whoever is
    /// signed in now; it is also the entry point for re-scoping after a change of account.
    /// </summary>
    void InitializePostNotifications()
    {
        // When directChatOwner is set, this window gets no notification panel, polling timer or
        // settings loads at all.
        if (directChatOwner is not null)
        {
            return;
        }
        // The flag keeps event handlers from being attached twice when this runs again for a new
        // sign-in; repeat calls only reach the reset steps at the end.
        if (!postNotificationsInitialized)
        {
            postNotificationsInitialized = true;
            var panel = new DockPanel()
            {
                Margin = new Thickness(14),
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            var header = new StackPanel();
            header.Children
                .Add(
                    ScreenHelp.Heading(
                        "Notifications",
                        "Mentions, replies, reactions, and activity on posts you participate in. Reactions notify you only after five minutes unseen. Previews follow your current consent and audience access. Windows alerts can be muted separately.",
                        22
                    )
                );
            header.Children.Add(sharedProfanityAlerts);
            header.Children.Add(postNotificationStatus);
            header.Children.Add(postNotificationLoading);
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            var scroll = new ScrollViewer()
            {
                Content = postNotificationRows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            panel.Children.Add(scroll);
            InitializeNotificationPanel(panel);
            scroll.ScrollChanged += async (_, e) =>
            {
                // Loads more only on a downward scroll that ends within 80 pixels of the bottom.
                // It pages when any source reports more, or when cached items outnumber the 10 per
                // page already shown. Example: with 1 page and caches of 7, 3 and 2, the total of
                // 12 exceeds 10, so a refresh runs.
                if (e.VerticalChange > 0 && scroll.ScrollableHeight - scroll.VerticalOffset < 80)
                {
                    if (
                        postNotificationHasMore
                        || reactionNotificationHasMore
                        || mentionNotificationHasMore
                        || postNotificationCache.Count
                            + reactionNotificationCache.Count
                            + mentionNotificationCache.Count
                            > postNotificationPages * 10
                    )
                    {
                        await RefreshPostNotifications(true);
                    }
                }
            };
            // SelectionChanged is a routed event that bubbles up from nested selectors, so the
            // source check closes the panel only when the app's own tab selection changes.
            AppView.SelectionChanged += (_, e) =>
            {
                if (e.Source == AppView)
                {
                    CloseNotificationPanel(false);
                }
            };
            // The panel also closes when the window loses focus.
            Deactivated += (_, _) => CloseNotificationPanel(false);
            // Closing the window stops polling and cancels any notification request still in
            // flight.
            Closed += (_, _) =>
            {
                postNotificationTimer.Stop();
                postNotificationsCancellation?.Cancel();
            };
            postNotificationTimer.Tick += async (_, _) => await RefreshPostNotifications(false);
            SetupNotificationsSection.Children.Add(participationNotifications);
            participationNotifications.Click += async (_, _) =>
            {
                // Account and client are captured before awaiting so the catch and finally blocks
                // can tell whether the user signed out or reconnected in the meantime.
                var owner = account;
                var client = api;
                // No save while settings are loading, so a load result and a save cannot overwrite
                // each other.
                if (postNotificationSettingsLoading || owner is null || client is null)
                {
                    return;
                }
                // The checkbox stays disabled during the request so overlapping saves cannot be
                // sent.
                participationNotifications.IsEnabled = false;
                // Raising the shared epoch makes any settings load still in flight discard its
                // result instead of overwriting the user's new choice.
                var settingsEpoch = ++postNotificationSettingsEpoch;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                try
                {
                    await client.Put<PostNotificationSettings>(
                        "api/post-notification-settings",
                        new PostNotificationSettings(participationNotifications.IsChecked == true),
                        timeout.Token
                    );
                }
                catch (Exception ex)
                {
                    // On failure the stored setting is fetched again so the checkbox shows the
                    // server's value rather than the rejected one, but only for the same account,
                    // client and newest settings operation.
                    if (
                        account?.UserId == owner.UserId
                        && api == client
                        && settingsEpoch == postNotificationSettingsEpoch
                    )
                    {
                        Status("Could not save post notifications: " + Friendly(ex));
                        // LoadPostNotificationSettings raises the epoch itself, so the finally
                        // check below fails after this path and re-enabling the checkbox is left
                        // to that load.
                        await LoadPostNotificationSettings();
                    }
                }
                finally
                {
                    // The checkbox is re-enabled only by the newest settings operation for the
                    // same account; otherwise the newer operation decides.
                    if (
                        account?.UserId == owner.UserId
                        && api == client
                        && settingsEpoch == postNotificationSettingsEpoch
                    )
                    {
                        participationNotifications.IsEnabled = true;
                    }
                }
            };
        }
        // Each call starts from page one for the current account, clears previews and counts left
        // from before, then starts polling and launches the settings load and a refresh without
        // awaiting them.
        postNotificationsOwner = account?.UserId;
        postNotificationPages = 1;
        InvalidatePostNotificationPreviews();
        postNotificationTimer.Start();
        _ = LoadPostNotificationSettings();
        _ = RefreshPostNotifications(false);
    }

    /// <summary>
    /// Fetches the participation setting into the checkbox, sharing an epoch with the save handler
    /// so that only the most recent settings operation updates the control.
    /// </summary>
    async Task LoadPostNotificationSettings()
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null)
        {
            return;
        }
        var settingsEpoch = ++postNotificationSettingsEpoch;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The loading flag blocks the save handler until the checkbox holds the fetched value.
        postNotificationSettingsLoading = true;
        participationNotifications.IsEnabled = false;
        try
        {
            var settings = await client.Get<PostNotificationSettings>(
                "api/post-notification-settings",
                timeout.Token
            );
            // A response for another account or client, or one overtaken by a newer settings
            // operation, is ignored.
            if (
                account?.UserId == owner.UserId
                && api == client
                && settingsEpoch == postNotificationSettingsEpoch
            )
            {
                participationNotifications.IsChecked = settings.NotifyParticipatedPosts;
            }
        }
        catch (Exception ex)
        {
            if (
                account?.UserId == owner.UserId
                && api == client
                && settingsEpoch == postNotificationSettingsEpoch
            )
            {
                postNotificationStatus.Text = "Notification settings could not load. " + Friendly(ex);
            }
        }
        finally
        {
            // A superseded load leaves the flag and enabled state to the operation that replaced
            // it.
            if (
                account?.UserId == owner.UserId
                && api == client
                && settingsEpoch == postNotificationSettingsEpoch
            )
            {
                postNotificationSettingsLoading = false;
                participationNotifications.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Clears the loaded rows and paging state and abandons any in-flight request, but unlike
    /// InvalidatePostNotificationPreviews keeps the unread count, status text and pending Windows
    /// alert.
    /// </summary>
    void SuspendPostNotificationRows()
    {
        ResetReactionNotificationViews(false);
        ResetMentionNotificationViews(false);
        // The epoch bump and cancellation come before clearing, so a request finishing late sees a
        // new epoch and an empty list.
        postNotificationsEpoch++;
        postNotificationsCancellation?.Cancel();
        postNotificationsCancellation = null;
        postNotificationsBusy = false;
        postNotificationLoading.Visibility = Visibility.Collapsed;
        postNotificationCache.Clear();
        postNotificationValidatedPages = 0;
        postNotificationNext = 0;
        postNotificationHasMore = false;
        postNotificationRows.Children.Clear();
    }

    /// <summary>
    /// Fully resets notifications: reaction and mention views, unread count and badge, cached
    /// pages, in-flight request, status text and any pending Windows alert.
    /// </summary>
    void InvalidatePostNotificationPreviews()
    {
        ResetReactionNotificationViews(true);
        ResetMentionNotificationViews(true);
        postNotificationUnread = 0;
        UpdateNotificationCount();
        postNotificationCache.Clear();
        postNotificationNext = 0;
        postNotificationHasMore = false;
        postNotificationValidatedPages = 0;
        postNotificationsEpoch++;
        postNotificationsCancellation?.Cancel();
        postNotificationsCancellation = null;
        postNotificationsBusy = false;
        postNotificationLoading.Visibility = Visibility.Collapsed;
        postNotificationRows.Children.Clear();
        postNotificationStatus.Text = "";
        pendingWindowsPostNotification = null;
        pendingWindowsPostPreview = "";
        // Pending Windows alerts are dropped too, since they could carry a preview the user may no
        // longer be allowed to see.
        notifications?.ClearPending();
    }

    /// <summary>
    /// Recomputes the bell badge and its accessible name from the four unread counters, clamping
    /// negatives to zero and showing zero when signed out.
    /// </summary>
    void UpdateNotificationCount()
    {
        // The first two terms are cast to long, so the whole sum is computed as long and four
        // large counts cannot overflow int.
        var unread =
            account is null
                ? 0L
                : (long)Math.Max(0, postNotificationUnread)
                    + (long)Math.Max(0, reactionNotificationUnread)
                    + Math.Max(0, mentionNotificationUnread)
                    + Math.Max(0, sharedProfanityUnread);
        // More pages of reactions or mentions mean the total is only a lower bound, marked with a
        // trailing plus.
        var uncounted = reactionNotificationHasMore || mentionNotificationHasMore;
        // Example: counts 3, 0, 2 and 0 with more reactions pending show "5+"; a total of 12 shows
        // "10+" whether or not more pages exist.
        notificationCountText.Text =
            unread >= 10
                ? "10+"
                : unread.ToString(CultureInfo.CurrentCulture) + (uncounted && unread > 0 ? "+" : "");
        // With nothing counted yet but more pending, the badge stays hidden while the tooltip says
        // older activity has not been counted.
        notificationCountBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        var summary =
            unread != 0
                ? $"Notifications: {(uncounted ? "at least " : "")}{unread} unread notification{(unread == 1 ? "" : "s")}."
                : uncounted
                    ? "Notifications: older activity has not been counted yet."
                    : "Notifications: no unread notifications.";
        notificationCountBadge.ToolTip = summary;
        // The same summary serves as the bell's screen-reader name and tooltip so both stay in
        // sync.
        AutomationProperties.SetName(notificationBell, summary);
        notificationBell.ToolTip = summary;
    }

    /// <summary>
    /// Maps the notification kind to a phrase; any unrecognized kind, null included, falls back to
    /// the participation wording.
    /// </summary>
    static string PostNotificationContext(PersonalPostNotification notification) =>
        notification.Kind switch
        {
            "CommentOnYourPost" => "commented on your post",
            "ReplyToYourComment" => "replied to your comment",
            _ => "commented on a post you participated in",
        };

    /// <summary>
    /// Blocked is checked before Held, so an item that is both shows the restriction text; a null
    /// preview means the activity is gone.
    /// </summary>
    static string PostNotificationPreview(PersonalPostNotification notification)
    {
        if (notification.Blocked)
        {
            return "This activity is hidden by your current content or age restrictions.";
        }
        if (notification.Held)
        {
            return "This activity is held by your consent choices. Open the post to review your options.";
        }
        return notification.Preview ?? "This activity is no longer available.";
    }

    /// <summary>
    /// Opens the post's thread, then marks this notification read and refreshes the list,
    /// rechecking account and client after every await.
    /// </summary>
    async Task OpenPostNotification(PersonalPostNotification notification)
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null)
        {
            return;
        }
        try
        {
            await OpenPersonalPostThread(notification.PostId);
            // If the user switched accounts while the thread opened, the read receipt is not sent
            // with the new session.
            if (account?.UserId != owner.UserId || api != client)
            {
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await client.Post(
                "api/post-notifications/read",
                new PersonalPostNotificationsRead(new List<Guid> { notification.Id }),
                timeout.Token
            );
            if (account?.UserId == owner.UserId && api == client)
            {
                await RefreshPostNotifications(false);
            }
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && api == client)
            {
                // On failure all cached previews are discarded, since they may no longer match
                // access; the status text must be set after the reset because the reset blanks it.
                InvalidatePostNotificationPreviews();
                postNotificationStatus.Text = "This activity could not be opened. " + Friendly(ex);
            }
        }
    }

    public void ShowUpdateNotice(string message) => Status(message);

    /// <summary>
    /// Remembering the password also turns on remembering the username; changes made while
    /// preferences are loading are ignored.
    /// </summary>
    void RememberPassword_Checked(object sender, RoutedEventArgs e)
    {
        if (!loadingPreferences)
        {
            RememberUsername.IsChecked = true;
        }
    }

    /// <summary>
    /// Unchecking the username also clears the password option, then rewrites the saved preferences
    /// with both flags.
    /// </summary>
    void RememberLogin_Unchecked(object sender, RoutedEventArgs e)
    {
        if (loadingPreferences)
        {
            return;
        }
        if (RememberUsername.IsChecked != true)
        {
            RememberPassword.IsChecked = false;
        }
        try
        {
            // Only preferences that already exist are updated; when none are saved, nothing is
            // written.
            var preferences = LoginPreferences.Load();
            if (preferences is not null)
            {
                (
                    preferences with
                    {
                        RememberUsername = RememberUsername.IsChecked == true,
                        RememberPassword = RememberPassword.IsChecked == true,
                    }
                ).Save();
            }
        }
        catch (Exception ex)
        {
            Status("Could not update saved sign-in: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns start-with-Windows on or off to match the checkbox, ignoring changes made while
    /// preferences load.
    /// </summary>
    void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        if (loadingPreferences)
        {
            return;
        }
        try
        {
            StartupPreference.Set(StartWithWindows.IsChecked == true);
            Status(
                StartWithWindows.IsChecked == true
                    ? "Kine will open minimized when you sign into Windows. Keep this app folder in its current location."
                    : "Kine will no longer start with Windows."
            );
        }
        catch (Exception ex)
        {
            // On failure the checkbox is put back to whatever StartupPreference reports as
            // actually set.
            StartWithWindows.IsChecked = StartupPreference.Enabled;
            Status("Could not change Windows startup: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the online-status controls and wires their saving, input tracking and heartbeat; each
    /// edit raises presenceEditRevision so a save or heartbeat already in flight can tell its data
    /// is stale.
    /// </summary>
    void InitializePresenceUI()
    {
        var panel = new StackPanel();
        panel.Children
            .Add(
                ScreenHelp.Heading(
                    "Online Status",
                    "Appear Offline stays selected until you change it. Away still allows trades while connected; Offline does not.",
                    22
                )
            );
        panel.Children.Add(presenceChoice);
        var idlePanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 8),
        };
        idlePanel.Children.Add(idleAwayChoice);
        idlePanel.Children.Add(idleAwayMinutes);
        idlePanel.Children
            .Add(
                new TextBlock()
                {
                    Text = "minutes without using Kine",
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
        panel.Children.Add(idlePanel);
        panel.Children.Add(presenceFeedback);
        SetupPresenceSection.Children.Add(panel);
        // Debounce timer: typing in the minutes box restarts it, and only the tick after typing
        // pauses starts a save.
        presenceSaveDelay.Tick += (_, _) =>
        {
            presenceSaveDelay.Stop();
            _ = SavePresenceChanges();
        };
        // Mode and auto-away changes save at once and cancel any pending debounced save, since the
        // save reads every control anyway.
        presenceChoice.SelectionChanged += (_, _) =>
        {
            if (!presenceLoading)
            {
                presenceEditRevision++;
                presenceSaveDelay.Stop();
                _ = SavePresenceChanges();
            }
        };
        idleAwayChoice.Checked += (_, _) =>
        {
            if (!presenceLoading)
            {
                presenceEditRevision++;
                presenceSaveDelay.Stop();
                _ = SavePresenceChanges();
            }
        };
        idleAwayChoice.Unchecked += (_, _) =>
        {
            if (!presenceLoading)
            {
                presenceEditRevision++;
                presenceSaveDelay.Stop();
                _ = SavePresenceChanges();
            }
        };
        idleAwayMinutes.TextChanged += (_, _) =>
        {
            if (!presenceLoading)
            {
                presenceEditRevision++;
                presenceSaveDelay.Stop();
                presenceSaveDelay.Start();
            }
        };
        // Counts activity only when the cursor moved more than 12 pixels, summed across x and y,
        // since the previous input event. Example: from (100,100) to (108,106) is 8+6=14, which
        // counts; keyboard events without cursor movement do not. The first event only records a
        // position.
        PreProcessInputEventHandler input = (_, _) =>
        {
            var current = Win32.CursorScreenPosition();
            if (
                lastPresenceCursor is { } previous
                && Math.Abs(current.x - previous.x) + Math.Abs(current.y - previous.y) > 12
            )
            {
                presenceInput++;
            }
            lastPresenceCursor = (current.x, current.y);
        };
        InputManager.Current.PreProcessInput += input;
        // Every 15 seconds the server is told whether the user was active and the displayed status
        // is refreshed.
        var heartbeat = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(15) };
        heartbeat.Tick += (_, _) => _ = RefreshPresenceHeartbeat();
        heartbeat.Start();
        // InputManager.Current outlives the window, so its handler is removed on close along with
        // stopping both timers.
        Closed += (_, _) =>
        {
            heartbeat.Stop();
            presenceSaveDelay.Stop();
            InputManager.Current.PreProcessInput -= input;
        };
    }

    /// <summary>
    /// Fetches presence preferences into the controls and marks them as belonging to this account;
    /// a failed fetch throws to the caller.
    /// </summary>
    async Task LoadPresenceSettings()
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null)
        {
            return;
        }
        var status = await client.Get<PresenceStatus>("api/presence");
        // Reference comparison here means a reconnect for the same user still counts as a
        // different session.
        if (account != owner || api != client)
        {
            return;
        }
        // The loading flag keeps the control change handlers from treating these assignments as
        // user edits and saving them.
        presenceLoading = true;
        try
        {
            presenceOwner = owner.UserId;
            // Setting the last-sent input marker to -1 makes the next heartbeat report activity,
            // unless the input counter is itself -1.
            presenceInputSent = -1;
            // Indexes are 0 Online, 1 Away, 2 Offline; any unknown mode shows as Online.
            presenceChoice.SelectedIndex = status.Preferences.Mode switch
            {
                "Away" => 1,
                "Offline" => 2,
                _ => 0,
            };
            idleAwayChoice.IsChecked = status.Preferences.AutoAway;
            idleAwayMinutes.Text = status.Preferences.IdleMinutes.ToString();
            ApplyPresenceStatus(status, owner);
        }
        finally
        {
            presenceLoading = false;
        }
    }

    /// <summary>
    /// Saves the presence controls, repeating the request until the saved values match the latest
    /// edit.
    /// </summary>
    async Task SavePresenceChanges()
    {
        // A second call while a save runs simply returns; the running loop picks up the newer edit
        // through the revision check.
        if (presenceSaving || presenceLoading)
        {
            return;
        }
        var owner = account;
        var client = api;
        // Saving requires presence settings loaded for this same user, so defaults are not pushed
        // over another account's preferences.
        if (
            owner is null
            || client is null
            || presenceOwner != owner.UserId
        )
        {
            return;
        }
        presenceSaving = true;
        try
        {
            while (account == owner && api == client)
            {
                var revision = presenceEditRevision;
                // Minutes must parse and lie within 1 to 1440 (24 hours); otherwise nothing is
                // sent and the loop stops until the next edit.
                if (
                    !int.TryParse(idleAwayMinutes.Text, out var minutes)
                    || minutes is < 1 or > 1440
                )
                {
                    presenceFeedback.Text =
                        "Enter an idle time from 1 to 1440 minutes. Your changes have not been saved.";
                    return;
                }
                var preferences = new PresencePreferences(
                    presenceChoice.SelectedIndex switch
                    {
                        1 => "Away",
                        2 => "Offline",
                        _ => "Online",
                    },
                    idleAwayChoice.IsChecked == true,
                    minutes
                );
                presenceFeedback.Text = "Saving your status…";
                try
                {
                    var saved = await client.Post<PresenceStatus>("api/presence", preferences);
                    if (account != owner || api != client)
                    {
                        return;
                    }
                    // Example: a save sent at revision 5 returns after the user edited again
                    // (revision 6), so the loop sends once more with the current values.
                    if (revision != presenceEditRevision)
                    {
                        continue;
                    }
                    ApplyPresenceStatus(saved, owner);
                    presenceFeedback.Text = "Saved.";
                    break;
                }
                catch (Exception ex)
                {
                    if (account != owner || api != client)
                    {
                        return;
                    }
                    // A failure for an outdated revision is not shown; the newer values are sent
                    // instead.
                    if (revision != presenceEditRevision)
                    {
                        continue;
                    }
                    presenceFeedback.Text =
                        "Could not save your status. Your choices are still here. "
                        + "Change a setting to retry. "
                        + Friendly(ex);
                    break;
                }
            }
        }
        finally
        {
            presenceSaving = false;
        }
    }

    /// <summary>
    /// Records the status and shows it with the display name; in Offline mode the label reads
    /// Appearing Offline whatever the server status says.
    /// </summary>
    void ApplyPresenceStatus(PresenceStatus status, Account owner)
    {
        currentPresenceStatus = status.Status;
        ConnectionStatus.Text =
            "● "
            + (status.Preferences.Mode == "Offline" ? "Appearing Offline" : status.Status)
            + " · "
            + owner.DisplayName;
        TradeButton.IsEnabled = true;
    }

    /// <summary>
    /// Sends a heartbeat and applies the returned status, skipping while another refresh, a save, a
    /// pending debounced save or window-close flushing is under way.
    /// </summary>
    async Task RefreshPresenceHeartbeat()
    {
        var owner = account;
        var client = api;
        if (
            owner is null
            || client is null
            || presenceRefreshing
            || presenceSaving
            || presenceSaveDelay.IsEnabled
            || flushingClose
            || closeFlushed
        )
        {
            return;
        }
        presenceRefreshing = true;
        try
        {
            // Preferences are loaded first when they belong to a different user or were never
            // loaded; any error lands in the catch below.
            if (presenceOwner != owner.UserId)
            {
                await LoadPresenceSettings();
            }
            if (account != owner || api != client)
            {
                return;
            }
            // Revision and input counter are captured before the request so late edits and input
            // can be detected afterwards.
            var revision = presenceEditRevision;
            var input = presenceInput;
            var status = await client.Post<PresenceStatus>(
                "api/presence/heartbeat",
                new PresenceHeartbeat(input != presenceInputSent)
            );
            if (account != owner || api != client)
            {
                return;
            }
            // The sent marker advances only after success, so activity is reported again after a
            // failed heartbeat.
            presenceInputSent = input;
            // A result is applied only if nothing was edited during the request, so it cannot
            // overwrite a choice the user just made.
            if (revision == presenceEditRevision && !presenceSaving && !presenceSaveDelay.IsEnabled)
            {
                ApplyPresenceStatus(status, owner);
            }
        }
        catch (Exception ex)
        {
            if (account == owner && api == client)
            {
                presenceFeedback.Text = "Could not refresh status. Retrying automatically. " + Friendly(ex);
            }
        }
        finally
        {
            presenceRefreshing = false;
        }
    }

    void OpenPrivacy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (
                !Uri.TryCreate(
                    ServerAddress.Text.TrimEnd('/') + "/privacy",
                    UriKind.Absolute,
                    out var address
                )
                || !HostConnection.IsSecureOrSamePc(address)
            )
            {
                // Addresses that fail the secure-or-same-PC check throw so they reach the same
                // catch and status message as other failures.
                throw new InvalidOperationException(
                    "This copy needs its secure host connection or a same-PC loopback address "
                        + "before opening the privacy notice."
                );
            }
            _ = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status("Could not open the privacy notice: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a modal agreement with a scrollable body and returns true only when the box is checked
    /// and Accept pressed; Decline or closing the window returns false.
    /// </summary>
    bool ShowAgreement(
        string title,
        UIElement content,
        string acceptance,
        string declineLabel,
        [CallerMemberName] string usageCaller = ""
    )
    {
        var dialog = ValbenixDialog.Create(this, title, 620, 690, usageCaller);
        var root = new DockPanel() { Margin = new Thickness(22) };
        var header = AgreementText(title, true, 24);
        header.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel() { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var check = new CheckBox()
        {
            Content = new TextBlock() { Text = acceptance, TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 12),
        };
        var accept = new Button()
        {
            Content = "Accept And Continue",
            IsEnabled = false,
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 10, 0),
        };
        var decline = new Button() { Content = declineLabel, Padding = new Thickness(14, 8, 14, 8) };
        // Accept follows the checkbox, so it cannot be pressed without acknowledging the text.
        check.Checked += (_, _) => accept.IsEnabled = true;
        check.Unchecked += (_, _) => accept.IsEnabled = false;
        accept.Click += (_, _) => dialog.DialogResult = true;
        decline.Click += (_, _) => dialog.DialogResult = false;
        footer.Children.Add(check);
        footer.Children.Add(ValbenixDialog.Actions(accept, decline));
        root.Children.Add(footer);
        // The scroll viewer is added last so the DockPanel gives it the space left between the
        // docked header and footer.
        root.Children
            .Add(
                new ScrollViewer()
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = content,
                }
            );
        dialog.Content = root;
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Shows the community agreement, passing the adult flag to choose its content panel.
    /// </summary>
    bool ShowCommunityConsent(string declineLabel, bool adult)
    {
        var content = new StackPanel();
        content.Children.Add(AgreementText("Version 2026-11-09.6", false, 14));
        content.Children.Add(CommunityAgreementPanel(adult));
        return ShowAgreement(
            "Community Agreement",
            content,
            "I have read and accept the Community Agreement.",
            declineLabel
        );
    }

    /// <summary>
    /// Runs the community agreement and then the privacy terms; declining the first returns false
    /// without showing the second.
    /// </summary>
    bool ShowPrivacyConsent(
        string declineLabel = "Sign Out",
        bool includeCommunity = true,
        bool? adult = null
    )
    {
        if (
            includeCommunity
            && !ShowCommunityConsent(declineLabel, adult ?? account?.CanExchangeImages == true)
        )
        {
            return false;
        }
        var content = new StackPanel();
        content.Children.Add(AgreementText("Version 2026-11-11.2", false, 14));
        content.Children
            .Add(
                AdminCard(
                    AgreementText(
                        "Privacy in brief: Private-message review is administrator-only. "
                            + "The access policy allows a report, a future local safety-screening flag, "
                            + "or account restoration to initiate review. Report-based investigations are available now; the other investigation workflows and all-communications AI screening are planned. Deleted messages and edits remain in an encrypted moderation archive. This is not end-to-end encryption.",
                        true,
                        14
                    )
                )
            );
        // The contributions section is cut from the full notice and shown under its own heading
        // below; Replace removes only an exact match of this text.
        content.Children
            .Add(
                AgreementText(
                    PrivacyNotice.Replace(
                        "OPTIONAL CONTRIBUTIONS\n"
                            + "Kine records when you open Support Kine and choose a payment provider, including the time, provider, and amount selected "
                            + "when available. These events use a random visit identifier; when you are signed in, they can be linked to your account. "
                            + "A click is not proof of a payment. Where a configured provider sends a verified confirmation, the host can "
                            + "match the contribution to that visit and record its transaction reference, amount, currency, and payment status. "
                            + "Some providers cannot confirm payments to Kine, so those clicks remain unconfirmed. "
                            + "Robin Ashdown can review this activity to understand support for the project. "
                            + "Kine does not collect your card or bank credentials. Contributions are optional and do not change your access to the app.\n\n",
                        string.Empty
                    ),
                    false,
                    14
                )
            );
        content.Children.Add(AgreementText("Optional Support", true, 20));
        // Substring drops the section's title line so only the body appears under the Optional
        // Support heading.
        content.Children
            .Add(
                AgreementText(
                    (
                        "OPTIONAL CONTRIBUTIONS\n"
                        + "Kine records when you open Support Kine and choose a payment provider, including the time, provider, and amount selected "
                        + "when available. These events use a random visit identifier; when you are signed in, they can be linked to your account. "
                        + "A click is not proof of a payment. Where a configured provider sends a verified confirmation, the host can "
                        + "match the contribution to that visit and record its transaction reference, amount, currency, and payment status. "
                        + "Some providers cannot confirm payments to Kine, so those clicks remain unconfirmed. "
                        + "Robin Ashdown can review this activity to understand support for the project. "
                        + "Kine does not collect your card or bank credentials. Contributions are optional and do not change your access to the app."
                    ).Substring(
                        "OPTIONAL CONTRIBUTIONS\n".Length
                    ),
                    false,
                    14
                )
            );
        // Only this dialog's answer is returned, because reaching it means the community agreement
        // was already accepted or skipped.
        return ShowAgreement(
            "Data & Privacy Terms",
            content,
            "I have read and accept the Data & Privacy Terms, including host access and encrypted moderation retention.",
            declineLabel
        );
    }
}
