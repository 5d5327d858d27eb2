/*
 * Drives ApiClient and UpdateManager against TestHost, a local listener that records each
 * request's path, Authorization header and version header. The ApiClient tests cover address
 * checks, session headers, requests refused before sending, and how each status and error body
 * becomes an exception type and message. The UpdateManager tests cover which release is offered
 * and when a manifest or download is rejected. Both classes join the Desktop environment
 * collection, so tests that point the data folder elsewhere run one at a time.
 */
using System.Net;
using System.Security.Cryptography;
using Valbenix.Desktop;
using Reply = Valbenix.Tests.Desktop.TestHost.Reply;

namespace Valbenix.Tests.Desktop;

[Collection(DesktopEnvironment.Name)]
public class ApiClientTests
{
    static readonly Account Ash = new("session-token", Guid.NewGuid(), "ash", "Ash", []);

    [Fact]
    public void Plain_http_is_refused_unless_the_host_is_a_numeric_loopback_address()
    {
        Assert.Throws<ArgumentException>(() => new ApiClient("http://localhost:5000"));
        using var local = new ApiClient("http://127.0.0.1:5000/");
        Assert.Equal("http://127.0.0.1:5000", local.Server);
    }

    [Fact]
    public async Task Requests_carry_the_client_version_and_the_session_until_it_is_cleared()
    {
        using var host = new TestHost(_ => Reply.Json(200, """{"serverId":"00000000-0000-0000-0000-000000000001","status":"ok"}"""));
        using var client = new ApiClient(host.Address);

        client.Authenticate(Ash);
        var health = await client.Get<ServerInfo>("api/health");
        client.ClearAuthentication();
        await client.Get<ServerInfo>("api/health");

        Assert.Equal("ok", health.Status);
        var requests = host.Requests.ToArray();
        // The first request carries the bearer session token and the client's own version from
        // UpdateManager.Current.
        Assert.Equal(("/api/health", "Bearer session-token", UpdateManager.Current.ToString()), requests[0]);
        Assert.Null(requests[1].Authorization);
        // After ClearAuthentication the next request has no Authorization header, and
        // SessionGeneration is null.
        Assert.Null(client.SessionGeneration);
    }

    /// <summary>
    /// Each row pairs a status, path and body with the expected exception and message. 401 means an
    /// ended session, except on the login path. 403 picks its type from the flag in the JSON body,
    /// and 428 takes its text from detail rather than error. A 500 with a non-JSON body falls back
    /// to a generic retry message.
    /// </summary>
    [Theory]
    [InlineData(401, "api/friends", "", typeof(UnauthorizedAccessException), "Your session is no longer valid. Please sign in again.")]
    [InlineData(401, "api/auth/login", "", typeof(UnauthorizedAccessException), "The username or password was not accepted. Check the password and try again.")]
    [InlineData(403, "api/friends", """{"error":"Access ended.","accessRevoked":true}""", typeof(AccountAccessRevokedException), "Access ended.")]
    [InlineData(403, "api/messages", """{"error":"Ask first.","conversationPermissionRequired":true}""", typeof(DirectConversationPermissionRequiredException), "Ask first.")]
    [InlineData(403, "api/messages", """{"error":"Agree first.","agreementRequired":true}""", typeof(ContentAgreementRequiredException), "Agree first.")]
    [InlineData(403, "api/messages", """{"error":"Safety first.","teenSafetyRequired":true}""", typeof(TeenSafetyRequiredException), "Safety first.")]
    [InlineData(428, "api/friends", """{"detail":"Accept the new terms."}""", typeof(TermsAcceptanceRequiredException), "Accept the new terms.")]
    [InlineData(422, "api/messages", """{"error":"Not delivered.","contentBlocked":true}""", typeof(ContentDeliveryBlockedException), "Not delivered.")]
    [InlineData(426, "api/friends", """{"error":"Update Kine."}""", typeof(UpdateRequiredException), "Update Kine.")]
    [InlineData(409, "api/friends", """{"error":"That name is taken."}""", typeof(ApiException), "That name is taken.")]
    [InlineData(500, "api/friends", "Internal failure", typeof(ApiException), "The server returned 500. Please retry.")]
    public async Task Host_failures_become_the_matching_exception(int status, string path, string body, Type expected, string message)
    {
        using var host = new TestHost(_ => Reply.Json(status, body));
        using var client = new ApiClient(host.Address);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.Get<object>(path));

