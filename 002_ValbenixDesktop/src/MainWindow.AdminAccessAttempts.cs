using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Valbenix.Core;
namespace Valbenix.Desktop;

public partial class MainWindow : Window
    {
        private void InitializeAdminAccessUI(StackPanel usersPanel)
        {
            var accessRoot = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            accessRoot.Children.Add(ScreenHelp.Heading("Access Attempts", "Successful and failed requests, with dates, IP information and available app identifiers. An attempted username is not proof of who made the request. Viewing these records is audited.", 16));
            accessRoot.Children.Add(AdminText("IP Address, App Installation ID, Or Request Details · Optional"));
            accessRoot.Children.Add(accessQuery);

            accessRoot.Children.Add(AdminText("Username, Display Name, Or Email · Optional"));
            accessRoot.Children.Add(accessUser);
            var loadAccess = new Button { Content = "Search Access Attempts", HorizontalAlignment = HorizontalAlignment.Left };
            loadAccess.Click += async (_, _) => await LoadAdminAccess(true);
            accessRoot.Children.Add(loadAccess);
            accessRoot.Children.Add(accessStatus);
            accessRoot.Children.Add(accessRows);
            accessRoot.Children.Add(accessMore);
            accessMore.Click += async (_, _) => await LoadAdminAccess(false);
            var accessTab = new TabItem { Header = "Access Attempts", Content = new ScrollViewer { Content = accessRoot, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            adminSections.Items.Add(accessTab);
            // Badge keys must match the keys returned by api/admin/activity, or RefreshAdminBadges
            // never lights these tabs.
            RegisterAdminBadge(accessTab, "access-failures-v2", "Access Attempts");

            var installationsRoot = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            installationsRoot.Children.Add(ScreenHelp.Heading("Known App Installations", "These identify copies of Kine, not permanent hardware identities. Blocking one prevents that known installation from connecting; resetting it or using another device cannot be reliably identified as the same person. Shared computers can affect multiple people.", 16));
            installationsRoot.Children.Add(AdminText("Username, Display Name, Email, Or App Installation ID · Optional"));
            installationsRoot.Children.Add(installationUser);
            AddAdminIdentityLookup(installationsRoot, installationUser, () => LoadAdminInstallations(true), true);
            var reloadInstallations = new Button { Content = "Find Installations", HorizontalAlignment = HorizontalAlignment.Left };
            reloadInstallations.Click += async (_, _) => await LoadAdminInstallations(true);
            var cancelInstallations = new Button { Content = "Cancel Loading", HorizontalAlignment = HorizontalAlignment.Left };
            cancelInstallations.Click += (_, _) => installationCancellation?.Cancel();
            installationsRoot.Children.Add(ValbenixDialog.Actions(reloadInstallations, cancelInstallations));
            installationsRoot.Children.Add(installationStatus);
            installationsRoot.Children.Add(installationRows);
            installationsRoot.Children.Add(installationMore);
            installationMore.Click += async (_, _) => await LoadAdminInstallations(false);
            var installsTab = new TabItem { Header = "App Installations", Content = new ScrollViewer { Content = installationsRoot, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            adminSections.Items.Add(installsTab);
            RegisterAdminBadge(installsTab, "installation-failures-v2", "App Installations");
            adminSections.SelectionChanged += async (_, e) =>
            {
                // SelectionChanged bubbles up from nested selectors; only a change on
                // adminSections itself starts a load.
                if (!ReferenceEquals(e.OriginalSource, adminSections) || !installsTab.IsSelected) return;
                // Let the workspace paint its empty state first; the administrator can read
                // while the network request and initial account lookup are still in flight.
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Rechecked after the yield, because the tab may have been left or a load started
                // meanwhile.
                if (installsTab.IsSelected && !installationLoaded && !installationLoading)
                    await LoadAdminInstallations(true);
            };
        }

        private void ResetAdminAccessUI()
        {
            installationCancellation?.Cancel();
            installationCancellation = null;
            accessGeneration++;
            installationGeneration++;
            accessLoading = installationLoading = installationLoaded = false;
            accessAfter = installationAfter = 0;
            accessRows.Children.Clear();
            installationRows.Children.Clear();
            installationAccountLinks.Clear();
            accessQuery.Clear();
            accessUser.Clear();
            installationUser.Clear();
            accessStatus.Text = installationStatus.Text = "";
            accessMore.Visibility = installationMore.Visibility = Visibility.Collapsed;
            accessMore.IsEnabled = installationMore.IsEnabled = true;
            accessQuerySnapshot = accessUserSnapshot = installationUserSnapshot = "";
            adminBlockInstallations.IsChecked = false;
        }

        private async Task LoadAdminAccess(bool reset)
        {
            var client = api;
            var owner = account;
            // A More click while a page is loading is ignored; a fresh search goes ahead and
            // supersedes it through the generation.
            if (!IsFeatureRequestOwner(owner) || client is null || (!reset && accessLoading)) return;
            var username = accessUser.Text.Trim();
            var query = accessQuery.Text.Trim();
            // Changed filter text forces a restart from the first page, so pages fetched with
            // different filters never mix in one list.
            if (username != accessUserSnapshot || query != accessQuerySnapshot) reset = true;
            var generation = ++accessGeneration;
            if (reset)
            {
                accessAfter = 0;
                accessRows.Children.Clear();
                accessUserSnapshot = username;
                accessQuerySnapshot = query;
            }
            accessLoading = true;
            accessMore.IsEnabled = false;
            accessStatus.Text = "Loading access attempts…";
            try
            {
                var page = await client.Get<AdminPage<AccessAttempt>>(
                    $"api/admin/access?after={accessAfter}&limit=50&query={Uri.EscapeDataString(accessQuerySnapshot)}" +
                    (username.Length == 0 ? "" : "&person=" + Uri.EscapeDataString(username)));
                // The response belongs only to the exact client/account pair that made it.
                if (generation != accessGeneration || !ReferenceEquals(api, client) ||
                    account?.UserId != owner.UserId) return;
                foreach (var item in page.Items)
                {
                    var stack = new StackPanel();
                    stack.Children.Add(AdminText(
                        $"{item.AtUtc:u} · HTTP {item.StatusCode} · {item.Method} {item.Route}",
                        true));
                    stack.Children.Add(AdminText(
                        $"Account: {item.Username ?? "Unknown"} · {(item.AccountVerified ? "Verified session or sign-in" : "Unverified attempt")}\n" +
                        $"Account ID: {item.UserId?.ToString() ?? "—"}\n" +
                        $"Connection IP: {item.PeerIp}\n" +
                        $"Client IP: {item.ClientIp ?? "Unavailable"} · Source: {item.IpSource}\n" +
                        $"App Installation: {item.InstallationId?.ToString() ?? "Not supplied"}\n" +
                        $"Client Version: {item.ClientVersion ?? "Not supplied"}"));
                    accessRows.Children.Add(AdminCard(stack));
                }
                accessAfter = page.Next;
                accessMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
                // A page can be empty while HasMore is still true, so an empty list does not
                // always mean the search is over.
                accessStatus.Text = accessRows.Children.Count == 0
                    ? page.HasMore
                        ? "No matches in this portion of the log. Load More Attempts to continue searching."
                        : "No matching attempts."
                    : $"Showing {accessRows.Children.Count} attempts. Dates are UTC.";
            }
            catch (Exception ex)
            {
                if (generation == accessGeneration &&
                    ReferenceEquals(api, client) &&
                    account?.UserId == owner.UserId)
                    accessStatus.Text = Friendly(ex);
            }
            finally
            {
                // Only the newest call clears the loading flag, so an older call finishing late
                // cannot re-enable More while a newer page is loading.
                if (generation == accessGeneration)
                {
                    accessLoading = false;
                    accessMore.IsEnabled = true;
                }
            }
        }

        private async Task LoadAdminInstallations(bool reset)
        {
            var client = api;
            var owner = account;
            if (!IsFeatureRequestOwner(owner) || client is null ||
                (!reset && installationLoading)) return;
            var usernameQuery = installationUser.Text.Trim();
            // The same search already in flight is left running; a different search cancels it
            // below.
            if (installationLoading && usernameQuery == installationUserSnapshot) return;
            installationCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            installationCancellation = cancellation;
            if (usernameQuery != installationUserSnapshot) reset = true;
            var generation = ++installationGeneration;
            if (reset)
            {
                installationAfter = 0;
                installationRows.Children.Clear();
                installationAccountLinks.Clear();
                installationUserSnapshot = usernameQuery;
            }
            installationLoading = true;
            installationMore.IsEnabled = false;
            installationStatus.Text = "Loading app installations…";
            try
            {
                var page = await client.Get<AdminPage<AppInstallation>>(
                    $"api/admin/installations?after={installationAfter}&limit=50" +
                    (SelectedAdminIdentity(installationUser) is { } userId ? "&userId=" + userId
                        : usernameQuery.Length == 0
                        ? ""
                        : "&query=" + Uri.EscapeDataString(usernameQuery)),
                    cancellation.Token);
                // Ignore the response for an old account as well as a superseded search.
                if (generation != installationGeneration || !ReferenceEquals(api, client) ||
                    account?.UserId != owner.UserId) return;
                foreach (var item in page.Items)
                {
                    // An installation already shown is skipped, so overlapping pages add no
                    // duplicate card or count.
                    if (installationAccountLinks.ContainsKey(item.Id)) continue;
                    var linkedAccount = item.Usernames.Count != 0;
                    var details = new StackPanel();
                    if (item.LastFailure is { } failure)
                        details.Children.Add(AdminText(
                            $"Latest failure: {failure.Kind} · {failure.OccurredAtUtc:u} · " +
                            $"Outcome {failure.OutcomeCode}{(failure.ClientReported ? " · Reported by app" : "")}"));
                    details.Children.Add(AdminText(
                        $"{item.Id} · {(item.Banned ? "Blocked" : "Allowed")}", true));
                    details.Children.Add(AdminText(
                        $"Created: {item.CreatedAtUtc:u}\n" +
                        $"Last Seen: {item.LastSeenAtUtc:u}\n" +
                        $"Linked Accounts: {(linkedAccount ? string.Join(", ", item.Usernames) : "Not linked to an account yet")}"));
                    if (item.BanReason is not null)
                        details.Children.Add(AdminText("Reason: " + item.BanReason));
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.Children.Add(details);
                    var action = new Button
                    {
                        Content = item.Banned ? "Unblock" : "Block",
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(12, 0, 0, 0),
                    };
                    action.Click += async (_, _) =>
                    {
                        // Secondary identity confirmation must match before any dialog opens
                        // for an account that may have logged out while the page was on screen.
                        if (!ReferenceEquals(api, client) || account?.UserId != owner.UserId) return;
                        // Moderation needs a selected report; its id is sent with the block or
                        // unblock request.
                        if (selectedModerationReportId is not { } selectedReportId)
                        {
                            installationStatus.Text = "Choose a report before moderating an installation.";
                            return;
                        }
                        // Null means the dialog was canceled, so nothing is sent.
                        var banReason = ConfirmInstallationAction(item);
                        if (banReason is null) return;
                        action.IsEnabled = false;
                        try
                        {
                            // Block or unblock is chosen from the state shown when the card was
                            // built; a success reloads the list from the first page.
                            await client.Post($"api/admin/installations/{item.Id}/{(item.Banned ? "unban" : "ban")}",
                                new BanRequest(banReason, false, selectedReportId));
                            // A successful action may race with logout; do not reload
                            // after the session has ended.
                            if (ReferenceEquals(api, client) && account?.UserId == owner.UserId)
                                await LoadAdminInstallations(true);
                        }
                        catch (Exception ex)
                        {
                            if (ReferenceEquals(api, client) &&
                                account?.UserId == owner.UserId)
                                installationStatus.Text = Friendly(ex);
                        }
                        finally { action.IsEnabled = true; }
                    };
                    Grid.SetColumn(action, 1);
                    grid.Children.Add(action);
                    installationRows.Children.Add(AdminCard(grid));
                    installationAccountLinks[item.Id] = linkedAccount;
                }
                installationAfter = page.Next;
                installationMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
                installationLoaded = true;
                // Counts come from the link map, so they cover every loaded page. Example: 3
                // installations, 2 with usernames, gives "Showing 3 installations: 2 linked to
                // accounts, 1 not linked yet."
                var total = installationAccountLinks.Count;
                var linked = installationAccountLinks.Values.Count(value => value);
                installationStatus.Text = total == 0
                    ? "No matching app installations."
                    : $"Showing {total} installations: {linked} linked to accounts, {total - linked} not linked yet. Actions are audited.";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            { if (generation == installationGeneration && ReferenceEquals(api, client))
                installationStatus.Text = "Search canceled. Choose Find Installations to try again."; }
            catch (Exception ex)
            {
                if (generation == installationGeneration &&
                    ReferenceEquals(api, client) &&
                    account?.UserId == owner.UserId)
                    installationStatus.Text = ex is TaskCanceledException
                        ? "The host took too long to respond. Choose Find Installations to retry."
                        : Friendly(ex);
            }
            finally
            {
                // A newer call may already have replaced the field; only this call's own source is
                // cleared, then disposed.
                if (ReferenceEquals(installationCancellation, cancellation)) installationCancellation = null;
                cancellation.Dispose();
                if (generation == installationGeneration)
                {
                    installationLoading = false;
                    installationMore.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the trimmed reason, or null when canceled. Confirm stays disabled until the
        /// reason has non-whitespace text; at most 500 characters.
        /// </summary>
        private string? ConfirmInstallationAction(AppInstallation item)
        {
            var dialog = ValbenixDialog.Create(
                this, item.Banned ? "Unblock App Installation" : "Block App Installation", 520, 330,
                "ConfirmInstallationAction");
            var panel = new DockPanel { Margin = new Thickness(20) };
            var reason = new TextBox { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var confirm = new Button { Content = "Confirm", IsEnabled = false };
            var cancel = new Button { Content = "Cancel", IsCancel = true };
            var actions = ValbenixDialog.Actions(confirm, cancel);
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            var field = new StackPanel();
            field.Children.Add(AdminText("App Installation: " + item.Id));
            field.Children.Add(AdminText("Reason · Required"));
            field.Children.Add(reason);
            panel.Children.Add(field);
            reason.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(reason.Text);
            confirm.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(reason.Text)) dialog.DialogResult = true; };
            cancel.Click += (_, _) => dialog.DialogResult = false;
            dialog.Content = panel;
            dialog.Loaded += (_, _) => reason.Focus();
            return dialog.ShowDialog() == true ? reason.Text.Trim() : null;
        }

        private void RegisterAdminBadge(TabItem tab, string key, string label)
        {
            // The first registration of a key wins; later calls for the same key change nothing.
            if (badgeTabs.ContainsKey(key)) return;
            badgeTabs[key] = (tab, label);
            // "friends" is the only non-admin tab; "pokemon" sorts after the other admin tabs,
            // which all share order 0.
            GroupedTabPanel.SetIsAdmin(tab, key != "friends");
            GroupedTabPanel.SetAdminOrder(tab, key == "pokemon" ? 1 : 0);
            var admin = key != "friends";
            var tabBackground = ThemePalette.Brush("AdminTab");
            var contentPanel = new StackPanel { Orientation = Orientation.Horizontal };
            contentPanel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = admin ? ThemePalette.Brush("OnAdminTab") : ThemePalette.Brush("Text"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = admin ? ThemePalette.Brush("OnAdminTab") : ThemePalette.Brush("Error"),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                ToolTip = key == "access-failures-v2"
                    ? "An account exhausted all 15 recovery-code guesses"
                    : "New information"
            };
            if (key == "friends")
            {
                messagesUnreadLabel = new TextBlock
                {
                    Foreground = ThemePalette.Brush("OnAccent"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                messagesUnreadBadge = new Border
                {
                    Background = ThemePalette.Brush("Accent"),
                    CornerRadius = new CornerRadius(11),
                    MinWidth = 22,
                    Height = 22,
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(7, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed,
                    Child = messagesUnreadLabel,
                };
                contentPanel.Children.Add(messagesUnreadBadge);
            }
            else contentPanel.Children.Add(dot);
            // For "friends" the dot is stored but not placed in the header; that header shows
            // messagesUnreadBadge instead.
            badgeIndicators[key] = dot;
            if (admin)
            {
                tab.Background = tabBackground;
                tab.Padding = new Thickness(8, 6, 8, 6);
                tab.Margin = new Thickness(0, 2, 2, 0);
                tab.MinHeight = 32;
                tab.Header = contentPanel;
            }
            else tab.Header = contentPanel;
            // Preview mouse events also arrive from clicks inside the tab's content; only header
            // clicks acknowledge the badge.
            tab.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject originalSource &&
                    HeaderSource(originalSource, tab)) QueueBadgeAcknowledgment(key, tab);
            };
            tab.GotKeyboardFocus += (_, e) =>
            {
                // Only focus on the tab itself counts, not focus moving to a control in its
                // content.
                if (ReferenceEquals(e.OriginalSource, tab)) QueueBadgeAcknowledgment(key, tab);
            };
            RenderAdminBadge(key);
        }

        /// <summary>
        /// Acknowledgment is deferred to Background priority so the click's selection change has
        /// been applied; the set keeps one pending acknowledgment per key.
        /// </summary>
        private void QueueBadgeAcknowledgment(string key, TabItem tab)
        {
            // The unselected friends header is a read shortcut, not content currently shown.
            if (key == "friends" || !pendingBadgeAcknowledgments.Add(key)) return;
            var owner = account;
            var cache = local;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                pendingBadgeAcknowledgments.Remove(key);
                // Counted as seen only if the tab is still selected and the same account and store
                // are open.
                if (tab.IsSelected && account == owner && ReferenceEquals(local, cache))
                    MarkBadgeSeen(key);
            }));
        }

        /// <summary>
        /// Walks up from the clicked element; reaching the presenter that shows the tab's content
        /// means the click was in the content, not the header.
        /// </summary>
        private static bool HeaderSource(DependencyObject source, TabItem tab)
        {
            for (var current = source; current is not null;
                 current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, tab)) return true;
                if (current is ContentPresenter presenter && ReferenceEquals(presenter.Content, tab.Content))
                    return false;
            }
            return false;
        }

        private void UpdateAdminBadge(string key, long value)
        {
            var baseline = ActivityCursor.Advance(
                badgeKnown.GetValueOrDefault(key), value);
            if (badgeKnown.TryGetValue(key, out var previous) &&
                previous == baseline) return;
            badgeKnown[key] = baseline;
            RenderAdminBadge(key);
            RenderAdminBadge("admin");
        }

        private long BeginReportBadgeSnapshot(string key)
            => badgeSnapshotRequests[key] = ++badgeSnapshotRequestSequence;

        /// <summary>
        /// No badge is unread while signed out or without a store.
        /// </summary>
        private bool BadgeUnread(string key) =>
            account is not null && local is not null &&
            ActivityCursor.Unread(badgeKnown.GetValueOrDefault(key), local.Data.AdminBadgeSeen.GetValueOrDefault(key));

        // The Moderation tab also lights up while one of its own sections has new information.
        private void RenderAdminBadge(string key)
        {
            if (!badgeIndicators.TryGetValue(key, out var dot)) return;
            // && binds tighter than ||, so only "admin" aggregates, and only over tabs currently
            // hosted in adminSections.
            var unread = BadgeUnread(key) || key == "admin" && badgeTabs.Any(pair =>
                pair.Key != "admin" && ReferenceEquals(pair.Value.tab.Parent, adminSections) && BadgeUnread(pair.Key));
            dot.Visibility = unread ? Visibility.Visible : Visibility.Collapsed;
            if (badgeTabs.TryGetValue(key, out var registered))
                System.Windows.Automation.AutomationProperties.SetName(registered.tab, registered.title + (unread ? " · New information" : ""));
        }

        private void MarkBadgeSeen(string key)
        {
            var cache = local;
            if (account is null || cache is null) return;
            var latest = badgeKnown.GetValueOrDefault(key);
            // The seen cursor never moves backward; an equal or older value does nothing.
            if (latest <= cache.Data.AdminBadgeSeen.GetValueOrDefault(key)) return;
            ActivityCursor.MarkSeen(cache.Data.AdminBadgeSeen, key, latest);
            PersistBadgeSeen(cache);
            RenderAdminBadge(key);
            RenderAdminBadge("admin");
        }

        // Seen cursors are written to the account's badge vault once per burst of changes.
        private async void PersistBadgeSeen(LocalStore cache)
        {
            // One save per store at a time; the yield lets a burst of marks collect before the
            // single save runs.
            if (!pendingBadgeSaves.Add(cache)) return;
            try
            {
                await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.Background);
                await cache.SaveBadgeSeenAsync();
            }
            catch (Exception ex) { if (ReferenceEquals(local, cache)) Status("Could not save which updates you have seen. " + Friendly(ex)); }
            finally { pendingBadgeSaves.Remove(cache); }
        }

        // Operators learn the newest access and installation failures with each ancillary poll.
        private async Task RefreshAdminBadges()
        {
            var client = api;
            var owner = account;
            if (!IsFeatureRequestOwner(owner) || client is null) return;
            // A snapshot number is taken per key before the request, so each result can be matched
            // to its request.
            var snapshots = badgeTabs.Keys.ToDictionary(key => key, BeginReportBadgeSnapshot);
            var activity = await client.Get<Dictionary<string, long>>("api/admin/activity");
            // Results are dropped if the client or account changed during the request.
            if (!ReferenceEquals(api, client) || account?.UserId != owner!.UserId) return;
            foreach (var (key, value) in activity)
                if (snapshots.TryGetValue(key, out var generation)) ApplyReportBadgeSnapshot(key, value, generation);
        }
    }
