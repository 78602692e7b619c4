/*
 * Encrypts a payload for the holder of a P-256 private key with no sender key. A fresh ephemeral
 * pair is made per message, and ECDH with the recipient's SPKI key gives a secret. HKDF turns that
 * secret into a 32-byte AES-GCM key. The ephemeral public key travels in Sealed, so OpenSealed can
 * redo the same ECDH from the recipient's side.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalriNor.Core.Crypto;

/// <summary>匿名短封包（ECIES）：发送方临时密钥 + ECDH + HKDF + AES-GCM（外部信封：向裸机公钥封个人秘密）。</summary>
public sealed record Sealed(byte[] EphPublicKey, byte[] Iv, byte[] Ciphertext);

public static class Ecies
{
    private static readonly byte[] EciesInfo = Encoding.UTF8.GetBytes("pm-ecies");

    public static Sealed SealToPublicKey(byte[] data, byte[] recipientPublicKey)
    {
        var eph = Ec.Generate();
        // An invalid recipient key throws here, whereas OpenSealed reports every failure as null.
        var shared = Ec.SharedSecret(eph.PrivateKey, recipientPublicKey)
                     ?? throw new InvalidOperationException("ECDH 失败：对方公钥不合法");
        var key = Primitives.HkdfSha256(shared, Array.Empty<byte>(), EciesInfo, 32);
        var iv = Primitives.RandomBytes(12);
        var ct = Primitives.AesGcmEncrypt(key, iv, data);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(shared);
        return new Sealed(eph.PublicKey, iv, ct);
    }

    /// <summary>拆封；密钥不符 / 数据被改 → null。</summary>
    public static byte[]? OpenSealed(Sealed sealed_, byte[] myPrivateKey)
    {
        var shared = Ec.SharedSecret(myPrivateKey, sealed_.EphPublicKey);
        if (shared is null) return null;
        var key = Primitives.HkdfSha256(shared, Array.Empty<byte>(), EciesInfo, 32);
        // A wrong private key or an altered IV or ciphertext gives null here. The derived key and
        // secret are wiped in either case.
        var plain = Primitives.AesGcmDecrypt(key, sealed_.Iv, sealed_.Ciphertext);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(shared);
        return plain;
    }
}
