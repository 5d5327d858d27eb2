/*
 * Finds the host connection in a fixed order: the private test file when it exists, then one read
 * from the running executable, then a connection JSON file beside the app, which is validated.
 * Returns null when none is found.
 */
using System.IO;
using System.Text.Json;

namespace Valbenix.Desktop;

static class ClientConnection
{
    public static HostConnection? Load()
    {
        if (PrivateTestInstall.Enabled) return PrivateTestInstall.Load();
        var external = HostConnection.ReadExecutable(Environment.ProcessPath);
        if (external is not null) return external;
        var path = Path.Combine(AppContext.BaseDirectory, "kine.connection.json");
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "valbenix.connection.json");
        if (!File.Exists(path)) return null;
        var service = JsonSerializer.Deserialize<HostConnection>(File.ReadAllText(path)) ?? throw new InvalidDataException("Missing Kine host connection.");
        service.Validate(true); return service;
    }
}
