/*
 * Wraps one HttpClient bound to a single host origin and turns its responses into typed results or
 * specific exceptions. Every request passes through FailureHandler, which blocks URIs outside the
 * origin, reports transport failures and starts a replay of queued failure records after a
 * success; ObserveRequest records timeouts the caller did not request. Initialize has to run
 * first: it reads api/health to learn the server id that scopes local storage and the failure
 * queue, then gets or registers an installation identity whose token becomes a default header.
 * Authenticate and ClearAuthentication set or drop the bearer header that all later calls share,
 * and Check maps each failed response to an exception type by status and JSON flags.
 */
using System.IO;
using System.Net.Http.Json;
using Valbenix.Diagnostics;

namespace Valbenix.Desktop;
public sealed class ApiClient : IDisposable
{
  /// <summary>
  /// Every call shares this client, so the installation and bearer headers are changed here on its
  /// defaults rather than passed per request.
  /// </summary>
  readonly HttpClient http;
  /// <summary>
  /// Keys the local failure queue. While it is Guid.Empty nothing is recorded or replayed. The
  /// constructor sets it from a saved connection, and Initialize sets it from the health response.
  /// </summary>
  Guid failureServer;
  /// <summary>
  /// Holds 0 or 1 and is swapped with Interlocked, so only one replay task runs at a time.
  /// </summary>
  int failureReplayActive;
  /// <summary>
  /// Earliest UTC time another replay may start.
  /// </summary>
  DateTime failureReplayAfter;
  /// <summary>
  /// Queues a ConnectionFailed record with outcome code 0 and the running version on a pool thread,
  /// so the failing request is not slowed by the write. The id is copied to a local first, so the
  /// task uses the value seen at failure time.
  /// </summary>
  void RecordConnectionFailure()
  {
    var server = failureServer;
    if (server != Guid.Empty) _ = Task.Run(() => InstallationFailureQueue.Record(server, "ConnectionFailed", 0, UpdateManager.Current.ToString()));
  }
  /// <summary>
  /// Runs after each successful non-telemetry response and uploads at most the 10 oldest queued
  /// failures, oldest first.
  /// </summary>
  void ReplayFailures()
  {
    // A replay needs a known server, an installation header (set only once Initialize has an
    // identity) and an expired throttle window. The Exchange comes last, so the flag is taken only
    // when every other check has passed.
    if (failureServer == Guid.Empty || !http.DefaultRequestHeaders.Contains("X-Valbenix-Installation") ||
        DateTime.UtcNow < failureReplayAfter || Interlocked.Exchange(ref failureReplayActive, 1) != 0) return;
    // The window is set before the task starts, so a replay that fails still waits five minutes
    // before the next try.
    failureReplayAfter = DateTime.UtcNow.AddMinutes(5);
    _ = Task.Run(async () =>
    {
      try
      {
        // One five-second budget covers the whole batch, not each item. When it runs out, the
        // pending post throws and the empty catch ends the batch.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        foreach (var item in InstallationFailureQueue.Read(failureServer).OrderBy(x => x.OccurredAtUtc).Take(10))
        {
          // These posts go to the telemetry path, so FailureHandler neither reports them nor
          // starts another replay. A deadline cancellation is also not recorded, because
          // ObserveRequest sees the token as cancelled.
          using var response = await PostJsonResponse("api/installations/failures",
              new InstallationFailureSubmission(item.Id, item.Kind, item.OutcomeCode, item.OccurredAtUtc, item.ClientVersion), deadline.Token);
          // Stops at the first rejected item, so that item and the later ones stay queued for the
          // next replay.
          if (!response.IsSuccessStatusCode) return;
          InstallationFailureQueue.Acknowledge(failureServer, item);
        }
      }
      catch
      {
      }
      finally
      {
        // Releases the flag on every exit, including the early return and swallowed errors.
        Interlocked.Exchange(ref failureReplayActive, 0);
      }
    });
  }
  /// <summary>
  /// Sits between HttpClient and the socket handler. The constructor passes RecordConnectionFailure
  /// as report and ReplayFailures as recovered.
  /// </summary>
  sealed class FailureHandler(Uri origin, Action report, Action recovered) : DelegatingHandler
  {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      var uri = request.RequestUri;
      if (uri is null || !uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || !HostConnection.IsSecureOrSamePc(uri) ||
          !string.Equals(uri.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase) ||
          !string.Equals(uri.IdnHost, origin.IdnHost, StringComparison.OrdinalIgnoreCase) || uri.Port != origin.Port)
        throw new InvalidOperationException("Kine blocked a request outside your secure host connection.");
      // Failure uploads are kept out of both callbacks, so a replay can neither record new
      // failures nor start itself again.
      var telemetry = request.RequestUri?.AbsolutePath == "/api/installations/failures";
      try
      {
        var response = await base.SendAsync(request, cancellationToken);
        // Any success status on any other path counts as recovery and may start a replay.
        if (!telemetry && response.IsSuccessStatusCode) recovered();
        return response;
      }
      catch (HttpRequestException)
      {
        // Only transport failures reach this point. Timeouts surface as cancellations and are
        // recorded by ObserveRequest, and the blocked-URI exception is not reported at all.
        if (!telemetry) report();
        throw;
      }
    }
  }

  /// <summary>
  /// HttpClient's 20-second Timeout shows up as a cancellation while the caller's token is still
  /// live, and only that case is recorded. Cancellations the caller asked for are rethrown without
  /// a record.
  /// </summary>
  async Task<HttpResponseMessage> ObserveRequest(Func<Task<HttpResponseMessage>> send, CancellationToken cancellation)
  {
    try { return await send(); }
    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
    {
      RecordConnectionFailure();
      throw;
    }
  }
  /// <summary>
  /// Every verb helper goes through ObserveRequest, so timeouts are recorded the same way. Callers
  /// own the returned response and dispose it.
  /// </summary>
  Task<HttpResponseMessage> GetResponse(string path, CancellationToken cancellation = default) =>
      ObserveRequest(() => http.GetAsync(path, cancellation), cancellation);
  Task<HttpResponseMessage> PostJsonResponse<T>(string path, T body, CancellationToken cancellation = default) =>
      ObserveRequest(() => http.PostAsJsonAsync(path, body, cancellation), cancellation);
  Task<HttpResponseMessage> PutJsonResponse<T>(string path, T body, CancellationToken cancellation = default) =>
      ObserveRequest(() => http.PutAsJsonAsync(path, body, cancellation), cancellation);
  Task<HttpResponseMessage> DeleteResponse(string path, CancellationToken cancellation = default) =>
      ObserveRequest(() => http.DeleteAsync(path, cancellation), cancellation);
  Task<HttpResponseMessage> PostResponse(string path, HttpContent body, CancellationToken cancellation = default) =>
      ObserveRequest(() => http.PostAsync(path, body, cancellation), cancellation);
  /// <summary>
  /// The origin without its trailing slash. The constructor compares it with the saved connection
  /// address.
  /// </summary>
  public string Server { get; }
  public ServerInfo? ServerIdentity { get; private set; }
  public Guid? InstallationId { get; private set; }
  /// <summary>
  /// Has to complete before installation-scoped calls or failure replay can work.
  /// </summary>
  public async Task Initialize()
  {
    var health = await Get<ServerInfo>("api/health");
    // The server id scopes local storage and failure records, so a host that sends an empty one is
    // refused.
    if (health.ServerId == Guid.Empty) throw new InvalidOperationException("This server does not identify itself as a Kine host.");
    // The "N" format gives 32 hex digits with no hyphens.
    StorageScope = health.ServerId.ToString("N");
    failureServer = health.ServerId;
    ServerIdentity = health;
    // The callback receives the saved identity or null. A saved token is put in the header before
    // the post, so the registration request carries it. Without one, the post goes out with no
    // installation header.
    var s = await InstallationIdentityStore.GetOrCreate(LocalStore.Root, StorageScope, async saved =>
    {
      if (saved is not null)
      {
        // Remove comes before Add because Add appends a second value to a header that already
        // exists.
        http.DefaultRequestHeaders.Remove("X-Valbenix-Installation");
        http.DefaultRequestHeaders.Add("X-Valbenix-Installation", saved.Token);
      }
      using var r = await PostJsonResponse("api/installations", new { });
      // A 404 yields null instead of an error. InstallationId then stays null, and no header is
      // set and no replay starts.
      if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
      await Check(r);
      return await r.Content.ReadFromJsonAsync<InstallationIdentity>()
        ?? throw new InvalidDataException("The host did not return an installation identity.");
    });
    InstallationId = s?.Id;
    if (s is not null)
    {
      // The header is set from the final identity, whose token may differ from the saved one the
      // callback sent.
      http.DefaultRequestHeaders.Remove("X-Valbenix-Installation");
      http.DefaultRequestHeaders.Add("X-Valbenix-Installation", s.Token);
      // This is the first point where the installation header exists, so queued failures can be
      // replayed.
      ReplayFailures();
    }
  }
  /// <summary>
  /// Stays empty until Initialize reads the server id.
  /// </summary>
  public string StorageScope { get; private set; } = "";
  public ApiClient(string url)
  {
    if (!Uri.TryCreate(url.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var origin) ||
        !string.IsNullOrEmpty(origin.UserInfo) || origin.Query.Length != 0 || origin.Fragment.Length != 0 ||
        !HostConnection.IsSecureOrSamePc(origin))
      throw new ArgumentException("Use an HTTPS server address. HTTP is allowed only for a numeric loopback address on this PC, such as 127.0.0.1.");
    Server = origin.AbsoluteUri.TrimEnd('/');
    // Redirects are off, so every request that is sent is one FailureHandler has checked. The
    // proxy is skipped for a same-PC endpoint, and the 5-second connect limit sits inside the
    // 20-second overall Timeout.
    http = new HttpClient(new FailureHandler(origin, RecordConnectionFailure, ReplayFailures)
    {
      InnerHandler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = !HostConnection.IsSamePcEndpoint(origin), ConnectTimeout = TimeSpan.FromSeconds(5) }
    }) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(20) };
    http.DefaultRequestHeaders.Add("X-Valbenix-Version", UpdateManager.Current.ToString());
    http.DefaultRequestHeaders.UserAgent.ParseAdd("Kine/" + UpdateManager.Current + " (Windows)");
    http.DefaultRequestHeaders.Add("Sec-CH-UA-Platform", "Windows");
    // A saved connection to the same address supplies the server id early, so failures before
    // Initialize can still be queued. If loading fails, failureServer stays empty.
    try { var connection = ClientConnection.Load(); if (connection?.Address.TrimEnd('/') == Server) failureServer = connection.ServerId; }
    catch { }
  }
  /// <summary>
  /// Static, so generations are unique across every ApiClient in the process.
  /// </summary>
  static long sessionCounter;
  // Identifies the signed-in session of this client; null while signed out.
  public long? SessionGeneration { get; private set; }
  /// <summary>
  /// Each sign-in takes a new, higher generation, even for the same account, so a value held from
  /// an earlier session no longer equals the current one.
  /// </summary>
  public void Authenticate(Account a) { http.DefaultRequestHeaders.Authorization = new("Bearer", a.SessionToken); SessionGeneration = Interlocked.Increment(ref sessionCounter); }
  public void ClearAuthentication() { http.DefaultRequestHeaders.Authorization = null; SessionGeneration = null; }
  /// <summary>
  /// The typed helpers send, pass the response to Check, then deserialize. Because of the
  /// null-forgiving operator, a JSON null body comes back as null despite the declared type.
  /// </summary>
  public Task<T> Get<T>(string path) => Get<T>(path, CancellationToken.None);
  public async Task<T> Get<T>(string path, CancellationToken cancellation) { using var r = await GetResponse(path, cancellation); await Check(r); return (await r.Content.ReadFromJsonAsync<T>(cancellation))!; }
  public async Task<T> Post<T>(string path, object body) { using var r = await PostJsonResponse(path, body); await Check(r); return (await r.Content.ReadFromJsonAsync<T>())!; }
  public async Task Post(string path, object body) { using var r = await PostJsonResponse(path, body); await Check(r); }
  public async Task<T> Post<T>(string path, object body, CancellationToken cancellation)
  { using var r = await PostJsonResponse(path, body, cancellation); await Check(r); return (await r.Content.ReadFromJsonAsync<T>(cancellation))!; }
  public async Task Post(string path, object body, CancellationToken cancellation)
  { using var r = await PostJsonResponse(path, body, cancellation); await Check(r); }
  public async Task Put(string path, object body) { using var r = await PutJsonResponse(path, body); await Check(r); }
  public async Task<byte[]> GetBytes(string path, CancellationToken cancellation = default)
  { using var r = await GetResponse(path, cancellation); await Check(r); return await r.Content.ReadAsByteArrayAsync(cancellation); }
  // A picture the host no longer has (404) is null rather than an error.
  public async Task<byte[]?> GetBytesOrNull(string path, CancellationToken cancellation = default)
  {
    using var r = await GetResponse(path, cancellation);
    if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
    await Check(r);
    return await r.Content.ReadAsByteArrayAsync(cancellation);
  }
  public async Task<byte[]> PostBytes(string path, object body) { using var r = await PostJsonResponse(path, body); await Check(r); return await r.Content.ReadAsByteArrayAsync(); }
  public async Task Delete(string path) { using var r = await DeleteResponse(path); await Check(r); }
  public async Task<T> Put<T>(string path, object body, CancellationToken cancellation)
  { using var r = await PutJsonResponse(path, body, cancellation); await Check(r); return (await r.Content.ReadFromJsonAsync<T>(cancellation))!; }
  public async Task Delete(string path, CancellationToken cancellation)
  { using var r = await DeleteResponse(path, cancellation); await Check(r); }
  public async Task<byte[]> PostBytes(string path, object body, CancellationToken cancellation)
  { using var r = await PostJsonResponse(path, body, cancellation); await Check(r); return await r.Content.ReadAsByteArrayAsync(cancellation); }
  public async Task<UserProfile> UploadProfilePhoto(long revision, byte[] bytes, CancellationToken cancellation)
  {
    // Empty or oversized images are refused locally, before any request. The revision goes to the
    // host as the expectedRevision query value.
    if (bytes.Length is < 1 or > LocalAttachments.MaximumBytes) throw new ArgumentException("Choose an image up to 10 MB.");
    using var content = new ByteArrayContent(bytes);
    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
    using var response = await PostResponse($"api/profiles/me/photo?expectedRevision={revision}", content, cancellation);
    await Check(response);
    return (await response.Content.ReadFromJsonAsync<UserProfile>(cancellation))!;
  }
  public async Task<PersonalPostAttachment> UploadPostImage(Guid id, byte[] bytes, CancellationToken cancellation)
  {
    if (bytes.Length is < 1 or > LocalAttachments.MaximumBytes) throw new ArgumentException("Choose an image up to 10 MB.");
    using var content = new ByteArrayContent(bytes);
    content.Headers.ContentType = new("application/octet-stream");
    using var response = await PostResponse($"api/post-images/{id}", content, cancellation);
    await Check(response);
    return (await response.Content.ReadFromJsonAsync<PersonalPostAttachment>(cancellation))!;
  }
  public async Task<RoomAttachment> UploadRoomAttachment(Guid room, Guid id, byte[] bytes)
  {
    if (bytes.Length is < 1 or > LocalAttachments.MaximumBytes) throw new ArgumentException("Choose an image up to 10 MB.");
    using var content = new ByteArrayContent(bytes);
    content.Headers.ContentType = new("application/octet-stream");
    using var response = await PostResponse($"api/rooms/{room}/attachments/{id}", content);
    await Check(response);
    return (await response.Content.ReadFromJsonAsync<RoomAttachment>())!;
  }
  // A direct-message image is uploaded under its local draft id before the message that carries it.
  public async Task<AttachmentUpload> UploadAttachment(Guid to, Guid id, byte[] bytes)
  {
    // Local size failures and host rejections (422, 415, 413) both raise
    // AttachmentRejectedException, so callers handle a single type.
    if (bytes.Length is < 1 or > LocalAttachments.MaximumBytes) throw new AttachmentRejectedException("Choose an image no larger than 10 MB (10,000,000 bytes).");
    using var content = new ByteArrayContent(bytes);
    content.Headers.ContentType = new("application/octet-stream");
    using var response = await PostResponse($"api/attachments/{id}?to={to}", content);
    if (response.StatusCode is System.Net.HttpStatusCode.UnprocessableEntity or System.Net.HttpStatusCode.UnsupportedMediaType or System.Net.HttpStatusCode.RequestEntityTooLarge)
    {
      var reason = "This image can't be sent.";
      try
      {
        using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Uses the host's error text, or else its detail text, when the body is JSON. Otherwise
        // the generic reason stays.
        if (json.RootElement.TryGetProperty("error", out var error) || json.RootElement.TryGetProperty("detail", out error)) reason = error.GetString() ?? reason;
      }
      catch (System.Text.Json.JsonException) { }
      throw new AttachmentRejectedException(reason);
    }
    await Check(response);
    return (await response.Content.ReadFromJsonAsync<AttachmentUpload>())!;
  }

  /// <summary>
  /// A 409 returns false instead of throwing, and every other failure goes through Check. The flag
  /// only chooses the endpoint.
  /// </summary>
  public async Task<bool> Ack(string receipt, bool multiDevice = false)
  {
    using var r = await PostJsonResponse(multiDevice ? "api/device/envelopes/ack" : "api/envelopes/ack", new ReceiptRequest(receipt));
    if (r.StatusCode == System.Net.HttpStatusCode.Conflict) return false;
    await Check(r);
    return true;
  }
  public async Task Edit(EnvelopeBatch batch)
  { using var r = await PutJsonResponse($"api/device/envelopes/{batch.Copies[0].Id}", batch); await Check(r); }
  public async Task Edit(Envelope e)
  { using var r = await PutJsonResponse($"api/envelopes/{e.Id}", e); await Check(r); }
  public async Task<byte[]> Image(string path)
  {
    // Any other path returns an empty array without a request. The leading slash resolves from the
    // host root, not under BaseAddress's path.
    if (!path.StartsWith("/api/images/", StringComparison.Ordinal) && !path.StartsWith("/api/thumbnails/", StringComparison.Ordinal)) return Array.Empty<byte>();
    using var r = await GetResponse(path); await Check(r); return await r.Content.ReadAsByteArrayAsync();
  }

  public async Task<PokemonCard> Upload(string name, string region, string file, string gender = "", string ball = "Poké Ball")
  {
    // Limit is 5,000,000 bytes. FileInfo.Length throws if the file is missing, before the file is
    // read.
    if (new FileInfo(file).Length > 5_000_000)
    {
      throw new ArgumentException("Choose an image under 5 MB.");
    }
    // Field names are ball, name, region, gender and image, and the image part carries the file's
    // own name.
    using var form = new MultipartFormDataContent { { new StringContent(ball), "ball" }, { new StringContent(name), "name" }, { new StringContent(region), "region" }, { new StringContent(gender), "gender" }, { new ByteArrayContent(await File.ReadAllBytesAsync(file)), "image", Path.GetFileName(file) } };
    using var r = await PostResponse("api/pokemon", form);
    await Check(r);
    return (await r.Content.ReadFromJsonAsync<PokemonCard>())!;
  }
  /// <summary>
  /// Turns a failed response into the most specific exception its status and body allow. Successful
  /// responses pass through untouched.
  /// </summary>
  static async Task Check(HttpResponseMessage r)
  {
    if (r.IsSuccessStatusCode) return;
    if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
    {
      // Account login gets its own message. Other authenticated endpoints mean a dead session.
      throw new UnauthorizedAccessException(r.RequestMessage?.RequestUri?.AbsolutePath.EndsWith("/auth/login", StringComparison.Ordinal) == true
        ? "The username or password was not accepted. Check the password and try again."
        : "Your session is no longer valid. Please sign in again.");
    }
    // The default message names the numeric status, e.g. 503 gives "The server returned 503.
    // Please retry."
    var message = $"The server returned {(int)r.StatusCode}. Please retry.";
    var conversationPermissionRequired = false;
    var revoked = false;
    var contentBlocked = false;
    var agreementRequired = false;
    var teenSafetyRequired = false;
    try
    {
      // An empty or non-JSON body throws JsonException, which leaves the default message and every
      // flag false.
      using var json = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync());
      if (json.RootElement.TryGetProperty("error", out var error) || json.RootElement.TryGetProperty("detail", out error))
      {
        message = error.GetString() ?? message;
      }
      // Only a literal JSON true sets a flag. A string "true" or 1 does not.
      conversationPermissionRequired = json.RootElement.TryGetProperty("conversationPermissionRequired", out var permission)
          && permission.ValueKind == System.Text.Json.JsonValueKind.True;
      revoked = json.RootElement.TryGetProperty("accessRevoked", out var revokedProperty)
          && revokedProperty.ValueKind == System.Text.Json.JsonValueKind.True;
      contentBlocked = json.RootElement.TryGetProperty("contentBlocked", out var blockedProperty)
          && blockedProperty.ValueKind == System.Text.Json.JsonValueKind.True;
      agreementRequired = json.RootElement.TryGetProperty("agreementRequired", out var agreementProperty)
          && agreementProperty.ValueKind == System.Text.Json.JsonValueKind.True;
      teenSafetyRequired = json.RootElement.TryGetProperty("teenSafetyRequired", out var teenProperty)
          && teenProperty.ValueKind == System.Text.Json.JsonValueKind.True;
    }
    catch (System.Text.Json.JsonException)
    {
      // Some framework failures return problem details or plain text.
    }
    // Checks run in a fixed order, so when several apply the first wins: revoked, conversation
    // permission, agreement, teen safety, then status 428, content blocked, and status 426.
    if (revoked)
    {
      throw new AccountAccessRevokedException(message);
    }
    if (conversationPermissionRequired)
    {
      throw new DirectConversationPermissionRequiredException(message);
    }
    if (agreementRequired)
    {
      throw new ContentAgreementRequiredException(message);
    }
    if (teenSafetyRequired)
    {
      throw new TeenSafetyRequiredException(message);
    }
    if (r.StatusCode == System.Net.HttpStatusCode.PreconditionRequired)
    {
      throw new TermsAcceptanceRequiredException(message);
    }
    if (contentBlocked)
    {
      throw new ContentDeliveryBlockedException(message);
    }
    if (r.StatusCode == System.Net.HttpStatusCode.UpgradeRequired)
    {
      throw new UpdateRequiredException(message);
    }
    // Anything left becomes ApiException carrying the status code, so callers can still tell
    // statuses apart.
    throw new ApiException(message, r.StatusCode);
  }
  public void Dispose() => http.Dispose();
}

public sealed class UpdateRequiredException(string message) : Exception(message);
/// <summary>
/// Derives from InvalidOperationException, as does the FailureHandler block error, so catching the
/// base type catches both.
/// </summary>
public sealed class ApiException(string message, System.Net.HttpStatusCode statusCode) : InvalidOperationException(message) { public System.Net.HttpStatusCode StatusCode { get; } = statusCode; }
/// <summary>
/// Derives from UnauthorizedAccessException, so a handler for expired sessions also catches revoked
/// access unless it tests for this type first.
/// </summary>
public sealed class AccountAccessRevokedException(string message) : UnauthorizedAccessException(message);
public sealed class ContentDeliveryBlockedException(string message) : Exception(message);
public sealed class ContentAgreementRequiredException(string message) : Exception(message);
public sealed class AttachmentRejectedException(string message) : Exception(message);
public sealed class TermsAcceptanceRequiredException(string message) : Exception(message);
public sealed class TeenSafetyRequiredException(string message) : Exception(message);
public sealed class DirectConversationPermissionRequiredException(string message) : Exception(message);
