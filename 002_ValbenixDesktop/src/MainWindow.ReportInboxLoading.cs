/*
 * Loads the moderation report queue, the signed-in user's own reports, the admin usage report, and
 * new room messages for desktop notifications. Each async loader first captures the current
 * account, API client and local store, and after every await checks that they and a generation
 * counter are unchanged, so results from a replaced session are dropped. Report loads merge server
 * pages into existing cards or the locally cached list rather than replacing them. Room checks
 * seed a baseline of last-message times on the first pass and fetch messages for at most four
 * rooms per later pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// With reset, loading starts from the newest reports (cursor 0); otherwise it pages older from
    /// the saved cursor of the chosen inbox.
    /// </summary>
    private async Task LoadReportsAsync(bool admin, bool reset)
    {
        Account? owner = account;
        ApiClient? source = api;
        LocalStore? store = local;
        int generation = reportGeneration;
        if (owner == null || source == null || store == null || admin && !IsFeatureRequestOwner(owner)) return;
        // Cached own reports are rendered before the busy check, so saved reports appear even
        // while another load is running.
        if (!admin && reset && myReportItems.Children.Count == 0) RenderCachedMyReports();
        // A second call while the same inbox is loading returns at once instead of waiting or
        // overlapping.
        if (admin ? moderationReportsBusy : myReportsBusy) return;
        // The badge generation is only taken for an admin reset, the only case that later applies
        // a badge snapshot.
        long badgeGeneration = admin && reset ? BeginReportBadgeSnapshot("reports") : 0;
        using CancellationTokenSource cancellation = new();
        if (admin) moderationReportsCancellation = cancellation; else myReportsCancellation = cancellation;
        StackPanel items = admin ? moderationReportItems : myReportItems;
        TextBlock status = admin ? moderationReportStatus : myReportStatus;
        Button older = admin ? moderationReportsOlder : myReportsOlder;
        if (admin) moderationReportsBusy = true; else myReportsBusy = true;
        older.IsEnabled = false;
        if (items.Children.Count == 0) status.Text = "Loading reports…";
        long before = reset ? 0 : admin ? moderationReportsBefore : myReportsBefore;
        try
        {
            string path = $"{(admin ? "api/admin/reports" : "api/reports")}?before={before}";
            MessageReportInbox inbox = await source.Get<MessageReportInbox>(path, cancellation.Token);
            // The response is discarded if the generation moved or the account, client or store
            // were swapped during the request.
            if (generation != reportGeneration || account?.UserId != owner.UserId || api != source || local != store) return;
            MyReportsFilter filter = new() { owner = owner, window = this };
            if (admin)
            {
                // Taken before merging, so the cursor rule below can tell a first fill from a
                // refresh.
                bool existing = moderationReportCards.Count > 0;
                foreach (MessageReport report in inbox.Items.Where(filter.IsUnfinished))
                {
                    // Unknown reports get a new card; known ones only have the status line in
                    // their first TextBlock rewritten.
                    if (!moderationReportCards.TryGetValue(report.Id, out (long Sequence, Border Card) card))
                    {
                        moderationReportCards[report.Id] = (report.Sequence, ReportCard(report, true, owner, source, false));
                        continue;
                    }
                    if (card.Card.Child is StackPanel panel && panel.Children.Count > 0 && panel.Children[0] is TextBlock dot)
                        dot.Text = (report.Responded ? "Responded" : "Awaiting Response") + " · " + report.CreatedAtUtc.ToLocalTime().ToString("g");
                }
                (long Sequence, Border Card)[] ordered = moderationReportCards.Values.OrderByDescending(r => r.Sequence).ToArray();
                // Cards are moved only when not already in place; for example, children [B, A]
                // with order [C, B, A] insert C at 0 and leave B and A untouched.
                for (int target = 0; target < ordered.Length; target++)
                {
                    Border placed = ordered[target].Card;
                    if (target < items.Children.Count && items.Children[target] == placed) continue;
                    items.Children.Remove(placed);
                    items.Children.Insert(target, placed);
                }
                // A reset refresh of an already filled queue keeps the deeper cursor, so paging
                // older does not restart from the first page.
                if (!reset || !moderationReportsLoaded || !existing)
                {
                    moderationReportsBefore = inbox.Next;
                    moderationReportsHaveOlder = inbox.HasMore;
                }
                moderationReportsLoaded = true;
                older.Visibility = Visibility.Collapsed;
                status.Text = items.Children.Count == 0 ? "No reports yet." : $"Showing {items.Children.Count} reports.";
            }
            else
            {
                // Starts from cached reports that are not dismissed, keyed by Id, so server
                // results upsert into them.
                Dictionary<Guid, MessageReport> byId = store.Data.MyReports.Where(r => !r.Dismissed).ToDictionary(r => r.Id);
                foreach (MessageReport report in inbox.Items.Where(filter.IsOwn))
                {
                    // A report dismissed on the server drops out of the cache; others are stored
                    // with evidence, participant and attachment fields cleared.
                    if (report.Dismissed) byId.Remove(report.Id);
                    else byId[report.Id] = report with { Evidence = null, SenderId = null, RecipientId = null, AttachmentId = null, AttachmentIds = null };
                }
                List<MessageReport> remembered = byId.Values.OrderByDescending(r => r.Sequence).ToList();
                // When paging, the server's HasMore wins; on reset, if the cache holds more than
                // this page (say 30 cached, 20 returned), older pages are already cached and the
                // prior flag is kept.
                store.Data.MyReportsHaveOlder = !reset ? inbox.HasMore : remembered.Count > inbox.Items.Count ? store.Data.MyReportsHaveOlder : inbox.HasMore;
                store.Data.MyReports = remembered;
                store.Data.MyReportsCheckedAtUtc = DateTime.UtcNow;
                myReportsCheckedAt = DateTime.UtcNow;
                RenderCachedMyReports();
                await store.SaveReportsAsync(owner.UserId);
                LoadModerationContacts(true);
            }
            if (admin && reset)
            {
                // The badge value is the highest sequence among dismissed reports in this page, or
                // 0 when there are none.
                ApplyReportBadgeSnapshot("reports", inbox.Items.Where(r => r.Dismissed).Select(r => r.Sequence).DefaultIfEmpty(0).Max(), badgeGeneration);
                MarkBadgeSeen("reports");
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation through this load's own token is handled here, and only the
            // moderation view shows a message.
            if (admin && generation == reportGeneration && account?.UserId == owner.UserId) status.Text = "Updates will resume automatically.";
        }
        catch (Exception ex)
        {
            if (generation == reportGeneration && account?.UserId == owner.UserId)
            {
                // The check time is recorded even on failure, while the cached list stays on
                // screen.
                if (!admin) myReportsCheckedAt = DateTime.UtcNow;
                status.Text = admin ? "Reports already loaded remain available. Updates will retry automatically. " + Friendly(ex) : "Your saved reports remain available. We’ll check for updates automatically. " + Friendly(ex);
            }
        }
        finally
        {
            // Busy flags and the stored cancellation are cleared only if no newer generation has
            // started.
            if (generation == reportGeneration)
            {
                if (admin) { moderationReportsBusy = false; moderationReportsCancellation = null; } else { myReportsBusy = false; myReportsCancellation = null; }
                older.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Applies a badge value only if no newer snapshot for the key was begun; removing the entry
    /// makes it apply once.
    /// </summary>
    private void ApplyReportBadgeSnapshot(string key, long value, long generation)
    {
        if (badgeSnapshotRequests.GetValueOrDefault(key) != generation) return;
        badgeSnapshotRequests.Remove(key);
        UpdateAdminBadge(key, value);
    }

    private async Task LoadUsageReportAsync()
    {
        ApiClient? client = api;
        Account? user = account;
        if (client == null || user == null || !(user.IsAdministrator || user.IsModerator)) return;
        // Bumping the generation and cancelling the previous request means only the latest load
        // updates the panel; each request times out after 20 seconds.
        int generation = ++usageReportGeneration;
        usageReportCancellation?.Cancel();
        usageReportCancellation?.Dispose();
        usageReportCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        CancellationToken cancellation = usageReportCancellation.Token;
        // The period comes from the selected item's Tag, defaulting to "24h".
        string period = (usagePeriod.SelectedItem as ComboBoxItem)?.Tag as string ?? "24h";
        usageLoading.Visibility = Visibility.Visible;
        usageStatus.Text = "Loading usage…";
        try
        {
            UsageReport report = await client.Get<UsageReport>($"api/admin/usage?period={Uri.EscapeDataString(period)}", cancellation);
            if (!IsCurrent()) return;
            RenderUsageReport(report);
            usageReportLoaded = true;
            usageStatus.Text = $"{report.FromUtc.ToString("g")} – {report.ToUtc.ToString("g")} UTC · Updates every minute while open";
        }
        catch (OperationCanceledException)
        {
            if (IsCurrent()) usageStatus.Text = "Usage is taking longer than expected. It will retry automatically.";
        }
        catch (Exception ex)
        {
            if (IsCurrent()) usageStatus.Text = "Could not load usage. " + Friendly(ex) + " It will retry automatically.";
        }
        finally
        {
            if (IsCurrent()) usageLoading.Visibility = Visibility.Collapsed;
        }

        bool IsCurrent() => generation == usageReportGeneration && api == client && account == user;
    }

    /// <summary>
    /// Highest message sequence already notified per room, so the same message is not announced
    /// twice.
    /// </summary>
    private readonly Dictionary<Guid, long> roomNotificationSequences = [];

    private async Task CheckRooms(ApiClient client, LocalStore store, IReadOnlyCollection<RoomSummary> rooms)
    {
        if (api != client || local != store || account == null) return;
        List<RoomSummary> joined = rooms.Where(r => r.Joined || r.Pinned).ToList();
        HashSet<Guid> seen = joined.Select(r => r.Id).ToHashSet();
        // Rooms no longer joined or pinned lose their recorded time.
        foreach (Guid id in roomNotificationTimes.Keys.Where(id => !seen.Contains(id)).ToArray()) roomNotificationTimes.Remove(id);
        Guid recipient = account.UserId;
        // The first pass only records baselines, so existing messages never raise notifications.
        if (!roomNotificationsReady)
        {
            foreach (RoomSummary room in joined) roomNotificationTimes[room.Id] = room.LastMessageAt;
            roomNotificationsReady = true;
            return;
        }
        int checks = 0;
        foreach (RoomSummary room in joined.OrderByDescending(r => r.LastMessageAt))
        {
            if (api != client || local != store || account == null || account.UserId != recipient) return;
            // A room seen for the first time gets a baseline and no notification.
            if (!roomNotificationTimes.TryGetValue(room.Id, out DateTime? prior)) { roomNotificationTimes[room.Id] = room.LastMessageAt; continue; }
            // Skips rooms with no messages or nothing newer than the recorded time.
            if (room.LastMessageAt is not DateTime latest || prior.HasValue && latest <= prior.Value) continue;
            // With nothing unread, notifications disallowed, or the room's chat active, the time
            // advances without fetching messages.
            if (room.UnreadCount == 0 || !NotificationPolicy.Allows(store.Data, Guid.Empty, DateTime.UtcNow) || roomWindows.TryGetValue(room.Id, out RoomChat? chat) && RoomSurfaceActive(chat))
            {
                roomNotificationTimes[room.Id] = latest;
                continue;
            }
            // At most four rooms are fetched per pass; later rooms keep their old time and are
            // reconsidered next pass.
            if (++checks > 4) break;
            try
            {
                RoomPage page = await client.Get<RoomPage>($"api/rooms/{room.Id}/messages");
                if (api != client || local != store || account == null || account.UserId != recipient) return;
                // Picks the newest message past the last notified sequence that
                // RoomMessageNotifies accepts for this recipient and time window.
                RoomMessage? message = page.Messages.Where(m => m.Sequence > roomNotificationSequences.GetValueOrDefault(room.Id) && RoomMessageNotifies(m, recipient, store, prior, latest)).OrderByDescending(m => m.Sequence).FirstOrDefault();
                if (message != null) roomNotificationSequences[room.Id] = message.Sequence;
                roomNotificationTimes[room.Id] = latest;
                // The chat surface is checked again because it may have become active during the
                // fetch.
                if (message == null || roomWindows.TryGetValue(room.Id, out chat) && RoomSurfaceActive(chat)) continue;
                bool available = message.ContentState == "visible";
                string title = available ? $"{message.DisplayName} · {room.Name}" : $"New Kine · {room.Name}";
                // Text is shown only for visible content; pending and other states get fixed
                // previews.
                string preview = available ? string.IsNullOrEmpty(message.Text) ? "Sent an image." : message.Text : message.ContentState == "pending" ? "A new post is available." : "A new post is hidden by your content settings or this chat’s age rules.";
                notifications ??= new(this);
                // The callback rechecks at show time whether the notification is still allowed;
                // the last argument is a key built from recipient and room ids.
                notifications.Show(title, preview, () => RoomNotificationStillAllowed(message, recipient, store), null, $"room:{recipient:N}:{room.Id:N}");
            }
            catch { continue; }
        }
    }
}
