/*
 * Room chat helpers for the main window: reply drafts, Enter-to-send, reply preview text,
 * notification filtering, recovery of attachments from stopped sends, and shared profanity audit
 * actions. The async methods capture the current client, store, account or epoch before awaiting.
 * They check those values again afterwards, so results from a changed session or a closed window
 * are dropped rather than applied.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Valbenix;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    private async Task CancelRoomReply(RoomChat state, LocalStore store)
    {
        // The draft UI is updated before saving, so the reply banner clears even if the save
        // fails. The error is shown only while the window is still open.
        state.Draft.ReplyToId = null;
        UpdateRoomDraft(state);
        try { await store.SaveAsync(); } catch (Exception exception) { if (!state.Closed) state.Status.Text = Friendly(exception); }
    }
    private async Task SendFromRoomKeyboard(KeyEventArgs e, RoomChat state)
    {
        // The mention picker gets the key first, so Enter can choose a suggestion without sending.
        if (state.Mentions?.HandleKey(e) == true) return;
        // Shift+Enter is passed through, so the text box inserts a newline instead of sending.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        await SendRoom(state, null);
    }

    /// <summary>
    /// This is true only while the chat is open, allows messages, and still matches the window's
    /// client, store, user and visibility epoch. For composer previews, the draft must also still
    /// reply to the same target message.
    /// </summary>
    private bool RoomReplyContextCurrent(RoomChat chat, long epoch, bool composer, Guid target)
    {
        if (!RoomAllowsMessages(chat) || chat.Closed || api != chat.Client || local != chat.Store) return false;
        if (account?.UserId != chat.UserId || epoch != chat.VisibilityEpoch) return false;
        return !composer || chat.Draft.ReplyToId == target;
    }
    private static string RoomReplyPreviewText(RoomMessage original, bool composer)
    {
        var prefix = (composer ? "Replying to " : "↪ ") + original.DisplayName + ": ";
        if (original.Deleted) return prefix + "Message deleted";
        if (original.ContentState != "visible") return prefix + "Message hidden by current content settings";
        // Runs of whitespace collapse to single spaces; for example, "hi\n  there" becomes "hi
        // there".
        var text = string.Join(" ", (original.Text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A 200-character text keeps its first 180 characters plus an ellipsis.
        if (text.Length > 180) text = text.Substring(0, 180) + "…";
        return prefix + (text.Length > 0 ? text : original.Attachments.Count > 0 ? "Image message" : "Message");
    }

    /// <summary>
    /// The message must be newer than prior (if given) and no later than latest. The notification
    /// policy is evaluated at the current time.
    /// </summary>
    private static bool RoomMessageNotifies(RoomMessage m, Guid recipient, LocalStore store, DateTime? prior, DateTime latest) =>
        !m.Deleted && !m.SuppressNotification && m.SenderId != recipient
        && (!prior.HasValue || m.CreatedAt > prior.Value)
        && m.CreatedAt <= latest
        && NotificationPolicy.Allows(store.Data, m.SenderId, DateTime.UtcNow);
    /// <summary>
    /// This rechecks the store, the user and the policy at display time, because they may have
    /// changed since the message was filtered.
    /// </summary>
    private bool RoomNotificationStillAllowed(RoomMessage message, Guid recipient, LocalStore store) =>
        local == store && account?.UserId == recipient && NotificationPolicy.Allows(store.Data, message.SenderId, DateTime.UtcNow);

    private async Task RecoverRoomAttachmentCleanupDeletions()
    {
        var client = api;
        var store = local;
        try
        {
            if (api != client || local != store) return;
            // Only stopped attempts that are not currently being sent are collected, so an
            // in-flight send is never torn down here.
            var stopped = store.Data.RoomDrafts
                .SelectMany(room => room.Value.PendingSends
                    .Where(attempt => attempt.StopRequested && !activeRoomSends.Contains(attempt.Id))
                    .Select(attempt => (RoomId: room.Key, Draft: room.Value, Attempt: attempt)))
                .ToArray();
            if (stopped.Length == 0 && store.Data.RoomAttachmentCleanup.Count == 0) return;
            foreach (var (roomId, draft, attempt) in stopped)
            {
                // Each attachment is queued for server deletion, keyed by attachment id with its
                // room id as the value.
                foreach (var attachment in attempt.Attachments) store.Data.RoomAttachmentCleanup[attachment.Id] = roomId;
                draft.PendingSends.Remove(attempt);
            }
            try
            {
                if (stopped.Length > 0) await store.SaveAsync();
            }
            catch
            {
                // If the save fails, the removed attempts are put back before rethrowing, so the
                // drafts keep them.
                foreach (var (_, draft, attempt) in stopped)
                    if (!draft.PendingSends.Contains(attempt)) draft.PendingSends.Add(attempt);
                throw;
            }
            foreach (var (roomId, _, attempt) in stopped)
            {
                // Local draft files are removed only after the save succeeded.
                foreach (var attachment in attempt.Attachments) store.Attachments.RemoveDraft(attachment.Id);
                if (roomWindows.TryGetValue(roomId, out var chat) && chat.Store == store) RenderRoomPendingSends(chat);
            }
            var changed = false;
            // At most 10 deletions are attempted per run. A snapshot is taken because entries are
            // removed inside the loop.
            foreach (var entry in store.Data.RoomAttachmentCleanup.Take(10).ToArray())
            {
                if (api != client || local != store) break;
                try
                {
                    await client.Delete($"api/rooms/{entry.Value}/attachments/{entry.Key}");
                    store.Data.RoomAttachmentCleanup.Remove(entry.Key);
                    changed = true;
                }
                catch
                {
                    // The first failure ends the batch. Remaining entries stay queued for a later
                    // call.
                    break;
                }
            }
            if (changed) await store.SaveAsync();
        }
        catch
        {
        }
    }

    private bool SharedProfanityContextCurrent(ApiClient client, Account user, int epoch) =>
        api == client && account?.UserId == user.UserId && epoch == sharedProfanityEpoch;
    private async Task OpenSharedProfanityAudit(ApiClient client, Account user, int epoch, SharedProfanityAudit row)
    {
        if (!SharedProfanityContextCurrent(client, user, epoch)) return;
        AppView.SelectedItem = sharedProfanityTab;
        await LoadSharedProfanity(false);
        // The context is rechecked after loading, so a stale detail text is not written.
        if (SharedProfanityContextCurrent(client, user, epoch)) sharedProfanityDetail.Text = ProfanityAuditDescription(row);
    }
    private async Task AcknowledgeSharedProfanityAudit(ApiClient client, Account user, int epoch, SharedProfanityAudit row, Button ack)
    {
        if (!SharedProfanityContextCurrent(client, user, epoch)) return;
        // The button is re-enabled only on failure within the same context. On success it stays
        // disabled while the alerts refresh.
        ack.IsEnabled = false;
        try
        {
            await client.Post("api/moderation/profanity/removals/read", new SharedProfanityAcknowledgement(new List<long> { row.Id }));
            if (SharedProfanityContextCurrent(client, user, epoch)) await RefreshSharedProfanityAlerts();
        }
        catch (Exception exception)
        {
            if (SharedProfanityContextCurrent(client, user, epoch))
            {
                Status(Friendly(exception));
                ack.IsEnabled = true;
            }
        }
    }
}
