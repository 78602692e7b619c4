using System.Security.Cryptography;
using System.Text;

namespace RalriNor.Core.Storage;

/// <summary>
/// Small secrets (source password, master password) in OS-protected storage:
/// Windows DPAPI / <c>ProtectedData</c>.
/// Bound to the current OS user; no admin rights needed.
/// </summary>
public static class SecureStore
{
    static readonly byte[] EntropyTag = [0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00]; // placeholder entropy

    /// <summary>Encrypts <paramref name="value"/> and stores it under <paramref name="key"/>; returns false if DPAPI fails.</summary>
    public static bool Put(string key, string value)
    {
        try
        {
            // CurrentUser scope means only the same OS user can decrypt; the entropy must match
            // between Protect and Unprotect.
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), EntropyTag, DataProtectionScope.CurrentUser);
            return Files.WriteBytes(PathFor(key), enc);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Returns the decrypted value for <paramref name="key"/>, or null if missing or unreadable.</summary>
    public static string? Get(string key)
    {
        var data = Files.ReadBytes(PathFor(key));
        if (data is null) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, EntropyTag, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Deletes the stored value for <paramref name="key"/>, if any.</summary>
    public static void Remove(string key) => Files.Delete(PathFor(key));

    static string PathFor(string key)
    {
        var dir = DirFor(key);
        // Creates the directory even for a Get or Remove.
        Directory.CreateDirectory(dir);
        var safe = new StringBuilder();
        foreach (var ch in key)
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_') safe.Append(ch);
        // A key with no allowed characters maps to "key.bin".
        return Path.Combine(dir, (safe.Length == 0 ? "key" : safe.ToString()) + ".bin");
    }

    // Device identity is shared by every account on the machine; cached passwords are account-scoped.
    static string DirFor(string key) => key is "device_priv" or "device_pub"
        ? DataPaths.DeviceSecureDir
        : DataPaths.SecureDir;
}
