/*
 * Drives two deletion screens: a user section that submits and checks the user's own account
 * deletion request, and an administrator tab that lists requests, records a review for one and
 * pages through its review history. Every server call goes through Run. Run allows one operation
 * at a time through busy, disables the editors, and stores a 25-second cancellation source in
 * operation so the Cancel buttons can stop it. Run also captures epoch so that results arriving
 * after Reset are dropped. The filling and reviewDirty flags separate code-driven edits from user
 * edits, so only real unsaved explanations prompt before being discarded.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// This deletion workflow deliberately creates no message access path. Every review decision is recorded,
    /// and account erasure is not performed here.
    /// </summary>
    private sealed partial class DeletionRequestPanel
    {
        /// <summary>
        /// Pairs the text shown in the request list with the full request record, so OpenSelected
        /// can recover the record from the selected list item.
        /// </summary>
        private sealed record RequestRow(string Label, AccountDeletionRequest Value);

        internal DeletionRequestPanel(MainWindow owner)
        {
            this.owner = owner;
            StackPanel user = new() { MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Left };
            user.Children.Add(Text("Request permanent account deletion for human review. Submitting a request does not erase data, deactivate your account, or sign you out. You can check the review status here. A cleared request still awaits a separate erasure step."));
            user.Children.Add(ownStatus);
            // An assertive live setting makes screen readers announce each status change as soon
            // as it happens.
            AutomationProperties.SetLiveSetting(ownStatus, AutomationLiveSetting.Assertive);
            user.Children.Add(Button("Check Request Status", () => LoadOwn(true)));
            Field(userEditor, "Current Password", password);
            Field(userEditor, "Reason · Optional", requestReason);
            userEditor.Children.Add(confirmation);
            user.Children.Add(userEditor);
            // While an operation runs, Cancel cancels its token source; otherwise it clears the
            // password, the reason and the confirmation box.
            cancelUser = Button("Cancel", () => { if (busy) operation?.Cancel(); else { password.Clear(); requestReason.Clear(); confirmation.IsChecked = false; } return Task.CompletedTask; });
            submit = Button("Submit Deletion Request", Submit);
            user.Children.Add(ValbenixDialog.Actions(submit, cancelUser));
            UserSection = new Expander { Header = "Request Account Deletion", Content = user, Margin = new Thickness(0,20,0,0) };
            // Expanding loads the status only on first use; Check Request Status passes true to
            // fetch it again.
            UserSection.Expanded += async (_, _) => await LoadOwn(false);
            // Clearing the password on collapse keeps it from sitting in a hidden box.
            UserSection.Collapsed += (_, _) => password.Clear();

            StackPanel admin = new() { Margin = new Thickness(20), MaxWidth = 900 };
            admin.Children.Add(ScreenHelp.Heading("Deletion Requests", "Administrator review only. These records do not grant access to messages or perform erasure. Every review decision and its explanation are recorded. The explanation is shared with the requester.", 22));
            admin.Children.Add(adminStatus);
            AutomationProperties.SetLiveSetting(adminStatus, AutomationLiveSetting.Assertive);
            WrapPanel filters = new();
            filters.Children.Add(Button("Latest Requests", () => LoadAdmin(false, true)));
            nextPage = Button("Older Requests", () => LoadAdmin(true));
            // Stays disabled until a loaded page reports HasMore.
            nextPage.IsEnabled = false;
            filters.Children.Add(nextPage);
            filters.Children.Add(Button("Open Selected", OpenSelected));
            admin.Children.Add(filters);
            admin.Children.Add(requests);
            WrapRows(requests);
            WrapRows(history);
            AutomationProperties.SetName(requests, "Deletion requests, current page");
            requests.MouseDoubleClick += async (_, _) => await OpenSelected();
            adminEditor.Children.Add(details);
            // Each offered outcome pairs a display label with its raw status string; SaveReview
            // reads outcome.SelectedValue as that string.
            outcome.ItemsSource = DeletionRequestStatuses.ReviewChoices.Select(value => new Choice(Label(value), value)).ToList();
            Field(adminEditor, "Review Status", outcome);
            Field(adminEditor, "Explanation Shared With The Requester · Required", reviewReason);
            admin.Children.Add(adminEditor);
            cancelAdmin = Button("Cancel", () => { if (busy) operation?.Cancel(); else if (DiscardReview()) ClearReview(); return Task.CompletedTask; });
            saveReview = Button("Save Review", SaveReview);
            saveReview.IsEnabled = false;
            admin.Children.Add(ValbenixDialog.Actions(saveReview, cancelAdmin));
            admin.Children.Add(Text("Recorded Review History"));
            WrapPanel historyButtons = new();
            historyButtons.Children.Add(Button("Load History", () => LoadHistory(false)));
            olderHistory = Button("Older History", () => LoadHistory(true));
            olderHistory.IsEnabled = false;
            historyButtons.Children.Add(olderHistory);
            admin.Children.Add(historyButtons);
            admin.Children.Add(history);
            AutomationProperties.SetName(history, "Selected deletion request review history");
            AdminTab = new TabItem { Header = "Deletion Requests", Visibility = Visibility.Collapsed, Content = new ScrollViewer { Content = admin, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            // filling is true only while code fills the editor, so programmatic text and selection
            // changes do not mark the review dirty.
            reviewReason.TextChanged += (_, _) => { if (!filling) reviewDirty = true; };
            outcome.SelectionChanged += (_, _) => { if (!filling) reviewDirty = true; };
            AutomationProperties.SetName(password, "Current password for deletion request");
        }

        /// <summary>
        /// Any status not listed here shows as Status Unavailable instead of the raw server value.
        /// </summary>
        private static string Label(string value) => value switch
        {
            "PendingReview" => "Pending Review",
            "Reviewing" => "Under Review",
            "NeedsFurtherReview" => "Needs Further Review",
            "ClearedAwaitingErasure" => "Cleared · Awaiting Erasure",
            _ => "Status Unavailable"
        };

        internal void Reset()
        {
            // Incrementing epoch first makes Current() false in any Run still in flight, so its
            // results, error text and finally block are skipped. busy is cleared here because that
            // abandoned Run will not clear it.
            epoch++; operation?.Cancel(); operation = null; busy = false; ownLoaded = listLoaded = false; ownRequest = null;
            password.Clear(); requestReason.Clear(); confirmation.IsChecked = false;
            requests.ItemsSource = null; next = 0; nextPage.IsEnabled = false;
            ownStatus.Text = "Open this section to check your request."; adminStatus.Text = "";
            ClearReview(); userEditor.IsEnabled = SignedIn; submit.IsEnabled = SignedIn; adminEditor.IsEnabled = Admin;
            AdminTab.Visibility = Admin ? Visibility.Visible : Visibility.Collapsed;
            // When admin rights are gone while the admin tab is selected, the first setup category
            // is selected instead, so the hidden tab is not left showing.
            if (!Admin && AdminTab.IsSelected) owner.SetupCategories.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true without asking when nothing is dirty; otherwise only a Yes answer permits
        /// the discard.
        /// </summary>
        private bool DiscardReview() => !reviewDirty || ValbenixDialog.Confirm(owner, "Discard your unsaved review explanation?", "Unsaved Review", MessageBoxButton.YesNo, MessageBoxImage.Question, "deletion-review-discard") == MessageBoxResult.Yes;

        private void ClearReview()
        {
            // filling wraps these resets so that clearing the reason and the outcome does not mark
            // the review dirty; reviewDirty is reset after filling ends.
            filling = true; selected = null; details.Text = "Open a request to review it."; reviewReason.Clear();
            outcome.SelectedIndex = -1; history.ItemsSource = null; historyNext = 0; olderHistory.IsEnabled = false;
            filling = false; reviewDirty = false; saveReview.IsEnabled = false;
        }

        /// <summary>
        /// work receives the client, the timeout token and a Current callback, and it must check
        /// Current after its await before it touches panel state.
        /// </summary>
        private async Task Run(bool administrator, Func<ApiClient, CancellationToken, Func<bool>, Task> work)
        {
            int version = epoch;
            ApiClient? client = owner.api; Guid? user = owner.account?.UserId;
            // Returns silently while another operation runs, when there is no client or signed-in
            // account, or when administrator work is asked for without admin rights.
            if (busy || client is null || user is null || administrator && !Admin) return;
            TextBlock status = administrator ? adminStatus : ownStatus;
            busy = true;
            userEditor.IsEnabled = submit.IsEnabled = saveReview.IsEnabled = adminEditor.IsEnabled = false;
            status.Text = "Working…";
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(25));
            operation = timeout;
            bool Current() => version == epoch;
            try { await work(client, timeout.Token, Current); }
            catch (OperationCanceledException) { if (Current()) status.Text = "Stopped waiting. A submitted change may still have saved; check the current status before trying again. Your explanation is still here."; }
            catch (Exception ex) { if (Current()) status.Text = Friendly(ex) + " Your explanation is still here."; }
            finally
            {
                // Only the current epoch restores controls. Submission stays disabled while
                // ownRequest exists, so this panel submits at most one request per account. Save
                // Review comes back only when a request is open.
                if (Current()) { busy = false; operation = null; userEditor.IsEnabled = ownRequest is null; submit.IsEnabled = ownRequest is null; adminEditor.IsEnabled = Admin; saveReview.IsEnabled = Admin && selected is not null; }
            }
        }

        private Task LoadOwn(bool force)
        {
            if (ownLoaded && !force) return Task.CompletedTask;
            return Run(false, async (client, ct, current) =>
            {
                // A null Request in the response means none is recorded, and ShowOwn reports that.
                AccountDeletionRequest? value = (await client.Get<AccountDeletionRequestStatus>("api/account/deletion-request", ct)).Request;
                if (!current()) return; ownRequest = value; ownLoaded = true; ShowOwn();
            });
        }

        private void ShowOwn() => ownStatus.Text = ownRequest is null ? "No deletion request is recorded." : $"{Label(ownRequest.Status)} · Updated {ownRequest.UpdatedAtUtc.ToLocalTime():g}\n{ownRequest.LatestReviewReason}\nYour account has not been erased by this workflow.";

        private Task Submit()
        {
            if (busy || ownRequest is not null) return Task.CompletedTask;
            if (password.Password.Length == 0 || confirmation.IsChecked != true) { ownStatus.Text = "Enter your current password and confirm that you understand this is a request for review."; return Task.CompletedTask; }
            // The confirmation flag is passed as true only after the checkbox check above. The
            // password is cleared before the call, so a failed submit means typing it again.
            var input = new DeletionRequestSubmission(password.Password, true, requestReason.Text);
            password.Clear();
            return Run(false, async (client, ct, current) =>
            {
                AccountDeletionRequest created = await client.Post<AccountDeletionRequest>("api/account/deletion-request", input, ct);
                if (!current()) return; ownRequest = created; ownLoaded = true; ShowOwn();
            });
        }

        internal Task LoadAdmin(bool older, bool force = false)
        {
            // Non-admins never load the list. Admins load it once unless they ask for an older
            // page or force a refresh.
            if (!Admin || listLoaded && !older && !force) return Task.CompletedTask;
            return Run(true, async (client, ct, current) =>
            {
                // before=0 fetches the latest page; an older page passes the Next value from the
                // previous response. For example, if the first page returned Next 57 with HasMore,
                // Older Requests sends before=57 and then stores that page's Next.
                AccountDeletionRequestPage loaded = await client.Get<AccountDeletionRequestPage>($"api/moderation/deletion-requests?before={(older ? next : 0)}", ct);
                if (!current()) return;
                // Replaces the shown list instead of appending to it, so each page is shown on its
                // own.
                requests.ItemsSource = loaded.Items.Select(row => new RequestRow($"{row.DisplayName} (@{row.Username}) · {Label(row.Status)} · {row.RequestedAtUtc.ToLocalTime():g}", row)).ToList();
                next = loaded.Next; nextPage.IsEnabled = loaded.HasMore; listLoaded = true;
                adminStatus.Text = "Choose a request. Saving a review never erases data or opens messages.";
            });
        }

        private Task OpenSelected()
        {
            // Does nothing while busy, for non-admins, with no row selected, or when the admin
            // declines to discard an unsaved explanation.
            if (busy || !Admin || requests.SelectedItem is not RequestRow row || !DiscardReview()) return Task.CompletedTask;
            // ClearReview runs first so fields and history from the previous request do not carry
            // over; filling is set after it because ClearReview leaves filling false.
            ClearReview(); selected = row.Value; filling = true;
            // A status that is not among the review choices starts the outcome at Reviewing.
            outcome.SelectedValue = DeletionRequestStatuses.ReviewChoices.Contains(selected.Status) ? selected.Status : "Reviewing";
            // Prefilling the latest explanation is not a user edit, so the review starts clean.
            reviewReason.Text = selected.LatestReviewReason; filling = false; reviewDirty = false;
            details.Text = $"{selected.DisplayName} (@{selected.Username})\nRequested {selected.RequestedAtUtc.ToLocalTime():g} · {Label(selected.Status)}\nRequester's reason: {selected.RequestReason}";
            saveReview.IsEnabled = true;
            return Task.CompletedTask;
        }

        private async Task SaveReview()
        {
            // Captures the open request in a local variable so the change is built from it even if
            // selected changes later.
            if (busy || !Admin || selected is not { } request) return;
            if (outcome.SelectedValue is not string status || string.IsNullOrWhiteSpace(reviewReason.Text)) { adminStatus.Text = "Choose a review status and explain your decision. The requester will see this explanation."; return; }
            // Sends the request's Revision as it was when the request was opened, together with
            // the chosen status and the explanation.
            DeletionReviewChange change = new(request.Id, request.Revision, status, reviewReason.Text);
            // saved is set only inside the current-epoch branch, so the list refresh below follows
            // only a save that succeeded and is still current.
            bool saved = false;
            await Run(true, async (client, ct, current) =>
            {
                AccountDeletionRequest updated = await client.Post<AccountDeletionRequest>("api/moderation/deletion-requests/review", change, ct);
                if (!current()) return;
                // Clears the loaded history, since it no longer includes this review.
                selected = updated; reviewDirty = false; saved = true; history.ItemsSource = null; historyNext = 0; olderHistory.IsEnabled = false;
                details.Text = $"{updated.DisplayName} (@{updated.Username}) · {Label(updated.Status)} · Updated {updated.UpdatedAtUtc.ToLocalTime():g}";
                // When an admin reviews their own request, the user section shows the new status
                // as well.
                if (owner.account?.UserId == updated.UserId) { ownRequest = updated; ShowOwn(); }
                adminStatus.Text = "Review recorded. No data was erased.";
            });
            // The refresh runs after Run returns because busy is still true inside work, and Run
            // would return at once. Forcing it reloads the latest page.
            if (saved) await LoadAdmin(false, true);
        }

        private Task LoadHistory(bool older)
        {
            if (selected is not { } request) return Task.CompletedTask;
            return Run(true, async (client, ct, current) =>
            {
                AccountDeletionReviewHistory loaded = await client.Get<AccountDeletionReviewHistory>($"api/moderation/deletion-requests/{request.Id}/history?before={(older ? historyNext : 0)}", ct);
                // Also drops the result if a different request was opened while the call was in
                // flight.
                if (!current() || selected?.Id != request.Id) return;
                history.ItemsSource = loaded.Items.Select(row => new HistoryRow($"{row.AtUtc.ToLocalTime():g} · {Label(row.Status)} · v{row.Revision} · Actor {row.ActorId}\n{row.Reason}")).ToList();
                historyNext = loaded.Next; olderHistory.IsEnabled = loaded.HasMore;
                adminStatus.Text = "Recorded review history. No message content is opened here.";
            });
        }
    }
}
