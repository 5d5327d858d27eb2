/*
 * Keeps image bytes in one directory as encrypted files: staged drafts named "d-{id}.vault" and
 * per-message cache entries named "c-{id}-{revision}-{policy}-{thumb|full}.vault". Every write
 * encrypts into a uniquely named temp file, then renames it over the target while holding the
 * `files` semaphore, which also serializes every delete, so a sweep and a commit never interleave.
 * The `gate` lock guards the removed-message set and a cache epoch. Cache reads and writes capture
 * the epoch first and give up if it changed or the message was removed by the time they finish, so
 * ClearCaches and RemoveMessage also cancel work already in flight.
 */
using System.IO;
using System.Security.Cryptography;

namespace Valbenix.Desktop;

public sealed class LocalAttachments
{
    /// <summary>
    /// Inclusive limit: StageBytes and Stage accept 1 through 10,000,000 bytes, so 0 and 10,000,001
    /// are both rejected.
    /// </summary>
    public const int MaximumBytes = 10_000_000;
    readonly object gate = new();
    readonly string directory;
    /// <summary>
    /// Single-slot async lock held around each rename and delete in the directory.
    /// </summary>
    readonly SemaphoreSlim files = new(1, 1);
    /// <summary>
    /// Message ids only ever get added here, so after RemoveMessage this instance ignores that id's
    /// cache for good.
    /// </summary>
    readonly HashSet<Guid> removed = [];
    readonly Action? beforeCommit;
    readonly LocalVaultProtection? protection;
    /// <summary>
    /// Incremented by both clear methods; a cache operation whose captured value no longer matches
    /// is discarded.
    /// </summary>
    long cacheEpoch;

