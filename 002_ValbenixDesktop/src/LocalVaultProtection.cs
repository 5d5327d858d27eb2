/*
 * Keeps a per-vault 32-byte AES-GCM data key and uses it to encrypt local history files, storing
 * that key in a JSON key file beside the history file. Open runs under a named mutex: it validates
 * or creates the key file, unwraps the data key and returns an instance. On first use it also
 * migrates existing sibling files into the protected format. Protect and Unprotect use a fixed
 * layout of marker, nonce, tag and ciphertext, with associated data that binds each blob to host,
 * user, vault and purpose. A lock on keyGate serializes use of the key material, including zeroing
 * it in the finalizer.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valbenix.Desktop;

internal sealed class LocalVaultProtection
{
    /// <summary>
    /// Eight-byte marker at the start of every protected blob. The fixed offsets 8, 20 and 36 used
    /// below depend on its length.
    /// </summary>
    private static readonly byte[] Magic = "KINEVLT2"u8.ToArray();
    /// <summary>
    /// Serializes Protect, Unprotect, key-file rewrites and the finalizer's zeroing of dataKey and
    /// passphrase.
    /// </summary>
    private readonly object keyGate = new();
    private readonly string keyPath;
    private readonly byte[] dataKey;
    private readonly byte[] passphrase;
    /// <summary>
    /// Mirrors the key file's HistoryInitialized flag, so MarkHistoryInitialized rewrites the file
    /// at most once per instance.
    /// </summary>
    private bool historyInitialized;
    internal Guid ServerId { get; }
    internal Guid UserId { get; }
    internal Guid VaultId { get; }

    /// <summary>
    /// Takes ownership of secret and key without copying them. The finalizer zeroes both, so
    /// callers must not reuse or clear them.
    /// </summary>
    private LocalVaultProtection(KeyEnvelope envelope, byte[] secret, byte[] key, string keyPath)
    {
        this.keyPath = keyPath;
        historyInitialized = envelope.HistoryInitialized;
        ServerId = envelope.ServerId;
        UserId = envelope.UserId;
        VaultId = envelope.VaultId;
        passphrase = secret;
        dataKey = key;
    }

    internal static LocalVaultProtection Open(string vaultPath, string server, Guid userId)
    {
        // The server string must parse as a non-empty GUID; anything else stops before any file is
        // touched.
        if (!Guid.TryParse(server, out var serverId) || serverId == Guid.Empty)
            throw new InvalidOperationException("The host must identify itself before opening local history.");
        var fullPath = Path.GetFullPath(vaultPath);
        // The scope is the hex SHA-256 of the raw server string. It is compared against the stored
        // envelope and mixed into the key-wrap associated data.
        var serverScope = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(server)));
        // The upper-cased full path is hashed so that every spelling of the same vault path maps
        // to one session-local mutex name.
        var mutexName = "Local\\Kine.Vault." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
        using var opening = new Mutex(false, mutexName);
        var acquired = false;
        try
        {
            try { acquired = opening.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) throw new IOException("Your local history is being prepared in another Kine window. Please try again shortly.");

        RequireRegularPath(fullPath);
        var keyPath = fullPath + ".key";
        RequireRegularPath(keyPath);
        KeyEnvelope envelope;
        if (File.Exists(keyPath))
        {
            if (new FileInfo(keyPath).Length > 16 * 1024)
                throw new InvalidDataException("The local history key is invalid.");
            // The raw key file is passed through LocalStore.Protect with false before JSON
            // parsing. WriteKey uses true on the write side.
            var keyBytes = LocalStore.Protect(File.ReadAllBytes(keyPath), false);
            try { envelope = JsonSerializer.Deserialize<KeyEnvelope>(keyBytes) ?? throw new InvalidDataException("The local history key is invalid."); }
            finally { CryptographicOperations.ZeroMemory(keyBytes); }
            // Any mismatch in version, host, user or scope, or an empty vault id, rejects the key
            // instead of overwriting it.
            if (envelope.Version != 2 || envelope.ServerId != serverId || envelope.UserId != userId || envelope.Scope != serverScope || envelope.VaultId == Guid.Empty)
                throw new CryptographicException("The local history key belongs to a different account or host.");
        }
        else
        {
            // With no key and no history file, leftover reports, badges, images or receipts mean
            // data exists without its key. Creating a fresh vault here would orphan it, so the
            // code throws.
            if (!File.Exists(fullPath))
            {
                var directory = Path.GetDirectoryName(fullPath)!;
                var historyName = Path.GetFileName(fullPath);
                if (File.Exists(fullPath + ".reports") || File.Exists(fullPath + ".badges") || Directory.Exists(fullPath + ".images") ||
                    Directory.EnumerateFiles(directory, historyName + ".receipt-*", SearchOption.TopDirectoryOnly).Any())
                    throw new IOException("Your local history file is missing, but related history files remain. Kine has preserved them instead of creating an empty history.");
            }
            // A history file that already starts with the marker was encrypted under a lost key,
            // so generating a new key would make it unreadable.
            if (File.Exists(fullPath) && FileHasMagic(fullPath))
                throw new CryptographicException("The key for this local history is missing. Your history has not been replaced.");
            var vaultPassphrase = RandomNumberGenerator.GetBytes(32);
            var vaultKey = RandomNumberGenerator.GetBytes(32);
            try
            {
                var vaultId = Guid.NewGuid();
                var nonce = RandomNumberGenerator.GetBytes(12);
                var tag = new byte[16];
                var wrapped = new byte[32];
                // The data key is wrapped under a separate random passphrase. The associated data
                // ties the wrapped key to this user, vault id and scope, so a copied envelope with
                // altered ids fails to unwrap.
                using (var gcm = new AesGcm(vaultPassphrase, 16)) gcm.Encrypt(nonce, vaultKey, wrapped, tag, KeyAad(userId, vaultId, serverScope));
                // HistoryInitialized starts true only when a history file already exists.
                // MigrationComplete starts false so the first Open converts older plaintext files.
                envelope = new KeyEnvelope(2, serverId, userId, vaultId, serverScope, Convert.ToBase64String(vaultPassphrase), Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(wrapped), false, File.Exists(fullPath));
                // replace is false, so the move fails if another writer created the key file in
                // the meantime, and an existing key is never clobbered.
                WriteKey(keyPath, envelope, false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(vaultPassphrase);
                CryptographicOperations.ZeroMemory(vaultKey);
            }
        }
        // An envelope that recorded an initialized history but finds no file refuses to continue,
        // rather than letting callers start an empty history under the old key.
        if (envelope.HistoryInitialized && !File.Exists(fullPath)) throw new IOException("Your existing local history file is missing. Kine has preserved its key and other files instead of creating an empty history.");
        var passphrase = Convert.FromBase64String(envelope.Passphrase);
        var key = new byte[32];
        try
        {
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var tag = Convert.FromBase64String(envelope.Tag);
            var wrapped = Convert.FromBase64String(envelope.WrappedKey);
            // Length checks catch truncated or tampered base64 fields before AES-GCM sees them. A
            // wrong tag on Decrypt also throws.
            if (passphrase.Length != 32 || nonce.Length != 12 || tag.Length != 16 || wrapped.Length != 32)
                throw new CryptographicException("The local history key is invalid.");
            using (var gcm = new AesGcm(passphrase, 16)) gcm.Decrypt(nonce, wrapped, tag, key, KeyAad(userId, envelope.VaultId, serverScope));
            var protection = new LocalVaultProtection(envelope, passphrase, key, keyPath);
            if (!envelope.MigrationComplete)
            {
                // Migration runs before MigrationComplete is written, so an interruption leaves
                // the flag false and the next Open repeats it. Already-protected files are only
                // verified.
                protection.MigrateKnownFiles(fullPath);
                WriteKey(keyPath, envelope with { MigrationComplete = true }, true);
            }
            if (File.Exists(fullPath)) protection.MarkHistoryInitialized();
            return protection;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(passphrase);
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
        }
        finally
        {
            if (acquired) opening.ReleaseMutex();
        }
    }

    internal void MarkHistoryInitialized()
    {
        lock (keyGate)
        {
            if (historyInitialized) return;
            RequireRegularPath(keyPath);
            // The key file is re-read rather than rebuilt from fields, so only HistoryInitialized
            // changes and all other envelope values are kept.
            var protectedKey = LocalStore.Protect(File.ReadAllBytes(keyPath), false);
            try
            {
                var envelope = JsonSerializer.Deserialize<KeyEnvelope>(protectedKey) ?? throw new InvalidDataException("The local history key is invalid.");
                // Guards against the key file having been replaced by another vault's key since
                // Open.
                if (envelope.ServerId != ServerId || envelope.UserId != UserId || envelope.VaultId != VaultId) throw new CryptographicException("The local history key changed while saving.");
                WriteKey(keyPath, envelope with { HistoryInitialized = true }, true);
                historyInitialized = true;
            }
            finally { CryptographicOperations.ZeroMemory(protectedKey); }
        }
    }

    ~LocalVaultProtection()
    {
        lock (keyGate)
        {
            CryptographicOperations.ZeroMemory(dataKey);
            CryptographicOperations.ZeroMemory(passphrase);
        }
    }

    /// <summary>
    /// Associated data for wrapping the data key. The v1 tag in it is separate from the blob
    /// format's v2.
    /// </summary>
    private static byte[] KeyAad(Guid user, Guid vault, string scope) => System.Text.Encoding.UTF8.GetBytes($"Kine.ManagedVaultKey.v1:{user:N}:{vault:N}:{scope}");

    /// <summary>
    /// Purpose is part of the associated data. For example, a blob sealed as "reports" fails
    /// authentication if opened as "history".
    /// </summary>
    private byte[] Aad(string purpose) => System.Text.Encoding.UTF8.GetBytes($"Kine.LocalVault.v2:{ServerId:N}:{UserId:N}:{VaultId:N}:{purpose}");

    internal byte[] Protect(byte[] plaintext, string purpose)
    {
        lock (keyGate)
        {
            // Layout: 8-byte marker, 12-byte nonce at offset 8, 16-byte tag at offset 20,
            // ciphertext from offset 36. A 100-byte plaintext yields 136 bytes.
            var result = new byte[Magic.Length + 12 + 16 + plaintext.Length];
            Magic.CopyTo(result, 0);
            // A fresh random nonce for every call, since the same dataKey seals many blobs.
            RandomNumberGenerator.Fill(result.AsSpan(8, 12));
            using var gcm = new AesGcm(dataKey, 16);
            gcm.Encrypt(result.AsSpan(8, 12), plaintext, result.AsSpan(36), result.AsSpan(20, 16), Aad(purpose));
            return result;
        }
    }

    internal byte[] Unprotect(byte[] encrypted, string purpose)
    {
        lock (keyGate)
        {
            // Anything shorter than the 36-byte header or lacking the marker is rejected before
            // decryption.
            if (encrypted.Length < 36 || !HasMagic(encrypted))
                throw new CryptographicException("This local history file is not in the expected protected format. Your existing data has not been replaced.");
            var plaintext = new byte[encrypted.Length - 36];
            try
            {
                using var gcm = new AesGcm(dataKey, 16);
                gcm.Decrypt(encrypted.AsSpan(8, 12), encrypted.AsSpan(36), encrypted.AsSpan(20, 16), plaintext, Aad(purpose));
                return plaintext;
            }
            catch { CryptographicOperations.ZeroMemory(plaintext); throw; }
        }
    }

    internal VaultRecoveryRegistration CreateRecoveryRegistration(VaultRecoveryPublicKey publicKey, Guid installationId)
    {
        lock (keyGate)
        {
            if (publicKey.ServerId != ServerId) throw new CryptographicException("The recovery key belongs to a different host.");
            if (installationId == Guid.Empty) throw new ArgumentException("An installation is required.", nameof(installationId));
            // Hands the passphrase and data key, base64-encoded, to VaultRecoveryEnvelope.Seal
            // along with the host, user, vault and installation ids.
            return VaultRecoveryEnvelope.Seal(publicKey, new VaultRecoveryMaterial(publicKey.ServerId, UserId, VaultId, installationId, Convert.ToBase64String(passphrase), Convert.ToBase64String(dataKey)));
        }
    }

    private static bool FileHasMagic(string path)
    {
        // A file shorter than 8 bytes counts as having no marker.
        using var stream = File.OpenRead(path); Span<byte> value = stackalloc byte[8]; return stream.Read(value) == 8 && value.SequenceEqual(Magic);
    }

    private static bool HasMagic(byte[] bytes) => bytes.AsSpan().StartsWith(Magic);

    private static void WriteKey(string path, KeyEnvelope envelope, bool replace)
    {
        // The serialized JSON holds the passphrase in clear, so the buffer is zeroed once written.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
        try { WriteAtomic(path, LocalStore.Protect(bytes, true), replace); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void MigrateKnownFiles(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        // Matches every top-level file whose name begins with the history file name. The remainder
        // after that prefix decides the purpose.
        foreach (var file in Directory.EnumerateFiles(directory, name + "*", SearchOption.TopDirectoryOnly))
        {
            var stable = Path.GetFileName(file).Substring(name.Length);
            // Key files and their temporary copies are never migrated.
            if (stable == ".key" || stable.StartsWith(".key.", StringComparison.Ordinal)) continue;
            string? purpose = stable switch
            {
                "" => "history",
                ".reports" => "reports",
                ".badges" => "badges",
                _ => null
            };
            // Receipts get per-receipt purposes. For example, ".receipt-42" becomes "receipt:42".
            if (stable.StartsWith(".receipt-", StringComparison.Ordinal) && !stable.EndsWith(".tmp", StringComparison.Ordinal)) purpose = "receipt:" + stable[9..];
            // Leftover temporary files are sealed under the purpose of the file they were
            // replacing, so a later rename keeps them readable.
            if (purpose == null && stable.EndsWith(".tmp", StringComparison.Ordinal))
            {
                var inner = WithoutTemporarySuffix(stable);
                purpose = inner switch { "" => "history", ".reports" => "reports", ".badges" => "badges", _ => null };
                if (inner.StartsWith(".receipt-", StringComparison.Ordinal)) purpose = "receipt:" + inner[9..];
            }
            if (purpose != null) MigrateFile(file, purpose);
        }
        var images = path + ".images";
        if (Directory.Exists(images))
        {
            RequireRegularPath(images);
            foreach (var file in Directory.EnumerateFiles(images, "*", SearchOption.TopDirectoryOnly))
            {
                var imageName = Path.GetFileName(file);
                // Only image files named with c- or d- and ending in .vault or .tmp are migrated.
                // Their purpose is the name without any temporary suffix.
                if ((imageName.StartsWith("c-", StringComparison.Ordinal) || imageName.StartsWith("d-", StringComparison.Ordinal)) &&
                    (imageName.EndsWith(".vault", StringComparison.Ordinal) || imageName.EndsWith(".tmp", StringComparison.Ordinal)))
                    MigrateFile(file, "image:" + WithoutTemporarySuffix(imageName));
            }
        }
    }

    /// <summary>
    /// Strips ".tmp" and then a trailing ".&lt;32-hex GUID&gt;" if present. For example,
    /// ".reports.&lt;guid&gt;.tmp" becomes ".reports", while "a.tmp" becomes "a".
    /// </summary>
    private static string WithoutTemporarySuffix(string name)
    {
        if (!name.EndsWith(".tmp", StringComparison.Ordinal)) return name;
        name = name[..^4];
        var attempt = name.LastIndexOf('.');
        return attempt >= 0 && Guid.TryParseExact(name[(attempt + 1)..], "N", out _) ? name[..attempt] : name;
    }

    private void MigrateFile(string path, string purpose)
    {
        RequireRegularPath(path);
        var source = File.ReadAllBytes(path);
        byte[]? plaintext = null;
        try
        {
            // Already-protected files are only decrypted to prove they open under this key and
            // purpose, and are then left unchanged.
            if (HasMagic(source)) { plaintext = Unprotect(source, purpose); return; }
            plaintext = LocalStore.Protect(source, false);
            var encrypted = Protect(plaintext, purpose);
            // The new ciphertext is decrypted and compared before it replaces the original, so an
            // unreadable result never overwrites the source.
            var roundTrip = Unprotect(encrypted, purpose);
            try { if (!roundTrip.AsSpan().SequenceEqual(plaintext)) throw new CryptographicException("The local history migration could not be verified."); }
            finally { CryptographicOperations.ZeroMemory(roundTrip); }
            WriteAtomic(path, encrypted, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
            if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void WriteAtomic(string path, byte[] bytes, bool replace)
    {
        // A unique name plus CreateNew keeps concurrent writers from sharing a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Data is flushed to disk before the rename, so the target is replaced only by
                // fully written bytes.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, replace);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void RequireRegularPath(string path)
    {
        // Walks from the path up to its root, checking each existing component for a reparse
        // point. Components that do not exist yet are skipped.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Local history cannot be prepared through a linked folder or file.");
        }
    }

    /// <summary>
    /// The key file's JSON shape. Version must be 2, and Passphrase, Nonce, Tag and WrappedKey are
    /// base64 strings.
    /// </summary>
    private sealed record KeyEnvelope(int Version, Guid ServerId, Guid UserId, Guid VaultId, string Scope, string Passphrase, string Nonce, string Tag, string WrappedKey, bool MigrationComplete, bool HistoryInitialized);
}
