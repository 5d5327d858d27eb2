/*
 * Writes a host address and server id as a footer for an executable and reads it back from the end
 * of the file. A file without the marker yields null, while a damaged footer or a connection that
 * fails Validate throws.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Valbenix;

public sealed record HostConnection(string Address, Guid ServerId)
{
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("VALBENIX-HOST-V1!");
    /// <summary>
    /// Only IP literals count, so a host name such as localhost is never a same-PC endpoint;
    /// brackets are stripped so IPv6 hosts parse.
    /// </summary>
    public static bool IsSamePcEndpoint(Uri uri) =>
        uri.IsAbsoluteUri
        && IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address)
        && IPAddress.IsLoopback(address);
    public static bool IsSecureOrSamePc(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        || (uri.Scheme == Uri.UriSchemeHttp && IsSamePcEndpoint(uri));
    public void Validate(bool allowLocal = false)
    {
        if (ServerId == Guid.Empty || !Uri.TryCreate(Address, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || (uri.Scheme != "https" || (!allowLocal && uri.IsLoopback))
            && (!allowLocal || uri.Scheme != Uri.UriSchemeHttp || !IsSamePcEndpoint(uri)))
            throw new InvalidDataException("This copy of Kine needs a valid connection from its host. Download it again from your invitation.");
    }
    public byte[] Footer()
    {
        Validate();
        var json = JsonSerializer.SerializeToUtf8Bytes(this);
        var footer = new byte[json.Length + 4 + Marker.Length];
        json.CopyTo(footer, 0);
        // The layout is the JSON, then its length as four little-endian bytes, then the marker.
        BinaryPrimitives.WriteInt32LittleEndian(footer.AsSpan(json.Length, 4), json.Length);
        Marker.CopyTo(footer, json.Length + 4);
        return footer;
    }
    public static HostConnection? ReadExecutable(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length < Marker.Length + 4) return null;
        stream.Seek(-Marker.Length, SeekOrigin.End);
        var found = new byte[Marker.Length];
        stream.ReadExactly(found);
        if (!found.AsSpan().SequenceEqual(Marker)) return null;
        stream.Seek(-Marker.Length - 4, SeekOrigin.End);
        Span<byte> lengthBytes = stackalloc byte[4];
        stream.ReadExactly(lengthBytes);
        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // Caps the JSON at 4096 bytes and requires it to fit in the file before the length and
        // marker.
        if (length is < 1 or > 4096 || length > stream.Length - Marker.Length - 4)
            throw new InvalidDataException("The Kine host connection is damaged. Download the app again.");
        stream.Seek(-Marker.Length - 4 - length, SeekOrigin.End);
        var json = new byte[length];
        stream.ReadExactly(json);
        var connection = JsonSerializer.Deserialize<HostConnection>(json) ?? throw new InvalidDataException("Missing host connection.");
        // Validate runs without allowLocal, so local endpoints are rejected here.
        connection.Validate();
        return connection;
    }
}
