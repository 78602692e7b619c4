using System.Security.Cryptography;
using RalriNor.Core.Crypto;

namespace RalriNor.Core.State;

/// <summary>
/// The device-local PIN: the vault key wrapped under a key derived from the PIN
/// (<see cref="KekSpec.Default"/>, a fresh salt each time). Stored as base64 salt and base64 iv‖ciphertext.
/// </summary>
public static class PinUnlock
{
    /// <summary>6 to 16 ASCII digits.</summary>
    public static bool LooksLikePin(string? pin) =>
        pin is { Length: >= 6 and <= 16 } && pin.All(char.IsAsciiDigit);

    public static (string Salt, string Wrapped) Wrap(string pin, byte[] vk)
    {
        var salt = Primitives.RandomBytes(16);
        var kek = KekSpec.Default.Derive(pin, salt);
        var iv = Primitives.RandomBytes(12);
        var ct = Primitives.AesGcmEncrypt(kek, iv, vk);
        CryptographicOperations.ZeroMemory(kek);
        return (Primitives.B64(salt), Primitives.B64([.. iv, .. ct]));
    }

    /// <summary>The vault key, or null for a wrong PIN or damaged material.</summary>
    public static byte[]? Unwrap(string pin, string salt, string wrapped)
    {
        var s = Primitives.Unb64(salt);
        var w = Primitives.Unb64(wrapped);
        if (s == null || w == null || w.Length <= 12) return null;
        var kek = KekSpec.Default.Derive(pin, s);
        try { return Primitives.AesGcmDecrypt(kek, w[..12], w[12..]); }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }
}
