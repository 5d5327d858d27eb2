/*
 * Builds and runs the shared profanity management tab, the administrator alerts for removals from
 * that list, the gated completion of sign-in, and the support inbox tab, all as parts of the main
 * window. Profanity loads, changes and alert checks each capture sharedProfanityEpoch before
 * awaiting. They drop their results if a reset has incremented the epoch since then. Busy flags
 * stop overlapping requests of the same kind. A repeating timer drives alert refreshes, while tab
 * selection and buttons drive list loads. Sign-in readiness locks the window to the conversation
 * tab until a batch of setup requests for the same local store succeeds, and the support reset
 * bumps a generation counter the same way the profanity reset bumps its epoch.
 */
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    // Shared Profanity is a regular management tab. State remains with this window,
    // so leaving and returning to the tab cannot lose the list, audit, pagination,
    // unsaved input, or removal alerts. All requests compare the epoch so a stale
    // response cannot be applied after signing out or changing accounts.
    void InitializeSharedProfanityManagement()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.Children.Add(ScreenHelp.Heading(
            "Shared Profanity Filter",
            "Moderators and administrators manage this shared list. Words match whole words, not parts of innocent words such as assist. Existing teen restrictions and adult filter preferences still apply. Every addition and removal is recorded, and every removal notifies Dana Whitfield. Your personal phrase filters remain separate.",
            22));
        var change = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 12)
        };
        // The input and Add button share one horizontal row; Enter in the input is wired below to
        // the same add path as the button.
        change.Children.Add(sharedProfanityInput);
        sharedProfanityAdd.Margin = new Thickness(8, 0, 0, 0);
        change.Children.Add(sharedProfanityAdd);
        panel.Children.Add(change);
        AutomationProperties.SetName(sharedProfanityInput, "Word or phrase to add to the shared profanity filter");
        AutomationProperties.SetName(sharedProfanityWords, "Shared profanity words");
        panel.Children.Add(sharedProfanityWords);
        sharedProfanityRemove.HorizontalAlignment = HorizontalAlignment.Left;
        sharedProfanityRemove.Margin = new Thickness(0, 8, 0, 12);
        panel.Children.Add(sharedProfanityRemove);
        panel.Children.Add(sharedProfanityStatus);
        panel.Children.Add(new TextBlock
        {
            Text = "Change History",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 8)
        });
        panel.Children.Add(sharedProfanityAudit);
        panel.Children.Add(sharedProfanityDetail);
        sharedProfanityMore.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(sharedProfanityMore);
        sharedProfanityTab.Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The tab is added once here; ResetSharedProfanityManagement later shows or hides it per
        // account rather than removing it.
        AppView.Items.Add(sharedProfanityTab);
        RegisterSafetySettingsBadge(sharedProfanityTab, "shared-profanity", "Shared Profanity Filter");
        // SelectionChanged bubbles up from nested selectors such as the word list and audit list,
        // so the Source check limits loading to real tab switches in AppView; without it every
        // list click inside the tab would trigger a reload.
        AppView.SelectionChanged += async (_, e) =>
        {
            if (ReferenceEquals(e.Source, AppView) && sharedProfanityTab.IsSelected)
            {
                await LoadSharedProfanity();
            }
        };
        sharedProfanityAdd.Click += async (_, _) => await ChangeSharedProfanity(true);
        sharedProfanityInput.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Handled is set before awaiting, so the key is consumed by this handler rather
                // than passed on.
                e.Handled = true;
                await ChangeSharedProfanity(true);
            }
        };
        sharedProfanityRemove.Click += async (_, _) => await ChangeSharedProfanity(false);
        sharedProfanityMore.Click += async (_, _) => await LoadSharedProfanity(true);
        // The audit list shows summary strings built in LoadSharedProfanity in the same order as
        // sharedProfanityAuditItems, so the selected index maps straight to the full record; an
        // index of -1 (no selection) leaves the detail text unchanged.
        sharedProfanityAudit.SelectionChanged += (_, _) =>
        {
            int index = sharedProfanityAudit.SelectedIndex;
            if (index >= 0 && index < sharedProfanityAuditItems.Count)
            {
                sharedProfanityDetail.Text = ProfanityAuditDescription(sharedProfanityAuditItems[index]);
            }
        };
        // Each tick refreshes removal alerts and the safety badges concurrently;
        // RefreshSharedProfanityAlerts skips itself while a previous check is still running, so
        // slow ticks do not stack.
        sharedProfanityTimer.Tick += async (_, _) =>
        {
            await Task.WhenAll(RefreshSharedProfanityAlerts(), RefreshSafetySettingsBadges());
        };
        sharedProfanityTimer.Start();
        // Stopping on Closed keeps the timer from firing into a closed window.
        Closed += (_, _) => sharedProfanityTimer.Stop();
    }

    /// <summary>
    /// Incrementing the epoch makes every in-flight profanity request drop its result. Those
    /// requests only clear the busy flags when their epoch still matches, so the flags are cleared
    /// here instead; otherwise the next account could never load or change the list.
    /// </summary>
    void ResetSharedProfanityManagement()
    {
        sharedProfanityEpoch++;
        sharedProfanityBusy = false;
        sharedProfanityAlertBusy = false;
        sharedProfanityUnread = 0;
        sharedProfanityAdd.IsEnabled = true;
        sharedProfanityRemove.IsEnabled = true;
        sharedProfanityInput.Clear();
        sharedProfanityWords.ItemsSource = null;
        sharedProfanityAudit.ItemsSource = null;
        sharedProfanityAuditItems.Clear();
        sharedProfanityDetail.Text = "";
        sharedProfanityStatus.Text = "";
        sharedProfanityAlerts.Children.Clear();
        sharedProfanityAlerts.Visibility = Visibility.Collapsed;
        // Permission is rechecked for the new account; a hidden tab that is still selected would
        // leave the user on an invisible page, so selection moves to the conversation tab.
        sharedProfanityTab.Visibility = CanManageSharedProfanity() ? Visibility.Visible : Visibility.Collapsed;
        if (sharedProfanityTab.IsSelected && !CanManageSharedProfanity())
        {
            AppView.SelectedItem = ConversationTab;
        }
        UpdateNotificationCount();
        // The discarded task runs the alert check in the background; it returns at once when no
        // administrator is signed in.
        _ = RefreshSharedProfanityAlerts();
    }

    // Adds the typed word, or removes the chosen one; every change is audited by the host.
    async Task ChangeSharedProfanity(bool add)
    {
        // The client is captured into a local, so the request below uses the instance present when
        // the change started.
        var client = api;
        if (client is null || account is null || !CanManageSharedProfanity() || sharedProfanityBusy)
        {
            return;
        }
        // For add, surrounding spaces are trimmed from the typed text; for remove, the word comes
        // from the selected list row, and a missing selection yields null, which the next check
        // reports.
        var word = add ? sharedProfanityInput.Text.Trim() : (sharedProfanityWords.SelectedItem as SharedProfanityWord)?.Word;
        if (string.IsNullOrWhiteSpace(word))
        {
            sharedProfanityStatus.Text = add ? "Enter a word or phrase to add." : "Choose a word or phrase to remove.";
            return;
        }
        // The epoch is captured before any await; each continuation below compares against it and
        // touches the UI only if no reset happened meanwhile.
        int epoch = sharedProfanityEpoch;
        sharedProfanityBusy = true;
        sharedProfanityAdd.IsEnabled = sharedProfanityRemove.IsEnabled = false;
        sharedProfanityStatus.Text = add ? "Adding to the shared filter…" : "Removing from the shared filter…";
        // The request is cancelled after 20 seconds; the resulting cancellation exception goes
        // through the same catch and is shown via Friendly.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            await client.Post(add ? "api/moderation/profanity" : "api/moderation/profanity/remove", new SharedProfanityChange(word), timeout.Token);
            // After a reset the finally block also skips, leaving the new session's busy flag and
            // buttons to ResetSharedProfanityManagement.
            if (epoch != sharedProfanityEpoch)
            {
                return;
            }
            if (add)
            {
                sharedProfanityInput.Clear();
            }
            // Busy must be cleared before reloading because LoadSharedProfanity returns at once
            // while the flag is set; the buttons stay disabled until the finally block.
            sharedProfanityBusy = false;
            await LoadSharedProfanity();
            if (epoch == sharedProfanityEpoch)
            {
                // The reload has just written its own status, so the change is prefixed to it;
                // adding "darn" to a list that then holds 12 entries yields: Added “darn”. 12
                // shared words and phrases. If the reload failed, the prefix goes before its error
                // text instead.
                sharedProfanityStatus.Text = (add ? "Added “" : "Removed “") + word + "”. " + sharedProfanityStatus.Text;
            }
        }
        catch (Exception exception)
        {
            if (epoch == sharedProfanityEpoch)
            {
                sharedProfanityStatus.Text = Friendly(exception);
            }
        }
        finally
        {
            if (epoch == sharedProfanityEpoch)
            {
                sharedProfanityBusy = false;
                sharedProfanityAdd.IsEnabled = sharedProfanityRemove.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// The detail text spans three lines: action and word, then actor and local time in short
    /// general format, then audit and actor ids. It serves both the audit selection and the alert
    /// review button.
    /// </summary>
    static string ProfanityAuditDescription(SharedProfanityAudit row) =>
        $"{row.Action}: {row.Word}\nBy {row.ActorName} · {row.AtUtc.ToLocalTime():g}\nAudit #{row.Id} · Account {row.ActorId}";

    /// <summary>
    /// With more=false the request sends before=0 and the audit list is replaced; with more=true it
    /// sends the stored cursor and appends. This shares sharedProfanityBusy with
    /// ChangeSharedProfanity, so a load is skipped without a message while a change is pending.
    /// </summary>
    async Task LoadSharedProfanity(bool more = false)
    {
        var client = api;
        if (client is null || account is null || !CanManageSharedProfanity() || sharedProfanityBusy)
        {
            return;
        }
        int epoch = sharedProfanityEpoch;
        sharedProfanityBusy = true;
        sharedProfanityStatus.Text = "Loading shared filter…";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var page = await client.Get<SharedProfanityPage>(
                $"api/moderation/profanity?before={(more ? sharedProfanityNext : 0)}",
                timeout.Token);
            if (epoch != sharedProfanityEpoch)
            {
                return;
            }
            // The word list is replaced on every page, including "more" pages; only the audit
            // history accumulates.
            sharedProfanityWords.ItemsSource = page.Words;
            if (!more)
            {
                sharedProfanityAuditItems.Clear();
            }
            sharedProfanityAuditItems.AddRange(page.Audit);
            // The display list is rebuilt from the whole accumulated list each time, so its rows
            // stay index-aligned with sharedProfanityAuditItems for the selection handler.
            sharedProfanityAudit.ItemsSource = sharedProfanityAuditItems
                .Select(x => $"{x.AtUtc.ToLocalTime():g} · {x.ActorName} · {x.Action}: {x.Word}")
                .ToList();
            // The cursor is saved for the next More click; the button hides when the response
            // reports no further pages.
            sharedProfanityNext = page.Next;
            sharedProfanityMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            sharedProfanityStatus.Text = $"{page.Words.Count} shared words and phrases.";
        }
        catch (Exception exception)
        {
            if (epoch == sharedProfanityEpoch)
            {
                sharedProfanityStatus.Text = Friendly(exception);
            }
        }
        finally
        {
            if (epoch == sharedProfanityEpoch)
            {
                sharedProfanityBusy = false;
            }
        }
    }

    /// <summary>
    /// Only administrators get removal alerts; a moderator who can manage the list gets no check. A
    /// separate alert busy flag lets this run alongside list loads while still preventing
    /// overlapping timer ticks.
    /// </summary>
    async Task RefreshSharedProfanityAlerts()
    {
        var client = api;
        var user = account;
        if (client is null || user?.IsAdministrator != true || sharedProfanityAlertBusy)
        {
            return;
        }
        int epoch = sharedProfanityEpoch;
        sharedProfanityAlertBusy = true;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var alert = await client.Get<SharedProfanityAlerts>("api/moderation/profanity/removals", timeout.Token);
            if (epoch != sharedProfanityEpoch)
            {
                return;
            }
            // The alert panel is cleared and rebuilt from scratch on each successful check, so its
            // rows match the latest response.
            sharedProfanityUnread = alert.UnreadCount;
            sharedProfanityAlerts.Children.Clear();
            sharedProfanityAlerts.Visibility = alert.UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateNotificationCount();
            if (alert.UnreadCount == 0)
            {
                return;
            }
            sharedProfanityAlerts.Children.Add(new TextBlock
            {
                Text = $"{alert.UnreadCount} Shared Filter Removal{(alert.UnreadCount == 1 ? "" : "s")} To Review",
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            // Each alert's handlers capture its row, its panel, the client and the epoch from this
            // check.
            foreach (var row in alert.Items)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 8) };
                panel.Children.Add(new TextBlock
                {
                    Text = $"{row.ActorName} removed “{row.Word}” · {row.AtUtc.ToLocalTime():g}",
                    TextWrapping = TextWrapping.Wrap
                });
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                var view = new Button { Content = "Review Change" };
                view.Click += (_, _) =>
                {
                    sharedProfanityTab.IsSelected = true;
                    sharedProfanityAudit.SelectedItem = ProfanityAuditDescription(row);
                    // The detail text is filled straight from the alert row, so it appears whether
                    // or not that record is among the loaded audit pages.
                    sharedProfanityDetail.Text = ProfanityAuditDescription(row);
                };
                actions.Children.Add(view);
                var acknowledge = new Button { Content = "Mark Reviewed", Margin = new Thickness(8, 0, 0, 0) };
                acknowledge.Click += async (_, _) =>
                {
                    using var ackTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    try
                    {
                        // This posts only this row's id; if the post fails or times out after 15
                        // seconds, the empty catch leaves the row in place so it can be marked
                        // again.
                        await client.Post(
                            "api/moderation/profanity/removals/ack",
                            new SharedProfanityAcknowledgement([row.Id]),
                            ackTimeout.Token);
                        // The window may have closed or the account changed while the post was
                        // pending; either way the UI is left alone.
                        if (!IsLoaded || epoch != sharedProfanityEpoch)
                        {
                            return;
                        }
                        // A newer check may already have cleared and rebuilt the panel, so the
                        // count is only decremented when this panel is still shown, and the
                        // decrement is floored at zero.
                        if (sharedProfanityAlerts.Children.Contains(panel))
                        {
                            sharedProfanityAlerts.Children.Remove(panel);
                            sharedProfanityUnread = Math.Max(0, sharedProfanityUnread - 1);
                            if (sharedProfanityUnread == 0)
                            {
                                sharedProfanityAlerts.Visibility = Visibility.Collapsed;
                            }
                            UpdateNotificationCount();
                        }
                    }
                    catch { }
                };
                actions.Children.Add(acknowledge);
                panel.Children.Add(actions);
                sharedProfanityAlerts.Children.Add(panel);
            }
        }
        catch (Exception exception)
        {
            // Failures are reported only while the notification panel is visible, and then in the
            // profanity status line; otherwise a failed background check stays silent.
            if (epoch == sharedProfanityEpoch && NotificationPanelVisible)
            {
                sharedProfanityStatus.Text = "Could not check shared-filter removals: " + Friendly(exception);
            }
        }
        finally
        {
            if (epoch == sharedProfanityEpoch)
            {
                sharedProfanityAlertBusy = false;
            }
        }
    }

