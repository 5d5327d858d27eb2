/*
 * Loads or creates a per-host installation identity, stored encrypted with Windows data protection
 * under the given root. An exclusive lock file makes concurrent processes take turns. Under the
 * lock, any saved identity is read back, including one left in the ".new" file by an interrupted
 * save, and validated. It is then passed to the enroll callback. The callback's answer must match
 * the saved identity; a new identity is saved only when none existed, by writing ".new" and then
 * moving it into place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valbenix.Desktop;

/// <summary>This PC's installation identity with one host: its id and the 64-hex-digit credential sent as X-Valbenix-Installation.</summary>
internal sealed record InstallationIdentity(Guid Id, string Token);

/// <summary>
/// Keeps this PC's lifetime standing with one host separate from any account identity.
/// The token is personal support referral data: protect it with Windows' user-profile
/// key and never put it in the ordinary settings file or a command line.
/// </summary>
internal static class InstallationIdentityStore
{
    /// <summary>
    /// The whole operation, including the enroll callback, runs on a thread-pool thread. The
    /// callback receives null when no identity has been saved yet.
    /// </summary>
    public static Task<InstallationIdentity> GetOrCreate(
        string root,
        string scope,
        Func<InstallationIdentity?, Task<InstallationIdentity?>> enroll) =>
        Task.Run(() => GetOrCreateCore(root, scope, enroll));

    static async Task<InstallationIdentity> GetOrCreateCore(
        string root, string scope, Func<InstallationIdentity?, Task<InstallationIdentity?>> enroll)
    {
        // Scope must be a GUID in 32-hex-digit "N" form, which also keeps it safe to use as a file
        // name.
        if(!Guid.TryParseExact(scope, "N", out _))
            throw new InvalidDataException("The installation identity needs a verified host identifier.");
        var directory = Path.Combine(root, "installation-identities");
        await Task.Run(() => Directory.CreateDirectory(directory));
        var file = Path.Combine(directory, scope + ".bin");
        // The entropy binds the encrypted data to this scope, so a file copied under another
        // scope's name fails to unprotect.
        var entropy = Encoding.UTF8.GetBytes("Valbenix.Installation.v1:" + scope);
        FileStream? gate = null;
        // 200 attempts 100 ms apart allow roughly 20 seconds of waiting before giving up.
        for(var attempt = 0; attempt < 200 && gate is null; attempt++)
        {
            try
            {
                // FileShare.None makes the lock exclusive across processes until the await using
                // block disposes it.
                gate = new(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 1, useAsync: true);
            }
            catch(IOException)
            {
                // A second Kine window may be creating/joining the installation. Give it a
                // short turn rather than overwriting an identity that the host already knows.
                await Task.Delay(100);
            }
        }
        if(gate is null)
            throw new IOException("Another Kine window is preparing this installation identity. Try again shortly.");

        await using(gate)
        {
            InstallationIdentity? saved = null;
            var pending = file + ".new";
            // The ".new" file is read only when the main file is absent, which means a save wrote
            // it but did not move it.
            var read = File.Exists(file) ? file : File.Exists(pending) ? pending : null;
            if(read is not null)
            {
                var encrypted = await File.ReadAllBytesAsync(read);
                byte[] plaintext;
                try
                {
                    plaintext = await Task.Run(() => ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser));
                }
                catch(CryptographicException)
                {
                    // An unreadable file raises an error instead of being replaced by a fresh
                    // identity.
                    throw new InvalidDataException("This PC could not unlock its saved app installation identity. It has not been replaced. Contact Support to ask Alex Morrow for help.");
                }
                try
                {
                    saved = JsonSerializer.Deserialize<InstallationIdentity>(plaintext);
                    if(saved is null || saved.Id == Guid.Empty || saved.Token is not { Length: 64 } || !saved.Token.All(Uri.IsHexDigit))
                        throw new InvalidDataException("The saved app installation identity is damaged. It has not been replaced.");
                }
                catch(JsonException)
                {
                    throw new InvalidDataException("The saved app installation identity is damaged. It has not been replaced.");
                }
                finally { CryptographicOperations.ZeroMemory(plaintext); }

                if(read == pending) File.Move(pending, file);
            }

            // Returning null keeps the saved identity.
            var identity = await enroll(saved);
            if(identity is null) return saved!;
            if(identity.Id == Guid.Empty || identity.Token is not { Length: 64 } || !identity.Token.All(Uri.IsHexDigit))
                throw new InvalidDataException("The host returned an invalid installation identity.");
            // Record equality compares Id and Token by value; on a mismatch nothing is written.
            if(saved is not null && saved != identity)
                throw new InvalidDataException("The host tried to replace this installation identity. It has been preserved instead.");

            // An existing file is never rewritten; only a first enrollment writes.
            if(saved is null)
            {
                var plaintext = JsonSerializer.SerializeToUtf8Bytes(identity);
                byte[] encrypted;
                try { encrypted = await Task.Run(() => ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser)); }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
                // Writing to ".new" first means a crash leaves either no main file or a complete
                // one.
                await File.WriteAllBytesAsync(pending, encrypted);
                File.Move(pending, file);
            }
            return identity;
        }
    }
}
