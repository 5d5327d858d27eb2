/*
 * Builds and runs the two report tabs of the main window: a reporter's own reports and an
 * administrator's moderation queue. InitializeReportsUI builds both tabs once and wires the timers
 * and teardown. ResetReportsUI clears every report field and restarts loading for the current
 * account. The async paths capture account, api, local and reportGeneration before awaiting, then
 * drop their result if any of them changed, so a reply that arrives after sign-out or reset never
 * reaches the UI or cache. Reporter cards come from the local cache, which RenderCachedMyReports
 * redraws only when a signature of its contents changes.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using DO = System.Windows.Documents;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow {
    void InitializeReportsUI() {
        // The loop body runs twice, first for the reporter tab (false) and then for the
        // administrator tab (true), so every control choice below is switched on admin.
        foreach (var admin in new[] { false, true }) {
            var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(ScreenHelp.Heading(
                admin ? "Message Reports" : "Your Message Reports",
                admin ? "Every report stays Awaiting Response until a moderation response is sent. Viewing a report does not answer it."
                      : "Responses from Kine moderation arrive here. Private-conversation reports are visible only to you and Rowan Hale as the administrator. Public-room reports may also be reviewed by moderators.", 16));
            if (admin) {
                var finish = new Button { Content = "Finish Investigation", HorizontalAlignment = HorizontalAlignment.Left };
                finish.Click += async (_, _) => await FinishModerationInvestigation();
                panel.Children.Add(finish);
            }
            panel.Children.Add(admin ? moderationReportStatus : myReportStatus);
            panel.Children.Add(admin ? moderationReportItems : myReportItems);
            var older = admin ? moderationReportsOlder : myReportsOlder;
            // Both older buttons get this handler, but only the reporter panel places its button
            // below; the administrator tab pages through the scroll handler instead.
            older.Click += async (_, _) => await LoadReportsAsync(admin, false);
            if (!admin) {
                panel.Children.Add(older);
                AddModerationContactInbox(panel);
            }
            var tab = admin ? moderationReportsTab : myReportsTab;
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            tab.Content = admin
                ? InvestigationSplit(scroll, moderationInvestigationHost)
                : scroll;
            // For the reporter, any scroll can bring unread responses into view, so visible
            // notices are re-checked after each scroll change.
            if (!admin) scroll.ScrollChanged += async (_, _) => await MarkVisibleModerationNoticesRead();
            if (admin) scroll.ScrollChanged += async (_, e) => {
                // Pages only while scrolling down with under 220 pixels left and the server
                // reporting more; for example, ScrollableHeight 1000 and offset 850 leave 150 and
                // trigger a load of older reports.
                if (e.VerticalChange > 0 && scroll.ScrollableHeight - scroll.VerticalOffset < 220
                    && moderationReportsHaveOlder) await LoadReportsAsync(true, false);
            };
            tab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(async (_, e) => {
                // Selected is a routed event that also bubbles up from selectors nested inside the
                // tab, so only a selection of this tab itself is acted on.
                if (!ReferenceEquals(e.OriginalSource, tab)) return;
                if (!admin) {
                    RenderCachedMyReports();
                    // Loaded priority runs the read check after the cached cards have been laid
                    // out, so their visibility can be judged.
                    Dispatcher.BeginInvoke(new Action(() => _ = MarkVisibleModerationNoticesRead()), DispatcherPriority.Loaded);
                    // Cached data is shown immediately; tab changes after a recent load must not
                    // spend the person's place repeatedly re-reading every report. The scheduled
                    // activity poll brings forward a changed overview.
                    if (DateTime.UtcNow - myReportsCheckedAt < TimeSpan.FromSeconds(30)) return;
                }
                // A true second argument is used on every refresh path, while the paths that fetch
                // older reports pass false.
                await LoadReportsAsync(admin, true);
            }));
        }
        adminSections.Items.Add(moderationReportsTab);
        RegisterAdminBadge(moderationReportsTab, "reports", "Reports");
        AppView.Items.Add(myReportsTab);
        reportTimer.Tick += async (_, _) => await RefreshReportActivity();
        // The timer ticks regardless, but reloads only while both the outer moderation tab and the
        // reports tab inside it are selected.
        moderationReportRefreshTimer.Tick += async (_, _) => {
            if (adminModerationTab.IsSelected && moderationReportsTab.IsSelected)
                await LoadReportsAsync(true, true);
        };
        Closed += (_, _) => {
            reportTimer.Stop();
            moderationReportRefreshTimer.Stop();
            // Raising reportGeneration makes every in-flight task fail its generation check and
            // discard its result, while the cancellations stop pending loads.
            reportGeneration++;
            myReportsCancellation?.Cancel();
            moderationReportsCancellation?.Cancel();
        };
    }

    /// <summary>
    /// Returns all report state to empty and, when an account is signed in, starts the cache
    /// render, timers, list load and activity poll again.
    /// </summary>
    void ResetReportsUI() {
        ClearInvestigationWorkspace();
        finishedModerationReports.Clear();
        investigationResponseDrafts.Clear();
        ResetModerationContacts();
        moderationReportRefreshTimer.Stop();
        moderationReportCards.Clear();
        moderationReportsLoaded = moderationReportsHaveOlder = false;
        selectedModerationReportId = null;
        // Cancelling and raising the generation before clearing the busy flags means the finally
        // blocks of older tasks see a mismatch and leave the new flags alone.
        myReportsCancellation?.Cancel();
        moderationReportsCancellation?.Cancel();
        reportGeneration++;
        reportTimer.Stop();
        reportActivityBusy = myReportsBusy = moderationReportsBusy = false;
        myReportsBefore = moderationReportsBefore = reportNotificationSequence = 0;
        myReportItems.Children.Clear();
        moderationReportItems.Children.Clear();
        myReportStatus.Text = moderationReportStatus.Text = "";
        myReportsOlder.Visibility = moderationReportsOlder.Visibility = Visibility.Collapsed;
        myReportsTab.Header = "My Reports";
        // Signed-out users have no reports, so the tab is hidden until an account is present.
        myReportsTab.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
        myReportsCheckedAt = default;
        reportCacheResponseSequence = 0;
        // An empty signature never matches a computed one, so the next render always rebuilds the
        // cards.
        myReportsRenderSignature = "";
        // Closing a window fires its Closed handler, which removes it from reportWindows, so the
        // loop walks a copy.
        foreach (var report in reportWindows.ToArray()) report.Close();
        reportWindows.Clear();
        if (account != null) {
            // The signed-in person's cache becomes useful before the first network request.
            RenderCachedMyReports();
            reportTimer.Start();
            // Only accounts that pass IsFeatureRequestOwner get the periodic moderation queue
            // refresh.
            if (IsFeatureRequestOwner(account)) moderationReportRefreshTimer.Start();
            _ = LoadReportsAsync(false, true);
            _ = RefreshReportActivity();
        }
    }

    /// <summary>
    /// Polls a small activity summary and reacts to it: redraws the tab header dot, notifies about
    /// a newer response, refreshes the one changed report, reloads contacts and, at most once a
    /// minute, the full list. reportActivityBusy keeps polls from overlapping.
    /// </summary>
    async Task RefreshReportActivity() {
        var owner = account; var client = api; var cache = local; var generation = reportGeneration;
        if (owner == null || client == null || cache == null || reportActivityBusy) return;
        reportActivityBusy = true;
        try {
            var activity = await client.Get<MessageReportActivity>("api/reports/activity");
            // A reset, sign-out or client change during the request makes this result stale, so it
            // is dropped.
            if (generation != reportGeneration || account?.UserId != owner.UserId || api != client) return;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = "My Reports" });
            // Report and contact unread counts are summed, so 0 unread reports and 2 unread
            // contacts still show the red dot.
            if (activity.Unread + activity.ContactsUnread > 0) header.Children.Add(new Ellipse {
                Width = 8, Height = 8, Fill = Brushes.Red, Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "New moderation response"});
            myReportsTab.Header = header;
            var latest = activity.Latest;
            // reportNotificationSequence is 0 after reset, so the first poll after sign-in can
            // announce the latest response, and each later one only a higher sequence.
            if (latest != null && latest.Sequence > reportNotificationSequence) {
                reportNotificationSequence = latest.Sequence;
                if (NotificationPolicy.Allows(cache.Data, latest.AdminId, DateTime.UtcNow)) {
                    try {
                        notifications ??= new WindowsNotifications(this);
                        // The condition passed along re-checks that the same cache and account are
                        // still active and that the policy still allows this administrator's
                        // notices.
                        notifications.Show("Kine Moderation Response", latest.Message,
                            () => ReferenceEquals(local, cache)
                                && account?.UserId == owner.UserId
                                && NotificationPolicy.Allows(cache.Data, latest.AdminId, DateTime.UtcNow),
                            null);
                    } catch { }
                }
                // A pushed notification may identify the report; refresh only this person's cache.
                _ = LoadReportsAsync(false, true);
            }
            var changed = activity.Latest;
            // reportCacheResponseSequence is tracked apart from the notification sequence and
            // advances only after RefreshMyReportAsync returns with the context unchanged, so a
            // failed refresh throws to the catch and is retried on the next poll.
            if (changed != null && changed.Sequence > reportCacheResponseSequence && activity.ReportId is { } changedReport) {
                await RefreshMyReportAsync(changedReport, owner, cache, client, generation);
                if (generation == reportGeneration && ReferenceEquals(local, cache)
                    && account?.UserId == owner.UserId)
                    reportCacheResponseSequence = changed.Sequence;
            }
            LoadModerationContacts(true);
            // Full reloads from the poll are limited to one per minute after the last completed
            // check.
            if (DateTime.UtcNow - myReportsCheckedAt >= TimeSpan.FromMinutes(1))
                _ = LoadReportsAsync(false, true);
        } catch (Exception ex) {
            // The overview is only a reminder. Manual refresh and opening the tab retain access.
            if (generation == reportGeneration && account?.UserId == owner.UserId
                && AppView.SelectedItem == myReportsTab && !myReportsBusy)
                myReportStatus.Text = "Could not check responses. " + Friendly(ex);
        } finally {
            // After a reset the flag belongs to the new generation, so an old task must not clear
            // it.
            if (generation == reportGeneration) reportActivityBusy = false;
        }
    }

    /// <summary>
    /// Recomputes a cached report's Unread flag against the sequence read so far and saves the
    /// cache for that reporter.
    /// </summary>
    async Task MarkCachedReportRead(Guid id, long through, Account owner, ApiClient client) {
        if (local is not { } cache || account?.UserId != owner.UserId || api != client) return;
        // Both the report id and the reporter id must match, so another account's cached entry is
        // never touched.
        var index = cache.Data.MyReports.FindIndex(r => r.Id == id && r.ReporterId == owner.UserId);
        if (index < 0) return;
        var report = cache.Data.MyReports[index];
        // Unread stays true when any reply is newer than through; with replies at 4 and 7, through
        // 5 leaves it true and through 7 makes it false.
        cache.Data.MyReports[index] = report with { Unread = report.Replies.Any(r => r.Sequence > through) };
        await cache.SaveReportsAsync(owner.UserId);
    }

    /// <summary>
    /// Opens the dialog for reporting a message. Only messages already in server history and not
    /// still pending can be reported, and only with a signed-in account and client.
    /// </summary>
    void ReportMessage_Click(object sender, RoutedEventArgs e) {
        var entry = ActionMessage(sender);
        var owner = account; var client = api;
        if (entry == null || entry.PendingSend || !entry.ServerHistory || owner == null || client == null) return;
        var window = ContentDialog("Report Message"); reportWindows.Add(window);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(AdminText("Tell Moderation What Happened", true));
        panel.Children.Add(AdminText("Your reason and a protected copy of this message and its edit history will be available to Rowan Hale as the administrator. The other person is not notified. Look in My Reports for a response.", bold: false));
        panel.Children.Add(AdminText("Reason · Required", bold: false));
        var reason = new TextBox { MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160 }; panel.Children.Add(reason);
        var status = AdminText("", bold: false); panel.Children.Add(status);
        var send = new Button { Content = "Send Report" }; var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => window.Close();
        panel.Children.Add(ValbenixDialog.Actions(send, cancel));
        // The id is created once per dialog, so a retry after a failed send posts the same report
        // id again.
        var id = Guid.NewGuid(); bool active = true;
        send.Click += async (_, _) => {
            if (account?.UserId != owner.UserId || api != client) {
                status.Text = "Sign in again before sending this report."; return;
            }
            var text = reason.Text.Trim();
            if (text.Length == 0) { status.Text = "Please enter a reason for this report."; reason.Focus(); return; }
            send.IsEnabled = false; status.Text = "Sending your report…";
            try {
                await client.Post<Guid>("api/reports", new MessageReportSubmission(id, entry.Id, text));
                // active turns false when the dialog closes, so a late reply does not update a
                // closed window.
                if (!active || account?.UserId != owner.UserId || api != client) return;
                status.Text = "Report received. A moderation response will appear in My Reports.";
                reason.IsReadOnly = true; cancel.Content = "Close";
                // Refreshes the reporter's list in the background so the new report appears in My
                // Reports.
                LoadReportsAsync(false, true);
            } catch (Exception ex) { if (active) { status.Text = "Your reason is still here. " + Friendly(ex); send.IsEnabled = true; } }
        };
        // Closing marks the dialog inactive and drops it from reportWindows, which ResetReportsUI
        // closes in bulk.
        window.Closed += (_, _) => { active = false; reportWindows.Remove(window); };
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.ContentRendered += (_, _) => reason.Focus(); ValbenixDialog.ShowTask(window);
    }

    /// <summary>
    /// Draws the reporter's cards from the local cache alone, newest sequence first, with no
    /// network request, and updates paging and status text to match.
    /// </summary>
    void RenderCachedMyReports() {
        var owner = account; var client = api; var cache = local;
        if (owner == null || client == null || cache == null) return;
        var reports = cache.Data.MyReports.Where(new MyReportsFilter { owner = owner, window = this }.IsOwn)
            .OrderByDescending(r => r.Sequence).ToArray();
        // The signature lists the user id plus, per report, its id, Responded, Unread, reply count
        // and last reply sequence; for example "u1:a:False:True:1:9". A new reply or another
        // signed-in user changes it, while an unchanged cache leaves the cards in place.
        var signature = owner.UserId + ":" + string.Join("|", reports.Select(r =>
            $"{r.Id}:{r.Responded}:{r.Unread}:{r.Replies.Count}:{r.Replies.LastOrDefault()?.Sequence}"));
        if (signature != myReportsRenderSignature) {
            myReportsRenderSignature = signature;
            myReportItems.Children.Clear();
            foreach (var report in reports) myReportItems.Children.Add(ReportCard(report, false, owner, client));
        }
        // Reports are sorted newest first, so the last one has the lowest sequence; shown
        // sequences 12, 9 and 5 give 5 as the paging point, and an empty list gives 0.
        myReportsBefore = reports.LastOrDefault()?.Sequence ?? 0;
        myReportsOlder.Visibility = cache.Data.MyReportsHaveOlder ? Visibility.Visible : Visibility.Collapsed;
        // No reports gives "No reports yet." once the cache records a completed check, and
        // "Loading reports…" before that.
        myReportStatus.Text = reports.Length != 0 ? $"Showing {reports.Length} reports. Moderator responses appear below each report." :
            (cache.Data.MyReportsCheckedAtUtc != null ? "No reports yet." : "Loading reports…");
    }

    /// <summary>
    /// Builds one report card. Administrators get a compact card that opens an investigation;
    /// reporters get their reason, every response in time order, a dismiss button and retained
    /// image buttons.
    /// </summary>
    Border ReportCard(MessageReport report, bool admin, Account owner, ApiClient client, bool evidenceLoaded = false) {
        if (admin) {
            var panel = new StackPanel();
            panel.Children.Add(AdminText((report.Responded ? "Responded" : "Awaiting Response")
                + " · " + report.CreatedAtUtc.ToLocalTime().ToString("g"), bold: true));
            panel.Children.Add(AdminText("Reported by @" + report.ReporterName, bold: false));
            panel.Children.Add(AdminText(report.Reason, bold: false));
            var open = new Button { Content = "Start Investigation", HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(open);
            var feedback = AdminText("", bold: false); panel.Children.Add(feedback);
            // The opener object holds the button, feedback text and a card context, so its click
            // handler works from this report and the captured owner and client.
            open.Click += new ReportInvestigationOpener { open = open, feedback = feedback, card = new MyReportCard { window = this, owner = owner, client = client, report = report } }.OnOpenClick;
            return AdminCard(panel);
        }
        var outer = new StackPanel();
        var header = new DockPanel();
        outer.Children.Add(header);
        var dismiss = new Button { Content = "Dismiss", Width = 72, Height = 72,
            Padding = new Thickness(6), Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top, ToolTip = "Dismiss Report" };
        AutomationProperties.SetName(dismiss, "Dismiss this report");
        DockPanel.SetDock(dismiss, Dock.Right);
        header.Children.Add(dismiss);
        header.Children.Add(AdminText($"Reported {report.CreatedAtUtc.ToLocalTime():g}", true));
        outer.Children.Add(AdminText("Your Reason", true));
        outer.Children.Add(AdminText(report.Reason, bold: false));
        foreach (var reply in report.Replies.OrderBy(r => r.CreatedAtUtc)) {
            outer.Children.Add(AdminText($"{reply.AdminName} responded {reply.CreatedAtUtc.ToLocalTime():g}", true));
            outer.Children.Add(AdminText(reply.Message, bold: false));
        }
        if (report.Replies.Count == 0) outer.Children.Add(AdminText("Awaiting A Moderator Response", bold: false));
        var status = AdminText("", bold: false); outer.Children.Add(status);
        var card = AdminCard(outer);
        dismiss.Click += async (_, _) => {
            dismiss.IsEnabled = false;
            void Restore() { dismiss.IsEnabled = true; }
            try {
                if (account?.UserId != owner.UserId || api != client) { Restore(); return; }
                // The report's sequence is sent with the dismiss request along with its id.
                await client.Post<string>($"api/reports/{report.Id}/dismiss/{report.Sequence}", null);
                if (account?.UserId != owner.UserId || api != client) { Restore(); return; }
                var cache = local;
                // A null cache makes the pattern fail, so nothing is removed; otherwise only this
                // owner's copy of the report is dropped before the cache is saved and redrawn.
                if (cache?.Data.MyReports.FindIndex(new ReportMatch { id = report.Id, owner = owner }.IsOwnReport) is int index and >= 0)
                    cache.Data.MyReports.RemoveAt(index);
                if (cache != null && account?.UserId == owner.UserId) await cache.SaveReportsAsync(owner.UserId);
                RenderCachedMyReports();
                _ = LoadReportsAsync(false, true);
            } catch { status.Text = "Could not file this report away. It is still open for another moderator."; Restore(); }
        };
        card.Tag = report;
        // Cards with retained attachments rewrap their content in a new stack each time they load,
        // moving outer out of an earlier stack if there is one, and add one button per attachment.
        card.Loaded += async (_, _) => {
            if (report.AttachmentIds is not { Count: > 0 } attachments) return;
            int generation = reportGeneration;
            var stack = new StackPanel();
            card.Child = stack;
            (outer.Parent as Panel)?.Children.Remove(outer);
            stack.Children.Add(outer);
            async Task Capture(Guid attachment) {
                Button Button(string text, RoutedEventHandler click) {
                    var button = new Button { Content = text, Tag = attachment, HorizontalAlignment = HorizontalAlignment.Left };
                    button.Click += click; return button;
                }
                // The fetched bytes are not kept here; the button loads the image again through
                // ShowReportedRoomImage when clicked.
                try { await client.GetBytes($"api/reports/{report.Id}/post-images/{attachment}"); }
                catch { stack.Children.Add(Button("Retained image", async (_, _) => await ShowReportedRoomImage(attachment, owner, client, report.Id))); return; }
                // A later Loaded may have replaced the stack, or the session may have changed; the
                // Tag check also keeps one button per attachment in this stack.
                if (!ReferenceEquals(card.Child, stack) || generation != reportGeneration
                    || account?.UserId != owner.UserId || api != client
                    || stack.Children.OfType<Button>().Any(button => (Guid)button.Tag == attachment)) return;
                var button = Button("Retained image", async (_, _) => await ShowReportedRoomImage(attachment, owner, client, report.Id));
                stack.Children.Add(button);
            }
            foreach (var id in attachments) _ = Capture(id);
        };
        return card;
    }

    /// <summary>
    /// Shows one retained image in its own dialog. Without personalPostReport it uses the
    /// administrator room attachment route, scoped to investigationReport or else the selected
    /// report; with it, the administrator or reporter post image route, depending on
    /// IsFeatureRequestOwner.
    /// </summary>
    async Task ShowReportedRoomImage(Guid attachment, Account owner, ApiClient client, Guid? personalPostReport = null, Guid? investigationReport = null) {
        // Non-administrators may only open an image tied to their own post report, and any account
        // needs CanExchangeImages.
        if (account?.UserId != owner.UserId || api != client || (personalPostReport == null && !IsFeatureRequestOwner(owner)) || !owner.CanExchangeImages) return;
        var dialog = ValbenixDialog.Create(this, personalPostReport == null ? "Retained Room Image" : "Reported Post Picture", 840, 680); reportWindows.Add(dialog);
        // The dialog is tracked in both lists so either bulk close reaches it, and its Closed
        // handler removes it from both.
        investigationImageWindows.Add(dialog);
        var panel = new DockPanel { Margin = new Thickness(18) };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => dialog.Close(); DockPanel.SetDock(close, Dock.Bottom); panel.Children.Add(close);
        var status = AdminText("Loading retained image…", bold: false); DockPanel.SetDock(status, Dock.Top); panel.Children.Add(status);
        var image = new Image { Stretch = Stretch.Uniform }; panel.Children.Add(image);
        // Clearing the image source on close releases the decoded picture held by the dialog.
        bool active = true; dialog.Closed += (_, _) => { active = false; image.Source = null; reportWindows.Remove(dialog);
            investigationImageWindows.Remove(dialog); }; dialog.Content = panel; dialog.Show();
        // bytes is declared outside the try so the finally block can zero the download after
        // decoding or failure.
        byte[]? bytes = null;
        try {
            bytes = await client.GetBytes(personalPostReport == null
                ? $"api/admin/room-attachments/{attachment}?reportId={investigationReport ?? selectedModerationReportId}"
                : IsFeatureRequestOwner(owner)
                    ? $"api/admin/reports/{personalPostReport}/post-images/{attachment}"
                    : $"api/reports/{personalPostReport}/post-images/{attachment}");
            if (!active || account?.UserId != owner.UserId || api != client) return;
            var snapshot = bytes;
            // Decoding runs off the UI thread on a fixed reference to the downloaded buffer, and
            // the result is used only if the dialog and session are still current.
            var decoded = await Task.Run(() => AnimatedPictures.Decode(snapshot));
            if (!active || account?.UserId != owner.UserId || api != client) return;
            image.Source = decoded; status.Text = "Retained image · Administrator access is audited.";
        } catch (Exception ex) { if (active) status.Text = Friendly(ex); }
        finally { if (bytes != null) CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Any size change of the main responsive area re-runs the shell layout update.
    /// </summary>
    void MainResponsive_SizeChanged(object sender, SizeChangedEventArgs e) {
        UpdateResponsiveShell();
    }
}
