/*
 * Refreshes three pieces of main-window state in the background: capture consent for one capture
 * view, the user's capture role, and the personal post notification panel with its page cache and
 * Windows toast. Each method snapshots the api client, the account and a generation or epoch
 * counter before awaiting, and drops the result if any of them changed during the request. Consent
 * and role results are valid for 8 seconds and are not re-read for 5 seconds. Both end by calling
 * ApplyCaptureWindows. The notification refresh reads the head page, delegates reactions and
 * mentions, pages older posts into a cache while the panel is open, advances a persisted cursor
 * and rebuilds the rows.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Valbenix.Core;
using WpfApp = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace Valbenix.Desktop;

public partial class MainWindow
{
/// <summary>
/// Fetches the consent state at view.Path and stores it on the view with an 8-second validity. The
/// finally block clears Busy and reapplies capture windows on every path, including the
/// stale-result returns.
/// </summary>
private async Task RefreshCaptureConsentView(CaptureView view)
{
    var consentApi = api;
    var consentUser = account?.UserId;
    // Returns before Busy is set, so a missing client, a signed-out user or a disposed view leaves
    // the view's flags untouched.
    if (consentApi is null || !consentUser.HasValue || view.Disposed) return;
    var generation = view.Generation;
    // NextRead is set before the await, so it applies even when the request hangs or fails.
    view.Busy = true; view.NextRead = DateTime.UtcNow.AddSeconds(5);
    try
    {
        var state = await consentApi.Get<CaptureConsentState>(view.Path);
        // A bumped view generation, a swapped api instance or a different user means the answer
        // belongs to an older session. Example: a sign-out mid-request makes account?.UserId
        // differ, so State is not overwritten.
        if (view.Disposed || generation != view.Generation || !ReferenceEquals(api, consentApi) ||
            account?.UserId != consentUser) return;
        view.State = state; view.Error = ""; view.ValidUntil = DateTime.UtcNow.AddSeconds(8);
        RenderCaptureView(view);
    }
    catch
    {
        if (view.Disposed || generation != view.Generation || !ReferenceEquals(api, consentApi) ||
            account?.UserId != consentUser) return;
        // The previous State is kept, but ValidUntil drops to default(DateTime) and the error text
        // is rendered.
        view.ValidUntil = default; view.Error = "Capture permission could not be confirmed. Capture remains disabled in Kine.";
        RenderCaptureView(view);
    }
    finally { view.Busy = false; ApplyCaptureWindows(); }
}

/// <summary>
/// Mirrors the consent refresh for the window-wide role, using captureGeneration instead of a
/// per-view generation.
/// </summary>
private async Task RefreshCaptureRole()
{
    var roleApi = api;
    var roleUser = account?.UserId;
    if (roleApi is null || !roleUser.HasValue) return;
    var generation = captureGeneration;
    captureRoleBusy = true; nextCaptureRoleRead = DateTime.UtcNow.AddSeconds(5);
    try
    {
        var role = await roleApi.Get<CaptureRole>("api/capture/role");
        if (generation != captureGeneration || !ReferenceEquals(api, roleApi) ||
            account?.UserId != roleUser) return;
        captureRoleBypass = role.CanBypass;
        captureRoleValidUntil = DateTime.UtcNow.AddSeconds(8);
    }
    catch
    {
        if (generation != captureGeneration || !ReferenceEquals(api, roleApi) ||
            account?.UserId != roleUser) return;
        // On a failed read, bypass is turned off instead of keeping the last known value.
        captureRoleBypass = false; captureRoleValidUntil = default;
    }
    finally
    {
        // If the generation moved on while awaiting, captureRoleBusy is left as it is for whatever
        // now owns the new generation.
        if (generation == captureGeneration) captureRoleBusy = false;
        ApplyCaptureWindows();
    }
}


/// <summary>
/// Set more to true to request one extra page of older posts. Otherwise the head is refreshed and
/// up to three pages are revalidated.
/// </summary>
private async Task RefreshPostNotifications(bool more)
{
    // Without an account, client or local store, or while a direct chat owner is set, polling
    // stops and the previews and count are cleared.
    if (account is null || api is null || local is null || directChatOwner is not null)
    { InvalidatePostNotificationPreviews(); UpdateNotificationCount(); postNotificationTimer.Stop(); return; }
    // A different user resets paging to one page. This runs before the busy check, so an account
    // switch is recorded even while a load is in flight.
    if (postNotificationsOwner != account.UserId)
    {
        postNotificationsOwner = account.UserId; postNotificationPages = 1;
        InvalidatePostNotificationPreviews();
    }
    if (postNotificationsBusy) return;
    var owner = account; var client = api; var store = local;
    var epoch = postNotificationsEpoch;
    // The 20-second timeout covers every request in this run. The later Active() checks turn a
    // timeout into an early return or an OperationCanceledException.
    using var loadCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
    // Current() checks only that the session and epoch are unchanged, while Active() also requires
    // that the timeout has not fired. Row builders receive Current, so rendered rows stay usable
    // after this load ends.
    bool Current() => epoch == postNotificationsEpoch && ReferenceEquals(account, owner) && ReferenceEquals(api, client) && ReferenceEquals(local, store);
    bool Active() => Current() && !loadCancellation.IsCancellationRequested;
    // Storing the source lets the finally block release busy state only if no newer load has
    // replaced it.
    postNotificationsCancellation = loadCancellation;
    postNotificationsBusy = true;
    postNotificationLoading.Visibility = Visibility.Visible;
    try
    {
        // previewOpen decides whether the cache is paged and rendered, and it suppresses the
        // Windows toast.
        var previewOpen = NotificationPanelVisible && IsActive;
        if (previewOpen)
        {
            postNotificationRows.Children.Clear();
            postNotificationStatus.Text = more ? "Loading older notifications…" : "Refreshing notifications…";
        }
        var retained = new List<PersonalPostNotification>();
        var head = await client.Get<PersonalPostNotificationPage>("api/post-notifications?before=0", loadCancellation.Token);
        if (!Active()) return;
        retained.AddRange(head.Items);
        var newestHead = head.Items.MaxBy(x => x.Sequence);
        // True when the newest head item meets the same conditions as the toast below. It is
        // passed negated to the reaction refresh.
        var wasAlreadyAnnouncedByWindows = newestHead is not null && store.Data.PostNotificationCursor is long oldHeadCursor &&
            newestHead.Sequence > oldHeadCursor &&
            !newestHead.Read &&
            !previewOpen &&
            NotificationPolicy.Allows(store.Data, newestHead.AuthorId, DateTime.UtcNow);
        // Cancellation is rethrown to the outer catch. Any other reaction or mention failure only
        // resets those views, so posts still render.
        try
        {
            await RefreshReactionNotifications(more, previewOpen, !wasAlreadyAnnouncedByWindows, client, store, owner.UserId, Active, loadCancellation.Token);
        }
        catch (OperationCanceledException) { throw; }
        catch { ResetReactionNotificationViews(false); ResetMentionNotificationViews(false); }
        try
        {
            await RefreshMentionNotifications(more, previewOpen, client, Active, loadCancellation.Token);
        }
        catch (OperationCanceledException) { throw; }
        catch { ResetMentionNotificationViews(false); }
        if (!Active()) return;
        if (previewOpen)
        {
            var now = DateTime.UtcNow;
            // A plain refresh after all requested pages were validated rebuilds the cache from the
            // head.
            if (!more && postNotificationValidatedPages >= postNotificationPages &&
                (postNotificationCache.Count > 0 || !postNotificationHasMore))
                { postNotificationCache.Clear(); postNotificationValidatedPages = 0; postNotificationNext = 0; }
            var seen = head.Items.Select(item => item.Id).ToHashSet();
            // Drops entries younger than 15 seconds that fall inside the head's sequence range but
            // are missing from it. Example: the head holds sequences 50 to 41 with HasMore, so a
            // cached 45 not in the head is removed while 30 is kept.
            foreach (var retainedItem in postNotificationCache.Values.Where(x => now - x.ReceivedAt <= TimeSpan.FromSeconds(15) &&
                (!head.HasMore || head.Items.Any(h => h.Sequence <= x.Notification.Sequence))).ToArray())
                if (!seen.Contains(retainedItem.Notification.Id)) postNotificationCache.Remove(retainedItem.Notification.Id);
            foreach (var item in head.Items) postNotificationCache[item.Id] = (item, now);
            // The head sets the paging cursor only at the start or when it is the only page. This
            // avoids rewinding a cursor that already points past later pages.
            if (postNotificationValidatedPages == 0 || !head.HasMore)
            {
                postNotificationValidatedPages = 1;
                postNotificationNext = head.Next;
                postNotificationHasMore = head.HasMore && head.Next > 0;
            }
            if (more) postNotificationPages++;
            // A "more" request fetches one page. A plain refresh may fetch up to three pages, or
            // keep fetching while the cache is empty.
            var stopAt = more ? 1 : 3;
            for (var page = 0; page < stopAt && (postNotificationValidatedPages < postNotificationPages || postNotificationCache.Count == 0) && postNotificationHasMore; page++)
            {
                var pageAfter = postNotificationNext;
                var pageResult = await client.Get<PersonalPostNotificationPage>($"api/post-notifications?before={pageAfter}", loadCancellation.Token);
                if (!Active()) return;
                foreach (var item in pageResult.Items) postNotificationCache[item.Id] = (item, DateTime.UtcNow);
                postNotificationValidatedPages++;
                postNotificationNext = pageResult.Next;
                // The next cursor must strictly decrease. Example: if pageAfter is 40 and Next
                // comes back 40, HasMore becomes false and paging stops.
                postNotificationHasMore = pageResult.HasMore && pageResult.Next > 0 && pageResult.Next < pageAfter;
            }
            postNotificationPages = Math.Max(postNotificationPages, postNotificationValidatedPages);
        }
        // A negative unread count from the server is clamped to 0.
        postNotificationUnread = Math.Max(0, head.UnreadCount);
        UpdateNotificationCount();
        // A pending toast is withdrawn once its post leaves the head page or its preview text
        // changes.
        if (pendingWindowsPostNotification is Guid targetId)
        {
            var target = retained.FirstOrDefault(n => n.Id == targetId);
            if (target is null) { notifications?.ClearPending(); pendingWindowsPostNotification = null; }
            else if (PostNotificationPreview(target) != pendingWindowsPostPreview)
            { notifications?.ClearPending(); pendingWindowsPostNotification = null; }
        }
        var newest = retained.MaxBy(n => n.Sequence);
        var cursor = store.Data.PostNotificationCursor;
        // No toast appears when no cursor is stored yet. That first run only records the cursor
        // below.
        if (newest is not null && cursor is long previous && newest.Sequence > previous &&
            !newest.Read && NotificationPolicy.Allows(store.Data, newest.AuthorId, DateTime.UtcNow) && !previewOpen)
        {
            notifications ??= new WindowsNotifications(this);
            var detail = PostNotificationPreview(newest);
            // The callbacks capture the session snapshot and epoch, so a toast clicked after an
            // account switch can be refused.
            notifications.Show(newest.DisplayName + " " + PostNotificationContext(newest), detail,
                () => CanOpenNewestPostNotification(owner, client, store, epoch, newest),
                () => OpenNewestPostNotification(owner, client, store, epoch, newest));
            pendingWindowsPostNotification = newest.Id; pendingWindowsPostPreview = detail;
        }
        // The cursor only moves forward and is saved before rendering. Example: with a cursor of
        // 120 and a newest sequence of 118, nothing is written.
        if (newest is not null && (cursor is null || newest.Sequence > cursor.Value))
        {
            store.Data.PostNotificationCursor = newest.Sequence;
            await store.SaveAsync();
            if (!Active()) return;
        }
        // Rechecked because the panel may have closed or the window lost focus during the awaits.
        if (previewOpen && NotificationPanelVisible && IsActive)
        {
            postNotificationRows.Children.Clear();
            var views = new List<(DateTime When, FrameworkElement View)>();
            foreach (var retainedItem in postNotificationCache.Values.OrderByDescending(x => x.Notification.Sequence))
            {
                // Entries older than 15 seconds show a placeholder instead of possibly outdated
                // content.
                if (DateTime.UtcNow - retainedItem.ReceivedAt > TimeSpan.FromSeconds(15))
                    views.Add((retainedItem.Notification.CreatedAtUtc, new TextBlock { Text = "Refreshing older notification…", Margin = new(10, 8, 10, 6), Foreground = ThemePalette.Brush("Muted") })); else
                    AddNotificationView(retainedItem.Notification, views, Current);
            }
            foreach (var retainedReaction in reactionNotificationCache.Values)
                views.Add((retainedReaction.Notification.CreatedAtUtc,
                    DateTime.UtcNow - retainedReaction.ReceivedAt <= TimeSpan.FromSeconds(15)
                        ? ReactionNotificationView(retainedReaction.Notification, Current)
                        : new TextBlock { Text = "Refreshing older reaction…", Margin = new(10, 8, 10, 6), Foreground = ThemePalette.Brush("Muted") }));
            foreach (var retainedMention in mentionNotificationCache.Values)
                views.Add((retainedMention.Notification.Attention.CreatedAtUtc,
                    DateTime.UtcNow - retainedMention.ReceivedAt <= TimeSpan.FromSeconds(15)
                        ? MentionNotificationRow(retainedMention.Notification, Current)
                        : new TextBlock { Text = "Refreshing older mention…", Margin = new(10, 8, 10, 6), Foreground = ThemePalette.Brush("Muted") }));
            // Posts, reactions and mentions are merged by timestamp, and 10 rows are kept per
            // page. Example: with 2 pages, the newest 20 rows are shown.
            foreach (var row in views.OrderByDescending(x => x.When).Take(postNotificationPages * 10).Select(x => x.View)) postNotificationRows.Children.Add(row);
            var loaded = postNotificationHasMore || reactionNotificationHasMore || mentionNotificationHasMore || views.Count > postNotificationPages * 10;
            postNotificationStatus.Text = views.Count == 0
                ? loaded ? "Older notifications remain to be checked." : "No notifications yet."
                : loaded ? "Scroll down for older notifications." : "You’re caught up.";
            // A manual button appears when nothing is shown yet but older items remain unchecked.
            if (views.Count == 0 && loaded)
            {
                var fallbackMore = new Button { Content = "Load Older Notifications", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(10, 8, 10, 6) };
                fallbackMore.Click += async (_, _) =>
                {
                    postNotificationLoading.Visibility = Visibility.Visible;
                    try { await RefreshPostNotifications(true); } finally { postNotificationLoading.Visibility = Visibility.Collapsed; }
                };
                postNotificationRows.Children.Add(fallbackMore);
            }
        }
    }
    catch (Exception x)
    {
        // A failure from a superseded session is ignored, so it does not wipe the state of the
        // current one.
        if (Current())
        {
            ResetReactionNotificationViews(false); ResetMentionNotificationViews(false);
            postNotificationCache.Clear(); postNotificationValidatedPages=0; postNotificationNext=0; postNotificationHasMore=false;
            postNotificationRows.Children.Clear();
            postNotificationStatus.Text = loadCancellation.IsCancellationRequested
                ? "Notifications took too long to load. They will retry automatically."
                : "Could not refresh notifications. They will retry automatically. " + Friendly(x);
            notifications?.ClearPending(); pendingWindowsPostNotification = null;
            pendingWindowsPostPreview = "";
        }
    }
    finally
    {
        // Only the load that still owns the cancellation source clears the busy flag and the
        // spinner.
        if (ReferenceEquals(postNotificationsCancellation, loadCancellation))
        { postNotificationsCancellation=null; postNotificationsBusy = false; postNotificationLoading.Visibility = Visibility.Collapsed; }
    }
}
}
