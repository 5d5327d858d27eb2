using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valbenix.Desktop;

namespace Valbenix.Tests.Desktop;

public class LocalVaultProtectionTests
{
    [Fact]
    public void Protected_bytes_open_only_for_the_purpose_they_were_sealed_for()
    {
        using var folder = new TempFolder();
        var vault = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid());
        var history = "hello"u8.ToArray();

        var sealedHistory = vault.Protect(history, "history");

        Assert.Equal(history, vault.Unprotect(sealedHistory, "history"));
        // The plaintext must not appear verbatim inside the sealed bytes.
        Assert.False(sealedHistory.AsSpan().IndexOf(history) >= 0);
        // ThrowsAny also accepts subclasses of CryptographicException, such as a tag-mismatch
        // exception.
        Assert.ThrowsAny<CryptographicException>(() => vault.Unprotect(sealedHistory, "reports"));
    }

    [Fact]
    public void Bytes_not_in_the_protected_format_are_refused()
    {
        using var folder = new TempFolder();
        var vault = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid());

        // Throws, unlike ThrowsAny, requires exactly CryptographicException.
        Assert.Throws<CryptographicException>(() => vault.Unprotect(new byte[64], "history"));
    }

    [Fact]
    public void Recovery_registration_seals_this_vault_key_for_the_host()
    {
        using var folder = new TempFolder();
        using var hostKey = RSA.Create(3072);
        var server = Guid.NewGuid();
        var installation = Guid.NewGuid();
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var vault = TestVault.Create(folder.Path, server, Guid.NewGuid(), dataKey);
        var publicKey = new VaultRecoveryPublicKey(server, Guid.NewGuid(), Convert.ToBase64String(hostKey.ExportSubjectPublicKeyInfo()));

        var registration = vault.CreateRecoveryRegistration(publicKey, installation);

        // OAEP with SHA-256 must match how the registration wraps the key.
        var dek = hostKey.Decrypt(Convert.FromBase64String(registration.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        var cipher = Convert.FromBase64String(registration.Ciphertext);
        var plain = new byte[cipher.Length];
        // A 16-byte tag. The associated data binds server, user, vault, installation and key id,
        // so changing any one of them makes decryption fail.
        using (var aes = new AesGcm(dek, 16))
            aes.Decrypt(Convert.FromBase64String(registration.Nonce), cipher, Convert.FromBase64String(registration.Tag), plain,
                VaultRecoveryEnvelope.AssociatedData(server, vault.UserId, vault.VaultId, installation, publicKey.KeyId));
        var material = JsonSerializer.Deserialize<VaultRecoveryMaterial>(plain)!;
        // The recovered material must carry the very data key passed to Create.
        Assert.Equal((vault.UserId, vault.VaultId, Convert.ToBase64String(dataKey)), (material.UserId, material.VaultId, material.DataKey));
    }

    [Fact]
    public void Recovery_registration_needs_this_host_and_an_installation()
    {
        using var folder = new TempFolder();
        var vault = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid());
        var otherHost = new VaultRecoveryPublicKey(Guid.NewGuid(), Guid.NewGuid(), "");
        var thisHost = otherHost with { ServerId = vault.ServerId };

        Assert.Throws<CryptographicException>(() => vault.CreateRecoveryRegistration(otherHost, Guid.NewGuid()));
        // An empty installation id is refused with ArgumentException even though the server
        // matches.
        Assert.Throws<ArgumentException>(() => vault.CreateRecoveryRegistration(thisHost, Guid.Empty));
    }

    [Fact]
    public void History_is_not_opened_before_the_host_identifies_itself()
    {
        using var folder = new TempFolder();

        Assert.Throws<InvalidOperationException>(() =>
            LocalVaultProtection.Open(Path.Combine(folder.Path, "a.vault"), "https://kine.example", Guid.NewGuid()));
    }

    [Fact]
    public void Related_files_without_their_history_are_preserved_instead_of_starting_empty()
    {
        using var folder = new TempFolder();
        var history = Path.Combine(folder.Path, "a.vault");
        // Only a companion ".reports" file exists. Open must throw instead of starting a fresh
        // vault, and must write no key file.
        File.WriteAllBytes(history + ".reports", [1]);

        Assert.Throws<IOException>(() => LocalVaultProtection.Open(history, Guid.NewGuid().ToString(), Guid.NewGuid()));
        Assert.False(File.Exists(history + ".key"));
    }

    [Fact]
    public void Protected_history_without_its_key_is_not_replaced()
    {
        using var folder = new TempFolder();
        var history = Path.Combine(folder.Path, "a.vault");
        // This is sealed by a separate in-memory vault, so no key file sits beside the history.
        // Open must fail and leave the file byte-for-byte.
        var sealedHistory = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid()).Protect([1, 2, 3], "history");
        File.WriteAllBytes(history, sealedHistory);

        Assert.Throws<CryptographicException>(() => LocalVaultProtection.Open(history, Guid.NewGuid().ToString(), Guid.NewGuid()));
        Assert.Equal(sealedHistory, File.ReadAllBytes(history));
    }
}

