/*
 * Exercises UpdateDelta on files in a temporary folder. Create writes a patch from a base and a
 * target, and Hash gives the SHA-256 hex that identifies each file. Apply rebuilds the target only
 * when the base hash, target hash and length all match, and leaves no output when any check fails.
 * MakeUpdate builds the fixture most tests start from, and Dispose deletes the folder with
 * everything written into it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Valbenix.Tests.Core;

public class UpdateDeltaTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder that its
    /// Dispose removes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("valbenix-delta-").FullName;
    string At(string name) => Path.Combine(dir, name);

    public void Dispose() => Directory.Delete(dir, true);

    (byte[] Target, string BaseHash, string TargetHash) MakeUpdate()
    {
        var old = new byte[200_000];
        new Random(7).NextBytes(old);
        // The target keeps the first 90,000 and the last 110,000 random bytes of the base, inserts
        // 8 ASCII bytes between them and appends 5,000 zeros, for 205,008 bytes in all. The
        // unchanged runs are what the patch can copy from the base.
        var target = old[..90_000].Concat(Encoding.ASCII.GetBytes("new code")).Concat(old[90_000..]).Concat(new byte[5000]).ToArray();
        File.WriteAllBytes(At("base"), old);
        File.WriteAllBytes(At("target"), target);
        UpdateDelta.Create(At("base"), At("target"), At("patch"));
        return (target, UpdateDelta.Hash(At("base")), UpdateDelta.Hash(At("target")));
    }

    [Fact]
    public void Patch_rebuilds_the_target_from_the_base_reusing_unchanged_chunks()
    {
        var (target, baseHash, targetHash) = MakeUpdate();

        UpdateDelta.Apply(At("base"), At("patch"), At("out"), baseHash, targetHash, target.Length);

        Assert.Equal(target, File.ReadAllBytes(At("out")));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(target)), targetHash);
        // The patch must stay under 102,504 bytes, half the target. The 200,000 random base bytes
        // do not compress, so storing them as literals could not meet that bound.
        Assert.True(new FileInfo(At("patch")).Length < target.Length / 2);
    }

    [Fact]
    public void Changed_base_or_mismatched_identity_is_refused_without_output()
    {
        var (target, baseHash, targetHash) = MakeUpdate();
        var otherHash = Convert.ToHexString(SHA256.HashData(new byte[1]));

        Assert.Throws<InvalidDataException>(() => UpdateDelta.Apply(At("base"), At("patch"), At("out"), otherHash, targetHash, target.Length));
        Assert.Throws<InvalidDataException>(() => UpdateDelta.Apply(At("base"), At("patch"), At("out"), baseHash, otherHash, target.Length));
        Assert.Throws<InvalidDataException>(() => UpdateDelta.Apply(At("base"), At("patch"), At("out"), baseHash, targetHash, target.Length + 1));
        Assert.Throws<InvalidDataException>(() => UpdateDelta.Apply(At("base"), At("patch"), At("out"), baseHash, targetHash, 0));
        // None of the four refusals leaves an output file behind.
        Assert.False(File.Exists(At("out")));
    }

    [Fact]
    public void Reconstruction_that_fails_verification_deletes_the_output()
    {
        File.WriteAllBytes(At("base"), [1, 2, 3]);
        var baseHash = UpdateDelta.Hash(At("base"));
        var promised = SHA256.HashData([9, 9, 9]);
        using (var gz = new GZipStream(File.Create(At("patch")), CompressionLevel.Fastest))
        using (var w = new BinaryWriter(gz))
        {
            // The patch is written by hand in the same layout: 8 ASCII magic bytes, the 32-byte
            // base hash, the 32-byte promised target hash, then the 8-byte target length, all
            // inside gzip.
            w.Write(Encoding.ASCII.GetBytes("PKDELTA1")); w.Write(Convert.FromHexString(baseHash)); w.Write(promised); w.Write(3L);
            w.Write((byte)2); w.Write(3); w.Write(new byte[] { 7, 7, 7 }); // literal bytes that do not hash to the promised target
            w.Write((byte)0);
        }

        Assert.Throws<InvalidDataException>(() => UpdateDelta.Apply(At("base"), At("patch"), At("out"), baseHash, Convert.ToHexString(promised), 3));
        Assert.False(File.Exists(At("out")));
    }

    [Fact]
    public void Empty_package_cannot_be_diffed()
    {
        File.WriteAllBytes(At("base"), []);
        File.WriteAllBytes(At("target"), [1]);
        Assert.Throws<InvalidDataException>(() => UpdateDelta.Create(At("base"), At("target"), At("patch")));
    }
}