#region Incomplete-sign-in readiness

    /// <summary>
    /// Locks the window to the conversation tab while sign-in setup finishes. signInReadinessOwner
    /// records the current local store, so CompleteSignInReadiness can tell whether the session it
    /// serves is still current.
    /// </summary>
    void BeginSignInReadiness()
    {
        signInReadinessOwner = local;
        signInReadinessRunning = false;
        signInReadinessComplete = false;
        // The Parent check makes the insertion and Click subscription happen once per window;
        // later calls only hide the button again, so repeated sign-ins do not add duplicate
        // handlers.
        if (retrySignInReadiness.Parent is null)
        {
            ConversationSidebarHeading.Children.Insert(1, retrySignInReadiness);
            retrySignInReadiness.Click += async (_, _) => await Run(async () => await CompleteSignInReadiness(), "BeginSignInReadiness");
        }
        retrySignInReadiness.Visibility = Visibility.Collapsed;
        AppView.SelectedItem = ConversationTab;
        // Every tab except the conversation tab is disabled; CompleteSignInReadiness re-enables
        // all of them.
        foreach (TabItem tab in AppView.Items.OfType<TabItem>())
        {
            tab.IsEnabled = tab == ConversationTab;
        }
        ConversationWorkspace.IsEnabled = false;
        timer.Start();
        Status("Finishing sign-in settings. You can browse your saved friends while this completes.");
    }

    /// <summary>
    /// Returns false without doing any work if the session changed or a run is already going. The
    /// five setup requests run concurrently; if any throws, the exception reaches the caller, ready
    /// stays false, and the finally block shows the retry button.
    /// </summary>
    async Task<bool> CompleteSignInReadiness()
    {
        var owner = account;
        var store = local;
        var client = api;
        if (owner is null || store is null || client is null || !ReferenceEquals(signInReadinessOwner, store) || signInReadinessRunning)
        {
            return false;
        }
        signInReadinessRunning = true;
        retrySignInReadiness.Visibility = Visibility.Collapsed;
        bool ready = false;
        try
        {
            await Task.WhenAll(
                client.Post("api/keys", new KeyRequest(MessageCrypto.PublicKey(store.Data.PrivateKey), store.Data.DeviceId)),
                LoadProfilePreferences(),
                RefreshContentPreferences(),
                LoadPokemonFeatureSettings(),
                LoadPresenceSettings());
            // This is rechecked after the await because a sign-out or account switch may have
            // happened while the requests ran; in that case nothing is unlocked for the old
            // session.
            if (!ReferenceEquals(signInReadinessOwner, store) || account?.UserId != owner.UserId)
            {
                return false;
            }
            // Pending messages that were held back for the agreement are unblocked, and the store
            // is saved before the UI opens.
            foreach (var entry in store.Data.History.Where(entry => entry.PendingSend && entry.AgreementRequired))
            {
                entry.AgreementRequired = false;
                entry.SendBlocked = false;
            }
            store.Save();
            foreach (TabItem tab in AppView.Items.OfType<TabItem>())
            {
                tab.IsEnabled = true;
            }
            ConversationWorkspace.IsEnabled = true;
            ready = true;
            signInReadinessComplete = true;
            RefreshHistory();
            timer.Start();
            PollRoomsSafely(true);
            PollSafely();
            RefreshInterestVocabulary();
            Status("Signed in as " + owner.DisplayName + ". Minimize the app to keep receiving messages.");
            return true;
        }
        finally
        {
            // The running flag and retry button are only touched for the same session; a stale run
            // leaves them to the next BeginSignInReadiness, which resets both.
            if (ReferenceEquals(signInReadinessOwner, store) && account?.UserId == owner.UserId)
            {
                signInReadinessRunning = false;
                if (!ready)
                {
                    retrySignInReadiness.Visibility = Visibility.Visible;
                }
            }
        }
    }

