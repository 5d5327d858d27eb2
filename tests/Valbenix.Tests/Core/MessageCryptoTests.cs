/*
 * Tests MessageCrypto, which seals text to a recipient's P-384 public key and opens it with the
 * matching private key. Each envelope carries an ephemeral public key. Ids, the device and the
 * revision are tied into decryption, so changing any of them, the ciphertext or the key makes
 * decryption throw. Length limits differ between envelopes with and without a device.
 */
using System.Security.Cryptography;

namespace Valbenix.Tests.Core;

public class MessageCryptoTests
{
    /// <summary>
    /// One key pair serves every test in the class.
    /// </summary>
    static readonly byte[] RecipientPrivate = MessageCrypto.NewPrivateKey();
    static readonly byte[] RecipientPublic = MessageCrypto.PublicKey(RecipientPrivate);

    /// <summary>
    /// Each call uses four fresh Guids; the device and revision are optional.
    /// </summary>
    static Envelope Seal(string text, Guid? device = null, int revision = 1) =>
        MessageCrypto.Encrypt(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), text, RecipientPublic, device, revision);

    [Fact]
    public void Recipient_device_decrypts_what_was_sealed_for_it()
    {
        var envelope = Seal("Pika pika! ⚡", Guid.NewGuid(), revision: 3);

        Assert.Equal("Pika pika! ⚡", MessageCrypto.Decrypt(envelope, RecipientPrivate));
        Assert.Equal(3, envelope.Revision);
        // The envelope's ephemeral key must itself pass the public key check.
        Assert.True(MessageCrypto.ValidPublicKey(envelope.EphemeralKey));
    }

    [Fact]
    public void Tampered_ciphertext_header_or_wrong_key_fails_to_decrypt()
    {
        var envelope = Seal("Meet at the gym", Guid.NewGuid());
        var flipped = (byte[])envelope.Ciphertext.Clone();
        // Flipping one bit of the first ciphertext byte is enough for authentication to fail.
        flipped[0] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => MessageCrypto.Decrypt(envelope with { Ciphertext = flipped }, RecipientPrivate));
        // The ids, device and revision are bound into the key and the authenticated data.
        Assert.ThrowsAny<CryptographicException>(() => MessageCrypto.Decrypt(envelope with { To = Guid.NewGuid() }, RecipientPrivate));
        Assert.ThrowsAny<CryptographicException>(() => MessageCrypto.Decrypt(envelope with { Revision = 2 }, RecipientPrivate));
        Assert.ThrowsAny<CryptographicException>(() => MessageCrypto.Decrypt(envelope, MessageCrypto.NewPrivateKey()));
    }

    [Fact]
    public void Length_limits_apply_per_envelope_kind()
    {
        Assert.Equal(new string('a', 180), MessageCrypto.Decrypt(Seal(new string('a', 180)), RecipientPrivate));
        // Without a device the message is a short poke: at most 180 characters.
        Assert.Throws<ArgumentException>(() => Seal(new string('a', 181)));
        // A device copy carries the edit history, limited to 60,000 UTF-8 bytes.
        Assert.Equal(181, MessageCrypto.Decrypt(Seal(new string('a', 181), Guid.NewGuid()), RecipientPrivate).Length);
        // 'é' is two UTF-8 bytes, so 30,001 of them make 60,002 bytes, just over the limit.
        Assert.Throws<ArgumentException>(() => Seal(new string('é', 30_001), Guid.NewGuid()));
    }

    [Fact]
    public void Only_a_complete_P384_public_key_is_valid()
    {
        // A valid key on the wrong curve, one extra byte, one missing byte, 513 zero bytes and
        // null all return false rather than throwing.
        using var p256 = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        Assert.True(MessageCrypto.ValidPublicKey(RecipientPublic));
        Assert.False(MessageCrypto.ValidPublicKey(p256.ExportSubjectPublicKeyInfo()));
        Assert.False(MessageCrypto.ValidPublicKey([.. RecipientPublic, 0]));
        Assert.False(MessageCrypto.ValidPublicKey(RecipientPublic[..^1]));
        Assert.False(MessageCrypto.ValidPublicKey(new byte[513]));
        Assert.False(MessageCrypto.ValidPublicKey(null!));
    }
}
