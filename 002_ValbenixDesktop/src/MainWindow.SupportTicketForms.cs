/*
 * Holds the state and event handlers for several support and messaging dialogs, kept as small
 * classes whose fields the window fills before wiring up their handlers. The contact form sends a
 * support ticket, either through the signed-in client or through a temporary client after checking
 * the host's identity. Other classes let a user encrypt and attach a local history snapshot to a
 * ticket, and let support staff decrypt and page through it. Most async handlers check after each
 * await that the dialog is still open and that the window's account, client and store have not
 * changed, and drop their result if they have.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Valbenix.Desktop;
public partial class MainWindow
{
    private sealed partial class SupportContactForm
    {
        /// <summary>
        /// Field set of the contact dialog; owner is the account at open time, and a null owner
        /// means the form runs in signed-out mode.
        /// </summary>
        public MainWindow main;
        public Account? owner;
        public ApiClient? signedClient;
        public string address;
        public string? expectedServer;
        public Window dialog;
        public TextBox email;
        public TextBox subject;
        public TextBox message;
        public Button attachment;
        public TextBlock status;
        public Button send;
        public Guid? submissionId;
        public string? previous;
        public Guid? savedTicket;
        /// <summary>
        /// Cleared by DialogClosed so that late async completions stop writing to the closed
        /// dialog.
        /// </summary>
        public bool active = true;
        internal void OpenAttachments(object sender, RoutedEventArgs e) => main.ManageOwnSupportAttachments();
        internal void AttachHistory(object sender, RoutedEventArgs e)
        {
            // Only offered after a ticket has been saved, because savedTicket is set only on
            // success.
            if (savedTicket is Guid ticket) main.AttachSupportVault(ticket);
        }
        internal void CloseClicked(object sender, RoutedEventArgs e) => dialog.Close();
        internal async void SendClicked(object sender, RoutedEventArgs e)
        {
            // Compares against the account captured when the form opened, so a sign-in or account
            // switch while it is open blocks sending.
            if (main.account?.UserId != owner?.UserId)
            {
                status.Text = "Your account changed. Close this form and open Contact Support again.";
                return;
            }
            string from = email.Text.Trim();
            string title = subject.Text.Trim();
            string body = message.Text.Trim();
            // Precedence makes this read as title empty, or body empty, or (signed out and no
            // identity typed); signed-in users may leave the identity box blank.
            if (title.Length == 0 || body.Length == 0 || owner is null && from.Length == 0)
            {
                status.Text = "Enter a subject and message. When signed out, also enter your username or email.";
                return;
            }
            // Joins all three fields so that any edit is detected; the newline separators keep,
            // say, "ab"+"c" and "a"+"bc" distinct.
            string content = from + "\n" + title + "\n" + body;
            // Resending unchanged text keeps the same submissionId, while editing any field starts
            // a new one. Example: a failed send followed by a retry reuses the Guid, but changing
            // a word in the message generates a new one.
            if (content != previous)
            {
                submissionId = Guid.NewGuid();
                previous = content;
            }
            send.IsEnabled = false;
            status.Text = "Saving your support ticket…";
            ApiClient? publicClient = null;
            using var progress = new CancellationTokenSource();
            // Local timer that swaps the status text after three seconds; the finally block
            // cancels it, so fast replies never show the waiting message.
            async Task ShowStillWaiting()
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), progress.Token);
                    if (active) status.Text = "Still waiting for the host to confirm your ticket. Your text is kept here, and you can continue using Kine.";
                }
                catch (OperationCanceledException) { }
            }
            // Started without awaiting so the timer runs alongside the request; it handles its own
            // cancellation.
            _ = ShowStillWaiting();
            try
            {
                // The typed identity goes into the second argument when signed in and into the
                // fifth when signed out; only one of them is ever non-null.
                var request = new SupportSubmission(submissionId!.Value, owner is null ? null : from, title, body, owner is null ? from : null);
                // The network work runs on the thread pool. publicClient is assigned inside the
                // lambda so the finally block can dispose it on success or failure.
                var receipt = await Task.Run(async () =>
                {
                    ApiClient? target = signedClient;
                    if (owner is null)
                    {
                        publicClient = new ApiClient(address);
                        var health = await publicClient.Get<ServerInfo>("api/health");
                        // Signed-out sends first ask the address for its identity. ServerId
                        // formatted with "N" gives 32 hex digits without hyphens, which must equal
                        // expectedServer when one was given.
                        if (expectedServer != null && health.ServerId.ToString("N") != expectedServer)
                            throw new InvalidOperationException("This address is responding as a different Kine host.");
                        target = publicClient;
                    }
                    // Reached when signed in but signedClient is null.
                    if (target is null) throw new InvalidOperationException("Connect to your Kine host first.");
                    return await target.Post<SupportReceipt>("api/support", request);
                });
                // The ticket may have been saved, but if the form closed or the account changed
                // during the wait, nothing here is updated.
                if (!active || main.account?.UserId != owner?.UserId) return;
                status.Text = $"Ticket saved · {receipt.CreatedAtUtc.ToLocalTime():g}. Kine Support can now review your request.";
                savedTicket = receipt.Id;
                attachment.Visibility = owner != null ? Visibility.Visible : Visibility.Collapsed;
                // Fields are cleared only if they still hold what was sent, so text typed during
                // the wait is kept.
                if (subject.Text.Trim() == title) subject.Clear();
                if (message.Text.Trim() == body) message.Clear();
                // Resetting both values means the next send, even with identical text, gets a
                // fresh submission id.
                submissionId = null;
                previous = null;
                if (IsFeatureRequestOwner(owner)) main.RefreshSupportInbox(true);
            }
            catch (Exception ex)
            {
                // The fields are never cleared on failure, so the user can retry; the same
                // submissionId is reused if the text is unchanged.
                if (active) status.Text = "Your text is still here. " + Friendly(ex);
            }
            finally
            {
                // Stops the still-waiting timer before re-enabling Send.
                progress.Cancel();
                publicClient?.Dispose();
                send.IsEnabled = true;
            }
        }
        internal void DialogClosed(object sender, EventArgs e)
        {
            active = false;
            // Clears the window's reference only if it still points at this dialog, so a newer
            // support form registered since then is not unregistered.
            if (ReferenceEquals(main.supportForm, dialog)) main.supportForm = null;
        }
        internal void FocusSubject(object sender, EventArgs e) => subject.Focus();
    }
    /// <summary>
    /// Snapshot of the window's navigation context; raising main.supportNavigationGeneration
    /// invalidates every scope taken earlier.
    /// </summary>
    private sealed class SupportNavigationScope
    {
        public int generation;
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public LocalStore store;
        /// <summary>
        /// Compares reference identity of account, client and store, so replacing any of them also
        /// makes the scope stale.
        /// </summary>
        internal bool IsCurrent() => generation == main.supportNavigationGeneration && main.account == owner && main.api == client && main.local == store;
    }
    private sealed class SupportContactMatch
    {
        public Guid contactId;
        public SupportNavigationScope scope;
        /// <summary>
        /// MatchesFriend and MatchesFriendEntry apply the same test: the ids must match and
        /// IsUsableTestAccount must accept the user. MatchesTile checks the id only.
        /// </summary>
        internal bool MatchesFriend(Friend item) => item.UserId == contactId && scope.main.IsUsableTestAccount(item.UserId);
        internal bool MatchesFriendEntry(Friend item) => item.UserId == contactId && scope.main.IsUsableTestAccount(item.UserId);
        internal bool MatchesTile(FriendTile item) => item.UserId == contactId;
    }
    private sealed class VaultAttachmentForm
    {
        /// <summary>
        /// Set false when the window closes. IsCurrent also requires the same account id, client
        /// and store as when the form was opened.
        /// </summary>
        public bool active;
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public LocalStore store;
        public Window window;
        public CancellationTokenSource lifetime;
        public Button confirm;
        public TextBlock status;
        public Guid ticket;
        public Button cancel;
        public Button remove;
        internal bool IsCurrent() => active && main.account?.UserId == owner.UserId && main.api == client && main.local == store;
        internal void CloseClicked(object sender, RoutedEventArgs e) => window.Close();
        internal void WindowClosed(object sender, EventArgs e)
        {
            active = false;
            // Cancelling lifetime aborts any in-flight attach or remove request, which then
            // returns quietly because IsCurrent is false.
            lifetime.Cancel();
        }
        /// <summary>
        /// Order is: make sure recovery is set up, capture the snapshot, encrypt it, authorise
        /// support access on the vault, then upload. IsCurrent is rechecked after each await so a
        /// closed or switched context stops before the next network step.
        /// </summary>
        internal async void AttachClicked(object sender, RoutedEventArgs e)
        {
            if (!IsCurrent()) return;
            confirm.IsEnabled = false;
            status.Text = "Preparing your encrypted diagnostic copy…";
            byte[]? encrypted = null;
            try
            {
                try
                {
                    await main.EnsureVaultRecoveryForSupport(owner, store, client, lifetime.Token);
                    if (!IsCurrent()) return;
                    var snapshot = store.CaptureSupportSnapshot(owner.UserId, ticket);
                    // The encrypted bytes are kept in a local variable so the finally block can
                    // zero them on every path, including early returns.
                    encrypted = await store.EncryptSupportSnapshotAsync(snapshot, lifetime.Token);
                    if (!IsCurrent()) return;
                    // Authorisation is posted before the upload. A failure between the two steps
                    // can leave an authorisation without an attachment.
                    await client.Post($"api/vaults/{snapshot.VaultId}/support-authorization", new VaultSupportAuthorization(ticket), lifetime.Token);
                    if (!IsCurrent()) return;
                    status.Text = "Uploading encrypted local history…";
                    await client.Post($"api/support/{ticket}/vaults/{snapshot.VaultId}/attachment",
                        new SupportVaultAttachmentSubmission(encrypted, UpdateManager.Current.ToString()), lifetime.Token);
                    if (IsCurrent())
                    {
                        status.Text = "Attached. Your support ticket and local drafts are preserved. Support access lasts up to 24 hours.";
                        // Hiding Confirm prevents a second upload. RemoveClicked shows it again
                        // after a removal.
                        confirm.Visibility = Visibility.Collapsed;
                        cancel.Content = "Close";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from lifetime, so this mostly runs when IsCurrent is
                    // already false. The message notes that part of the upload may already be on
                    // the host.
                    if (IsCurrent()) status.Text = "Cancelled. Your ticket and drafts remain. Use Remove Attachment to revoke any copy that already reached the host.";
                }
                catch (Exception ex)
                {
                    if (IsCurrent()) status.Text = Friendly(ex) + " Your ticket and drafts are preserved.";
                }
            }
            finally
            {
                if (encrypted != null) CryptographicOperations.ZeroMemory(encrypted);
                // Re-enabled even after success, but Confirm is collapsed then, so it stays
                // unreachable.
                if (active) confirm.IsEnabled = true;
            }
        }
        internal async void RemoveClicked(object sender, RoutedEventArgs e)
        {
            // Uses the store's current VaultId, not the one from the uploaded snapshot. The method
            // does nothing when the store has no vault.
            if (!IsCurrent() || store.VaultId is not Guid vaultId) return;
            remove.IsEnabled = false;
            try
            {
                await client.Delete($"api/support/{ticket}/vaults/{vaultId}/attachment", lifetime.Token);
                if (IsCurrent())
                {
                    status.Text = "Attachment removed and support access revoked.";
                    confirm.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                if (IsCurrent()) status.Text = Friendly(ex);
            }
            finally
            {
                if (active) remove.IsEnabled = true;
            }
        }
    }
    /// <summary>
    /// Decrypts an uploaded snapshot with recovery material and renders it as readable text. It
    /// checks that server, vault and account ids agree both before decrypting and, against the
    /// ticket, after deserialising.
    /// </summary>
    private static string DecodeSupportSnapshot(SupportVaultAttachmentPayload payload, VaultRecoveryMaterial material, Guid ticketId, Guid? serverId)
    {
        // A null serverId never equals material.ServerId because that is a non-nullable Guid, so
        // an unknown host identity is rejected.
        if (serverId != material.ServerId || payload.VaultId != material.VaultId || payload.AccountId != material.UserId)
            throw new CryptographicException("This diagnostic copy belongs to a different account or host.");
        var encrypted = payload.EncryptedSnapshot;
        // Layout: an 8-byte fixed header, a 12-byte nonce at offset 8, a 16-byte tag at offset 20,
        // and ciphertext from offset 36. Example: a 100-byte payload gives 64 bytes of plaintext;
        // exactly 36 bytes gives an empty plaintext.
        if (encrypted.Length < 36 || !encrypted.AsSpan(0, 8).SequenceEqual("KINEVLT2"u8))
            throw new CryptographicException("This diagnostic copy is not in the expected protected format.");
        var key = Convert.FromBase64String(material.DataKey);
        var plaintext = new byte[encrypted.Length - 36];
        try
        {
            // The tag size of 16 matches the 16-byte tag slice. The associated data ties the
            // ciphertext to the server, user, vault and ticket ids, so a copy moved to another
            // ticket fails authentication.
            using (var gcm = new AesGcm(key, 16))
                gcm.Decrypt(encrypted.AsSpan(8, 12), encrypted.AsSpan(36), encrypted.AsSpan(20, 16), plaintext,
                    System.Text.Encoding.UTF8.GetBytes($"Kine.LocalVault.v2:{material.ServerId:N}:{material.UserId:N}:{material.VaultId:N}:support-snapshot:{ticketId:N}"));
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<LocalStore.SupportSnapshot>(plaintext)
                ?? throw new System.IO.InvalidDataException("This diagnostic copy is empty.");
            // The second identity check uses the decrypted contents, which catches a payload whose
            // outer ids were altered.
            if (snapshot.TicketId != ticketId || snapshot.VaultId != material.VaultId || snapshot.UserId != material.UserId)
                throw new CryptographicException("This diagnostic copy belongs to a different support ticket.");
            var text = new System.Text.StringBuilder();
            text.AppendLine($"Captured {snapshot.CapturedAtUtc.ToLocalTime():g} · Kine {snapshot.ClientVersion} · {snapshot.Messages.Length} messages");
            // Messages are listed oldest first. Each one's full version list is printed only when
            // it has more than one revision.
            foreach (var item in snapshot.Messages.OrderBy(item => item.At))
            {
                text.AppendLine();
                // The Sent/Received label compares the sender with the snapshot's user id. The
                // status flags are added only when set.
                text.AppendLine($"{item.At.ToLocalTime():g} · {item.Person} · {(item.From == snapshot.UserId ? "Sent" : "Received")} · Revision {item.Revision}"
                    + (item.PendingSend ? " · Not Sent" : "") + (item.WaitingToRetry ? " · Waiting To Retry" : "") + (item.SendBlocked ? " · Send Blocked" : ""));
                text.AppendLine(item.Text);
                if (item.Versions.Length > 1)
                    foreach (var version in item.Versions)
                        text.AppendLine($"  Revision {version.Revision} · {version.At.ToLocalTime():g}: {version.Text}");
            }
            if (snapshot.Drafts.Count > 0)
            {
                text.AppendLine(); text.AppendLine("Unsent Drafts");
                foreach (var (friend, draft) in snapshot.Drafts) text.AppendLine($"{friend}: {draft}");
            }
            if (snapshot.GroupDrafts.Length > 0)
            {
                text.AppendLine(); text.AppendLine("Group Drafts");
                foreach (var draft in snapshot.GroupDrafts) text.AppendLine($"{draft.RoomId}: {draft.Text}");
            }
            return text.ToString();
        }
        finally
        {
            // Zeroes the plaintext and the decoded key even when decryption or parsing throws. The
            // returned string is not covered by this.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
        }
    }
    private sealed class SupportHistoryReview
    {
        /// <summary>
        /// Number of characters shown per page. Example: 40000 rendered characters give pages
        /// starting at 0, 16000 and 32000, and the last shows 8000.
        /// </summary>
        private const int PageSize = 16000;
        public bool active;
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public string? rendered;
        public int page;
        public TextBox text;
        public Button previous;
        public Button next;
        public Window window;
        public CancellationTokenSource lifetime;
        public Guid? displayedVaultId;
        public bool checking;
        public SupportTicket ticket;
        public TextBlock status;
        public Button read;
        public DispatcherTimer accessTimer;
        public ComboBox options;
        public TextBox reason;
        /// <summary>
        /// Compares account and client by reference only; unlike the attachment form, the store is
        /// not part of the check.
        /// </summary>
        internal bool IsCurrent() => active && main.account == owner && main.api == client;
        internal void ShowPage()
        {
            if (rendered == null) return;
            int start = page * PageSize;
            // Math.Min trims the last page. start never passes the length because Next is disabled
            // once start + PageSize reaches rendered.Length.
            text.Text = rendered.Substring(start, Math.Min(PageSize, rendered.Length - start));
            previous.IsEnabled = page > 0;
            // Example: with 40000 characters, page 2 has start 32000, and 48000 < 40000 is false,
            // so Next is disabled.
            next.IsEnabled = start + PageSize < rendered.Length;
        }
        internal void PreviousClicked(object sender, RoutedEventArgs e)
        {
            // Relies on ShowPage having disabled Previous at page 0 and Next on the last page,
            // which keeps page in range.
            page--;
            ShowPage();
        }
        internal void NextClicked(object sender, RoutedEventArgs e)
        {
            page++;
            ShowPage();
        }
        internal void CloseClicked(object sender, RoutedEventArgs e) => window.Close();
        internal void WindowClosed(object sender, EventArgs e)
        {
            active = false;
            lifetime.Cancel();
            // Drops the decrypted text from this object and clears the box so it does not remain
            // after closing.
            rendered = null;
            displayedVaultId = null;
            text.Clear();
        }
        /// <summary>
        /// Periodic check of whether support access still exists. The checking flag skips a tick
        /// while an earlier check is still waiting.
        /// </summary>
        internal async void CheckAccess(object sender, EventArgs e)
        {
            if (checking) return;
            checking = true;
            try
            {
                try
                {
                    if (!IsCurrent())
                    {
                        // A stale context closes the review window; WindowClosed then clears the
                        // shown text.
                        window.Close();
                        return;
                    }
                    var attachments = await client.Get<List<SupportVaultAttachmentInfo>>($"api/support/{ticket.Id}/vault-attachments", lifetime.Token);
                    // If the shown vault's attachment is no longer listed, its text is wiped and
                    // reading is disabled. When nothing is shown, this does nothing.
                    if (displayedVaultId is Guid displayed && !attachments.Any(x => x.VaultId == displayed))
                    {
                        rendered = null;
                        displayedVaultId = null;
                        text.Clear();
                        status.Text = "Support access ended. This diagnostic copy is no longer shown.";
                        previous.IsEnabled = false;
                        next.IsEnabled = false;
                        read.IsEnabled = false;
                    }
                }
                catch
                {
                    if (active)
                    {
                        rendered = null;
                        displayedVaultId = null;
                        text.Clear();
                        previous.IsEnabled = false;
                        next.IsEnabled = false;
                        status.Text = "Support access could not be confirmed. Review again after the connection returns.";
                    }
                }
            }
            finally
            {
                checking = false;
            }
        }
        /// <summary>
        /// Stops the timer, which also prevents CheckAccess from running after the window is gone.
        /// </summary>
        internal void StopAccessTimer(object sender, EventArgs e) => accessTimer.Stop();
        internal async void ReadClicked(object sender, RoutedEventArgs e)
        {
            // Needs a selected attachment and a non-empty reason; the reason is sent with both the
            // read request and the recovery request.
            if (!IsCurrent() || options.SelectedItem is not SupportVaultAttachmentInfo item) return;
            string why = reason.Text.Trim();
            if (why.Length == 0)
            {
                status.Text = "Enter the support reason before reviewing private history.";
                reason.Focus();
                return;
            }
            read.IsEnabled = false;
            // Clears any previously shown copy before fetching, so a failed read leaves nothing on
            // screen.
            rendered = null;
            displayedVaultId = null;
            text.Clear();
            previous.IsEnabled = false;
            next.IsEnabled = false;
            try
            {
                var payload = await client.Post<SupportVaultAttachmentPayload>($"api/support/{ticket.Id}/vaults/{item.VaultId}/attachment/read",
                    new SupportVaultAttachmentRead(why), lifetime.Token);
                try
                {
                    var material = await client.Post<VaultRecoveryMaterial>($"api/support/{ticket.Id}/vaults/{item.VaultId}/recover",
                        new VaultRecoveryRequest(why), lifetime.Token);
                    // Decryption runs on the thread pool. The cancellation token only stops the
                    // task from starting, not the decoding once it has begun.
                    rendered = await Task.Run(() => DecodeSupportSnapshot(payload, material, ticket.Id, client.ServerIdentity?.ServerId), lifetime.Token);
                }
                finally
                {
                    // The encrypted payload is zeroed whether recovery or decoding succeeds or
                    // fails.
                    CryptographicOperations.ZeroMemory(payload.EncryptedSnapshot);
                }
                // If the context changed during the requests, the decoded text is thrown away
                // instead of shown.
                if (!IsCurrent())
                {
                    rendered = null;
                    displayedVaultId = null;
                    return;
                }
                // displayedVaultId is recorded so CheckAccess can wipe this view once the
                // attachment disappears.
                displayedVaultId = item.VaultId;
                page = 0;
                ShowPage();
                status.Text = "Diagnostic copy opened. Message text, edit history, and drafts are shown; local sign-in credentials are excluded.";
            }
            catch (Exception ex)
            {
                if (IsCurrent()) status.Text = Friendly(ex);
            }
            finally
            {
                if (active) read.IsEnabled = true;
            }
        }
    }
    private sealed class ConversationFocus
    {
        public MainWindow main;
        public Guid id;
        internal bool IsShowing()
        {
            // True only when the conversation pane and PokeMessage are visible and the selected
            // list item is the friend with this id.
            if (main.ConversationIsVisible && main.PokeMessage.IsVisible)
            {
                if (main.FriendsList.SelectedItem is not Friend friend) return false;
                return friend.UserId == id;
            }
            return false;
        }
    }
    /// <summary>
    /// A typing view counts as current only while it is open and the window still uses the same
    /// client and store instances for the same user id.
    /// </summary>
    private bool TypingCurrent(TypingView view) =>
        !view.Closed && ReferenceEquals(api, view.Client) && ReferenceEquals(local, view.Store) && account?.UserId == view.User;
    private sealed class TypingPublish
    {
        public TypingView view;
        public TypingPulse pulse;
        public MainWindow main;
        internal async Task PublishAsync()
        {
            // Each publish gets its own three-second timeout, separate from any dialog lifetime.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await view.Client.Post(view.Path, pulse, timeout.Token);
            }
            catch
            {
                // Resets only if the view is still current and no newer pulse has changed
                // view.Revision, so a late failure cannot undo state set by a later publish.
                if (main.TypingCurrent(view) && view.Revision == pulse.Revision)
                {
                    view.Published = false;
                    view.Label.Text = "";
                    view.LastPeople = "";
                }
            }
        }
    }
    private sealed class UsageEventFilter
    {
        public HashSet<Guid> ids;
        /// <summary>
        /// Membership is by EventId only, so two events with the same id both match.
        /// </summary>
        internal bool Contains(UsageEvent e) => ids.Contains(e.EventId);
    }
    private sealed partial class UserBlockChoiceForm
    {
        public bool active;
        public MainWindow main;
        public Account owner;
        public ApiClient client;
        public bool loading;
        public Button save;
        public Button retry;
        public TextBlock status;
        public Guid person;
        public UserBlockState state;
        public TextBlock explanation;
        public Window dialog;
        public string displayName;
        internal bool IsCurrent() => active && main.account?.UserId == owner.UserId && main.api == client;
        /// <summary>
        /// Fetches the caller's block state for one person. The loading flag drops overlapping
        /// calls from Loaded and Retry. Save stays disabled until a load succeeds.
        /// </summary>
        internal async Task LoadAsync()
        {
            if (!IsCurrent() || loading) return;
            loading = true;
            save.IsEnabled = false;
            retry.Visibility = Visibility.Collapsed;
            status.Text = "Loading your choice…";
            try
            {
                state = await client.Get<UserBlockState>("api/blocks/" + person.ToString());
                if (!IsCurrent()) return;
                // Updates the window's shared cache of the user's own block choices, but only
                // while this dialog is still current.
                main.ownBlockChoices[person] = state.Blocked;
                save.Content = state.Blocked ? "Unblock Person" : "Block Person";
                // The button label and explanation follow the fetched state. Example: Blocked true
                // gives "Unblock Person".
                explanation.Text = state.Blocked
                    ? "Unblock this person? Your previous consent choices will not be restored. Your conversations and drafts will remain saved."
                    : "Block this person from contacting you? Your conversations, drafts, and shared history will not be deleted. This is your personal choice, not an administrator ban.";
                status.Text = state.Blocked ? "You have blocked this person." : "You have not blocked this person.";
                save.IsEnabled = true;
            }
            catch (Exception ex)
            {
                if (IsCurrent())
                {
                    status.Text = Friendly(ex);
                    retry.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Cleared on every path, including early return, so Retry can run again.
                loading = false;
            }
        }
        internal void CloseClicked(object sender, RoutedEventArgs e) => dialog.Close();
        /// <summary>
        /// DialogLoaded and RetryClicked both go through LoadAsync, which applies the same guards.
        /// </summary>
        internal async void DialogLoaded(object sender, RoutedEventArgs e) => await LoadAsync();
        internal async void RetryClicked(object sender, RoutedEventArgs e) => await LoadAsync();
        internal void DialogClosed(object sender, EventArgs e)
        {
            active = false;
            // Removes this dialog from the window's open block-choice dialogs so it no longer
            // counts as open.
            main.blockChoiceWindows.Remove(dialog);
        }
        internal bool IsFromPerson(HistoryEntry entry) => entry.From == person;
    }
}
