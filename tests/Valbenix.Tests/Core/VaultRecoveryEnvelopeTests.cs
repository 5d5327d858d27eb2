/*
 * Verifies VaultRecoveryEnvelope.Seal by opening its output with the host's RSA private key. The
 * RSA-OAEP-SHA256 wrapped key unlocks an AES-GCM ciphertext whose associated data binds the
 * server, user, vault, installation and key ids. Seal refuses material for another server, an
 * empty user id and a 2048-bit recovery key.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Valbenix.Tests.Core;

public class VaultRecoveryEnvelopeTests
{
    /// <summary>
    /// One 3072-bit key pair serves as the host's recovery key for every test in the class.
    /// </summary>
    static readonly RSA Host = RSA.Create(3072);
    static readonly Guid ServerId = Guid.NewGuid();
    static readonly VaultRecoveryPublicKey PublicKey = new(ServerId, Guid.NewGuid(), Convert.ToBase64String(Host.ExportSubjectPublicKeyInfo()));

    static VaultRecoveryMaterial Material(Guid? server = null, Guid? user = null) =>
        new(server ?? ServerId, user ?? Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "cGFzcw==", "a2V5");

    [Fact]
    public void Host_private_key_opens_the_sealed_material()
    {
        var material = Material();

        var sealedMaterial = VaultRecoveryEnvelope.Seal(PublicKey, material);

        var dek = Host.Decrypt(Convert.FromBase64String(sealedMaterial.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        var cipher = Convert.FromBase64String(sealedMaterial.Ciphertext);
        var plain = new byte[cipher.Length];
        // Uses a 16-byte tag size. Decrypt throws if the nonce, tag or associated data differ from
        // what Seal used.
        using (var aes = new AesGcm(dek, 16))
            aes.Decrypt(Convert.FromBase64String(sealedMaterial.Nonce), cipher, Convert.FromBase64String(sealedMaterial.Tag), plain,
                VaultRecoveryEnvelope.AssociatedData(material.ServerId, material.UserId, material.VaultId, material.InstallationId, PublicKey.KeyId));
        Assert.Equal(material, JsonSerializer.Deserialize<VaultRecoveryMaterial>(plain));
        Assert.Equal((material.InstallationId, PublicKey.KeyId), (sealedMaterial.InstallationId, sealedMaterial.KeyId));
    }

    [Fact]
    public void Material_for_another_server_or_without_identity_is_refused()
    {
        Assert.Throws<ArgumentException>(() => VaultRecoveryEnvelope.Seal(PublicKey, Material(server: Guid.NewGuid())));
        Assert.Throws<ArgumentException>(() => VaultRecoveryEnvelope.Seal(PublicKey, Material(user: Guid.Empty)));
    }

    [Fact]
    public void Only_a_3072_bit_recovery_key_is_used()
    {
        using var small = RSA.Create(2048);
        var weak = PublicKey with { SubjectPublicKeyInfo = Convert.ToBase64String(small.ExportSubjectPublicKeyInfo()) };
        Assert.Throws<CryptographicException>(() => VaultRecoveryEnvelope.Seal(weak, Material()));
    }
}