    public LocalAttachments(string directory) : this(directory, null) { }
    internal LocalAttachments(string directory, Action? beforeCommit) : this(directory, beforeCommit, null) { }
    internal LocalAttachments(string directory, Action? beforeCommit, LocalVaultProtection? protection)
    {
        this.directory = directory;
        this.beforeCommit = beforeCommit;
        this.protection = protection;
        // Hiding runs in the background, and its task is discarded, so construction never waits on
        // the file system.
        _ = Task.Run(() => AppPictureFolders.HideIfExists(directory));
    }
    string DraftPath(Guid id) => Path.Combine(directory, $"d-{id:N}.vault");
    // Deletes staged drafts (attachment id → room id) and reports the ones that could not be removed.
    public HashSet<Guid> DeleteDrafts(IEnumerable<KeyValuePair<Guid, Guid>> drafts)
    {
        HashSet<Guid> failed = [];
        files.Wait();
        try
        {
            foreach (var draft in drafts)
                try { var path = DraftPath(draft.Key); if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { failed.Add(draft.Key); }
                catch (UnauthorizedAccessException) { failed.Add(draft.Key); }
        }
        finally { files.Release(); }
        return failed;
    }
    string CachePath(Guid id, int revision, long policy, bool thumbnail) =>
        Path.Combine(directory, $"c-{id:N}-{revision}-{policy}-{(thumbnail ? "thumb" : "full")}.vault");

    /// <summary>
    /// The caller keeps ownership of `bytes`; unlike Stage, this method does not zero them.
    /// Path.GetFileName strips any folder, so "C:\pics\cat.png" is stored as "cat.png".
    /// </summary>
    public async Task<AttachmentDraft> StageBytes(byte[] bytes, string displayName)
    {
        if (bytes.Length is < 1 or > MaximumBytes) throw new InvalidOperationException("Choose an image no larger than 10 MB (10,000,000 bytes).");
        var id = Guid.NewGuid();
        await WriteEncrypted(DraftPath(id), bytes);
        return new(id, Path.GetFileName(displayName), bytes.Length);
    }

    public Task<AttachmentDraft> Stage(string source) => Task.Run(async () =>
    {
        var id = Guid.NewGuid();
        // The size is checked from the stream length before the buffer is allocated, so a file
        // that is too large is never read into memory.
        await using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (file.Length is < 1 or > MaximumBytes) throw new InvalidOperationException("Choose an image no larger than 10 MB (10,000,000 bytes).");
        var bytes = new byte[(int)file.Length];
        try
        {
            await file.ReadExactlyAsync(bytes);
            // ReadExactlyAsync throws if the file shrank; one extra readable byte means it grew
            // after Length was taken.
            if (file.ReadByte() != -1) throw new InvalidOperationException("The image changed while it was being attached. Choose it again.");
            await WriteEncrypted(DraftPath(id), bytes);
            return new AttachmentDraft(id, Path.GetFileName(source), bytes.Length);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    });

    public async Task<byte[]> ReadDraft(Guid id) => await ReadPath(DraftPath(id));

    public void RemoveDraft(Guid id) => Forget(DeleteFile(DraftPath(id)));

    public async Task<byte[]?> ReadCache(Guid id, int revision, long policy, bool thumbnail)
    {
        long epoch;
        lock (gate) { if (removed.Contains(id)) return null; epoch = cacheEpoch; }
        var path = CachePath(id, revision, policy, thumbnail);
        byte[] bytes;
        // When decryption throws CryptographicException, the unreadable entry is deleted so the
        // next lookup is a plain miss rather than another failure.
        try { bytes = await ReadPath(path); } catch (FileNotFoundException) { return null; } catch (CryptographicException) { await DeleteFile(path); return null; } catch (DirectoryNotFoundException) { return null; }
        // The second check catches a removal or clear that ran while the file was being read. The
        // bytes are then wiped instead of returned.
        lock (gate) if (!removed.Contains(id) && epoch == cacheEpoch) return bytes;
        CryptographicOperations.ZeroMemory(bytes);
        return null;
    }

    public Task Cache(Guid id, int revision, long policy, bool thumbnail, byte[] bytes)
    {
        long epoch; lock (gate) { if (removed.Contains(id)) return Task.CompletedTask; epoch = cacheEpoch; }
        return WriteEncrypted(CachePath(id, revision, policy, thumbnail), bytes, id, epoch);
    }

    public void RemoveMessage(Guid id) { lock (gate) removed.Add(id); Forget(DeleteMatching($"c-{id:N}-*.vault*")); }
    /// <summary>
    /// The trailing "*" after ".vault" also matches leftover temp files such as
    /// "c-…-full.vault.{guid}.tmp".
    /// </summary>
    public void ClearCaches() { lock (gate) cacheEpoch++; Forget(DeleteMatching("c-*.vault*")); }
    /// <summary>
    /// Bumping the shared epoch discards in-flight cache reads and writes for every message, while
    /// deletion covers only this id's files.
    /// </summary>
    public void ClearMessageCaches(Guid id) { lock (gate) cacheEpoch++; Forget(DeleteMatching($"c-{id:N}-*.vault*")); }

    async Task WriteEncrypted(string destination, byte[] bytes, Guid? message = null, long? epoch = null)
    {
        await Task.Run(async () =>
        {
            // The same "image:" plus file-name string is passed to Unprotect in ReadPath, so a
            // file must be read under the name it was written with.
            var encrypted = protection == null ? LocalStore.Protect(bytes, true) : protection.Protect(bytes, "image:" + Path.GetFileName(destination));
            AppPictureFolders.EnsureHiddenDirectory(directory);
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { file.Write(encrypted); file.Flush(true); }
                await files.WaitAsync();
                try
                {
                    // Drafts pass no message or epoch, so this check and the one after the move
                    // apply only to cache writes.
                    lock (gate) if (message is { } id && (removed.Contains(id) || epoch != cacheEpoch)) return;
                    beforeCommit?.Invoke();
                    File.Move(temporary, destination, true);
                    // Rechecked after the rename because a clear may have run between the first
                    // check and the move; the just-committed file is then deleted.
                    bool abandoned; lock (gate) abandoned = message is { } id && (removed.Contains(id) || epoch != cacheEpoch);
                    if (abandoned) File.Delete(destination);
                }
                finally { files.Release(); }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); CryptographicOperations.ZeroMemory(encrypted); }
        });
    }

    Task<byte[]> ReadPath(string path) => Task.Run(() =>
    {
        var encrypted = File.ReadAllBytes(path);
        // LocalStore.Protect is called with true on write and false here on read.
        try { return protection == null ? LocalStore.Protect(encrypted, false) : protection.Unprotect(encrypted, "image:" + Path.GetFileName(path)); }
        finally { CryptographicOperations.ZeroMemory(encrypted); }
    });
    Task DeleteFile(string path) => Task.Run(async () =>
    {
        await files.WaitAsync();
        try { if (File.Exists(path)) File.Delete(path); }
        finally { files.Release(); }
    });
    Task DeleteMatching(string pattern) => Task.Run(async () =>
    {
        await files.WaitAsync();
        try
        {
            if (!Directory.Exists(directory)) return;
            foreach (var path in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                try { File.Delete(path); } catch (IOException) { }
        }
        finally { files.Release(); }
    });
    /// <summary>
    /// Lets callers return without waiting, and ignores I/O and access errors from the background
    /// delete.
    /// </summary>
    static async void Forget(Task task) { try { await task; } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
