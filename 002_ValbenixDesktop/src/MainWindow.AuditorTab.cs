/*
 * Stages, loads and decodes image attachments for the conversation composer and history, and
 * builds and fills the audit tab. Each asynchronous method captures the current local store, API
 * client and account at the start. After every await it checks them again and drops its result if
 * any of them changed. Attachment byte buffers are zeroed once they are decoded. The audit loaders
 * page results with a "before" cursor. They also compare a shared auditorGeneration counter, which
 * ResetAuditorUI increments, so responses that arrive after a reset are discarded.
 */
using System.IO.Packaging;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfSize = System.Windows.Size;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Copies a file into draft storage, builds a preview, adds the draft to the friend's
    /// attachment batch and saves the store. It returns false, and removes the staged draft when
    /// one exists, if the store or signed-in user changed across any await.
    /// </summary>
    private async Task<bool> StageAttachmentAsync(string path, Guid friendId, long generation)
    {
        var store = local;
        var owner = account;
        if (store is null || owner is null) return false;
        // Compares the store by reference and the user by id, so signing out or switching to
        // another local store during an await makes this false.
        bool StillCurrent() => ReferenceEquals(local, store) && account?.UserId == owner.UserId;
        if (!StillCurrent()) return false;
        var staged = await store.Attachments.Stage(path);
        if (!StillCurrent())
        {
            // The draft has already been staged, so it is removed here; otherwise it would remain
            // with no batch referencing it.
            store.Attachments.RemoveDraft(staged.Id);
            return false;
        }
        try
        {
            var bytes = await store.Attachments.ReadDraft(staged.Id);
            try
            {
                BitmapImage? preview = null;
                var unavailable = false;
                // Only these two decode failures are treated as "no preview" and the draft is
                // still attached; any other exception reaches the outer catch.
                try
                {
                    preview = await DecodeAttachment(bytes, true);
                }
                catch (NotSupportedException)
                {
                    unavailable = true;
                }
                catch (System.IO.FileFormatException)
                {
                    unavailable = true;
                }
                if (!StillCurrent())
                {
                    store.Attachments.RemoveDraft(staged.Id);
                    return false;
                }
                // Previews and the unavailable set are keyed by draft id, so the composer can
                // match them to drafts in the batch.
                if (preview is not null) composerImagePreviews[staged.Id] = preview;
                if (unavailable) composerPreviewUnavailable.Add(staged.Id);
            }
            finally
            {
                // Runs whether or not decoding threw, so the image bytes read from the draft are
                // overwritten once they have been decoded.
                CryptographicOperations.ZeroMemory(bytes);
            }
            // The friend's list is created the first time that friend gets an attachment; later
            // drafts append to the same list.
            if (!store.Data.AttachmentBatches.TryGetValue(friendId, out var drafts))
                store.Data.AttachmentBatches[friendId] = drafts = new List<AttachmentDraft>();
            drafts.Add(staged);
            await store.SaveAsync();
            return true;
        }
        catch
        {
            // Removes the draft only if no batch holds it. If SaveAsync fails after the draft was
            // added, the draft is kept because a batch references it. The original exception is
            // then rethrown.
            if (!store.Data.AttachmentBatches.Values.Any(batch => batch.Contains(staged)))
                store.Attachments.RemoveDraft(staged.Id);
            throw;
        }
    }

    /// <summary>
    /// Example: a batch of one draft gives "1 image ready to send" and three give "3 images ready
    /// to send". There is no text when the store or batch is missing or the batch is empty.
    /// </summary>
    private string? ComposerAttachmentName(Guid friendId)
    {
        var drafts = local?.Data.AttachmentBatches.GetValueOrDefault(friendId);
        if (drafts is null || drafts.Count <= 0) return null;
        return $"{drafts.Count} image{(drafts.Count == 1 ? "" : "s")} ready to send";
    }

    /// <summary>
    /// Requires the same store and user, an entry that is not removed or pending deletion, an entry
    /// still in History, and CanDisplayAttachment. The user's own messages then pass. Other senders
    /// pass only while the content-preference revision equals the one captured when the load began,
    /// so a preference change during a load discards the image.
    /// </summary>
    private bool AttachmentStillAllowed(HistoryEntry entry, LocalStore store, Guid owner, long revision)
    {
        if (!ReferenceEquals(local, store) || account?.UserId != owner) return false;
        if (store.Data.Removed.Contains(entry.Id) || entry.DeletePending
            || !store.Data.History.Contains(entry) || !CanDisplayAttachment(entry)) return false;
        return entry.From == owner || activeContentPreferences?.Revision == revision;
    }

    /// <summary>
    /// Task.Run moves decoding onto a thread-pool thread, off the UI thread. Thumbnails pass 280 to
    /// AnimatedPictures.Decode and full images pass 0.
    /// </summary>
    private static Task<BitmapImage> DecodeAttachment(byte[] bytes, bool thumbnail) =>
        Task.Run(() => AnimatedPictures.Decode(bytes, thumbnail ? 280 : 0));

    /// <summary>
    /// Fills the cache, reads it and decodes, checking AttachmentStillAllowed before and after each
    /// await. With no preferences loaded, policy is -1, and a null revision never equals it, so
    /// only the user's own messages pass.
    /// </summary>
    private async Task<BitmapImage?> AttachmentPicture(HistoryEntry entry, bool thumbnail)
    {
        var store = local;
        var client = api;
        var owner = account;
        var policy = activeContentPreferences?.Revision ?? -1;
        if (store is null || client is null || owner is null
            || !AttachmentStillAllowed(entry, store, owner.UserId, policy)) return null;
        await EnsureAttachmentCached(entry, thumbnail, false);
        if (!AttachmentStillAllowed(entry, store, owner.UserId, policy) || !ReferenceEquals(api, client)) return null;
        // The cache read is keyed by message id, message revision, policy revision and size. An
        // edit or a preference change therefore misses the older entry, and a null read yields no
        // picture.
        var bytes = await store.Attachments.ReadCache(entry.Id, entry.Revision, policy, thumbnail);
        if (bytes is null) return null;
        try
        {
            var picture = await DecodeAttachment(bytes, thumbnail);
            // The check is repeated because the background decode awaits, and the user, client or
            // entry may change during it.
            return AttachmentStillAllowed(entry, store, owner.UserId, policy) && ReferenceEquals(api, client) ? picture : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Without explicitConfirm this uses the ordinary cached full-size path. With confirmation it
    /// reads the cache, and when nothing is cached it posts an open request that carries the
    /// message and policy revisions and uses the returned bytes.
    /// </summary>
    private async Task<BitmapImage?> OpenAttachmentPicture(HistoryEntry entry, bool explicitConfirm, long policyRevision)
    {
        var store = local;
        var client = api;
        var owner = account;
        if (store is null || client is null || owner is null || entry.Attachment is null || !CanOpenAttachment(entry)) return null;
        // A queued outgoing entry throws with a user-facing message instead of returning null, so
        // the caller can show why no preview is available.
        if (entry.PendingSend)
            throw new InvalidOperationException("The image is queued. Its preview will be available after delivery.");
        if (!explicitConfirm) return await AttachmentPicture(entry, false);
        var messageRevision = entry.Revision;
        // For a banned author the cache is skipped, so the bytes always come from the open
        // request.
        if (!entry.AuthorBanned) await EnsureAttachmentCached(entry, false, false);
        var cached = entry.AuthorBanned
            ? null
            : await store.Attachments.ReadCache(entry.Id, messageRevision, policyRevision, false);
        var bytes = cached ?? await client.PostBytes($"api/history/messages/{entry.Id}/attachment/open",
            new AttachmentOpen(true, messageRevision, policyRevision));
        try
        {
            // Unlike AttachmentStillAllowed, this requires an exact policy-revision match for
            // every sender and an unchanged entry revision. An edit made during the fetch
            // therefore discards the result.
            bool StillOpen() => ReferenceEquals(local, store) && ReferenceEquals(api, client)
                && account?.UserId == owner.UserId
                && activeContentPreferences?.Revision == policyRevision
                && !store.Data.Removed.Contains(entry.Id)
                && entry.Revision == messageRevision
                && CanOpenAttachment(entry);
            if (!StillOpen()) return null;
            var picture = await DecodeAttachment(bytes, false);
            return StillOpen() ? picture : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Fetches a retained image scoped to the selected moderation report, passed as reportId in the
    /// query. It returns null when IsFeatureRequestOwner fails or there is no client, and throws
    /// when no report is selected.
    /// </summary>
    private async Task<BitmapImage?> OpenAdminAttachmentPicture(Guid messageId)
    {
        var owner = account;
        var client = api;
        if (!IsFeatureRequestOwner(owner) || client is null) return null;
        var reportId = selectedModerationReportId
            ?? throw new InvalidOperationException("Choose a report before viewing retained images.");
        var bytes = await client.GetBytes($"api/admin/history/{messageId}/attachment?reportId={reportId}", default);
        try
        {
            // Checked after fetching and again after decoding, so an image is never returned after
            // the account, client, owner status or selected report changed.
            bool StillViewing() => account?.UserId == owner!.UserId && ReferenceEquals(api, client)
                && IsFeatureRequestOwner(account) && selectedModerationReportId == reportId;
            if (!StillViewing()) return null;
            var picture = await DecodeAttachment(bytes, false);
            return StillViewing() ? picture : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Lays out a grid with a header, a scrolling body and a footer, and wires the buttons. Refresh
    /// and the first visit to the tab call LoadAuditorEvents(true), which also reloads the other
    /// sections. Each More button pages only its own section.
    /// </summary>
    private void InitializeAuditorUI()
    {
        var view = new Grid
        {
            Margin = new Thickness(20),
            MaxWidth = 1100,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        view.RowDefinitions.Add(new() { Height = GridLength.Auto });
        view.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        view.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var header = new StackPanel();
        header.Children.Add(ScreenHelp.Heading("Audit",
            "Review moderation investigations, the evidence accessed, and the actions taken. " +
            "Account-restoration activity will appear here when that workflow is available. Ordinary app activity is not included. " +
            "Opening audit records and investigation summaries is recorded with your account, " +
            "time, and the records returned; the administrator can review that access separately. " +
            "Message text and report contents are not exposed here. Older events without a report link are labeled explicitly. " +
            "This host-controlled audit is not independent proof against changes made directly to the database.", 24));
        var refresh = new Button { Content = "Refresh", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        refresh.Click += async (_, _) => await LoadAuditorEvents(true);
        header.Children.Add(refresh);
        view.Children.Add(header);
        var body = new StackPanel();
        // The vault-recovery audit receives body before anything else is added, so whatever it
        // adds comes first.
        InitializeVaultRecoveryAudit(body);
        var auditAccess = new StackPanel();
        auditAccess.Children.Add(auditReviewRows);
        auditAccess.Children.Add(auditReviewsMore);
        auditReviewsPanel.Content = auditAccess;
        body.Children.Add(auditReviewsPanel);
        auditReviewsMore.Click += async (_, _) => await LoadAuditReviews(false);
        body.Children.Add(AdminText("Investigations", true));
        body.Children.Add(auditorInvestigations);
        body.Children.Add(auditorInvestigationsMore);
        body.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 12) });
        body.Children.Add(AdminText("Access Events", true));
        body.Children.Add(auditorEvents);
        auditorInvestigationsMore.Click += async (_, _) => await LoadAuditorInvestigations(false);
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        view.Children.Add(scroll);
        var footer = new StackPanel();
        footer.Children.Add(auditorMore);
        footer.Children.Add(auditorStatus);
        Grid.SetRow(footer, 2);
        view.Children.Add(footer);
        auditorMore.Click += async (_, _) => await LoadAuditorEvents(false);
        auditorTab.Content = view;
        AppView.Items.Add(auditorTab);
        RegisterAdminBadge(auditorTab, "independent-audit", "Audit");
        // Loads only while the event list is empty. The Source check ignores SelectionChanged
        // events that bubble up from nested selectors.
        AppView.SelectionChanged += async (_, e) =>
        {
            if (ReferenceEquals(e.Source, AppView) && auditorTab.IsSelected && auditorEvents.Children.Count == 0)
                await LoadAuditorEvents(true);
        };
        grantAuditor.Click += async (_, _) => await SetAuditorRole(true);
        revokeAuditor.Click += async (_, _) => await SetAuditorRole(false);
    }

    /// <summary>
    /// Incrementing the generation first makes every in-flight load discard its response. The
    /// method then clears cursors and rows and hides the tab. The tab reappears only when the
    /// capability answer arrives for the same generation, client and user.
    /// </summary>
    private async void ResetAuditorUI()
    {
        var generation = ++auditorGeneration;
        ResetVaultRecoveryAudit();
        auditorBefore = auditorInvestigationsBefore = 0;
        auditorLoading = auditorInvestigationsLoading = false;
        auditorEvents.Children.Clear();
        auditorInvestigations.Children.Clear();
        auditReviewRows.Children.Clear();
        auditReviewsBefore = 0;
        auditReviewsMore.Visibility = Visibility.Collapsed;
        auditReviewsPanel.Visibility = account?.IsAdministrator == true ? Visibility.Visible : Visibility.Collapsed;
        auditorInvestigationsMore.Visibility = Visibility.Collapsed;
        auditorStatus.Text = "";
        auditorTab.Visibility = Visibility.Collapsed;
        // Moves the selection off this tab before it is left hidden.
        if (auditorTab.IsSelected) AppView.SelectedItem = ConversationTab;
        auditorMore.Visibility = Visibility.Collapsed;
        grantAuditor.IsEnabled = revokeAuditor.IsEnabled = false;
        var user = account;
        var client = api;
        if (user is null || client is null) return;
        try
        {
            var capability = await client.Get<AuditorCapability>("api/auditor/capability");
            if (generation != auditorGeneration || !ReferenceEquals(api, client) || account?.UserId != user.UserId) return;
            auditorTab.Visibility = capability.IsAuditor ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// Requires an administrator and a selected user who is not a copied snapshot. Both buttons
    /// stay disabled during the request. They are re-enabled only if the same user is still signed
    /// in and the same target is still selected, and they stay disabled for banned targets.
    /// </summary>
    private async Task SetAuditorRole(bool enabled)
    {
        var user = account;
        var client = api;
        var target = selectedAdminUser;
        if (user?.IsAdministrator != true || client is null || target is null || target.IsCopiedSnapshot) return;
        grantAuditor.IsEnabled = revokeAuditor.IsEnabled = false;
        try
        {
            await client.Put($"api/admin/users/{target.UserId}/auditor", new AuditorRoleChange(enabled));
            if (account?.UserId != user.UserId || !ReferenceEquals(api, client)) return;
            adminStatus.Text = enabled
                ? "Auditor access granted. It permits audit review, not private-message access."
                : "Auditor access removed.";
            // Changing one's own role calls ResetAuditorUI, which asks the server again for the
            // auditor capability and shows or hides the tab to match.
            if (target.UserId == user.UserId) ResetAuditorUI();
        }
        catch (Exception ex)
        {
            if (account?.UserId == user.UserId && ReferenceEquals(api, client))
                adminStatus.Text = Friendly(ex);
        }
        finally
        {
            if (account?.UserId == user.UserId && selectedAdminUser?.UserId == target.UserId)
                grantAuditor.IsEnabled = revokeAuditor.IsEnabled = !target.Banned;
        }
    }

    /// <summary>
    /// Loads one page of up to 50 events. It is skipped while another load runs or the tab is
    /// hidden. A reset first reloads the reviews, investigations and vault-recovery sections in
    /// that order.
    /// </summary>
    private async Task LoadAuditorEvents(bool reset)
    {
        var user = account;
        var client = api;
        if (user is null || client is null || auditorLoading
            || auditorTab.Visibility != Visibility.Visible) return;
        var generation = auditorGeneration;
        auditorLoading = true;
        auditorStatus.Text = "Loading audit…";
        auditorMore.IsEnabled = false;
        try
        {
            // Example: if the first page returns Next = N, the More button requests before=N; a
            // reset always sends before=0.
            var page = await client.Get<AdminPage<AccessAuditEntry>>(
                $"api/auditor/events?before={(reset ? 0 : auditorBefore)}&limit=50");
            if (generation != auditorGeneration || !ReferenceEquals(api, client) || account?.UserId != user.UserId) return;
            if (reset)
            {
                // Old rows are cleared only after the page arrives, so a failed refresh keeps the
                // rows already shown.
                auditorEvents.Children.Clear();
                await LoadAuditReviews(true);
                await LoadAuditorInvestigations(true);
                await LoadVaultRecoveryAudit(true);
                // Checked again because the three section loads await, and a reset or sign-out may
                // happen in between.
                if (generation != auditorGeneration || !ReferenceEquals(api, client) || account?.UserId != user.UserId) return;
            }
            foreach (var entry in page.Items)
            {
                var row = new StackPanel();
                row.Children.Add(AdminText($"{entry.Action} · {entry.AtUtc:u}", true));
                row.Children.Add(AdminText($"Actor: @{entry.ActorUsername} · {entry.ActorId}", false));
                // A missing report id is labeled as a historical action. The message, target and
                // resource lines appear only when those fields are present.
                if (entry.ReportId is { } linkedReportId)
                    row.Children.Add(AdminText($"Report: {linkedReportId} · {(entry.ReportExists ? "Existing Report" : "Report Link Unavailable")}", false));
                else
                    row.Children.Add(AdminText("No linked report recorded · Historical moderation action", false));
                if (entry.MessageId is { } messageId)
                    row.Children.Add(AdminText($"Message: {messageId} · Revision: {entry.MessageRevision?.ToString() ?? "Not Recorded"}", false));
                if (entry.TargetId is { } targetId)
                    row.Children.Add(AdminText("Target Account: " + targetId, false));
                if (entry.ResourceId is { } resourceId)
                    row.Children.Add(AdminText($"{entry.ResourceType}: {resourceId}", false));
                auditorEvents.Children.Add(AdminCard(row));
            }
            auditorBefore = page.Next;
            auditorMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            auditorStatus.Text = "Moderation audit metadata only. Message and report contents are not included.";
        }
        catch (Exception ex)
        {
            // A superseded load does not write its error, so it cannot overwrite the status of a
            // newer generation.
            if (generation == auditorGeneration) auditorStatus.Text = Friendly(ex);
        }
        finally
        {
            // Only the current generation releases the flag. ResetAuditorUI already cleared it for
            // the new generation, and a stale load must not clear a flag that a newer load set.
            if (generation == auditorGeneration)
            {
                auditorLoading = false;
                auditorMore.IsEnabled = true;
            }
        }
    }

    private async Task LoadAuditorInvestigations(bool reset)
    {
        var user = account;
        var client = api;
        if (user is null || client is null || auditorInvestigationsLoading
            || auditorTab.Visibility != Visibility.Visible) return;
        var generation = auditorGeneration;
        auditorInvestigationsLoading = true;
        auditorInvestigationsMore.IsEnabled = false;
        try
        {
            // After 15 seconds the token is cancelled and the request fails into the catch, which
            // reports it in the status line.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var page = await client.Get<AdminPage<InvestigationAudit>>(
                $"api/auditor/investigations?before={(reset ? 0 : auditorInvestigationsBefore)}", deadline.Token);
            if (generation != auditorGeneration || !ReferenceEquals(api, client) || account?.UserId != user.UserId) return;
            if (reset) auditorInvestigations.Children.Clear();
            foreach (var item in page.Items)
            {
                var row = new StackPanel();
                row.Children.Add(AdminText($"Investigation · @{item.ActorUsername} · Report {item.ReportId}", true));
                row.Children.Add(AdminText($"Started: {item.StartedAtUtc:u} · {(item.FinishedAtUtc is { } finished ? $"Finished: {finished:u}" : "In Progress")}", false));
                // The "What I Did" and "Why" lines are shown only once an investigation has
                // finished.
                if (item.FinishedAtUtc is not null)
                {
                    row.Children.Add(AdminText("What I Did: " + item.WhatIDid, false));
                    row.Children.Add(AdminText("Why: " + item.Why, false));
                }
                auditorInvestigations.Children.Add(AdminCard(row));
            }
            auditorInvestigationsBefore = page.Next;
            auditorInvestigationsMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            // The placeholder is added only on a reset that returns no items, so paging past the
            // last item adds nothing.
            if (reset && page.Items.Count == 0)
                auditorInvestigations.Children.Add(AdminText("No investigations recorded yet.", false));
        }
        catch (Exception ex)
        {
            if (generation == auditorGeneration && ReferenceEquals(api, client) && account?.UserId == user.UserId)
                auditorStatus.Text = "Investigations could not load. " + Friendly(ex);
        }
        finally
        {
            if (generation == auditorGeneration)
            {
                auditorInvestigationsLoading = false;
                auditorInvestigationsMore.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Lists recorded access to the audit, for administrators only. The generation is captured
    /// before the checks, and the loading flag is released in finally for every generation.
    /// </summary>
    private async Task LoadAuditReviews(bool reset)
    {
        var owner = account;
        var client = api;
        var generation = auditorGeneration;
        // auditReviewsLoading drops overlapping calls, such as a reset-triggered reload while a
        // More click is in flight.
        if (owner?.IsAdministrator != true || client is null || auditReviewsLoading) return;
        auditReviewsLoading = true;
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var page = await client.Get<AdminPage<AuditReviewEntry>>(
                $"api/admin/audit/reviews?before={(reset ? 0 : auditReviewsBefore)}", deadline.Token);
            if (generation != auditorGeneration || !ReferenceEquals(api, client) || account?.UserId != owner.UserId) return;
            if (reset) auditReviewRows.Children.Clear();
            foreach (var item in page.Items)
            {
                var row = new StackPanel();
                row.Children.Add(AdminText($"@{item.ActorUsername} · {item.AtUtc:u}", true));
                row.Children.Add(AdminText(item.Action + " · " + item.Scope, false));
                auditReviewRows.Children.Add(AdminCard(row));
            }
            auditReviewsBefore = page.Next;
            auditReviewsMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            if (generation == auditorGeneration)
                auditorStatus.Text = "Audit access could not load. " + Friendly(ex);
        }
        finally { auditReviewsLoading = false; }
    }
}
