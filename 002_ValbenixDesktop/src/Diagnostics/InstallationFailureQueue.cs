/*
 * Keeps a small on-disk queue of failure records for each server under the user's local
 * application data folder. Each record is a DPAPI-protected file named by its own id. Record
 * validates and de-duplicates an event, trims the queue, and writes one file through a staging
 * name. Read decrypts and checks up to 64 files and deletes those older than 30 days. Acknowledge
 * removes the file behind one record that Read returned. Each entry point swallows its exceptions,
 * so failures here never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Valbenix.Diagnostics;

/// <summary>
/// Stores protected records of install, update and connection failures per server until they are acknowledged.
/// Each server has its own queue and its own key.
/// </summary>
internal static class InstallationFailureQueue
{
    /// <summary>
    /// Serializes Record across threads in this process, guarding both Recent and the pruning and
    /// writing of the directory.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Maps the server, kind and code signature to the last time such a record was written, for the
    /// five-minute de-duplication.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Recent = new();

    private static string DirectoryFor(Guid server) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbenix", "failure-events", server.ToString("N"));

    /// <summary>
    /// Entropy tied to the server id, so a blob protected for one server fails to unprotect with
    /// another server's entropy.
    /// </summary>
    private static byte[] Entropy(Guid server) =>
        Encoding.UTF8.GetBytes("Valbenix.InstallationFailures.v1:" + server.ToString("N"));

    /// <summary>Keeps the application alive briefly when a final failure must be delivered before it exits.</summary>
    internal static async Task FinishBeforeExit(Task pending)
    {
        try
        {
            // WhenAny yields whichever task finishes first. If pending wins, it is awaited so its
            // exception lands in the empty catch. After two seconds the method returns without
            // waiting any longer.
            if (await Task.WhenAny(pending, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false) == pending)
                await pending.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    internal static void Record(Guid server, string kind, int code, string? version)
    {
        try
        {
            // Accepts only the three known kinds and a version of at most 32 characters that
            // parses as a Version, such as "1.4.2"; anything else is dropped silently.
            if (server == Guid.Empty ||
                kind is not ("InstallFailed" or "UpdateFailed" or "ConnectionFailed") ||
                version is null || version.Length > 32 || !Version.TryParse(version, out _))
            {
                return;
            }

            lock (Gate)
            {
                // Example: the server's 32 hex digits followed by "InstallFailed" and code 5. The
                // same triple seen again within five minutes writes nothing.
                var signature = server.ToString("N") + kind + code;
                if (Recent.TryGetValue(signature, out var seen) &&
                    DateTime.UtcNow - seen < TimeSpan.FromMinutes(5))
                {
                    return;
                }

                var directory = DirectoryFor(server);
                Directory.CreateDirectory(directory);
                // Files are sorted oldest first by last write time, and only the newest 63 are
                // kept to leave room for the new file. A directory of 70 files loses its 7 oldest
                // and ends at 64.
                var files = Directory.GetFiles(directory, "*.bin").OrderBy(File.GetLastWriteTimeUtc).ToArray();
                foreach (var stale in files.Take(Math.Max(0, files.Length - 63))) File.Delete(stale);

                var id = Guid.NewGuid();
                byte[] plain;
                using (var buffer = new MemoryStream())
                {
                    // leaveOpen keeps the buffer usable after the writer is disposed, and
                    // disposing the writer flushes it before ToArray.
                    using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                    {
                        // Layout is format 1, 16 id bytes, a length-prefixed kind, the code, UTC
                        // ticks, then a length-prefixed version; Read expects exactly this order.
                        writer.Write(1);
                        writer.Write(id.ToByteArray());
                        writer.Write(kind);
                        writer.Write(code);
                        writer.Write(DateTime.UtcNow.Ticks);
                        writer.Write(version);
                    }
                    plain = buffer.ToArray();
                }

                byte[] protectedBytes;
                try
                {
                    protectedBytes = ProtectedData.Protect(plain, Entropy(server), DataProtectionScope.CurrentUser);
                }
                finally
                {
                    // The plaintext is cleared whether or not protection succeeded.
                    Array.Clear(plain, 0, plain.Length);
                }

                var destination = Path.Combine(directory, id.ToString("N") + ".bin");
                // Writing under a .new name and then moving keeps Read's *.bin listing from seeing
                // a half-written file. The move does not overwrite, so it fails if that id name
                // already exists.
                var staging = destination + ".new";
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    stream.Flush(true);
                }

                File.Move(staging, destination);
                // Recent is emptied wholesale once it holds more than 256 entries, which also
                // forgets recent duplicates. The timestamp is set only after the file is in place,
                // so a failed write does not block a retry.
                if (Recent.Count > 256) Recent.Clear();
                Recent[signature] = DateTime.UtcNow;
            }
        }
        catch
        {
        }
    }

    internal static List<PendingInstallationFailure> Read(Guid server)
    {
        var result = new List<PendingInstallationFailure>();
        if (server == Guid.Empty) return result;
        try
        {
            var directory = DirectoryFor(server);
            if (!Directory.Exists(directory)) return result;
            // Takes the first 64 names in the order the listing returns them, which matches the
            // 64-file cap that Record keeps.
            foreach (var file in Directory.GetFiles(directory, "*.bin").Take(64))
            {
                // A failure on one file is swallowed so the rest of the directory is still read;
                // that file stays on disk.
                try
                {
                    // Files over 4096 bytes, or whose name is not a Guid in 32-hex-digit form, are
                    // skipped before any decryption.
                    if (new FileInfo(file).Length > 4096 ||
                        !Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var fileId))
                    {
                        continue;
                    }

                    var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(server), DataProtectionScope.CurrentUser);
                    try
                    {
                        using var buffer = new MemoryStream(plain);
                        using var reader = new BinaryReader(buffer, Encoding.UTF8);
                        // An unknown format version skips the file, and the finally block below
                        // still clears plain.
                        if (reader.ReadInt32() != 1) continue;
                        var item = new PendingInstallationFailure
                        {
                            Id = new Guid(reader.ReadBytes(16)),
                            Kind = reader.ReadString(),
                            OutcomeCode = reader.ReadInt32(),
                            OccurredAtUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                            ClientVersion = reader.ReadString(),
                            File = file
                        };
                        // The embedded id must match the file name, and the reader must stop
                        // exactly at the end of the buffer, so trailing bytes are rejected.
                        // Truncated data makes a read throw instead, and the outer catch skips it.
                        if (item.Id != fileId || item.Kind.Length > 24 ||
                            item.ClientVersion.Length > 32 || buffer.Position != buffer.Length)
                        {
                            continue;
                        }
                        // Records more than 30 days old are deleted instead of returned.
                        if (item.OccurredAtUtc < DateTime.UtcNow.AddDays(-30))
                        {
                            File.Delete(file);
                            continue;
                        }

                        result.Add(item);
                    }
                    finally
                    {
                        Array.Clear(plain, 0, plain.Length);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return result;
    }

    internal static void Acknowledge(Guid server, PendingInstallationFailure item)
    {
        try
        {
            // The path is rebuilt from server and id and must equal the stored File, ignoring
            // case. An item from another server, or with an altered path, deletes nothing.
            var expected = Path.Combine(DirectoryFor(server), item.Id.ToString("N") + ".bin");
            if (!string.Equals(expected, item.File, StringComparison.OrdinalIgnoreCase)) return;
            File.Delete(expected);
        }
        catch
        {
        }
    }
}
