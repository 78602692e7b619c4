// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only off Windows,
// where the real package throws PlatformNotSupportedException. It really protects the bytes for this
// OS user: AES-GCM under a random 256-bit key kept in a file in the user's home folder (mode 0600).
// Only the members SecureStore calls are here.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object Gate = new();

    static byte[] UserKey()
    {
        lock (Gate)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dir = Path.Combine(string.IsNullOrEmpty(home) ? Path.GetTempPath() : home, ".dpapi-standin");
            var file = Path.Combine(dir, "user.key");
            if (File.Exists(file))
            {
                var have = File.ReadAllBytes(file);
                if (have.Length == 32) return have;
            }
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(tmp, key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            try { File.Move(tmp, file, overwrite: false); }
            catch (IOException) { File.Delete(tmp); }
            return File.ReadAllBytes(file);
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using var gcm = new AesGcm(UserKey(), 16);
        gcm.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Protected data is too short.");
        var plain = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(UserKey(), 16);
        // A wrong key, entropy or tampered data throws CryptographicException, as DPAPI does.
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
