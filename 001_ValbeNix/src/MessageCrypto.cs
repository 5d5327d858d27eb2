/*
 * Encrypts text messages to a recipient's P-384 public key and decrypts them with the matching
 * private key. Each call derives an AES-256-GCM key from ECDH with a fresh ephemeral key and
 * SHA-256. The same context string, built from the message, sender, recipient and pokemon ids plus
 * optional device and revision, salts the key and is the GCM associated data. Decryption fails if
 * any of those values differ from encryption.
 */
using System.Security.Cryptography;

namespace Valbenix;

public static class MessageCrypto
{
    /// <summary>
    /// The PKCS#8 bytes are the secret that PublicKey and Decrypt take.
    /// </summary>
    public static byte[] NewPrivateKey()
    {
        using ECDiffieHellman key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        return key.ExportPkcs8PrivateKey();
    }

    public static byte[] PublicKey(byte[] privateKey)
    {
        using ECDiffieHellman key = ECDiffieHellman.Create();
        key.ImportPkcs8PrivateKey(privateKey, out _);
        return key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// A key passes only if it parses as SubjectPublicKeyInfo on P-384. Null, over 512 bytes or
    /// unparsable input gives false, not an exception.
    /// </summary>
    public static bool ValidPublicKey(byte[] bytes)
    {
        try
        {
            if (bytes is null || bytes.Length > 512)
                return false;

            using ECDiffieHellman import = ECDiffieHellman.Create();
            import.ImportSubjectPublicKeyInfo(bytes, out int read);
            // Comparing bytes read to the buffer length rejects a valid key followed by extra
            // bytes.
            return read == bytes.Length &&
                import.ExportParameters(false).Curve.Oid.Value == ECCurve.NamedCurves.nistP384.Oid.Value;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each Guid is written as 32 hex digits. The device segment appears only with a device id, and
    /// the revision segment only above 1. So revision 1 and the default give the same bytes, and
    /// revision 3 appends "/revision/3".
    /// </summary>
    private static byte[] Context(Guid id, Guid from, Guid to, Guid pokemon, Guid? device = null, int revision = 1)
        => System.Text.Encoding.UTF8.GetBytes(
            $"Valbenix/v1/{id:N}/{from:N}/{to:N}/{pokemon:N}{(device is { } value ? $"/device/{value:N}" : "")}{(revision > 1 ? $"/revision/{revision}" : "")}");

    public static Envelope Encrypt(
        Guid id,
        Guid from,
        Guid to,
        Guid pokemon,
        string message,
        byte[] recipientKey,
        Guid? device = null,
        int revision = 1)
    {
        // This limit counts UTF-16 chars and applies only without a device id. The 60,000-byte
        // UTF-8 cap applies to every message.
        if (device is null && message.Length > 180)
            throw new ArgumentException("Use 180 characters or fewer.");

        if (System.Text.Encoding.UTF8.GetByteCount(message) > 60_000)
            throw new ArgumentException(
                "This message's edit history has reached its size limit. Send a new message instead.");

        using ECDiffieHellman sender = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        using ECDiffieHellman recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(recipientKey, out _);
        byte[] context = Context(id, from, to, pokemon, device, revision);
        // The result is SHA-256 of the context followed by the shared secret: a 32-byte key tied
        // to these ids.
        byte[] key = sender.DeriveKeyFromHash(recipient.PublicKey, HashAlgorithmName.SHA256, context, null);

        try
        {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(message);
            // The buffer holds the ciphertext, as long as the plaintext, then a 16-byte tag. For
            // example, "hi" gives 18 bytes.
            byte[] ciphertext = new byte[plain.Length + AesGcm.TagByteSizes.MaxSize];
            byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            using AesGcm aes = new(key, AesGcm.TagByteSizes.MaxSize);
            aes.Encrypt(nonce, plain, ciphertext.AsSpan(0, plain.Length), ciphertext.AsSpan(plain.Length), context);
            CryptographicOperations.ZeroMemory(plain);
            return new Envelope(id, from, to, pokemon, ciphertext, nonce, sender.ExportSubjectPublicKeyInfo(), device,
                revision);
        }
        finally
        {
            // The derived key is wiped whether encryption succeeds or throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static string Decrypt(Envelope envelope, byte[] privateKey)
    {
        using ECDiffieHellman recipient = ECDiffieHellman.Create();
        recipient.ImportPkcs8PrivateKey(privateKey, out _);
        using ECDiffieHellman sender = ECDiffieHellman.Create();
        sender.ImportSubjectPublicKeyInfo(envelope.EphemeralKey, out _);
        byte[] context = Context(envelope.Id, envelope.From, envelope.To, envelope.PokemonId, envelope.DeviceId,
            envelope.Revision);
        byte[] key = recipient.DeriveKeyFromHash(sender.PublicKey, HashAlgorithmName.SHA256, context, null);
        try
        {
            // The plaintext length is the ciphertext length minus the 16-byte tag, so 18 bytes
            // gives 2.
            byte[] plain = new byte[envelope.Ciphertext.Length - AesGcm.TagByteSizes.MaxSize];
            using AesGcm aes = new(key, AesGcm.TagByteSizes.MaxSize);
            // A wrong key, nonce, tag or context throws a CryptographicException before any
            // plaintext is returned.
            aes.Decrypt(envelope.Nonce, envelope.Ciphertext.AsSpan(0, plain.Length),
                envelope.Ciphertext.AsSpan(plain.Length), plain, context);
            string result = System.Text.Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
