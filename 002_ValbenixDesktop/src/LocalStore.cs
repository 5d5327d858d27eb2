/*
 * Keeps one account's local message history in an encrypted file, plus side files for receipt
 * projections, a report cache, admin badge state and attachments. The constructor derives the file
 * name from the server and username, opens vault protection only when a user id is given, then
 * decrypts and loads the history, migrates drafts and re-purges removed messages. History saves
 * coalesce: callers queue the latest serialized snapshot, and a single background drain writes it
 * and completes every waiting task. Content is encrypted by vault protection when it exists,
 * otherwise by Windows DPAPI. Every write goes to a staging file first and is then moved over the
 * target; receipt and report writes are each serialized by their own semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valbenix.Desktop;

public sealed class LocalStore {
    /// <summary>
    /// Null when the store was built without a user id; ProtectContent then falls back to DPAPI,
    /// and recovery and support-snapshot encryption throw.
    /// </summary>
    private readonly LocalVaultProtection? vaultProtection;
    private readonly string path;
    private readonly AdminBadgeStore badgeStore;
    /// <summary>
    /// Holds only the newest unsaved snapshot; saveLock guards it together with saving and
    /// pendingSaves.
    /// </summary>
    private byte[]? pendingSnapshot;
    private bool saving;
    private readonly object saveLock = new();
    private List<TaskCompletionSource> pendingSaves = [];
    private readonly SemaphoreSlim receiptSaveGate = new(1, 1);
    /// <summary>
    /// Raised by every receipt clear; a receipt save captures it up front and aborts if it has
    /// changed by the time it runs.
    /// </summary>
    private long receiptProjectionEpoch;
    public LocalData Data { get; }
    public Guid? VaultServerId => vaultProtection?.ServerId;
    public Guid? VaultId => vaultProtection?.VaultId;
    public Guid? VaultOwnerId => vaultProtection?.UserId;
    public bool HasVaultRecovery => vaultProtection is not null;
    public VaultRecoveryRegistration CreateRecoveryRegistration(VaultRecoveryPublicKey key, Guid installationId) {
        return vaultProtection?.CreateRecoveryRegistration(key, installationId) ??
               throw new InvalidOperationException("Sign in before preparing vault recovery.");
    }
    /// <summary>
    /// Throws without vault protection; the purpose is the prefix followed by the ticket id as 32
    /// hex digits without hyphens.
    /// </summary>
    internal byte[] EncryptSupportSnapshot(byte[] plaintext, Guid ticketId) =>
        vaultProtection?.Protect(plaintext, "support-snapshot:" + ticketId.ToString("N")) ??
        throw new InvalidOperationException("Sign in before attaching local history.");
    /// <summary>
    /// Only the vault path uses the purpose string; the DPAPI fallback ignores it.
    /// </summary>
    private byte[] ProtectContent(byte[] bytes, bool encrypt, string purpose) {
        if (vaultProtection is not null)
            return encrypt ? vaultProtection.Protect(bytes, purpose) : vaultProtection.Unprotect(bytes, purpose);
        return Protect(bytes, encrypt);
    }
    private readonly SemaphoreSlim reportSaveGate = new(1, 1);
    /// <summary>
    /// The count limit applies to both saving and restoring the report cache; the byte limit is
    /// checked against the serialized plaintext.
    /// </summary>
    private const int ReportCacheLimit = 200, ReportCacheMaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// SHA-256 of the last report plaintext written or restored, so an identical cache is not
    /// rewritten.
    /// </summary>
    private byte[]? savedReportHash;
    public LocalAttachments Attachments { get; }
    public event Action<Exception>? SaveFailed;
    public event Action<Guid, IReadOnlyList<Guid>>? MessageRemoved;
    public static string Root {
        get {
            // The first variable wins when both are set; a whitespace-only value counts as unset.
            string? configured = Environment.GetEnvironmentVariable("KINE_DATA_DIR")
                ?? Environment.GetEnvironmentVariable("VALBENIX_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string current = Path.Combine(appData, "Kine"), legacy = Path.Combine(appData, "Valbenix");
            // The legacy folder is used only while the current one is missing; once both exist,
            // the current folder is chosen.
            return !Directory.Exists(current) && Directory.Exists(legacy) ? legacy : current;
        }
    }
    public LocalStore(string server, string username, Guid? userId = null, IEnumerable<string>? previousUsernames = null) {
        Directory.CreateDirectory(Root);
        // Both parts are lower-cased before hashing, so names differing only in case map to the
        // same 64-character uppercase hex file name.
        string name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(server.ToLowerInvariant() + "/" + username.ToLowerInvariant())));
        // With a user id, LocalAccountVault.Resolve is given the hashed name and previous
        // usernames and picks the name actually used.
        if (userId is { } owner) name = LocalAccountVault.Resolve(Root, server, owner, name, previousUsernames);
        path = Path.Combine(Root, name + ".vault");
        if (userId is { } protectedOwner) vaultProtection = LocalVaultProtection.Open(path, server, protectedOwner);
        badgeStore = new AdminBadgeStore(path, vaultProtection);
        Attachments = new LocalAttachments(path + ".images", null, vaultProtection);
        if (File.Exists(path)) {
            // The decrypted bytes are zeroed whether deserialization succeeds or throws; a null
            // result is treated as invalid.
            byte[] bytes = ProtectContent(File.ReadAllBytes(path), false, "history");
            try { Data = JsonSerializer.Deserialize<LocalData>(bytes) ?? throw new InvalidDataException("The local history is invalid."); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        else Data = new();
        badgeStore.Restore(Data.AdminBadgeSeen);
        // Must run after Data is loaded, because it overwrites Data's report fields.
        RestoreReportCache(userId);
        // Migrates single drafts into batches; TryAdd keeps an existing batch for the same
        // message, and that message's old draft is then dropped by the Clear.
        foreach (var (messageId, draft) in Data.AttachmentDrafts)
            Data.AttachmentBatches.TryAdd(messageId, [draft]);
        Data.AttachmentDrafts.Clear();
        foreach (HistoryEntry entry in Data.History) entry.NormalizeTradeTime();
        // Entries for removed ids that were loaded from the file are wiped again on every open.
        foreach (Guid id in Data.Removed) PurgeMessage(id);
        // Writes synchronously when the file is new or removals exist, so the purged state reaches
        // disk before the store is used.
        if (!File.Exists(path) || Data.Removed.Count > 0)
            WriteSnapshot(JsonSerializer.SerializeToUtf8Bytes(Data));
    }
    /// <summary>
    /// Fire-and-forget; any failure is reported through SaveFailed instead of being lost.
    /// </summary>
    public void Save() => _ = ObserveSave(SaveAsync());
    private async Task ObserveSave(Task operation) {
        try { await operation; }
        catch (Exception error) { SaveFailed?.Invoke(error); }
    }
    public Task SaveAsync() {
        // Serialized on the caller's thread, so the snapshot reflects Data at call time even
        // though the write happens later.
        byte[] snapshot = JsonSerializer.SerializeToUtf8Bytes(Data);
        var saved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (saveLock) {
            // A replaced snapshot is never written; it is zeroed, and its waiters complete with
            // the newer write. For example, three saves during one write cause one more write, and
            // all three tasks complete together.
            if (pendingSnapshot is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(pendingSnapshot);
            pendingSnapshot = snapshot; pendingSaves.Add(saved);
            // A drain is already running and will pick up this snapshot on its next loop.
            if (saving) return saved.Task;
            saving = true;
        }
        _ = Task.Run(DrainSaves);
        return saved.Task;
    }
    private void DrainSaves() {
        while (true) {
            byte[] snapshot;
            List<TaskCompletionSource> completed;
            lock (saveLock) {
                // Clearing saving under the same lock that SaveAsync checks means a snapshot
                // queued at that moment always starts a new drain.
                if (pendingSnapshot is null) { saving = false; return; }
                snapshot = pendingSnapshot; pendingSnapshot = null;
                completed = pendingSaves; pendingSaves = [];
            }
            // A failed write fails only the tasks in this batch; the loop continues with any newer
            // snapshot.
            try { WriteSnapshot(snapshot); foreach (TaskCompletionSource item in completed) item.TrySetResult(); }
            catch (Exception error) { foreach (TaskCompletionSource item in completed) item.TrySetException(error); }
        }
    }
    /// <summary>
    /// Always zeroes the plaintext it is given, so callers must not reuse the array. If the process
    /// stops before the move, the previous history file stays intact.
    /// </summary>
    private void WriteSnapshot(byte[] plaintext) {
        try {
            byte[] protectedData = ProtectContent(plaintext, true, "history");
            string temp = path + ".tmp";
            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(protectedData); stream.Flush(true); }
            File.Move(temp, path, true);
            // Runs only after the new file has replaced the old one.
            vaultProtection?.MarkHistoryInitialized();
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext); }
    }
    public void ClearReceiptProjections() {
        // Raised before the deletion is queued, so receipt saves already waiting on the gate see
        // the new epoch and abort.
        Interlocked.Increment(ref receiptProjectionEpoch);
        _ = ObserveSave(ClearReceiptProjectionsAsync());
    }

    private async Task ClearReceiptProjectionsAsync() {
        await receiptSaveGate.WaitAsync();
        try {
            await Task.Run(() => {
                // The pattern also matches room projections and leftover .tmp staging files.
                foreach (string file in Directory.EnumerateFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".receipt-*"))
                    File.Delete(file);
            });
        }
        finally { receiptSaveGate.Release(); }
    }

    public async Task ClearRoomReceiptProjectionAsync(Guid roomId) {
        Interlocked.Increment(ref receiptProjectionEpoch);
        await receiptSaveGate.WaitAsync();
        try {
            // Removes only this room's projection and its staging file; File.Delete does not throw
            // when a file is missing.
            string target = path + ".receipt-room-" + roomId;
            await Task.Run(() => { File.Delete(target); File.Delete(target + ".tmp"); });
        }
        finally { receiptSaveGate.Release(); }
    }

    public async Task SaveReceiptProjectionAsync<T>(string scope, T projection) {
        // Captured before waiting on the gate, so a clear that starts while this save waits causes
        // an OperationCanceledException instead of a write.
        long epoch = Interlocked.Read(ref receiptProjectionEpoch);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(projection);
        try {
            await receiptSaveGate.WaitAsync();
            try {
                await Task.Run(() => {
                    if (epoch != Interlocked.Read(ref receiptProjectionEpoch))
                        throw new OperationCanceledException("Receipt projection invalidated.");
                    // The scope is appended unchanged to both the file name and the encryption
                    // purpose.
                    string target = path + ".receipt-" + scope;
                    byte[] protectedData = ProtectContent(plaintext, true, "receipt:" + scope);
                    string staging = target + ".tmp";
                    using (FileStream stream = new(staging, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(protectedData); stream.Flush(true); }
                    File.Move(staging, target, true);
                });
            }
            finally { receiptSaveGate.Release(); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext); }
    }
    public Task SaveReportsAsync(Guid owner) {
        // Keeps the owner's newest reports by Sequence, up to the limit, copies each reply list,
        // and drops evidence, participant and attachment fields.
        var items = Data.MyReports.Where(r => r.ReporterId == owner).OrderByDescending(r => r.Sequence).Take(ReportCacheLimit)
            .Select(r => r with { Replies = [.. r.Replies], Evidence = null, SenderId = null, RecipientId = null, AttachmentId = null, AttachmentIds = null }).ToList();
        // HaveOlder also turns true when MyReports holds more entries than were kept; for example,
        // 250 reports save 200 with HaveOlder set.
        var snapshot = new ReportCacheSnapshot(Path.GetFileName(path), owner, items, Data.MyReportsHaveOlder || Data.MyReports.Count > items.Count);
        return PersistReportsAsync(snapshot);
    }
    private async Task PersistReportsAsync(ReportCacheSnapshot snapshot) {
        await reportSaveGate.WaitAsync();
        try {
            await Task.Run(() => {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
                // A unique staging name together with CreateNew means no other staging file is
                // ever reused.
                string target = path + ".reports", staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    if (bytes.Length > ReportCacheMaximumBytes) throw new InvalidDataException("The report cache is too large to save. Reports remain available from the host.");
                    byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
                    // Skipped only when the content matches the last save and the target still
                    // exists.
                    if (savedReportHash is not null && hash.AsSpan().SequenceEqual(savedReportHash) && File.Exists(target)) return;
                    byte[] protectedData = ProtectContent(bytes, true, "reports");
                    using (FileStream stream = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedData); stream.Flush(true); }
                    File.Move(staging, target, true);
                    // The hash is recorded only after the move succeeds, so a failed write is
                    // retried by the next save.
                    savedReportHash = hash;
                }
                finally {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                    // After a successful move the staging file is gone; cleanup errors are ignored
                    // so the original exception, if any, propagates.
                    try { if (File.Exists(staging)) File.Delete(staging); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            });
        }
        finally { reportSaveGate.Release(); }
    }

    /// <summary>
    /// Needs a user id; any listed failure leaves the cache unused and Data's report fields
    /// unchanged.
    /// </summary>
    private void RestoreReportCache(Guid? owner) {
        if (owner is not { } id) return;
        try {
            string target = path + ".reports";
            if (!File.Exists(target)) return;
            using FileStream stream = new(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The encrypted file may exceed the plaintext limit by at most 4 KiB.
            if (stream.Length > ReportCacheMaximumBytes + 4 * 1024) throw new InvalidDataException("The report cache is invalid.");
            byte[] protectedBytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(protectedBytes);
            byte[] bytes = ProtectContent(protectedBytes, false, "reports");
            try {
                ReportCacheSnapshot? snapshot = JsonSerializer.Deserialize<ReportCacheSnapshot>(bytes);
                // Rejects caches from another vault file or owner, over the count limit, or with
                // any foreign reporter or missing reply list.
                if (snapshot is null || snapshot.Scope != Path.GetFileName(path) || snapshot.Owner != id || snapshot.Items is null ||
                    snapshot.Items.Count > ReportCacheLimit || snapshot.Items.Any(r => r.ReporterId != id || r.Replies is null))
                    throw new InvalidDataException("The report cache belongs to a different account or is invalid.");
                Data.MyReports = snapshot.Items.Select(r => r with { Evidence = null, SenderId = null, RecipientId = null, AttachmentId = null, AttachmentIds = null }).ToList();
                Data.MyReportsHaveOlder = snapshot.HaveOlder; Data.MyReportsCheckedAtUtc = null;
                // Matches the hash a save of the same items would compute, so the first identical
                // save is skipped.
                savedReportHash = System.Security.Cryptography.SHA256.HashData(bytes);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException) { }
    }

    public Task SaveBadgeSeenAsync() => badgeStore.SaveAsync(new(Data.AdminBadgeSeen));
    private sealed record ReportCacheSnapshot(string Scope, Guid Owner, List<MessageReport> Items, bool HaveOlder);
    /// <summary>
    /// Clears receipt projections, purges the message, records the id so every later load purges it
    /// again, saves, and reports which reply drafts were dropped.
    /// </summary>
    public void Remove(Guid id) {
        ClearReceiptProjections();
        IReadOnlyList<Guid> removedDrafts = PurgeMessage(id);
        Data.Removed.Add(id); Save(); MessageRemoved?.Invoke(id, removedDrafts);
    }
    /// <summary>
    /// Ciphertext arrays are zeroed in place before the entries are detached and removed.
    /// </summary>
    private IReadOnlyList<Guid> PurgeMessage(Guid id) {
        Attachments.RemoveMessage(id);
        foreach (HistoryEntry entry in Data.History.Where(x => x.Id == id)) {
            if (entry.LocalAttachmentId is Guid drafted) Attachments.RemoveDraft(drafted);
            entry.Attachment = null; entry.LocalAttachmentId = null; entry.AttachmentName = "";
            entry.Text = ""; entry.Versions.Clear(); entry.Reply = null; entry.ReplyToId = null;
            entry.Receipt = ""; if (entry.Envelope is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(entry.Envelope.Ciphertext);
            if (entry.DeviceEnvelopes is not null) foreach (Envelope envelope in entry.DeviceEnvelopes.Copies) System.Security.Cryptography.CryptographicOperations.ZeroMemory(envelope.Ciphertext);
            entry.Envelope = null; entry.DeviceEnvelopes = null;
        }
        Data.History.RemoveAll(x => x.Id == id);
        foreach (HistoryEntry entry in Data.History.Where(x => x.ReplyToId == id || x.Reply?.MessageId == id)) {
            // Pending sends keep ReplyToId so the outgoing message still targets the original.
            entry.Reply = null; if (!entry.PendingSend) entry.ReplyToId = null;
        }
        // Reply drafts aimed at this message are removed along with the plain draft under the same
        // key; those keys are returned.
        Guid[] removedDrafts = Data.ReplyDrafts.Where(pair => pair.Value.MessageId == id).Select(pair => pair.Key).ToArray();
        foreach (Guid key in removedDrafts) { Data.ReplyDrafts.Remove(key); Data.Drafts.Remove(key); }
        return removedDrafts;
    }
    /// <summary>
    /// The field order matches DPAPI's DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    private struct Blob { public int Size; public nint Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint pointer);
    /// <summary>
    /// Copies the data into unmanaged memory for DPAPI and copies the result back. A failed call
    /// throws with the last Win32 error; the description string is passed only when encrypting.
    /// </summary>
    internal static byte[] Protect(byte[] data, bool encrypt) {
        Blob input = new() { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try {
            Marshal.Copy(data, 0, input.Data, data.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "Valbenix", 0, 0, 0, 1, out Blob output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
            try {
                // The DPAPI output buffer is released with LocalFree even if copying it fails.
                byte[] result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
            } finally { LocalFree(output.Data); }
        } finally {
            // The unmanaged input is zeroed before it is freed.
            Marshal.Copy(new byte[input.Size], 0, input.Data, input.Size);
            Marshal.FreeHGlobal(input.Data);
        }
    }
    internal sealed record SupportSnapshot(
        int Format, Guid ServerId, Guid UserId, Guid VaultId, Guid TicketId, DateTime CapturedAtUtc,
        string ClientVersion, SupportMessage[] Messages, Dictionary<Guid, string> Drafts,
        SupportRoomDraft[] GroupDrafts);
    internal sealed record SupportMessage(
        Guid Id, Guid From, Guid To, string Person, string Text, DateTime At, int Revision,
        MessageVersion[] Versions, bool PendingSend, bool WaitingToRetry, bool SendBlocked,
        Guid? ReplyToId);
    internal sealed record SupportRoomDraft(Guid RoomId, string Text, Guid? ReplyToId);
    internal SupportSnapshot CaptureSupportSnapshot(Guid user, Guid ticket) {
        // Without vault protection VaultOwnerId is null, so this always throws; an empty ticket id
        // is also rejected.
        if (VaultOwnerId != user || VaultServerId is not { } server || VaultId is not { } vault || ticket == Guid.Empty)
            throw new InvalidOperationException("This local history does not belong to the signed-in account.");
        // Limits entry counts before any copying.
        if (Data.History.Count > 50_000 || Data.Drafts.Count > 10_000 || Data.RoomDrafts.Count > 10_000)
            throw new InvalidDataException("This local history is too large for a support attachment. Your support ticket can still be sent.");
        // Versions are copied into new arrays; attachments, envelopes and receipts are not
        // included.
        var messages = Data.History.Select(x => new SupportMessage(
            x.Id, x.From, x.To, x.Person, x.Text, x.At, x.Revision, [.. x.Versions], x.PendingSend,
            x.WaitingToRetry, x.SendBlocked, x.ReplyToId)).ToArray();
        return new SupportSnapshot(
            1, server, user, vault, ticket, DateTime.UtcNow, UpdateManager.Current.ToString(), messages,
            new Dictionary<Guid, string>(Data.Drafts), Data.RoomDrafts.Select(x => new SupportRoomDraft(x.Key, x.Value.Text, x.Value.ReplyToId)).ToArray());
    }
    internal Task<byte[]> EncryptSupportSnapshotAsync(SupportSnapshot snapshot, CancellationToken cancellation) =>
        Task.Run(() => {
            cancellation.ThrowIfCancellationRequested();
            // Ensures the snapshot was captured for this store's account, server and vault.
            if (snapshot.UserId != VaultOwnerId || snapshot.VaultId != VaultId || snapshot.ServerId != VaultServerId)
                throw new InvalidOperationException("The local history account changed.");
            byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(snapshot);
            try {
                // The plaintext is zeroed on every path, including this size rejection.
                if (plaintext.Length > 12_582_876)
                    throw new InvalidDataException("This local history exceeds the 12 MiB support attachment limit. Nothing was omitted or uploaded; your support ticket is still available.");
                // Checked again after serialization so that a cancellation arriving during it
                // skips the encryption.
                cancellation.ThrowIfCancellationRequested();
                return EncryptSupportSnapshot(plaintext, snapshot.TicketId);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext); }
        }, cancellation);
}
