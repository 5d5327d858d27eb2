using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valbenix.Desktop;

/// <summary>The login fields a user can ask us to remember.</summary>
public sealed record LoginPreferences(
    Guid ServerId, string Username, string Password, bool RememberUsername, bool RememberPassword)
{
    /// <summary>
    /// The vault lives under LocalStore.Root; Save first writes a ".tmp" sibling next to it.
    /// </summary>
    private static string PathName => Path.Combine(LocalStore.Root, "login.vault");

    public static LoginPreferences? Load()
    {
        // No file means nothing was remembered, so callers get null rather than an empty record.
        if (!File.Exists(PathName)) return null;
        byte[] bytes = LocalStore.Protect(File.ReadAllBytes(PathName), encrypt: false);
        // The decrypted bytes contain the password, so they are zeroed whether or not
        // deserialization throws.
        try { return JsonSerializer.Deserialize<LoginPreferences>(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Save()
    {
        // With neither box ticked, nothing is kept on disk, including a temp file left by an
        // interrupted save.
        if (!RememberUsername && !RememberPassword)
        {
            if (File.Exists(PathName)) File.Delete(PathName);
            if (File.Exists(PathName + ".tmp")) File.Delete(PathName + ".tmp");
            return;
        }
        Directory.CreateDirectory(LocalStore.Root);
        // A field the user did not ask to keep is dropped outright, never stored alongside the rest.
        LoginPreferences kept = this with
        {
            Username = RememberUsername ? Username : "",
            Password = RememberPassword ? Password : ""
        };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(kept);
        try
        {
            string tmp = PathName + ".tmp";
            // Writing to the temp file and then moving it means a failed write never replaces the
            // existing vault with a partial one.
            File.WriteAllBytes(tmp, LocalStore.Protect(bytes, encrypt: true));
            File.Move(tmp, PathName, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Carries a remembered username over to its new name when the account's username changes.</summary>
    public static void Rename(Guid serverId, string previous, string current)
    {
        // Only a remembered login for the same server whose username matches the old one, ignoring
        // case, is rewritten. Anything else stays as it was.
        LoginPreferences? saved = Load();
        if (saved is not null && saved.ServerId == serverId
            && saved.Username.Equals(previous, StringComparison.OrdinalIgnoreCase))
            (saved with { Username = current }).Save();
    }
}
