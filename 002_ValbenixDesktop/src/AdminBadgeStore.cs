/*
 * Persists a map of string keys to long counters next to a vault file, in a protected sibling file
 * whose name ends in ".badges". Restore folds the stored values into a caller's dictionary.
 * SaveAsync first folds the stored values into the snapshot, so each key keeps its larger value,
 * and then writes the result back. Saves to the same full path are serialized through a semaphore
 * shared across the process. The payload is tagged with the vault's file name, so data stored for
 * another vault is rejected on read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valbenix.Desktop;

internal sealed class AdminBadgeStore(string vaultPath, LocalVaultProtection? protection = null)
{
    /// <summary>
    /// Limit on the serialized JSON before protection; Read accepts files up to 4096 bytes beyond
    /// this.
    /// </summary>
    private const int MaximumBytes = 65_536;
    /// <summary>
    /// Keyed by full path with case ignored, so every store instance in the process that targets
    /// the same badge file shares one semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path = vaultPath + ".badges";
    /// <summary>
    /// Only the file name is kept; it is written into the payload and compared on read.
    /// </summary>
    private readonly string scope = Path.GetFileName(vaultPath);

    /// <summary>
    /// Merge runs only after Read returns, so a listed read failure leaves seen exactly as it was,
    /// and a missing file adds nothing.
    /// </summary>
    internal void Restore(Dictionary<string, long> seen)
    {
        try { Merge(seen, Read()); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException) { }
    }

    /// <summary>
    /// Runs on a thread-pool thread and merges into, then serializes, the caller's own dictionary
    /// rather than a copy.
    /// </summary>
    internal Task SaveAsync(Dictionary<string, long> snapshot) => Task.Run(async () =>
    {
        var gate = Gates.GetOrAdd(Path.GetFullPath(path), static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-reading under the gate keeps values that another save wrote after this snapshot
            // was taken; an unreadable file is ignored and then overwritten.
            try { Merge(snapshot, Read()); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException) { }

            var json = JsonSerializer.SerializeToUtf8Bytes(new BadgeData(scope, snapshot));
            // A unique name opened with CreateNew keeps two writers from ever sharing a temporary
            // file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The check sits inside the try so that the finally block still zeroes json when
                // the size is rejected.
                if (json.Length > MaximumBytes) throw new InvalidDataException("The tab indicator data is too large.");
                var protected_ = protection is null ? LocalStore.Protect(json, true) : protection.Protect(json, "badges");
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(protected_);
                    // Flush(true) pushes the bytes to disk before the rename, so the move
                    // publishes a fully written file.
                    stream.Flush(true);
                }

                File.Move(temporary, path, true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
                // Removes the temporary file only when a failure left it behind; cleanup errors
                // are swallowed so they do not replace the original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        finally
        {
            gate.Release();
        }
    });

    private Dictionary<string, long> Read()
    {
        if (!File.Exists(path)) return [];
        // Sharing read and delete lets other handles read, delete or rename the file while this
        // one is open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Oversized files are rejected before any allocation, and checked guards the cast to int.
        if (stream.Length > MaximumBytes + 4096L) throw new InvalidDataException("The tab indicator data is invalid.");
        var protected_ = new byte[checked((int)stream.Length)];
        stream.ReadExactly(protected_);
        var json = protection is null ? LocalStore.Protect(protected_, false) : protection.Unprotect(protected_, "badges");
        try
        {
            var data = JsonSerializer.Deserialize<BadgeData>(json);
            // A payload whose scope differs from this vault's file name, or which has no map, is
            // treated as invalid.
            if (data is null || data.Scope != scope || data.Seen is null)
                throw new InvalidDataException("The tab indicator data belongs to a different account.");
            return data.Seen;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    /// <summary>
    /// Keeps the larger value per key. Example: target {a:5} and source {a:7, b:2, c:0} give {a:7,
    /// b:2}. The key c is skipped because a missing key reads as 0, and 0 is not greater than 0.
    /// </summary>
    private static void Merge(Dictionary<string, long> target, Dictionary<string, long> source)
    {
        foreach (var (key, value) in source)
            if (value > target.GetValueOrDefault(key))
                target[key] = value;
    }

    private sealed record BadgeData(string Scope, Dictionary<string, long> Seen);
}
