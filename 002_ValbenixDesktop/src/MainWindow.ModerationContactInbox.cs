/*
 * Keeps a local list of interest labels in step with a paged server catalog, and builds the
 * moderation parts of the main window: an inbox of notices from moderators, marking of report and
 * notice cards as read once they scroll into view, the dialog that finishes an investigation, and
 * a report/workspace layout that adapts to width. The async methods capture the account, API
 * client, local cache and report generation before awaiting. They compare these again afterwards
 * and drop the result if any has changed. Busy flags keep each loader from overlapping itself.
 * Loaded notices live in the moderationContacts dictionary, and each notice card carries its
 * notice in Tag so read-marking can find it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Valbenix.Desktop;



public partial class MainWindow : Window
{
    /// <summary>
    /// Maps each value through InterestLabels.Display and drops labels that are empty, longer than
    /// 80 characters, or that contain control characters. Labels are keyed by InterestLabels.Key,
    /// and TryAdd keeps the first label seen for each key. The result is ordered by key in ordinal
    /// order, not by label.
    /// </summary>
    private static List<string> NormalizeInterestVocabulary(IEnumerable<string> values)
    {
        var output = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            var label = InterestLabels.Display(value);
            if (label.Length is 0 or > 80 || label.Any(char.IsControl)) continue;
            output.TryAdd(InterestLabels.Key(label), label);
        }
        return [.. output.Values];
    }

    /// <summary>
    /// Runs at most once per day per cache and never while already running. It pages the whole
    /// catalog first and then merges it into the cache. Any failure is swallowed without writing
    /// the checked timestamp, so a later call retries.
    /// </summary>
    private async Task RefreshInterestVocabulary()
    {
        var owner = account; var client = api; var cache = local;
        bool Current() => account == owner && api == client && local == cache;
        if (owner is null || client is null || cache is null || interestVocabularyRefreshing) return;
        var checkedAt = cache.Data.InterestVocabularyCheckedAtUtc;
        // For example, a check 23 hours ago returns here, while one 25 hours ago proceeds.
        if (checkedAt.HasValue && DateTime.UtcNow - checkedAt.Value < TimeSpan.FromDays(1)) return;
        interestVocabularyRefreshing = true;
        try
        {
            string? cursor = null;
            var incoming = new List<string>();
            // Remembers every cursor already followed, so a server that repeats or omits Next ends
            // the loop with an exception instead of looping forever.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Each response is capped by the server. Yielding between pages keeps the interface responsive.
            while (true)
            {
                var page = await client.Get<InterestVocabularyPage>("api/interests/vocabulary" + (cursor is null ? "" : "?after=" + Uri.EscapeDataString(cursor)));
                // Stops if the account, client or cache was replaced during the request; finally
                // still clears the refreshing flag.
                if (!Current()) return;
                incoming.AddRange(page.Labels);
                if (!page.HasMore) break;
                if (string.IsNullOrEmpty(page.Next) || !seen.Add(page.Next))
                    throw new InvalidDataException("The interest catalog cursor did not advance.");
                cursor = page.Next;
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
            // Repeats normalization when the cache's list object was replaced during the
            // background merge. This keeps a concurrent replacement from being overwritten by a
            // merge built from the old list.
            while (true)
            {
                var localVocabulary = cache.Data.InterestVocabulary;
                // Server labels come first, so for a key that appears on both sides the server's
                // spelling wins in NormalizeInterestVocabulary.
                var snapshot = incoming.Concat(localVocabulary).ToArray();
                var next = await Task.Run(() => NormalizeInterestVocabulary(snapshot));
                if (!Current()) return;
                if (!ReferenceEquals(localVocabulary, cache.Data.InterestVocabulary)) continue;
                // Assigns only on a real change but stamps the check time either way, so an
                // unchanged catalog still waits another day.
                if (!localVocabulary.SequenceEqual(next, StringComparer.Ordinal)) cache.Data.InterestVocabulary = next;
                cache.Data.InterestVocabularyCheckedAtUtc = DateTime.UtcNow;
                await cache.SaveAsync();
                if (!Current()) return;
                // Runs only if the context is still current after the save.
                RenderInterestEditors();
                break;
            }
        }
        catch { }
        finally { interestVocabularyRefreshing = false; }
    }
    /// <summary>
    /// Places the shared inbox controls under a heading. The Older button fetches the next older
    /// page instead of resetting.
    /// </summary>
    private void AddModerationContactInbox(Panel parent)
    {
        parent.Children.Add(new Separator { Margin = new Thickness(0, 16, 0, 12) });
        parent.Children.Add(AdminText("Messages From Moderation", true));
        parent.Children.Add(moderationContactStatus);
        parent.Children.Add(moderationContactItems);
        parent.Children.Add(moderationContactsOlder);
        moderationContactsOlder.Click += async (_, _) => await LoadModerationContacts(false);
    }
    private void ResetModerationContacts()
    {
        moderationContacts.Clear();
        moderationContactItems.Children.Clear();
        moderationContactStatus.Text = "";
        moderationContactsBefore = 0;
        moderationContactsBusy = myReportReadBusy = false;
        // A default timestamp lets the 30-second throttle in LoadModerationContacts pass on the
        // next load.
        moderationContactsCheckedAt = default;
        moderationContactsOlder.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// With reset, it fetches the newest page (before=0) at most once every 30 seconds. Without
    /// reset, it fetches the page before moderationContactsBefore. Items merge into the dictionary
    /// by Id, replacing older copies.
    /// </summary>
    private async Task LoadModerationContacts(bool reset = true)
    {
        var owner = account; var client = api; var generation = reportGeneration;
        bool Current() => account == owner && api == client && generation == reportGeneration;
        if (owner is null || client is null || moderationContactsBusy || reset && DateTime.UtcNow - moderationContactsCheckedAt < TimeSpan.FromSeconds(30)) return;
        moderationContactsBusy = true;
        moderationContactsOlder.IsEnabled = false;
        try
        {
            var page = await client.Get<AdminPage<ModerationContactNotice>>("api/reports/contacts?before=" + (reset ? 0 : moderationContactsBefore));
            if (!Current()) return;
            var changed = false;
            foreach (var item in page.Items)
            {
                // A notice counts as changed when its Id is new or the stored copy compares
                // unequal.
                if (!moderationContacts.TryGetValue(item.Id, out var old) || old != item) changed = true;
                moderationContacts[item.Id] = item;
            }
            // Moves the cursor only when paging older or on the first load. For example, a first
            // load stores Next=40, and Older fetches before=40 and stores 20. A later refresh of
            // the newest page leaves 20, so Older keeps going further back.
            if (!reset || moderationContactsBefore == 0)
            {
                moderationContactsBefore = page.Next;
                moderationContactsOlder.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            }
            moderationContactsCheckedAt = DateTime.UtcNow;
            // Rebuilds every card, newest Sequence first, and only when something changed.
            if (changed)
            {
                moderationContactItems.Children.Clear();
                foreach (var item in moderationContacts.Values.OrderByDescending(x => x.Sequence))
                {
                    var stack = new StackPanel();
                    stack.Children.Add(AdminText($"{item.AdminName} · {item.CreatedAtUtc.ToLocalTime():g}{(item.Unread ? " · New" : "")}", true));
                    stack.Children.Add(AdminText(item.Message));
                    var card = AdminCard(stack); moderationContactItems.Children.Add(card);
                    card.Tag = item;
                    // A visible card represents an intentional review of this read-only notice.
                    card.Loaded += (_, _) => _ = MarkVisibleModerationNoticesRead();
                }
            }
            moderationContactStatus.Text = moderationContacts.Count == 0 ? "No messages from moderation." :
                "Messages addressed to you, even when you are not friends with the moderator.";
        }
        catch (Exception ex)
        {
            // Keeps cards already shown and only reports the error, and only for the same context.
            if (Current())
                moderationContactStatus.Text = "Previously loaded messages remain available. " + Friendly(ex);
        }
        finally
        {
            // When the context changed, the flag and button are left untouched so state belonging
            // to the new context is not altered.
            if (Current()) { moderationContactsBusy = false; moderationContactsOlder.IsEnabled = true; }
        }
    }
    /// <summary>
    /// True only when the card is loaded, visible and has height, and its bounds overlap the
    /// viewport of the nearest ScrollViewer ancestor; partial overlap counts. Without a
    /// ScrollViewer ancestor, or when the transform fails, it is false.
    /// </summary>
    private static bool ReportCardInView(FrameworkElement card)
    {
        if (!card.IsLoaded || !card.IsVisible || card.ActualHeight <= 0) return false;
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(card); parent is not null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer viewer)
            {
                try
                {
                    var bounds = card.TransformToAncestor(viewer).TransformBounds(new Rect(card.RenderSize));
                    return bounds.IntersectsWith(new Rect(0, 0, viewer.ActualWidth, viewer.ActualHeight));
                }
                catch (InvalidOperationException) { return false; }
            }
        }
        return false;
    }
    /// <summary>
    /// Acts only while the My Reports tab is selected. It walks report cards and then notice cards,
    /// and for each unread one in view it posts a read marker, one request at a time. It stops as
    /// soon as the context changes.
    /// </summary>
    private async Task MarkVisibleModerationNoticesRead()
    {
        var owner = account; var client = api; var cache = local; var generation = reportGeneration;
        bool Current() => account == owner && api == client && local == cache && generation == reportGeneration;
        if (owner is null || client is null || cache is null || myReportReadBusy || !myReportsTab.IsSelected) return;
        myReportReadBusy = true;
        var changed = false; var reportsChanged = false;
        try
        {
            foreach (var card in myReportItems.Children.OfType<Border>().ToArray())
            {
                if (!Current()) return;
                if (!ReportCardInView(card)) continue;
                // Unread state is read from the cache entry, not from the copy in the card's Tag.
                if (card.Tag is MessageReport report && report.Replies.Count > 0 && cache.Data.MyReports.Any(x => x.Id == report.Id && x.Unread))
                {
                    // Sends the highest reply sequence; replies numbered 3, 7 and 5 post 7.
                    var sequence = report.Replies.Max(x => x.Sequence);
                    await client.Post($"api/reports/{report.Id}/read", new ReportRead(sequence));
                    if (!Current()) return;
                    var index = cache.Data.MyReports.FindIndex(new ReportMatch { id = report.Id, owner = owner }.IsReport);
                    if (index >= 0) { cache.Data.MyReports[index] = cache.Data.MyReports[index] with { Unread = false }; reportsChanged = true; }
                    changed = true;
                }
            }
            foreach (var card in moderationContactItems.Children.OfType<Border>().ToArray())
            {
                if (!Current()) return;
                if (!ReportCardInView(card) || card.Tag is not ModerationContactNotice notice) continue;
                if (!moderationContacts.TryGetValue(notice.Id, out var current) || !current.Unread) continue;
                await client.Post($"api/reports/contacts/{notice.Id}/read", new object());
                if (!Current()) return;
                moderationContacts[notice.Id] = current with { Unread = false };
                // Strips the New marker from the existing header instead of rebuilding the cards.
                if (card.Child is StackPanel panel && panel.Children[0] is TextBlock text) text.Text = text.Text.Replace(" · New", "");
                changed = true;
            }
            // Saves the cache once after both loops, and only when report entries changed; notice
            // read state is held only in the dictionary.
            if (reportsChanged) await cache.SaveReportsAsync(owner.UserId);
            if (changed && Current()) RefreshReportActivity();
        }
        catch { }
        finally { if (generation == reportGeneration) myReportReadBusy = false; }
    }
    /// <summary>
    /// Records the report as finished, removes its queue card and public row from both their
    /// dictionaries and panels, and marks both badges seen.
    /// </summary>
    private void RemoveFinishedModerationReport(Guid report)
    {
        // Successful server state wins over older background responses and incidental local refreshes.
        finishedModerationReports.Add(report);
        if (moderationReportCards.Remove(report, out var queueCard))
            moderationReportItems.Children.Remove(queueCard.Item2);
        if (publicModerationRows.Remove(report, out var publicRow))
            publicModerationItems.Children.Remove(publicRow.Item1);
        MarkBadgeSeen("reports");
        MarkBadgeSeen("public-reports");
    }
    /// <summary>
    /// Returns true when no report is selected, and false when writes are in flight or the user is
    /// signed out. Otherwise it shows the dialog and completes with true only after the server
    /// accepts the summary; closing the dialog any other way yields false.
    /// </summary>
    private async Task<bool> FinishModerationInvestigation()
    {
        if (investigationWritesInFlight > 0) { Status("Wait for the current moderation action to finish before closing this investigation."); return false; }
        if (selectedModerationReportId is not { } report) return true;
        if (account is not { } owner || api is not { } client) return false;
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inside the Click
        // or Closed handler that sets the result.
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var window = ContentDialog("Finish Investigation", "FinishModerationInvestigation");
        window.Width = 620; window.Height = 560; window.MinWidth = 420; window.MinHeight = 420;
        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(AdminText("Explain What You Did And Why", true));
        stack.Children.Add(AdminText("This summary will be saved with the selected report."));
        stack.Children.Add(AdminText("What I Did · Required"));
        var actions = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxLength = 2000 }; stack.Children.Add(actions);
        stack.Children.Add(AdminText("Why · Required"));
        var reason = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxLength = 2000 }; stack.Children.Add(reason);
        // Drafts are keyed by user and report and outlive the dialog, so reopening it restores the
        // text. They are removed only after a successful save.
        var key = (owner.UserId, report);
        if (investigationDrafts.TryGetValue(key, out var draft)) { actions.Text = draft.Item1; reason.Text = draft.Item2; }
        actions.TextChanged += (_, _) => investigationDrafts[key] = (actions.Text, reason.Text);
        reason.TextChanged += (_, _) => investigationDrafts[key] = (actions.Text, reason.Text);
        var status = AdminText(""); stack.Children.Add(status);
        var save = new Button { Content = "Finish Investigation" };
        var cancel = new Button { Content = "Keep Investigating" };
        cancel.Click += (_, _) => window.Close();
        stack.Children.Add(ValbenixDialog.Actions(save, cancel));
        var saving = false;
        // Blocks closing while the post is in flight.
        window.Closing += (_, e) => { if (saving) e.Cancel = true; };
        window.Closed += (_, _) => result.TrySetResult(false);
        save.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(actions.Text) || string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Enter what you did and why before finishing."; return; }
            // Rejects the save if the signed-in user or client changed since the dialog opened.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) { status.Text = "Sign in again before finishing."; return; }
            saving = true; save.IsEnabled = false; status.Text = "Saving investigation summary…";
            try
            {
                await client.Post("api/moderation/investigations/finish", new InvestigationFinish(report, actions.Text.Trim(), reason.Text.Trim()));
                // Clears the report and workspace only if the same user and client remain and this
                // report is still selected. An open public tab is reloaded from its newest page.
                if (account?.UserId == owner.UserId && ReferenceEquals(api, client) && selectedModerationReportId == report) { RemoveFinishedModerationReport(report); selectedModerationReportId = null; ClearInvestigationWorkspace(); moderationReportStatus.Text = publicModerationStatus.Text = "Investigation finished. Choose another report when needed."; if (publicModerationTab.IsSelected) { publicModerationRows.Clear(); publicModerationItems.Children.Clear(); publicModerationBefore = 0; LoadPublicModeration(true); } }
                // The true result is set before Close, so the false set by the Closed handler is
                // ignored; saving is cleared first so Closing allows the close.
                investigationDrafts.Remove(key); saving = false; result.TrySetResult(true); window.Close(); Status("Investigation summary saved.");
            }
            catch (Exception ex) { saving = false; save.IsEnabled = true; status.Text = "Your explanation is still here. " + Friendly(ex); }
        };
        window.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.ContentRendered += (_, _) => actions.Focus(); ValbenixDialog.ShowTask(window);
        return await result.Task;
    }
    /// <summary>
    /// Below 1120 pixels of width, it stacks the report list above the workspace in one full-width
    /// column. Otherwise it shows a 390-pixel list beside a workspace that fills the rest. The
    /// layout is recomputed on resize and whenever the workspace becomes visible.
    /// </summary>
    private FrameworkElement InvestigationSplit(FrameworkElement reports, Border workspace)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(reports); grid.Children.Add(workspace);
        void Arrange()
        {
            var portrait = grid.ActualWidth < 1120;
            if (portrait) { Grid.SetRow(reports, 0); Grid.SetColumn(reports, 0); Grid.SetRow(workspace, 1); Grid.SetColumn(workspace, 0); grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star); grid.ColumnDefinitions[1].Width = new GridLength(0); grid.RowDefinitions[0].Height = GridLength.Auto; }
            else { Grid.SetRow(reports, 0); Grid.SetColumn(reports, 0); Grid.SetRow(workspace, 0); Grid.SetColumn(workspace, 1); grid.ColumnDefinitions[0].Width = new GridLength(390); grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star); grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star); }
        }
        grid.SizeChanged += (_, _) => Arrange();
        workspace.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Arrange(); };
        Arrange();
        return grid;
    }
    private void ClearInvestigationWorkspace()
    {
        // Bumping the generation lets in-flight workspace loads that compare against it see that
        // they are stale.
        investigationWorkspaceGeneration++;
        investigationWorkspaceCancellation?.Cancel();
        investigationWorkspaceCancellation?.Dispose();
        investigationWorkspaceCancellation = null;
        moderationInvestigationHost.Child = null;
        moderationInvestigationHost.Visibility = Visibility.Collapsed;
        publicInvestigationHost.Child = null;
        publicInvestigationHost.Visibility = Visibility.Collapsed;
        CloseAttachmentViewer();
        // Closes windows from a copy, so the loop does not enumerate the list while the windows
        // close, then empties it.
        foreach (var window in investigationImageWindows.ToArray()) window.Close();
        investigationImageWindows.Clear();
    }
}