#endregion

#region Incoming support inbox

    /// <summary>
    /// The support tab is added once. The Newest button resets the cursor to 0, and the Next button
    /// moves to the cursor from the last response; both then refresh.
    /// </summary>
    void InitializeSupportUI()
    {
        InitializeSupportVaultUI();
        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ScreenHelp.Heading("Kine Support", "Support requests submitted in Kine appear here directly.", 16));
        var controls = new WrapPanel();
        var refresh = new Button { Content = "Newest Tickets" };
        refresh.Click += async (_, _) => { supportBefore = 0; await RefreshSupportInbox(true); };
        supportNext.Click += async (_, _) => { supportBefore = supportNextCursor; await RefreshSupportInbox(true); };
        controls.Children.Add(refresh);
        controls.Children.Add(supportNext);
        panel.Children.Add(controls);
        panel.Children.Add(supportStatus);
        panel.Children.Add(supportItems);
        supportTab.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // SelectedEvent is routed and also raised by selectors inside the tab's content, so only
        // events originating from the tab item itself trigger a refresh.
        supportTab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(async (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, supportTab))
            {
                await RefreshSupportInbox(true);
            }
        }));
        AppView.Items.Add(supportTab);
        RegisterAdminBadge(supportTab, "support", "Support Requests");
    }

    void ResetSupportUI()
    {
        ResetSupportContactNavigation();
        // Invalidate every support request that might still be suspended. Requests
        // created for a prior owner capture this generation and cannot repopulate
        // the next session's queues or clear its loading state.
        supportGeneration++;
        supportLoading = false;
        // Both cursors are reset so the next account starts from the first request with before=0.
        supportBefore = supportNextCursor = 0;
        supportChecked = default;
        supportForm?.Close();
        supportItems.Children.Clear();
        supportStatus.Text = "";
        supportNext.IsEnabled = false;
        // Visibility is set for the new account; if the now-hidden tab was selected, selection
        // falls back to the first tab, guarded against an empty tab control.
        supportTab.Visibility = IsFeatureRequestOwner(account) ? Visibility.Visible : Visibility.Collapsed;
        if (!IsFeatureRequestOwner(account) && ReferenceEquals(AppView.SelectedItem, supportTab) && AppView.Items.Count > 0)
        {
            AppView.SelectedIndex = 0;
        }
    }

#endregion
}
