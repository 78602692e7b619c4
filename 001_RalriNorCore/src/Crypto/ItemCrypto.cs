/*
 * Encrypts item JSON under a vault key vk and gives each item id a keyed name. Encrypt emits
 * base64 of magic || random 12-byte IV || AES-GCM ciphertext and tag, and Decrypt checks and
 * strips those parts in the same order. ItemIdHash gives a stable label for an id that cannot be
 * computed without vk.
 */
using System.Security.Cryptography;
using System.Text;
using RalriNor.Core.Util;

namespace RalriNor.Core.Crypto;

/// <summary>
/// 条目的存储格式（新格式，不做任何向后兼容）：落盘里条目是对象 {"n": keyedNameHash(vk,id) hex, "o": "PMI1" || iv(12) || ct || tag(16)}。
/// </summary>
public static class ItemCrypto
{
    private const string ItemMagic = "PMI1";
    private const int IvLen = 12;
    private const int NameHashBytes = 16;
    private const string NamePrefix = "pmitem1|";

    /// <summary>
    /// HMAC over the prefix plus id, cut to 16 bytes. The same vk and id always give the same
    /// label, and another vk gives an unrelated one.
    /// </summary>
    public static string ItemIdHash(byte[] vk, string id)
        => Bits.HexOf(Primitives.HmacSha256(vk, Encoding.UTF8.GetBytes(NamePrefix + id))[..NameHashBytes]);

    public static string Encrypt(byte[] vk, string json)
    {
        var iv = Primitives.RandomBytes(IvLen);
        var ct = Primitives.AesGcmEncrypt(vk, iv, Encoding.UTF8.GetBytes(json));
        return Primitives.B64(Bits.Concat(Encoding.UTF8.GetBytes(ItemMagic), iv, ct));
    }

    /// <summary>解密失败返回 null（密钥不对 / 密文被改）。</summary>
    public static string? Decrypt(byte[] vk, string blob)
    {
        var data = Primitives.Unb64(blob);
        var hdr = ItemMagic.Length + IvLen;
        // The header is 4 magic bytes plus 12 IV bytes, 16 in all. The extra 17 require at least
        // one ciphertext byte plus the 16-byte tag, so any blob of 32 bytes or fewer returns null.
        if (data is null || data.Length < hdr + 17) return null;
        var magic = Encoding.UTF8.GetBytes(ItemMagic);
        for (var i = 0; i < magic.Length; i++) if (data[i] != magic[i]) return null;

        var iv = Bits.Slice(data, ItemMagic.Length, hdr);
        var plain = Primitives.AesGcmDecrypt(vk, iv, Bits.Slice(data, hdr, data.Length));
        if (plain is null) return null;
        var json = Encoding.UTF8.GetString(plain);
        // Wipes the decrypted byte buffer. The returned string still holds the plaintext.
        CryptographicOperations.ZeroMemory(plain);
        return json;
    }
}
