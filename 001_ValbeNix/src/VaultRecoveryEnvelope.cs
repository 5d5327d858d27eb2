/*
 * Wraps a vault's recovery material for a server-held RSA key. The material is serialized to JSON
 * and encrypted under a fresh AES-GCM key whose associated data binds the vault's identifiers, and
 * that key is then encrypted with RSA-OAEP. The returned registration carries everything, as
 * Base64, that is needed to open it with the matching private key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Valbenix;
public sealed record VaultRecoveryPublicKey(Guid ServerId, Guid KeyId, string SubjectPublicKeyInfo);
public sealed record VaultRecoveryMaterial(Guid ServerId, Guid UserId, Guid VaultId, Guid InstallationId, string Passphrase, string DataKey);
public sealed record VaultRecoveryRegistration(Guid InstallationId, Guid KeyId, string WrappedKey, string Nonce, string Ciphertext, string Tag);
public sealed record VaultSupportAuthorization(Guid TicketId);
public sealed record VaultRecoveryRequest(string Reason);
public sealed record VaultRecoveryReceipt(Guid VaultId, DateTime RegisteredAtUtc);
public static class VaultRecoveryEnvelope
{
    /// <summary>
    /// Joins the five IDs as 32-digit hex; decryption must rebuild identical bytes, or the GCM tag
    /// check fails, so any swapped ID is detected.
    /// </summary>
    public static byte[] AssociatedData(Guid server, Guid user, Guid vault, Guid installation, Guid key)=>Encoding.UTF8.GetBytes($"Kine.VaultRecovery.v1:{server:N}:{user:N}:{vault:N}:{installation:N}:{key:N}");
    public static VaultRecoveryRegistration Seal(VaultRecoveryPublicKey publicKey,VaultRecoveryMaterial material)
    {
        if(material.ServerId!=publicKey.ServerId||material.ServerId==Guid.Empty||material.UserId==Guid.Empty||material.VaultId==Guid.Empty||material.InstallationId==Guid.Empty)throw new ArgumentException("Vault identity is required.");
        using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.SubjectPublicKeyInfo),out _);if(rsa.KeySize!=3072)throw new CryptographicException("Unsupported recovery key.");
        // A 32-byte key gives AES-256, the 12-byte nonce and 16-byte tag are GCM's standard sizes,
        // and the ciphertext is the same length as the plaintext.
        var dek=RandomNumberGenerator.GetBytes(32);var nonce=RandomNumberGenerator.GetBytes(12);var tag=new byte[16];var plain=JsonSerializer.SerializeToUtf8Bytes(material);var cipher=new byte[plain.Length];
        try{using var aes=new AesGcm(dek,16);aes.Encrypt(nonce,plain,cipher,tag,AssociatedData(material.ServerId,material.UserId,material.VaultId,material.InstallationId,publicKey.KeyId));return new VaultRecoveryRegistration(material.InstallationId,publicKey.KeyId,Convert.ToBase64String(rsa.Encrypt(dek,RSAEncryptionPadding.OaepSHA256)),Convert.ToBase64String(nonce),Convert.ToBase64String(cipher),Convert.ToBase64String(tag));}
        finally{CryptographicOperations.ZeroMemory(dek);CryptographicOperations.ZeroMemory(plain);}
    }
}
