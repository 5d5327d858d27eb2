/*
 * Runs the main window's support features. These are an admin inbox that pages through support
 * requests, a contact form, a jump to the support conversation in the friends list, and dialogs to
 * attach, remove and review diagnostic copies of local message history. Each async path saves the
 * current account and API client, and sometimes the local store, before it awaits. After the await
 * it checks them again, and the inbox and navigation paths also compare a generation counter, so
 * results from an earlier sign-in or a superseded load are dropped. The form, attachment and
 * review windows keep their state and button handlers in helper objects (SupportContactForm,
 * VaultAttachmentForm, SupportHistoryReview), which are wired up here and shown through
 * ValbenixDialog.ShowTask. Overlapping inbox refreshes share supportGeneration, supportLoading,
 * supportBefore and supportChecked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using Valbenix.Desktop;
using System.Text.Json;
using System.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads one inbox page for the cursor in supportBefore and rebuilds the cards. Without force
    /// it runs only while the support tab is selected and at least 15 seconds after the last
    /// successful load, so a call 10 seconds after supportChecked returns at once. A forced call
    /// made during another load bumps supportGeneration, and the older load's results and its
    /// finally block are then ignored.
    /// </summary>
    private async Task RefreshSupportInbox(bool force = false)
    {
        var owner = account;
        var client = api;
        // && binds tighter than ||, so the tab and 15-second checks apply only when force is
        // false, while the owner and client checks apply in every case.
        if (!IsFeatureRequestOwner(owner) || client is null || !force && (!ReferenceEquals(AppView.SelectedItem, supportTab) || DateTime.UtcNow - supportChecked < TimeSpan.FromSeconds(15))) return;
        if (supportLoading)
        {
            if (!force) return;
            // Invalidates the load in flight: its saved generation no longer matches, so it
            // neither draws its page nor clears supportLoading in its finally.
            supportGeneration++;
            supportLoading = false;
        }
        // The generation and cursor are saved here and compared again after the await.
        var generation = supportGeneration;
        var before = supportBefore;
        supportLoading = true;
        supportStatus.Text = "Loading support tickets…";
        try
        {
            var page = await client.Get<SupportInbox>("api/support/inbox?before=" + before);
            // Drops the page if the user, the client object, the generation or the cursor changed
            // during the request, for example when a newer forced refresh or page navigation moved
            // supportBefore.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != supportGeneration || supportBefore != before) return;
            // Cards are cleared only after the guard, so a stale response never blanks the page
            // currently shown.
            supportItems.Children.Clear();
            // The cursor for the following page is stored separately; supportBefore itself is not
            // changed here.
            supportNextCursor = page.Next;
            supportNext.IsEnabled = page.HasMore;
            // Sends the highest Sequence on this page to the "support" badge; empty pages skip it
            // because Max throws on an empty sequence.
            if (page.Items.Count > 0) UpdateAdminBadge("support", page.Items.Max(ticket => ticket.Sequence));
            // Set only on success, so after a failed load the next non-forced call can retry at
            // once instead of waiting 15 seconds.
            supportChecked = DateTime.UtcNow;
            supportStatus.Text = page.Items.Count == 0 ? "No support tickets on this page." : $"{page.Items.Count} tickets · updated {DateTime.Now:t}";
            foreach (var ticket in page.Items)
            {
                var card = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
                card.Children.Add(AdminText(ticket.Subject, true));
                // The sender falls back from the verified username to the claimed identifier,
                // marked as not verified, and then to "Not Signed In" when neither is present.
                card.Children.Add(AdminText($"{ticket.CreatedAtUtc.ToLocalTime():g} · {ticket.Username ?? (ticket.ClaimedIdentifier is null ? "Not Signed In" : ticket.ClaimedIdentifier + " (not verified)")} · Reply: {ticket.ReplyEmail}"));
                card.Children.Add(new TextBox { Text = ticket.Message, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                // Delivery details appear only when the status is not "Received"; the last attempt
                // time is appended only when it has a value.
                if (ticket.DeliveryStatus != "Received") card.Children.Add(AdminText($"Earlier email copy: {ticket.DeliveryStatus} · Attempts: {ticket.DeliveryAttempts}" + (ticket.LastAttemptAtUtc is { } attempted ? $" · {attempted.ToLocalTime():g}" : "")));
                if (ticket.DeliveryError is { } error) card.Children.Add(AdminText(error));
                var delete = new Button { Content = "Delete Ticket", HorizontalAlignment = HorizontalAlignment.Left };
                // The delete handler reuses the owner and client saved for this page and does
                // nothing once either has changed; the button stays disabled until the request
                // finishes.
                delete.Click += async (_, _) =>
                {
                    if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
                    delete.IsEnabled = false;
                    try
                    {
                        await client.Post($"api/support/{ticket.Id}/delete", new { });
                        // Forced so that it ignores the tab and the 15-second window, supersedes
                        // any load in flight and reloads the same cursor.
                        if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) await RefreshSupportInbox(force: true);
                    }
                    catch (Exception exception) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) supportStatus.Text = Friendly(exception); }
                    finally { delete.IsEnabled = true; }
                };
                card.Children.Add(delete);
                // Adds the diagnostic-attachment review button; requests with no account get none.
                AddSupportVaultReview(card, ticket);
                supportItems.Children.Add(AdminCard(card));
            }
        }
        catch (Exception exception) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client) && generation == supportGeneration) supportStatus.Text = Friendly(exception); }
        finally { if (generation == supportGeneration) supportLoading = false; }
    }

    /// <summary>
    /// Opens the contact form, allowing one at a time: a second call only activates the existing
    /// window. It saves the account, the signed-in client, the server address text and the
    /// connected server id at open time and hands them to SupportContactForm, which handles
    /// attaching history, sending, focus and closing.
    /// </summary>
    private void OpenSupportForm()
    {
        if (supportForm is not null)
        {
            supportForm.Activate();
            return;
        }
        var owner = account;
        var signedClient = api;
        var address = ServerAddress.Text;
        // The server id is formatted as 32 hex digits without hyphens, or stays null when there is
        // no connection.
        var expectedServer = connection?.ServerId.ToString("N");
        var dialog = ContentDialog("Contact Support", nameof(OpenSupportForm));
        dialog.Width = 560;
        // Assigned before the dialog is shown, so any later call while it exists reuses it.
        supportForm = dialog;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(ScreenHelp.Heading("Contact Kine Support", "Your ticket is sent directly to Kine Support and saved for Mara Quill to review.", 16));
        panel.Children.Add(AdminText("Do not include passwords or reset codes."));
        // Only signed-in users get the button for managing their own diagnostic copies.
        if (owner is not null)
        {
            var diagnostics = new Button { Content = "My Diagnostic Attachments", HorizontalAlignment = HorizontalAlignment.Left };
            diagnostics.Click += (_, _) => ManageOwnSupportAttachments();
            panel.Children.Add(diagnostics);
        }
        // The first field's label depends on sign-in: anonymous users identify themselves here,
        // and signed-in users may leave it blank.
        panel.Children.Add(AdminText(owner is null ? "Username Or Email" : "Reply Email · Leave blank to use your account email"));
        var email = new TextBox { MaxLength = 254 };
        panel.Children.Add(email);
        panel.Children.Add(AdminText("Subject"));
        var subject = new TextBox { MaxLength = 120 };
        panel.Children.Add(subject);
        panel.Children.Add(AdminText("Message · Up To 4,000 Characters"));
        var message = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 230, MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(message);
        // Starts collapsed; this method never makes it visible.
        var attachment = new Button { Content = "Attach Local History", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(attachment);
        var status = AdminText("");
        panel.Children.Add(status);
        var send = new Button { Content = "Send Support Ticket", HorizontalAlignment = HorizontalAlignment.Left };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(ValbenixDialog.Actions(send, close));

        // The form object receives every control and value that its handlers need, so no closure
        // here refers to them after setup.
        var form = new SupportContactForm { main = this, owner = owner, signedClient = signedClient, address = address, expectedServer = expectedServer, dialog = dialog, email = email, subject = subject, message = message, attachment = attachment, status = status, send = send };
        attachment.Click += form.AttachHistory;
        send.Click += form.SendClicked;
        dialog.Closed += form.DialogClosed;
        dialog.ContentRendered += form.FocusSubject;
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Runs after the first layout pass, when actual heights are known.
        dialog.ContentRendered += (_, _) => SetMinimumHeightToContent(dialog);
        ValbenixDialog.ShowTask(dialog);
    }

    // Keeps the whole form visible: the dialog may grow, but not shrink below its content (within the work area).
    private static void SetMinimumHeightToContent(Window dialog)
    {
        if (dialog.Content is not FrameworkElement content) return;
        // Chrome is the window height minus the content height, clamped at zero. With a 600-pixel
        // dialog and 560 pixels of content, chrome is 40; if the content then wants 700, MinHeight
        // becomes the smaller of the work area and 740.
        var chrome = Math.Max(0, dialog.ActualHeight - content.ActualHeight);
        // Measuring with unlimited height gives the content's full natural height rather than the
        // height it currently has.
        content.Measure(new Size(content.ActualWidth, double.PositiveInfinity));
        dialog.MinHeight = Math.Min(SystemParameters.WorkArea.Height, content.DesiredSize.Height + chrome);
    }

    /// <summary>
    /// Moves the navigation generation so any OpenSupportContact in progress sees itself as stale,
    /// and clears the cached contact so the next open fetches it again.
    /// </summary>
    private void ResetSupportContactNavigation()
    {
        supportNavigationGeneration++;
        openingSupportContact = false;
        supportContactClient = null;
        supportContactOwner = supportContactId = null;
    }

    /// <summary>
    /// Opens the support conversation when possible, otherwise the form. The form is used when the
    /// conversation isn't preferred or the account, client or local store is missing. Otherwise it
    /// fetches the contact's user id, cached per client and user, finds that user in the friends
    /// roster, reloading the roster once if needed, and selects their tile in the conversation tab.
    /// Each miss opens the form with a status giving the reason.
    /// </summary>
    private async Task OpenSupportContact()
    {
        var owner = account;
        var client = api;
        var store = local;
        if (!PreferSupportConversation || owner is null || client is null || store is null)
        {
            OpenSupportForm();
            return;
        }
        // Stops repeated clicks from starting parallel lookups.
        if (openingSupportContact) return;
        openingSupportContact = true;
        var generation = supportNavigationGeneration;
        // Rechecked after every await; a stale lookup returns silently without opening the form.
        bool Current() => generation == supportNavigationGeneration && account?.UserId == owner.UserId && ReferenceEquals(api, client) && ReferenceEquals(local, store);
        // The finally clears the flag only if no reset happened in between, since
        // ResetSupportContactNavigation has already cleared it and a newer call may own it.
        try
        {
            // One eight-second deadline covers both the contact and the friends requests; a
            // timeout goes to the catch, which opens the form if still current.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The cache is reused only when it holds an id and belongs to this same client object
            // and user.
            if (!ReferenceEquals(supportContactClient, client) || supportContactOwner != owner.UserId || supportContactId is null)
            {
                Status("Opening your conversation with Mara Quill…");
                var contact = await client.Get<SupportContact>("api/support/contact", deadline.Token);
                if (!Current()) return;
                supportContactClient = client;
                supportContactOwner = owner.UserId;
                supportContactId = contact.UserId;
            }

            // When the caller is the support contact, users who pass IsFeatureRequestOwner go to
            // the inbox tab and other users get the form.
            if (supportContactId == owner.UserId)
            {
                if (IsFeatureRequestOwner(owner))
                {
                    AppView.SelectedItem = supportTab;
                    Status("Your support requests are shown here.");
                    return;
                }
                OpenSupportForm();
                return;
            }
            // Reached when the server returned no contact user id.
            if (supportContactId is not Guid contactId)
            {
                OpenSupportForm();
                Status("The support conversation is unavailable. You can send a support request instead.");
                return;
            }
            // Holds the contact id and the navigation scope; its three predicates are used for the
            // roster, the reloaded roster and the tiles below.
            var match = new SupportContactMatch { contactId = contactId, scope = new SupportNavigationScope { generation = generation, main = this, owner = owner, client = client, store = store } };
            var friend = friends.FirstOrDefault(match.MatchesFriend);
            // The roster is reloaded only when the current friends lack the contact; a second miss
            // opens the form.
            if (friend is null)
            {
                var loaded = await client.Get<List<Friend>>("api/friends", deadline.Token);
                if (!Current()) return;
                ApplyFriendRoster(loaded);
                friend = friends.FirstOrDefault(match.MatchesFriendEntry);
            }
            if (friend is null)
            {
                OpenSupportForm();
                Status("Mara Quill is not on your friends list. You can send a support request instead.");
                return;
            }

            // The tab is switched and the tiles refreshed before friendTiles is searched, so a
            // tile for the contact can be found.
            AppView.SelectedItem = ConversationTab;
            RefreshFriends(true);
            var tile = friendTiles.FirstOrDefault(match.MatchesTile);
            if (tile is null)
            {
                OpenSupportForm();
                Status("The support conversation is unavailable. You can send a support request instead.");
                return;
            }
            FriendsList.SelectedItem = tile;
            FriendsList.ScrollIntoView(tile);
            Status("Conversation with Mara Quill opened.");
        }
        catch (Exception exception)
        {
            // Failures after a reset, a user change or a client change are ignored.
            if (!Current()) return;
            OpenSupportForm();
            Status("The support conversation could not open. You can use the support request form. " + Friendly(exception));
        }
        finally { if (generation == supportNavigationGeneration) openingSupportContact = false; }
    }

    /// <summary>
    /// Docks the diagnostics button at the right of the conversation title bar when the title sits
    /// in a DockPanel. DockPanel arranges children in order, so index 0 gives the button the right
    /// edge first. The button is visible only while signed in and a friend with IsDeveloper set is
    /// selected.
    /// </summary>
    private void InitializeSupportVaultUI()
    {
        if (ConversationTitle.Parent is DockPanel titleBar)
        {
            DockPanel.SetDock(supportDiagnosticsButton, Dock.Right);
            titleBar.Children.Insert(0, supportDiagnosticsButton);
        }
        supportDiagnosticsButton.ToolTip = "Create a support ticket and choose whether to attach this account’s local message history.";
        supportDiagnosticsButton.Click += (_, _) => OpenSupportForm();
        // Visibility is recalculated only when the selection changes.
        FriendsList.SelectionChanged += (_, _) => supportDiagnosticsButton.Visibility = account is not null && FriendsList.SelectedItem is Friend { IsDeveloper: true } ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lists the user's retained diagnostic copies once the dialog has rendered and lets each be
    /// removed. Closing the dialog cancels the lifetime token to abort pending requests and clears
    /// active, so late completions do not touch the closed dialog.
    /// </summary>
    private void ManageOwnSupportAttachments()
    {
        var owner = account;
        var client = api;
        if (owner is null || client is null) return;
        var dialog = ContentDialog("My Diagnostic Attachments", nameof(ManageOwnSupportAttachments));
        dialog.Width = 580;
        dialog.Height = 440;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var status = AdminText("Loading your diagnostic copies…");
        panel.Children.Add(status);
        var entries = new StackPanel();
        panel.Children.Add(entries);
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var lifetime = new CancellationTokenSource();
        var active = true;
        dialog.Closed += (_, _) => { active = false; lifetime.Cancel(); };
        dialog.ContentRendered += async (_, _) =>
        {
            try
            {
                var rows = await client.Get<List<SupportVaultAttachmentOwnerInfo>>("api/support/my-vault-attachments", lifetime.Token);
                // The account object is compared directly here rather than by UserId as in the
                // inbox code.
                if (!active || account != owner || !ReferenceEquals(api, client)) return;
                status.Text = rows.Count == 0 ? "You have no retained diagnostic copies." : "Removing a copy also revokes its support recovery authorization.";
                foreach (var row in rows)
                {
                    var item = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
                    item.Children.Add(AdminText($"Sent {row.CreatedAtUtc.ToLocalTime():g} · {row.Bytes / 1024:N0} KiB · access expires {row.ExpiresAtUtc.ToLocalTime():g}"));
                    var remove = new Button { Content = "Remove Attachment", HorizontalAlignment = HorizontalAlignment.Left };
                    item.Children.Add(remove);
                    entries.Children.Add(item);
                    remove.Click += async (_, _) =>
                    {
                        if (!active || account != owner || !ReferenceEquals(api, client)) return;
                        remove.IsEnabled = false;
                        try
                        {
                            // On success the row is removed in place instead of reloading the
                            // list.
                            await client.Delete($"api/support/{row.TicketId}/vaults/{row.VaultId}/attachment", lifetime.Token);
                            if (active && account == owner && ReferenceEquals(api, client)) { entries.Children.Remove(item); status.Text = "Diagnostic copy removed and support access revoked."; }
                        }
                        catch (Exception exception) { if (active) status.Text = Friendly(exception); }
                        finally { if (active) remove.IsEnabled = true; }
                    };
                }
            }
            catch (Exception exception) { if (active) status.Text = Friendly(exception); }
        };
        ValbenixDialog.ShowTask(dialog);
    }

    /// <summary>
    /// Shows the confirmation dialog for attaching a diagnostic copy to one request; the account,
    /// client and local store are all required. VaultAttachmentForm handles attach, remove, cancel
    /// and close with its own cancellation source and active flag, and nothing is uploaded before
    /// the confirm button is used.
    /// </summary>
    private void AttachSupportVault(Guid ticket)
    {
        var owner = account; var client = api; var store = local;
        if (owner is null || client is null || store is null)
        {
            Status("Sign in to attach this account’s local history.");
            return;
        }
        var window = ContentDialog("Attach Local History", nameof(AttachSupportVault));
        window.Width = 560; window.Height = 490;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(AdminText("Share A Diagnostic Copy", true));
        panel.Children.Add(AdminText("This optional copy includes this account’s saved direct-message text, edit history, unsent drafts, and group drafts. It excludes image files, sign-in passwords, encryption credentials, and other local accounts. Nothing is sent until you choose Attach Local History."));
        panel.Children.Add(AdminText("Mara Quill can decrypt this copy for this support ticket, with access recorded in the audit. Access expires after 24 hours; expired copies are eligible for cleanup on later support activity. The encrypted copy must fit within 12 MiB. Your messages and drafts remain on this PC."));
        var status = AdminText(""); panel.Children.Add(status);
        var confirm = new Button { Content = "Attach Local History" }; var cancel = new Button { Content = "Cancel" };
        var remove = new Button { Content = "Remove Attachment" };
        panel.Children.Add(remove);
        panel.Children.Add(ValbenixDialog.Actions(confirm, cancel));
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The Closed handler is attached before the window is shown, so closing always reaches
        // WindowClosed.
        var form = new VaultAttachmentForm { active = true, main = this, owner = owner, client = client, store = store, window = window, lifetime = new CancellationTokenSource(), confirm = confirm, status = status, ticket = ticket, cancel = cancel, remove = remove };
        cancel.Click += form.CloseClicked;
        window.Closed += form.WindowClosed;
        confirm.Click += form.AttachClicked;
        remove.Click += form.RemoveClicked;
        ValbenixDialog.ShowTask(window);
    }

    /// <summary>
    /// Adds a review button only to requests that have an AccountId. On each click it checks the
    /// admin role again and fetches the copies authorized for this request. An empty list is
    /// reported in the inbox status; otherwise the review window opens.
    /// </summary>
    private void AddSupportVaultReview(Panel card, SupportTicket ticket)
    {
        if (ticket.AccountId is null) return;
        var button = new Button { Content = "Diagnostic Attachments", HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += async (_, _) =>
        {
            var owner = account;
            var client = api;
            if (owner is null || client is null || !IsFeatureRequestOwner(owner)) return;
            button.IsEnabled = false;
            try
            {
                var rows = await client.Get<List<SupportVaultAttachmentInfo>>($"api/support/{ticket.Id}/vault-attachments");
                // A change of account object or client during the request discards the result.
                if (!ReferenceEquals(account, owner) || !ReferenceEquals(api, client)) return;
                if (rows.Count == 0) { supportStatus.Text = "No currently authorized diagnostic attachments for this ticket."; return; }
                OpenSupportVaultReview(ticket, rows, owner, client);
            }
            catch (Exception exception) { supportStatus.Text = Friendly(exception); }
            finally { button.IsEnabled = true; }
        };
        card.Children.Add(button);
    }

    /// <summary>
    /// Builds the review window: header docked at the top, paging footer at the bottom, and the
    /// text box added last so it fills the rest. SupportHistoryReview owns the controls and
    /// handlers for reviewing, paging and closing. A 30-second DispatcherTimer calls CheckAccess
    /// while the window is open, and StopAccessTimer is attached to Closed before WindowClosed.
    /// </summary>
    private void OpenSupportVaultReview(SupportTicket ticket, List<SupportVaultAttachmentInfo> rows, Account owner, ApiClient client)
    {
        var window = ContentDialog("Diagnostic Attachments", nameof(OpenSupportVaultReview));
        window.Width = 820; window.Height = 700;
        var panel = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        header.Children.Add(AdminText(ticket.Subject, true));
        header.Children.Add(AdminText("Reviewing a diagnostic copy decrypts this person’s local message history for this support ticket. Your reason and each review are recorded in the audit."));
        // rows is not empty here because the caller returns early on an empty list, so index 0 is
        // a valid starting selection.
        var options = new ComboBox { ItemsSource = rows, DisplayMemberPath = nameof(SupportVaultAttachmentInfo.CreatedAtUtc), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
        header.Children.Add(AdminText("Diagnostic Copy")); header.Children.Add(options);
        header.Children.Add(AdminText("Support Reason · Required"));
        var reason = new TextBox { MaxLength = 500 }; header.Children.Add(reason);
        var read = new Button { Content = "Review Diagnostic Copy", HorizontalAlignment = HorizontalAlignment.Left }; header.Children.Add(read);
        var status = AdminText(""); header.Children.Add(status);
        var footer = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        // Paging starts disabled until a copy has been reviewed.
        var previous = new Button { Content = "Previous Page", IsEnabled = false }; var next = new Button { Content = "Next Page", IsEnabled = false };
        var close = new Button { Content = "Close" };
        footer.Children.Add(previous); footer.Children.Add(next); footer.Children.Add(close);
        var text = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(text);
        window.Content = panel;
        var review = new SupportHistoryReview { active = true, main = this, owner = owner, client = client, text = text, previous = previous, next = next, window = window, lifetime = new CancellationTokenSource(), ticket = ticket, status = status, read = read, options = options, reason = reason, accessTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) } };
        previous.Click += review.PreviousClicked;
        next.Click += review.NextClicked;
        close.Click += review.CloseClicked;
        read.Click += review.ReadClicked;
        review.accessTimer.Tick += review.CheckAccess;
        window.Closed += review.StopAccessTimer;
        window.Closed += review.WindowClosed;
        // Started before the window is shown, so access checks begin at once.
        review.accessTimer.Start();
        ValbenixDialog.ShowTask(window);
    }
}