public class LocalAttachmentsTests
{
    static LocalAttachments Attachments(TempFolder folder, out string directory)
    {
        directory = Path.Combine(folder.Path, "a.vault.images");
        return new LocalAttachments(directory, null, TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid()));
    }

    [Fact]
    public async Task A_picked_image_is_staged_encrypted_read_back_and_removed()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out var directory);
        var source = Path.Combine(folder.Path, "pikachu.png");
        byte[] image = [137, 80, 78, 71, 1, 2, 3];
        File.WriteAllBytes(source, image);

        var draft = await attachments.Stage(source);
        // Staged drafts are named d-{id:N}.vault in the images directory.
        var staged = Path.Combine(directory, $"d-{draft.Id:N}.vault");

        Assert.Equal(("pikachu.png", (long)image.Length), (draft.Name, draft.Length));
        // The staged file differs from the source, so it is not a plain copy.
        Assert.NotEqual(image, File.ReadAllBytes(staged));
        Assert.Equal(image, await attachments.ReadDraft(draft.Id));
        attachments.RemoveDraft(draft.Id);
        // RemoveDraft deletes in the background, hence the polling.
        await TestVault.Until(() => !File.Exists(staged));
    }

    [Fact]
    public async Task An_image_over_ten_megabytes_is_not_staged()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out var directory);

        // One byte past the limit. The directory may not exist at all, but if it does, it must
        // hold no file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => attachments.StageBytes(new byte[LocalAttachments.MaximumBytes + 1], "big.png"));
        Assert.False(Directory.Exists(directory) && Directory.EnumerateFiles(directory).Any());
    }

    [Fact]
    public async Task A_cached_picture_is_found_only_for_its_revision_and_policy()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out _);
        var message = Guid.NewGuid();

        // The arguments are message, revision, policy and thumbnail. Changing any one of them must
        // miss the cache.
        await attachments.Cache(message, 1, 7, thumbnail: true, [9, 9]);

        Assert.Equal([9, 9], await attachments.ReadCache(message, 1, 7, true));
        Assert.Null(await attachments.ReadCache(message, 2, 7, true));
        Assert.Null(await attachments.ReadCache(message, 1, 8, true));
        Assert.Null(await attachments.ReadCache(message, 1, 7, false));
    }

    [Fact]
    public async Task A_removed_message_keeps_no_cached_pictures()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out var directory);
        var message = Guid.NewGuid();
        await attachments.Cache(message, 1, 0, false, [1]);

        attachments.RemoveMessage(message);
        // Even this picture, cached after removal, must not stay on disk. The test waits until the
        // directory is empty.
        await attachments.Cache(message, 2, 0, false, [2]);

        Assert.Null(await attachments.ReadCache(message, 1, 0, false));
        await TestVault.Until(() => !Directory.EnumerateFiles(directory).Any());
    }

    [Fact]
    public async Task Clearing_caches_drops_every_cached_picture_but_not_drafts()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out var directory);
        var draft = await attachments.StageBytes([1], "a.png");
        await attachments.Cache(Guid.NewGuid(), 1, 0, false, [2]);
        await attachments.Cache(Guid.NewGuid(), 1, 0, true, [3]);

        attachments.ClearCaches();

        // Only the draft's file remains, and it still reads back.
        await TestVault.Until(() => Directory.EnumerateFiles(directory).Count() == 1);
        Assert.Equal([1], await attachments.ReadDraft(draft.Id));
    }

    [Fact]
    public async Task A_damaged_cached_picture_is_dropped()
    {
        using var folder = new TempFolder();
        var attachments = Attachments(folder, out var directory);
        var message = Guid.NewGuid();
        await attachments.Cache(message, 1, 0, false, [1]);
        // This is the cache name for revision 1, policy 0, thumbnail false ("full").
        var cached = Path.Combine(directory, $"c-{message:N}-1-0-full.vault");
        var bytes = File.ReadAllBytes(cached);
        // Flipping the last byte damages the sealed data. ReadCache must return null and delete
        // the file.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(cached, bytes);

        Assert.Null(await attachments.ReadCache(message, 1, 0, false));
        Assert.False(File.Exists(cached));
    }
}

