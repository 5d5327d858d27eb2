using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Valbenix.Desktop;

namespace Valbenix.Tests.Desktop;

// Tests that set process-wide environment variables (KINE_DATA_DIR, XDG_DATA_HOME) run one at a time.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DesktopEnvironment
{
    public const string Name = "Desktop environment";
}

/// <summary>A temporary folder, optionally set as an environment variable until disposed.</summary>
sealed class TempFolder : IDisposable
{
    readonly string? variable;
    readonly string? previous;
    /// <summary>
    /// Each instance gets its own GUID-named folder, so tests never share or collide on a path.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kine-tests-" + Guid.NewGuid().ToString("N"));

    public TempFolder(string? variable = null)
    {
        Directory.CreateDirectory(Path);
        this.variable = variable;
        if (variable is null) return;
        // The prior value, null if unset, is kept so Dispose can put it back. Setting null removes
        // the variable.
        previous = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, Path);
    }

    public static TempFolder AsDataRoot() => new("KINE_DATA_DIR");

    public void Dispose()
    {
        if (variable is not null) Environment.SetEnvironmentVariable(variable, previous);
        // Only IOException is swallowed, so a file still held open cannot fail the test during
        // cleanup.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>A host on 127.0.0.1 answering each request with the reply chosen for its path.</summary>
sealed class TestHost : IDisposable
{
    public sealed record Reply(int Status, byte[] Body)
    {
        public static Reply Json(int status, string body) => new(status, Encoding.UTF8.GetBytes(body));
    }

    readonly HttpListener listener = new();
    readonly Func<HttpListenerRequest, Reply> respond;
    public ConcurrentQueue<(string Path, string? Authorization, string? Version)> Requests { get; } = new();
    public string Address { get; }

    public TestHost(Func<HttpListenerRequest, Reply> respond)
    {
        this.respond = respond;
        // Port 0 lets the OS choose a free loopback port. The probe is stopped before HttpListener
        // binds that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        // Serve is left unawaited and runs until Dispose closes the listener.
        _ = Serve();
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and that exception is how
            // the loop ends.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            // Path and both headers are recorded before replying, so tests can check what the
            // client sent.
            Requests.Enqueue((request.Url!.AbsolutePath, request.Headers["Authorization"], request.Headers["X-Valbenix-Version"]));
            var reply = respond(request);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply.Body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

static class TestVault
{
    /// <summary>
    /// A LocalVaultProtection with fresh keys, as <c>LocalVaultProtection.Open</c> returns it once its key file is read.
    /// Open keeps that key file under Windows DPAPI (crypt32), which does not run here, so the instance is built
    /// through the private constructor Open itself calls.
    /// </summary>
    internal static LocalVaultProtection Create(string folder, Guid server, Guid user, byte[]? dataKey = null)
    {
        var envelopeType = typeof(LocalVaultProtection).GetNestedType("KeyEnvelope", BindingFlags.NonPublic)!;
        // The values follow the position order of KeyEnvelope's only constructor. Single throws if
        // another constructor appears.
        var envelope = envelopeType.GetConstructors().Single().Invoke(
            [2, server, user, Guid.NewGuid(), "", "", "", "", "", true, true]);
        // Single throws if LocalVaultProtection gains a second non-public instance constructor.
        var constructor = typeof(LocalVaultProtection).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        return (LocalVaultProtection)constructor.Invoke(
            [envelope, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32), dataKey ?? System.Security.Cryptography.RandomNumberGenerator.GetBytes(32),
             System.IO.Path.Combine(folder, "history.vault.key")]);
    }

    /// <summary>Waits for a fire-and-forget file operation to take effect.</summary>
    internal static async Task Until(Func<bool> condition)
    {
        // Polls at most 100 times, 20 ms apart, about 2 seconds in all. The final assert checks
        // once more, so a condition met after the last delay still passes.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }
}
