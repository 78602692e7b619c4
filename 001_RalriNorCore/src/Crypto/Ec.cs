/*
 * Wraps P-256 key work on the platform crypto classes. Generate makes a key pair exported as SPKI
 * public and PKCS#8 private DER bytes, and every other method re-imports those bytes per call, so
 * no key object outlives a call. The same pair serves ECDH (SharedSecret) and ECDSA (Sign,
 * Verify), because both import the same EC key formats. Bad keys or data come back as null or
 * false, not as exceptions, and IdOf turns a public key into a short hex fingerprint.
 */
using System.Security.Cryptography;
using RalriNor.Core.Util;

namespace RalriNor.Core.Crypto;

/// <summary>NIST P-256：ECDH 协商 SharedSecret、ECDSA 签名。密钥用 PKCS#8 / SPKI 的 DER 字节传递。</summary>
public static class Ec
{
    private static ECCurve P256() => ECCurve.NamedCurves.nistP256;

    public static EcKeyPair Generate()
    {
        using var e = ECDiffieHellman.Create();
        e.GenerateKey(P256());
        return new EcKeyPair(e.ExportSubjectPublicKeyInfo(), e.ExportPkcs8PrivateKey());
    }

    /// <summary>ECDH（两端用一算）：用本端私钥 + 对方公钥，得原始共享密钥；任一方非法返回 null。</summary>
    public static byte[]? SharedSecret(byte[] privateKeyPkcs8, byte[] peerPublicKeySpki)
    {
        try
        {
            using var local = ECDiffieHellman.Create();
            local.ImportPkcs8PrivateKey(privateKeyPkcs8, out _);
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(peerPublicKeySpki, out _);
            // The peer object only parses the SPKI bytes. Its PublicKey is the form the derivation
            // accepts, and it is disposed with the rest.
            using var peerPub = peer.PublicKey;
            // Raw agreement output, with no KDF applied, so callers such as Ecies must hash it
            // first. Both sides get the same bytes: own private with peer public equals peer
            // private with own public.
            return local.DeriveRawSecretAgreement(peerPub);
        }
        catch (Exception) { return null; }
    }

    public static byte[]? Sign(byte[] privateKeyPkcs8, byte[] data)
    {
        try
        {
            using var e = ECDsa.Create();
            e.ImportPkcs8PrivateKey(privateKeyPkcs8, out _);
            // DER SEQUENCE signature over SHA-256 of data. Verify uses the same hash and format,
            // and a mismatch would make valid signatures fail.
            return e.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception) { return null; }
    }

    public static bool Verify(byte[] publicKeySpki, byte[] data, byte[] signature)
    {
        try
        {
            using var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            return e.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception) { return false; }
    }

    /// <summary>本机公钥指纹：SPKI 的 SHA-256 前 16 hex 字符。</summary>
    public static string IdOf(byte[] publicKeySpki)
        => Bits.HexOf(Primitives.Sha256(publicKeySpki)[..8]);
}