public class AdminBadgeStoreTests
{
    [Fact]
    public async Task Seen_cursors_are_saved_and_restored_without_going_backwards()
    {
        using var folder = new TempFolder();
        var vaultPath = Path.Combine(folder.Path, "a.vault");
        var protection = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid());
        var store = new AdminBadgeStore(vaultPath, protection);
        await store.SaveAsync(new() { ["reports"] = 5, ["requests"] = 2 });
        // The lower value 3 must not overwrite the saved 5.
        await store.SaveAsync(new() { ["reports"] = 3 });

        // Restore merges: per key it keeps the larger value (reports 5), keeps in-memory-only keys
        // (posts), and adds saved-only keys (requests).
        var seen = new Dictionary<string, long> { ["reports"] = 1, ["posts"] = 4 };
        new AdminBadgeStore(vaultPath, protection).Restore(seen);

        Assert.Equal(new Dictionary<string, long> { ["reports"] = 5, ["requests"] = 2, ["posts"] = 4 }, seen);
    }

    // Restore and SaveAsync skip unreadable badge files, Read's own InvalidDataException (another account's file) included.
    [Fact]
    public async Task Cursors_saved_for_another_history_are_ignored()
    {
        using var folder = new TempFolder();
        var protection = TestVault.Create(folder.Path, Guid.NewGuid(), Guid.NewGuid());
        var mine = Path.Combine(folder.Path, "a.vault");
        var other = Path.Combine(folder.Path, "b.vault");
        await new AdminBadgeStore(other, protection).SaveAsync(new() { ["reports"] = 9 });
        File.Copy(other + ".badges", mine + ".badges");

        var seen = new Dictionary<string, long> { ["reports"] = 1 };
        new AdminBadgeStore(mine, protection).Restore(seen);

        Assert.Equal(1, seen["reports"]);
    }
}

public class LocalAccountVaultTests
{
    /// <summary>
    /// Uppercase hex SHA-256 of lowercased "server/username". "Ash" and "ash" give the same name.
    /// </summary>
    static string LegacyName(string server, string username) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.ToLowerInvariant() + "/" + username.ToLowerInvariant())));

    [Fact]
    public void A_history_whose_file_is_gone_but_whose_images_remain_is_not_replaced()
    {
        using var root = new TempFolder();
        var legacy = LegacyName("https://kine.example", "ash");
        Directory.CreateDirectory(Path.Combine(root.Path, legacy + ".vault.images"));

        // Images with no history file make Resolve throw, and it must create no file in the root.
        Assert.Throws<InvalidDataException>(() => LocalAccountVault.Resolve(root.Path, "https://kine.example", Guid.NewGuid(), legacy));
        Assert.Empty(Directory.EnumerateFiles(root.Path));
    }

    [Fact]
    public void Several_older_histories_for_one_account_are_left_for_support()
    {
        using var root = new TempFolder();
        const string server = "https://kine.example";
        File.WriteAllBytes(Path.Combine(root.Path, LegacyName(server, "ash_old") + ".vault"), [1]);
        File.WriteAllBytes(Path.Combine(root.Path, LegacyName(server, "ash_older") + ".vault"), [1]);

        Assert.Throws<InvalidDataException>(() =>
            LocalAccountVault.Resolve(root.Path, server, Guid.NewGuid(), LegacyName(server, "ash"), ["ash_old", "ash_older"]));
        Assert.DoesNotContain(Directory.EnumerateFiles(root.Path), file => file.EndsWith(".account-vault"));
    }
}
