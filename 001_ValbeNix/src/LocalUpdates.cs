/*
 * Describes a release by version, SHA-256 hash and byte size, with optional delta files, public
 * version, build id and channel.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Valbenix;


public sealed record ReleaseManifest(
    string Version,
    string Sha256,
    long Size,
    Guid ServerId,
    List<UpdateDeltaInfo>? Deltas = null,
    string? PublicVersion = null,
    string? BuildId = null,
    string? Channel = null);

/// <summary>
/// Each delta pairs a base SHA-256 with a second hash, a byte size and a file name.
/// </summary>
public sealed record UpdateDeltaInfo(
    string BaseSha256,
    string Sha256,
    long Size,
    string FileName);
