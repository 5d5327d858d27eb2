/*
 * Tests HostConnection, which names a server address and id. It checks the allowed address forms
 * and how the connection is stored after a program's bytes. The footer layout, built by hand in
 * one test, is the JSON, then a 4-byte little-endian length, then the marker. ReadExecutable
 * returns null when the marker is absent, and throws InvalidDataException when the length or the
 * address is unacceptable.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Valbenix.Tests.Core;

public class HostConnectionTests : IDisposable
{
    /// <summary>
    /// These must be the marker bytes ReadExecutable looks for, because some tests build footers by
    /// hand.
    /// </summary>
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("VALBENIX-HOST-V1!");
    static readonly byte[] Program = Encoding.ASCII.GetBytes("MZ fake program body");
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp file, which Dispose
    /// deletes.
    /// </summary>
    readonly string path = Path.GetTempFileName();

    public void Dispose() => File.Delete(path);

    /// <summary>
    /// Plain http passes only for a numeric loopback address, IPv4 or IPv6. A name such as
    /// localhost fails, and so does a host that merely starts with 127.0.0.1.
    /// </summary>
    [Theory]
    [InlineData("https://kine.example/", true)]
    [InlineData("http://127.0.0.1:5080/", true)]
    [InlineData("http://[::1]:5080/", true)]
    [InlineData("http://localhost:5080/", false)] // only a numeric loopback address counts as this PC
    [InlineData("http://127.0.0.1.kine.example/", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    public void Only_https_or_numeric_loopback_http_is_accepted(string address, bool accepted) =>
        Assert.Equal(accepted, HostConnection.IsSecureOrSamePc(new Uri(address)));

    /// <summary>
    /// Local hosts, even over https, need allowLocal; http also needs a numeric loopback. User
    /// info, a query, a fragment or a missing scheme are refused.
    /// </summary>
    [Theory]
    [InlineData("https://kine.example", false, true)]
    [InlineData("https://127.0.0.1", false, false)]
    [InlineData("https://localhost", true, true)]
    [InlineData("http://127.0.0.1:5080", true, true)]
    [InlineData("http://127.0.0.1:5080", false, false)]
    [InlineData("http://localhost:5080", true, false)]
    [InlineData("https://user@kine.example", false, false)]
    [InlineData("https://kine.example/?invite=1", false, false)]
    [InlineData("https://kine.example/#x", false, false)]
    [InlineData("kine.example", true, false)]
    public void Validate_accepts_only_a_secure_or_allowed_local_address(string address, bool allowLocal, bool valid)
    {
        var connection = new HostConnection(address, Guid.NewGuid());
        var error = Record.Exception(() => connection.Validate(allowLocal));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidDataException>(error);
    }

    [Fact]
    public void Validate_rejects_an_empty_server_id() =>
        Assert.Throws<InvalidDataException>(() => new HostConnection("https://kine.example", Guid.Empty).Validate(true));

    [Fact]
    public void Footer_appended_to_the_program_is_read_back()
    {
        var connection = new HostConnection("https://kine.example", Guid.NewGuid());
        File.WriteAllBytes(path, [.. Program, .. connection.Footer()]);

        Assert.Equal(connection, HostConnection.ReadExecutable(path));
    }

    [Fact]
    public void Program_without_footer_has_no_connection()
    {
        File.WriteAllBytes(path, Program);
        Assert.Null(HostConnection.ReadExecutable(path));
        // A file shorter than the marker yields null rather than an exception.
        File.WriteAllBytes(path, Marker[..10]);
        Assert.Null(HostConnection.ReadExecutable(path));
    }

    [Theory]
    [InlineData(4097)]
    [InlineData(1000)] // longer than the file before it
    public void Damaged_footer_length_is_rejected(int length)
    {
        var footer = new HostConnection("https://kine.example", Guid.NewGuid()).Footer();
        // Overwrites the length field just before the marker. 4097 is over the accepted size, and
        // 1000 exceeds the JSON in front, since the file holds only the footer.
        BinaryPrimitives.WriteInt32LittleEndian(footer.AsSpan(footer.Length - Marker.Length - 4), length);
        File.WriteAllBytes(path, footer);

        Assert.Throws<InvalidDataException>(() => HostConnection.ReadExecutable(path));
    }

    [Fact]
    public void Footer_naming_a_local_http_host_is_rejected()
    {
        // The footer is assembled by hand because Footer() itself refuses a local http address, as
        // checked below.
        var json = JsonSerializer.SerializeToUtf8Bytes(new HostConnection("http://127.0.0.1:5080", Guid.NewGuid()));
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, json.Length);
        File.WriteAllBytes(path, [.. Program, .. json, .. length, .. Marker]);

        Assert.Throws<InvalidDataException>(() => HostConnection.ReadExecutable(path));
        Assert.Throws<InvalidDataException>(() => new HostConnection("http://127.0.0.1:5080", Guid.NewGuid()).Footer());
    }
}
