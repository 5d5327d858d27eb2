/*
 * Covers three desktop stores. InstallationIdentityStore.GetOrCreate checks the host scope, calls
 * an enrolment callback and saves only a valid identity. InstallationFailureQueue caps how long
 * exit waits for a final report, and its Acknowledge deletes a queued record only under the
 * matching server's folder. LoginPreferences clears the saved login when neither field is
 * remembered.
 */
using System.Diagnostics;
using Valbenix.Desktop;
using Valbenix.Diagnostics;

namespace Valbenix.Tests.Desktop;

public class InstallationIdentityStoreTests
{
    [Fact]
    public async Task An_identity_needs_a_verified_host_identifier()
    {
        using var root = new TempFolder();
        var enrolled = false;

        // A scope in D format, with hyphens, is refused before the enrolment callback runs, as the
        // unset enrolled flag shows.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            InstallationIdentityStore.GetOrCreate(root.Path, Guid.NewGuid().ToString("D"), _ => { enrolled = true; return Task.FromResult<InstallationIdentity?>(null); }));
        Assert.False(enrolled);
    }

    [Fact]
    public async Task A_host_that_issues_no_identity_leaves_the_installation_without_one()
    {
        using var root = new TempFolder();
        var offered = new List<InstallationIdentity?>();

        // With nothing saved, the callback is offered null exactly once, and a null reply makes
        // GetOrCreate return null.
        var identity = await InstallationIdentityStore.GetOrCreate(root.Path, Guid.NewGuid().ToString("N"), saved => { offered.Add(saved); return Task.FromResult<InstallationIdentity?>(null); });

        Assert.Null(identity);
        Assert.Equal([null], offered);
    }

    [Fact]
    public async Task An_invalid_identity_from_the_host_is_refused_and_not_saved()
    {
        using var root = new TempFolder();
        var scope = Guid.NewGuid().ToString("N");

        await Assert.ThrowsAsync<InvalidDataException>(() => InstallationIdentityStore.GetOrCreate(root.Path, scope,
            _ => Task.FromResult<InstallationIdentity?>(new(Guid.NewGuid(), new string('g', 64)))));
        Assert.False(File.Exists(Path.Combine(root.Path, "installation-identities", scope + ".bin")));
    }
}

[Collection(DesktopEnvironment.Name)]
public class InstallationFailureQueueTests
{
    [Fact]
    public async Task Exit_waits_at_most_two_seconds_for_a_final_report()
    {
        var clock = Stopwatch.StartNew();

        // The TaskCompletionSource is never completed, so only the roughly two-second cap can end
        // the wait.
        await InstallationFailureQueue.FinishBeforeExit(new TaskCompletionSource().Task);

        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(1.9), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_failed_final_report_does_not_stop_the_exit()
    {
        // A faulted report task must finish without rethrowing, or this test fails.
        await InstallationFailureQueue.FinishBeforeExit(Task.FromException(new HttpRequestException("offline")));
    }

    [Fact]
    public void Acknowledging_deletes_only_the_queued_record_of_that_server()
    {
        // The queue sits under LocalApplicationData, which .NET reads from XDG_DATA_HOME off Windows.
        using var data = new TempFolder("XDG_DATA_HOME");
        var server = Guid.NewGuid();
        var id = Guid.NewGuid();
        // StartsWith confirms that the queue path lands inside the temporary XDG_DATA_HOME.
        var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbenix", "failure-events", server.ToString("N"));
        Assert.StartsWith(data.Path, queue);
        Directory.CreateDirectory(queue);
        var queued = Path.Combine(queue, id.ToString("N") + ".bin");
        var elsewhere = Path.Combine(data.Path, id.ToString("N") + ".bin");
        File.WriteAllBytes(queued, [1]);
        File.WriteAllBytes(elsewhere, [1]);

        // Two near misses: the right server with a file outside its folder, then the queued file
        // under a different server id. Neither deletes anything.
        InstallationFailureQueue.Acknowledge(server, new PendingInstallationFailure { Id = id, File = elsewhere });
        InstallationFailureQueue.Acknowledge(Guid.NewGuid(), new PendingInstallationFailure { Id = id, File = queued });
        Assert.True(File.Exists(queued) && File.Exists(elsewhere));

        InstallationFailureQueue.Acknowledge(server, new PendingInstallationFailure { Id = id, File = queued });
        Assert.False(File.Exists(queued));
    }
}

[Collection(DesktopEnvironment.Name)]
public class LoginPreferencesTests
{
    [Fact]
    public void Remembering_nothing_forgets_the_saved_login()
    {
        using var root = TempFolder.AsDataRoot();
        var saved = Path.Combine(root.Path, "login.vault");
        File.WriteAllBytes(saved, [1]);
        File.WriteAllBytes(saved + ".tmp", [1]);

        // Saving with both remember flags false removes the vault file and its .tmp sibling, and
        // Load then returns null.
        new LoginPreferences(Guid.NewGuid(), "ash", "pikachu", RememberUsername: false, RememberPassword: false).Save();

        Assert.False(File.Exists(saved) || File.Exists(saved + ".tmp"));
        Assert.Null(LoginPreferences.Load());
    }
}