        Assert.Equal(expected, error.GetType());
        Assert.Equal(message, error.Message);
        // The status is checked only for types that derive from ApiException, and it must equal
        // the reply's status.
        if (error is ApiException api) Assert.Equal((HttpStatusCode)status, api.StatusCode);
    }

    [Fact]
    public async Task A_picture_the_host_no_longer_has_is_null()
    {
        using var host = new TestHost(_ => Reply.Json(404, ""));
        using var client = new ApiClient(host.Address);

        // GetBytesOrNull turns a 404 into null instead of throwing.
        Assert.Null(await client.GetBytesOrNull("api/images/gone"));
    }

    [Fact]
    public async Task An_envelope_already_acknowledged_elsewhere_is_reported_as_not_acknowledged()
    {
        using var host = new TestHost(_ => Reply.Json(409, ""));
        using var client = new ApiClient(host.Address);

        // A 409 on acknowledgement is reported as false. With multiDevice set, the one request
        // goes to the device envelopes route.
        Assert.False(await client.Ack("receipt", multiDevice: true));
        Assert.Equal("/api/device/envelopes/ack", Assert.Single(host.Requests).Path);
    }

    [Fact]
    public async Task An_image_the_host_refuses_carries_the_host_reason()
    {
        using var host = new TestHost(_ => Reply.Json(415, """{"error":"Only photos can be sent."}"""));
        using var client = new ApiClient(host.Address);

        var error = await Assert.ThrowsAsync<AttachmentRejectedException>(() => client.UploadAttachment(Guid.NewGuid(), Guid.NewGuid(), [1, 2, 3]));

        Assert.Equal("Only photos can be sent.", error.Message);
    }

    [Fact]
    public async Task An_oversized_image_is_refused_before_it_is_sent()
    {
        using var host = new TestHost(_ => Reply.Json(200, "{}"));
        using var client = new ApiClient(host.Address);

        await Assert.ThrowsAsync<AttachmentRejectedException>(() =>
            client.UploadAttachment(Guid.NewGuid(), Guid.NewGuid(), new byte[LocalAttachments.MaximumBytes + 1]));
        Assert.Empty(host.Requests);
    }

    [Fact]
    public async Task Image_paths_outside_the_picture_routes_are_not_fetched()
    {
        using var host = new TestHost(_ => Reply.Json(200, "secret"));
        using var client = new ApiClient(host.Address);

        // A path outside the picture routes yields an empty array, and no request is sent.
        Assert.Empty(await client.Image("/api/account/export"));
        Assert.Empty(host.Requests);
    }

    [Fact]
    public async Task A_request_to_another_host_is_blocked()
    {
        using var host = new TestHost(_ => Reply.Json(200, "{}"));
        using var client = new ApiClient(host.Address);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Get<object>("https://example.com/api/health"));
        Assert.Contains("blocked", error.Message);
    }

    [Fact]
    public async Task A_host_without_a_server_id_is_not_accepted()
    {
        // The empty GUID counts as no server id, so Initialize throws and ServerIdentity stays
        // unset.
        using var host = new TestHost(_ => Reply.Json(200, """{"serverId":"00000000-0000-0000-0000-000000000000","status":"ok"}"""));
        using var client = new ApiClient(host.Address);

        await Assert.ThrowsAsync<InvalidOperationException>(client.Initialize);
        Assert.Null(client.ServerIdentity);
    }

    [Fact]
    public async Task A_host_without_installation_identities_is_joined_without_one()
    {
        using var root = TempFolder.AsDataRoot();
        var server = Guid.NewGuid();
        // Only health answers. The installations route returns 404, and Initialize completes with
        // InstallationId null.
        using var host = new TestHost(request => request.Url!.AbsolutePath == "/api/health"
            ? Reply.Json(200, $$"""{"serverId":"{{server}}","status":"ok"}""")
            : Reply.Json(404, ""));
        using var client = new ApiClient(host.Address);

        await client.Initialize();

        Assert.Equal(server, client.ServerIdentity!.ServerId);
        // StorageScope is the server id in N format: 32 hex digits without hyphens.
        Assert.Equal(server.ToString("N"), client.StorageScope);
        Assert.Null(client.InstallationId);
        Assert.Equal(["/api/health", "/api/installations"], host.Requests.Select(r => r.Path));
    }
}

[Collection(DesktopEnvironment.Name)]
public class UpdateManagerTests
{
    static readonly Guid Server = Guid.NewGuid();

    /// <summary>
    /// Fake release host. Health reports Server, and latest advertises the given version with an
    /// empty hash, zero size and a server id that defaults to Server. Any path ending in /installer
    /// returns the given bytes.
    /// </summary>
    static TestHost Host(string version, Guid? server = null, byte[]? installer = null) => new(request =>
        request.Url!.AbsolutePath switch
        {
            "/api/health" => Reply.Json(200, $$"""{"serverId":"{{Server}}","status":"ok"}"""),
            "/api/updates/latest" => Reply.Json(200, $$"""{"version":"{{version}}","sha256":"","size":0,"serverId":"{{server ?? Server}}"}"""),
            var path when path.EndsWith("/installer") => new Reply(200, installer ?? []),
            _ => Reply.Json(404, "")
        });

    [Fact]
    public async Task Only_a_newer_release_is_offered()
    {
        var current = UpdateManager.Current;
        // Newer raises the build number by one and sets the revision to zero.
        var newer = new Version(current.Major, current.Minor, current.Build + 1, 0).ToString();
        using var host = Host(newer);
        using var same = Host(current.ToString());
        using var client = new ApiClient(host.Address);
        using var upToDate = new ApiClient(same.Address);

        Assert.Equal(newer, (await UpdateManager.Check(client))!.Version);
        // A release equal to the current version is not offered, so Check returns null.
        Assert.Null(await UpdateManager.Check(upToDate));
    }

    [Fact]
    public async Task An_unreadable_version_is_refused()
    {
        using var host = Host("latest");
        using var client = new ApiClient(host.Address);

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManager.Check(client));
    }

    [Fact]
    public async Task A_release_of_another_host_is_refused()
    {
        using var root = TempFolder.AsDataRoot();
        using var host = Host("99.0.0", server: Guid.NewGuid());
        using var client = new ApiClient(host.Address);
        // Initialize records the health server id, which differs from the id in the release, so
        // Check refuses the release.
        await client.Initialize();

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManager.Check(client));
    }

    [Fact]
    public async Task A_download_of_the_wrong_size_or_hash_is_refused_and_not_kept()
    {
        using var root = TempFolder.AsDataRoot();
        byte[] installer = [1, 2, 3, 4];
        var hash = Convert.ToHexString(SHA256.HashData(installer));
        using var host = Host("2.0.0", installer: installer);
        using var client = new ApiClient(host.Address);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateManager.Download(client, new ReleaseManifest("2.0.0", hash, installer.Length + 1, Server)));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateManager.Download(client, new ReleaseManifest("2.0.0", new string('0', 64), installer.Length, Server)));
        Assert.False(Directory.Exists(Path.Combine(root.Path, "updates")));
    }
}
