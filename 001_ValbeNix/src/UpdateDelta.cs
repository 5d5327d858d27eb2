/*
 * Builds and applies binary deltas between two package files. Create splits both files into
 * content-defined chunks, indexes base chunks by SHA-256, and writes a gzip stream holding a
 * header plus copy-from-base or literal operations. Apply checks sizes and the base hash,
 * validates the header, replays the operations into a new file while hashing it, and deletes that
 * file on any failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace Valbenix;

/// <summary>Content-defined chunk delta between update packages; patches are gzip-compressed.</summary>
public static class UpdateDelta
{
    public const long MaxPackage=500_000_000;
    /// <summary>
    /// Chunks are at least 2048 bytes unless the input ends first, and never exceed 32 KiB, which
    /// is also the largest operation length Apply accepts.
    /// </summary>
    const int MinChunk=2048,MaxChunk=32*1024;
    static readonly byte[]Magic=Encoding.ASCII.GetBytes("PKDELTA1");
    /// <summary>
    /// Streams the file through SHA-256 in 128 KiB reads and returns uppercase hex, checking
    /// cancellation after each read.
    /// </summary>
    public static string Hash(string path,CancellationToken cancellationToken=default)
    {
        using var stream=File.OpenRead(path);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[128*1024];int n;
        while((n=stream.Read(buffer))>0){cancellationToken.ThrowIfCancellationRequested();hash.AppendData(buffer,0,n);}
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    static IEnumerable<(long Offset,byte[] Data)>Chunks(Stream input)
    {
        var buffer=new byte[MaxChunk];int used=0;long offset=0;uint fp=0;int b;
        // After MinChunk bytes, a cut happens when the low 13 bits of the fingerprint are zero.
        // Because the fingerprint shifts left each byte and carries only move upward, those bits
        // depend on just the last 13 bytes, so boundaries follow content rather than position.
        while((b=input.ReadByte())>=0){buffer[used++]=(byte)b;fp=unchecked((fp<<1)+(uint)(b*2654435769L+2135587861L));if(used>=MaxChunk||(used>=MinChunk&&(fp&8191)==0)){yield return(offset,buffer[..used]);offset+=used;used=0;fp=0;}}
        if(used>0)yield return(offset,buffer[..used]);
    }
    public static void Create(string basePath,string targetPath,string patchPath)
    {
        var baseLength=new FileInfo(basePath).Length;
        var targetLength=new FileInfo(targetPath).Length;
        if(baseLength<1||baseLength>MaxPackage||targetLength<1||targetLength>MaxPackage)throw new InvalidDataException("Update package size is unsupported.");
        // When chunks repeat, only the first offset is kept.
        var index=new Dictionary<string,(long Offset,int Length)>();using(var input=File.OpenRead(basePath))foreach(var c in Chunks(input))index.TryAdd(Convert.ToHexString(SHA256.HashData(c.Data)),(c.Offset,c.Data.Length));
        using var raw=new FileStream(patchPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);using var gz=new GZipStream(raw,CompressionLevel.SmallestSize);using var w=new BinaryWriter(gz,Encoding.UTF8,true);
        // Header order is magic, the 32-byte base and target hashes, then the target length as
        // Int64; Apply reads them in this same order.
        w.Write(Magic);w.Write(Convert.FromHexString(Hash(basePath)));w.Write(Convert.FromHexString(Hash(targetPath)));w.Write(targetLength);
        using var next=File.OpenRead(targetPath);
        foreach(var c in Chunks(next))
        {
            var key=Convert.ToHexString(SHA256.HashData(c.Data));
            // Op 1 copies a base range given by offset and length.
            if(index.TryGetValue(key,out var old)&&old.Length==c.Data.Length){w.Write((byte)1);w.Write(old.Offset);w.Write(old.Length);continue;}
            // Op 2 carries its bytes inline.
            w.Write((byte)2);w.Write(c.Data.Length);w.Write(c.Data);
        }
        // A zero byte ends the operation list.
        w.Write((byte)0);
    }
    public static void Apply(string basePath,string patchPath,string outputPath,string expectedBase,string expectedTarget,long expectedSize,CancellationToken cancellationToken=default)
    {
        if(expectedSize<1||expectedSize>MaxPackage||new FileInfo(patchPath).Length<1||new FileInfo(patchPath).Length>MaxPackage||new FileInfo(basePath).Length<1||new FileInfo(basePath).Length>MaxPackage)throw new InvalidDataException("Update patch size is unsupported.");
        // The base is hashed before anything is written, so a changed base fails without creating
        // any output.
        if(!string.Equals(Hash(basePath,cancellationToken),expectedBase,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update base changed.");
        string? output=null;
        try
        {using var src=File.OpenRead(basePath);using var raw=File.OpenRead(patchPath);using var gz=new GZipStream(raw,CompressionMode.Decompress);using var r=new BinaryReader(gz,Encoding.UTF8,true);
        if(!Magic.SequenceEqual(r.ReadBytes(Magic.Length))||!Convert.FromHexString(expectedBase).SequenceEqual(r.ReadBytes(32))||!Convert.FromHexString(expectedTarget).SequenceEqual(r.ReadBytes(32))||r.ReadInt64()!=expectedSize)throw new InvalidDataException("Update patch identity mismatch.");
        // output is set only after CreateNew succeeds, so the catch never deletes a file that
        // already existed.
        using var dest=new FileStream(outputPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);output=outputPath;using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[MaxChunk];long written=0;int operations=0;
        while(true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mode=r.ReadByte();if(mode==0)break;
            // Caps the operation count at expectedSize/2048+2; for 10,000 bytes that allows 6.
            if(++operations>expectedSize/2048+2)throw new InvalidDataException("Too many update patch operations.");
            long sourceOffset=0;if(mode==1)sourceOffset=r.ReadInt64();else if(mode!=2)throw new InvalidDataException("Unknown update patch operation.");
            // Each length must fit the buffer and the bytes still owed, so written never passes
            // expectedSize.
            var length=r.ReadInt32();if(length<1||length>MaxChunk||length>expectedSize-written)throw new InvalidDataException("Invalid update patch length.");
            if(mode==1){if(sourceOffset<0||sourceOffset>src.Length-length)throw new InvalidDataException("Invalid update patch source range.");src.Position=sourceOffset;src.ReadExactly(buffer.AsSpan(0,length));}else gz.ReadExactly(buffer.AsSpan(0,length));
            dest.Write(buffer,0,length);hash.AppendData(buffer,0,length);written+=length;
        }
        // Requires the exact size, no data after the terminator, and a SHA-256 match with the
        // expected target.
        if(written!=expectedSize||gz.ReadByte()!=-1||!Convert.FromHexString(expectedTarget).SequenceEqual(hash.GetHashAndReset()))throw new InvalidDataException("Reconstructed update failed verification.");
        dest.Flush(true);
    }
        catch{if(output!=null)File.Delete(output);throw;}
    }
}
