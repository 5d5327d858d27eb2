/*
 * Runs the periodic sync of a signed-in session. PollSafely is the timer entry point: it starts
 * the independent refreshes, waits for sign-in readiness and then calls Poll. Poll lets only one
 * PollCore run at a time through the gate and keeps a forced request that arrives while another
 * poll is busy. PollCore spaces its work with next-time fields, pumps the outbox, finishes pending
 * deletes, syncs server history and starts ancillary and legacy refreshes without awaiting them.
 * Each step captures the account, store and client and stops once any of them has been replaced.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    async Task PollSafely()
    {
        var owner = account;
        var client = api;
        if (owner is null) return;
        RefreshReportAttentionSafely();
        if (DateTime.UtcNow >= nextFriendsPoll) RefreshFriendRosterSafely();
        // Until sign-in readiness completes for this store, only reports and the roster are
        // refreshed; rooms, requests and the main poll wait.
        if (ReferenceEquals(signInReadinessOwner, local) && !signInReadinessComplete) return;
        PollRoomsSafely();
        RefreshDirectConversationRequests();
        // Server demands lead into the same flows as in Run, and an expired session signs out. Any
        // other error marks the connection as reconnecting. All of these are ignored once the
        // account or client has changed.
        try { await Poll(); }
        catch (UpdateRequiredException) when (account == owner && ReferenceEquals(api, client)) { await InstallRequiredUpdate(); }
        catch (TermsAcceptanceRequiredException) when (account == owner && ReferenceEquals(api, client)) { await RenewRequiredTerms(); }
        catch (TeenSafetyRequiredException) when (account == owner && ReferenceEquals(api, client)) { await RenewRequiredTeenSafety(); }
        catch (AccountAccessRevokedException ex) when (account == owner && ReferenceEquals(api, client)) { AccessRevoked(ex); }
        catch (UnauthorizedAccessException) when (account == owner && ReferenceEquals(api, client)) { SignedOut(); Status("Your session expired. Sign in again."); }
        catch (Exception ex)
        {
            if (account == owner && ReferenceEquals(api, client)) { ConnectionStatus.Text = "Reconnecting…"; Status(Friendly(ex)); }
        }
    }

    async Task Poll(bool force = false)
    {
        if (directChatOwner is { } primary) { await primary.Poll(force); return; }
        // A forced request is kept in forcePoll, so if the gate is busy the next poll that
        // acquires it still runs forced.
        if (force) forcePoll = true;
        // WaitAsync(0) does not wait: while another PollCore holds the gate, this call returns at
        // once.
        if (!await gate.WaitAsync(0)) return;
        var consumeForcedPoll = forcePoll;
        forcePoll = false;
        try { await PollCore(consumeForcedPoll); }
        finally { gate.Release(); }
    }

    async Task PollCore(bool force)
    {
        var owner = account;
        var store = local;
        var client = api;
        if (owner is null || store is null || client is null) return;
        bool StillCurrent() => account == owner && ReferenceEquals(local, store) && ReferenceEquals(api, client);
        // The first poll for a user forces every timed step and resets the legacy schedule so that
        // it runs immediately.
        if (pollScheduleOwner != owner.UserId)
        {
            pollScheduleOwner = owner.UserId;
            force = true;
            nextLegacyPoll = default;
        }
        var now = DateTime.UtcNow;
        // Feature settings and the collection refresh at most every 30 seconds unless forced.
        if (force || now >= nextCollectionPoll)
        {
            nextCollectionPoll = now.AddSeconds(30);
            LoadPokemonFeatureSettings();
            if (PokemonEnabled) RefreshCollectionSafely(true);
        }
        if (force || now >= nextFriendsPoll) RefreshFriendRosterSafely();
        // Content preferences refresh when forced, when never loaded, or after 15 seconds; the
        // next time is counted from after the await.
        if (force || activeContentPreferences is null || now >= nextPreferencesPoll)
        {
            await RefreshContentPreferences();
            if (!StillCurrent()) return;
            nextPreferencesPoll = DateTime.UtcNow.AddSeconds(15);
        }
        PumpOutbox();
        // Handles up to 10 deletes per poll and skips messages still sending. Each one is
        // archived, removed on the server and then removed from the store. ToArray fixes the batch
        // before any await runs.
        foreach (var entry in store.Data.History.Where(x => x.DeletePending && !x.PendingSend).Take(10).ToArray())
        {
            await ArchiveLocal(entry);
            if (!StillCurrent()) return;
            await client.Post($"api/history/messages/{entry.Id}/remove", new { });
            if (!StillCurrent()) return;
            store.Remove(entry.Id);
        }
        await SyncServerHistory();
        if (!StillCurrent()) return;
        RefreshHistory();
        // A presence of Offline is labelled Appearing Offline in the connection text.
        var presenceLabel = currentPresenceStatus == "Offline" ? "Appearing Offline" : currentPresenceStatus;
        ConnectionStatus.Text = "● " + presenceLabel + " · " + owner.DisplayName;
        // Ancillary and legacy refreshes are not awaited. Their flags prevent overlapping runs,
        // and each next time is set before the refresh starts. Forcing does not bring the legacy
        // refresh forward.
        if ((force || now >= nextAncillaryPoll) && !ancillaryRefreshing)
        {
            nextAncillaryPoll = DateTime.UtcNow.AddSeconds(30);
            _ = RefreshAncillary(owner, store, client);
        }
        if (now >= nextLegacyPoll && !legacyRefreshing)
        {
            nextLegacyPoll = DateTime.UtcNow.AddMinutes(1);
            _ = RefreshLegacy(owner, store, client);
        }
    }

    /// <summary>
    /// Runs five refreshes in order and stops when the session changes between them; any exception
    /// ends the run quietly, and the flag is cleared in finally.
    /// </summary>
    async Task RefreshAncillary(Account owner, LocalStore store, ApiClient client)
    {
        ancillaryRefreshing = true;
        try
        {
            await RefreshContentAgreement();
            if (!ReferenceEquals(account, owner) || !ReferenceEquals(local, store) || !ReferenceEquals(api, client)) return;
            await RefreshMutualInterests();
            if (!ReferenceEquals(account, owner) || !ReferenceEquals(local, store) || !ReferenceEquals(api, client)) return;
            await RefreshSupportInbox();
            if (!ReferenceEquals(account, owner) || !ReferenceEquals(local, store) || !ReferenceEquals(api, client)) return;
            await RefreshFriendRequests();
            if (!ReferenceEquals(account, owner) || !ReferenceEquals(local, store) || !ReferenceEquals(api, client)) return;
            await RefreshAdminBadges();
        }
        catch { /* Next poll recomputes bounded live state. */ }
        finally { ancillaryRefreshing = false; }
    }

    // Moderation responses to the person's own reports are checked from the poll, at most twice a minute.
    void RefreshReportAttentionSafely()
    {
        var owner = account?.UserId;
        var client = api;
        if (owner is null || client is null) return;
        // The same user and client keep the 30-second spacing and never start a second check while
        // one is running; a new session is checked at once.
        var sameSession = reportAttentionOwner == owner && ReferenceEquals(reportAttentionClient, client);
        if (sameSession && (reportAttentionTask is { IsCompleted: false } || DateTime.UtcNow < nextReportAttention)) return;
        nextReportAttention = DateTime.UtcNow.AddSeconds(30);
        reportAttentionOwner = owner;
        reportAttentionClient = client;
        // The task is stored rather than awaited so the poll continues; Refresh swallows its own
        // errors.
        reportAttentionTask = Refresh();

        async Task Refresh()
        {
            try { await RefreshReportActivity(); }
            catch { /* The next poll retries; the reports tab keeps what it showed. */ }
        }
    }

    // Letters still waiting in the older envelope relay (for this account, and for this device) are opened
    // into local history and then acknowledged through CompleteReceipt.
    async Task SyncLegacyRelay(Account owner, LocalStore store, ApiClient client)
    {
        // Fetches both the account-wide and the device mailboxes; each item is tagged with whether
        // it came from the device mailbox, which is used for its acknowledgement.
        bool StillCurrent() => ReferenceEquals(account, owner) && ReferenceEquals(local, store) && ReferenceEquals(api, client);
        var shared = await client.Get<List<Delivery>>("api/envelopes");
        var device = await client.Get<List<Delivery>>($"api/device/envelopes?deviceId={store.Data.DeviceId}");
        if (!StillCurrent()) return;
        foreach (var (delivery, multiDevice) in shared.Select(item => (item, false)).Concat(device.Select(item => (item, true))))
        {
            var envelope = delivery.Envelope;
            // A letter whose id was already removed locally is only acknowledged and is never
            // added back.
            if (store.Data.Removed.Contains(envelope.Id))
            {
                await client.Ack(delivery.Receipt, multiDevice);
                if (!StillCurrent()) return;
                continue;
            }
            var entry = store.Data.History.FirstOrDefault(item => item.Id == envelope.Id);
            if (entry is null)
            {
                string text;
                // A letter that fails to decrypt is skipped and left unacknowledged.
                try { text = MessageCrypto.Decrypt(envelope, store.Data.PrivateKey); }
                catch (System.Security.Cryptography.CryptographicException) { continue; }
                // New entries are unread unless they came from this account, and they keep the
                // receipt and envelope for the acknowledgement; the store is saved before
                // acknowledging.
                entry = new HistoryEntry
                {
                    Id = envelope.Id, From = envelope.From, To = envelope.To, Person = delivery.FromName, Pokemon = delivery.Pokemon,
                    Text = text, At = DateTime.UtcNow, Revision = envelope.Revision, Unread = envelope.From != owner.UserId,
                    PendingAck = true, Receipt = delivery.Receipt, MultiDevice = multiDevice, Envelope = envelope
                };
                store.Data.History.Add(entry);
                store.Save();
            }
            // An entry that already exists is acknowledged only while its earlier acknowledgement
            // is still pending.
            if (!entry.PendingAck) continue;
            await CompleteReceipt(entry);
            if (!StillCurrent()) return;
        }
        RefreshHistory();
    }

    async Task RefreshLegacy(Account owner, LocalStore store, ApiClient client)
    {
        legacyRefreshing = true;
        try { await SyncLegacyRelay(owner, store, client); }
        catch { /* Next legacy poll retries; caches remain intact. */ }
        finally { legacyRefreshing = false; }
    }

    /// <summary>
    /// Archives first, then acknowledges. On success PendingAck is cleared, the store saves and a
    /// notification is raised once history has loaded. A false acknowledgement in the same session
    /// removes the entry from the store instead.
    /// </summary>
    async Task CompleteReceipt(HistoryEntry entry)
    {
        var store = local; var client = api; var owner = account;
        if (store is null || client is null || owner is null) return;
        await ArchiveLocal(entry);
        if (!ReferenceEquals(local, store) || !ReferenceEquals(api, client) || account != owner) return;
        if (await client.Ack(entry.Receipt, entry.MultiDevice))
        {
            if (!ReferenceEquals(local, store) || !ReferenceEquals(api, client) || account != owner) return;
            entry.PendingAck = false;
            store.Save();
            if (historyLoaded) _ = NotifyMessage(entry);
        } else if (ReferenceEquals(local, store) && ReferenceEquals(api, client) && account == owner)
            store.Remove(entry.Id);
    }
}
