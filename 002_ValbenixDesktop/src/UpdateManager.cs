using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valbenix.Desktop;

/// <summary>Finds, downloads and starts the Kine installer that the host publishes for this copy.
/// Every download is checked against the host's release manifest (size and SHA-256) and then
/// verified as a Kine installer for the same host before Windows Installer is started.</summary>
internal static class UpdateManager
{
    internal static Version Current { get; } = typeof(UpdateManager).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>The host's current release, or null when this copy is already up to date.</summary>
    internal static async Task<ReleaseManifest?> Check(ApiClient client, CancellationToken cancellation = default)
    {
        var manifest = await client.Get<ReleaseManifest>("api/updates/latest", cancellation);
        if (!Version.TryParse(manifest.Version, out var available))
            throw new InvalidDataException("The host published an unreadable Kine version.");
        // The host check applies only once the client holds a server identity.
        if (client.ServerIdentity is { } server && manifest.ServerId != server.ServerId)
            throw new InvalidDataException("The update belongs to a different Kine host.");
        // An equal or older release returns null, so a host cannot push a downgrade through this
        // path.
        return available > Current ? manifest : null;
    }

    /// <summary>Downloads and verifies the installer of <paramref name="manifest"/>; returns its path.</summary>
    internal static async Task<string> Download(ApiClient client, ReleaseManifest manifest, CancellationToken cancellation = default)
    {
        // Throws on an unreadable version; manifests returned by Check have already passed this.
        var version = Version.Parse(manifest.Version);
        var bytes = await client.GetBytes($"api/updates/{Uri.EscapeDataString(manifest.Version)}/installer", cancellation);
        // The size test short-circuits the hash; hex is compared ignoring case because ToHexString
        // writes uppercase.
        if (bytes.LongLength != manifest.Size ||
            !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded update did not match the host's release. Nothing was installed.");
        var folder = Path.Combine(LocalStore.Root, "updates");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "Kine-" + version + ".msi");
        // Writing under a unique temporary name and then moving it means the final path never
        // holds a half-written file; finally removes the leftover if the write or move fails.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellation);
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Verification runs on the file at its final path; a private test copy verifies it as a
        // test installer.
        InstallerPackage.Verify(file, version, manifest.ServerId, PrivateTestInstall.Enabled);
        return file;
    }

    /// <summary>Starts Windows Installer on a verified installer; the caller closes Kine afterwards.</summary>
    internal static void Launch(string installer)
    {
        // ArgumentList quotes the path, so spaces in the local store folder survive.
        var start = new ProcessStartInfo("msiexec.exe") { UseShellExecute = true };
        start.ArgumentList.Add("/i");
        start.ArgumentList.Add(installer);
        Process.Start(start);
    }
}

/// <summary>A private test installation: its host connection sits in kine.private-test.json beside the app,
/// and it is verified as a TEST installer when it updates.</summary>
internal static class PrivateTestInstall
{
    private static string ConnectionPath => Path.Combine(AppContext.BaseDirectory, "kine.private-test.json");

    /// <summary>
    /// The mere presence of the file puts this copy in test mode.
    /// </summary>
    internal static bool Enabled => File.Exists(ConnectionPath);

    internal static HostConnection Load()
    {
        var connection = JsonSerializer.Deserialize<HostConnection>(File.ReadAllText(ConnectionPath))
            ?? throw new InvalidDataException("Missing Kine test host connection.");
        // True allows a local host address, which a normal host connection is refused.
        connection.Validate(true);
        return connection;
    }
}
