using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbenix.Desktop;

/// <summary>
/// A stable, undecipherable local pointer from one immutable server account to its
/// encrypted history. The public username is deliberately not a storage path.
/// </summary>
internal static class LocalAccountVault
{
    /// <summary>
    /// Returns the history's base name. That is the remembered link if one exists; otherwise it is
    /// legacyName, or the single earlier username's history, which then gets remembered.
    /// </summary>
    internal static string Resolve(
        string root,
        string server,
        Guid userId,
        string legacyName,
        IEnumerable<string>? previousNames = null)
    {
        // Lowercasing the server makes addresses that differ only in case share one link.
        var serverKey = server.ToLowerInvariant();
        var account = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(serverKey + "/account/" + userId.ToString("N"))));
        var mapping = Path.Combine(root, account + ".account-vault");
        if(File.Exists(mapping))
        {
            // An existing link is final. RequireComplete throws if its history is gone but its
            // images remain.
            var remembered = ReadOpaque();
            RequireComplete(remembered);
            return remembered;
        }

        // With no history under the given name, look for one kept under an earlier
        // username. More than one match is ambiguous and left for support to resolve.
        if(!RequireComplete(legacyName))
        {
            // Only names of 3 to 32 letters, digits or underscores are tried. Case duplicates
            // collapse, and names with no history drop out.
            var candidates = (previousNames ?? [])
                .Where(name => Regex.IsMatch(name, "^[A-Za-z0-9_]{3,32}$"))
                .Select(name => OpaqueName(server, name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(RequireComplete)
                .ToList();
            if(candidates.Count > 1)
                throw new InvalidDataException("This account has more than one older local history. They have all been preserved; contact support to choose which history to reconnect.");
            if(candidates.Count == 1) legacyName = candidates[0];
        }

        // A unique temp name with CreateNew never overwrites another writer's file.
        var temporary = mapping + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var data = Encoding.UTF8.GetBytes(legacyName);
        try
        {
            var encrypted = LocalStore.Protect(data, encrypt: true);
            using(var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                stream.Flush(flushToDisk: true);
            }
            // Move without overwrite fails if another process linked first. That link then wins
            // and is returned.
            try { File.Move(temporary, mapping); }
            catch(IOException) when(File.Exists(mapping))
            {
                return ReadOpaque();
            }
            return legacyName;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
            // The temp file is removed whether or not the move succeeded.
            if(File.Exists(temporary)) File.Delete(temporary);
        }

        string ReadOpaque()
        {
            var clear = LocalStore.Protect(File.ReadAllBytes(mapping), encrypt: false);
            try
            {
                var opaque = Encoding.UTF8.GetString(clear);
                // A link must be 64 hex digits, the length of a SHA-256 hex string, so it cannot
                // point outside root.
                if(opaque.Length != 64 || opaque.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidDataException("The local account link could not be read. Your existing history has not been replaced.");
                return opaque;
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }

        // A missing history is a normal new account; image storage without its history
        // file means the history was lost and must not be silently replaced.
        bool RequireComplete(string name)
        {
            var vault = Path.Combine(root, name + ".vault");
            if(File.Exists(vault)) return true;
            if(Directory.Exists(vault + ".images"))
                throw new InvalidDataException("This account’s local history file is missing, but its image storage is still present. The files have been preserved; contact support to reconnect your history.");
            return false;
        }

        // Older histories are stored under a hash of the server and the username.
        string OpaqueName(string value, string name) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant() + "/" + name.ToLowerInvariant())));
    }
}
