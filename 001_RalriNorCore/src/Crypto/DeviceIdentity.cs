/*
 * Loads the device's long-term key pair from SecureStore on first use, or creates and stores a new
 * one. It caches the private key, public key and derived id in static fields guarded by Gate.
 * Every public accessor calls Ensure first, so callers need no setup step. Forget drops only the
 * cache, while Reset also deletes both stored entries, so the next access yields a new pair and
 * id.
 */
using RalriNor.Core.Storage;

namespace RalriNor.Core.Crypto;

/// <summary>本机设备的长期身份键对。首次调用时从 SecureStore 读回;
/// 读不回或公钥不合格时重新生成一对并写回 SecureStore。</summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Same value as DevicePlatform.Windows.
    /// </summary>
    public const string PlatformCode = "windows";

    private static readonly object Gate = new();
    /// <summary>
    /// Empty until Ensure fills it; Forget and Reset set it back to empty.
    /// </summary>
    private static string _id = "";
    private static volatile byte[]? _priv;
    private static byte[]? _pub;   // 缓存,免得每次签名/配对都做一次 B64 解码

    public static void Ensure()
    {
        // The unlocked fast path relies on _priv being set after the others (it is volatile); the
        // check is repeated under the lock so only one thread loads or generates.
        if (_priv != null) return;
        lock (Gate)
        {
            if (_priv != null) return;
            var privB64 = SecureStore.Get("device_priv");
            var pubB64 = SecureStore.Get("device_pub");
            var priv = privB64 != null ? Primitives.Unb64(privB64) : null;
            var pub = pubB64 != null ? Primitives.Unb64(pubB64) : null;
            // The stored pair is reused only when both entries exist and the id derived from the
            // public key is 16 characters long. Any other outcome falls through and overwrites
            // both entries with a fresh pair, which changes the device id.
            if (priv != null && pub != null && Ec.IdOf(pub).Length == 16)
            {
                _pub = pub;
                _id = Ec.IdOf(pub);
                _priv = priv;
                return;
            }

            var kp = Ec.Generate();
            _pub = kp.PublicKey;
            _id = Ec.IdOf(kp.PublicKey);
            _priv = kp.PrivateKey;
            SecureStore.Put("device_priv", Primitives.B64(kp.PrivateKey));
            SecureStore.Put("device_pub", Primitives.B64(kp.PublicKey));
        }
    }

    /// <summary>本机公钥的副本。</summary>
    public static byte[] PublicKey()
    {
        Ensure();
        // Returns a clone so callers cannot alter the cached key.
        return (byte[])_pub!.Clone();
    }

    /// <summary>私钥的副本。调用方须及时清零,不要长期持有。</summary>
    public static byte[] PrivateKey()
    {
        Ensure();
        return (byte[])_priv!.Clone();
    }

    public static string DeviceId()
    {
        Ensure();
        return _id;
    }

    /// <summary>用本机长期私钥签名。</summary>
    public static byte[] Sign(byte[] data)
    {
        Ensure();
        // Passes the cached private key itself, without copying it.
        return Ec.Sign(_priv!, data);
    }

    public static bool Verify(byte[] peerPublicKey, byte[] data, byte[] signature) =>
        Ec.Verify(peerPublicKey, data, signature);

    /// <summary>公钥 → 设备标识。</summary>
    public static string IdOf(byte[] publicKey) => Ec.IdOf(publicKey);

    /// <summary>清掉内存里的密钥副本,但保留磁盘上的身份;下一次调用从 SecureStore 读回。</summary>
    public static void Forget()
    {
        lock (Gate)
        {
            _priv = null;
            _pub = null;
            _id = "";
        }
    }

    /// <summary>恢复出厂:移除磁盘上的那对密钥并清空内存副本。下一次调用
    /// 会重新生成一对(换设备标识)。</summary>
    public static void Reset()
    {
        SecureStore.Remove("device_priv");
        SecureStore.Remove("device_pub");
        lock (Gate)
        {
            _priv = null;
            _pub = null;
            _id = "";
        }
    }
}
