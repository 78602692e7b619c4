/*
 * Thin helpers over .NET crypto and BouncyCastle used by the other crypto classes: hashing, HMAC,
 * random bytes, base64, password KDFs, AES-GCM with the 16-byte tag appended to the ciphertext,
 * and HKDF. Base64 decoding and AES-GCM decryption report bad input as null. The derivation and
 * encryption helpers catch nothing, so their exceptions reach the caller.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using RalriNor.Core.Util;

namespace RalriNor.Core.Crypto;

/// <summary>AEAD 与 KDF 底层小工具（平台密码学 + BouncyCastle 的 Argon2id）。</summary>
public static class Primitives
{
    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    public static byte[] HmacSha256(byte[] key, byte[] data) => HMACSHA256.HashData(key, data);

    public static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    public static string B64(byte[] data) => Convert.ToBase64String(data);

    public static byte[]? Unb64(string s)
    {
        // Surrounding whitespace is trimmed before decoding, and malformed base64 gives null.
        try { return Convert.FromBase64String(s.Trim()); }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>PBKDF2-SHA256：口令 + 盐 → 确定性密钥字节。</summary>
    public static byte[] Pbkdf2Sha256(string password, byte[] salt, int iterations, int keyLen)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, keyLen);

    /// <summary>Argon2id：口令 + 盐 → 确定性密钥字节。</summary>
    public static byte[] Argon2id(string password, byte[] salt, int memoryKb, int iterations, int parallelism, int keyLen)
    {
        // Argon2id version 0x13. The same password, salt, memory, passes, lanes and length always
        // give the same bytes, so stored parameters must match exactly for a key to be reproduced.
        var prm = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(memoryKb)
            .WithIterations(iterations)
            .WithParallelism(parallelism)
            .Build();
        var gen = new Argon2BytesGenerator();
        gen.Init(prm);
        var pwdBytes = Encoding.UTF8.GetBytes(password);
        var outBytes = new byte[keyLen];
        gen.GenerateBytes(pwdBytes, outBytes, 0, outBytes.Length);
        // Only the UTF-8 copy is wiped; the password string itself is untouched.
        CryptographicOperations.ZeroMemory(pwdBytes);
        return outBytes;
    }

    /// <summary>AES-256-GCM 加密，返回 ciphertext||tag。</summary>
    public static byte[] AesGcmEncrypt(byte[] key, byte[] iv, byte[] plaintext)
    {
        // AesGcm picks AES-128, -192 or -256 from the key length. The 16-byte tag size is fixed
        // here and in AesGcmDecrypt.
        using var alg = new AesGcm(key, 16);
        var ct = new byte[plaintext.Length];
        var tag = new byte[16];
        alg.Encrypt(iv, plaintext, ct, tag);
        return Bits.Concat(ct, tag);
    }

    /// <summary>AES-256-GCM 解密 ciphertext||tag；密钥不符或被篡改 → null。</summary>
    public static byte[]? AesGcmDecrypt(byte[] key, byte[] iv, byte[] ciphertextWithTag)
    {
        // Input shorter than a tag cannot be valid. The last 16 bytes are always taken as the tag
        // and the rest as ciphertext.
        if (ciphertextWithTag.Length < 16) return null;
        var ctLen = ciphertextWithTag.Length - 16;
        var plain = new byte[ctLen];
        try
        {
            using var alg = new AesGcm(key, 16);
            alg.Decrypt(iv, ciphertextWithTag.AsSpan(0, ctLen), ciphertextWithTag.AsSpan(ctLen), plain);
            return plain;
        }
        catch (Exception)
        {
            // Tag mismatch and wrong key or IV sizes all land here. The output buffer is wiped
            // before null is returned.
            CryptographicOperations.ZeroMemory(plain);
            return null;
        }
    }

    /// <summary>HKDF-SHA256（RFC 5869）：从原始共享密钥派生对称密钥（空 salt 用 32 字节零值）。</summary>
    public static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int length)
    {
        // Extract step: PRK = HMAC(salt, ikm). An empty salt is replaced by 32 zero bytes, the
        // SHA-256 output length.
        var prk = HmacSha256(salt.Length == 0 ? new byte[32] : salt, ikm);
        var output = new byte[length];
        var previous = Array.Empty<byte>();
        var offset = 0;
        var counter = 1;
        while (offset < length)
        {
            // Expand step: T(n) = HMAC(PRK, T(n-1) || info || n), with T(0) empty and n written as
            // one byte. For length 32 one round is enough; for 40, all of T(1) and the first 8
            // bytes of T(2) are taken.
            previous = HmacSha256(prk, Bits.Concat(previous, info, new[] { (byte)counter }));
            var take = Math.Min(previous.Length, length - offset);
            Array.Copy(previous, 0, output, offset, take);
            offset += take;
            counter++;
        }
        return output;
    }
}
