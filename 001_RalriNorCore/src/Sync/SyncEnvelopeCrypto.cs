/*
 * Defines the signed envelope used by file-based sync and the check that reads one. ParseAndVerify
 * parses the JSON and picks a public key: this device's own key when the sender id matches,
 * otherwise the key recorded in TrustStore. It rebuilds the signed payload and verifies it with
 * Ec. It returns one of four Check cases so callers can report an unknown sender differently from
 * a bad signature.
 */
using System.Text;
using System.Text.Json.Serialization;
using RalriNor.Core.Crypto;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

namespace RalriNor.Core.Sync;

/// <summary>文件型同步的传输信封；签名覆盖 device、name、rev、ts 与 blob。</summary>
public sealed class SyncEnvelope {
    [JsonPropertyName("v")] public int V { get; set; } = 2;
    [JsonPropertyName("device")] public string Device { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("rev")] public long Rev { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";
    [JsonPropertyName("blob")] public string Blob { get; set; } = "";
}

public static class SyncEnvelopeCrypto {
    /// <summary>
    /// The payload joins the fields with "|" behind a literal 2, so the envelope's own V field is
    /// not part of what is checked.
    /// </summary>
    private static byte[] Payload(long rev, string blob, string device, string name, long ts) =>
        Encoding.UTF8.GetBytes($"2|{device}|{name}|{rev}|{ts}|{blob}");

    /// <summary>解析并验签一个同步信封；结果种类见 <see cref="Check"/>。</summary>
    public static Check ParseAndVerify(string text) {
        SyncEnvelope env;
        try { env = Json.Parse<SyncEnvelope>(text); } catch { return new Check.NotEnvelope(); }
        // Text that is not JSON, or JSON that lacks a blob or a device, is reported as not an
        // envelope.
        if (env == null || string.IsNullOrEmpty(env.Blob) || string.IsNullOrEmpty(env.Device)) return new Check.NotEnvelope();
        byte[]? pub = env.Device == DeviceIdentity.DeviceId()
            ? DeviceIdentity.PublicKey()
            : TrustStore.PublicKeyOf(env.Device);
        // An unknown sender is reported before the signature is even decoded.
        if (pub == null) return new Check.Untrusted(env.Device, env.Name);
        byte[]? sig = Primitives.Unb64(env.Sig ?? "");
        // A signature that is not valid base64 is treated the same as one that does not match.
        if (sig == null) return new Check.BadSignature();
        byte[] payload = Payload(env.Rev, env.Blob, env.Device, env.Name, env.Ts);
        if (!Ec.Verify(pub, payload, sig)) return new Check.BadSignature();
        return new Check.Ok(env);
    }

    /// <summary>验签结果分几种而不是一把布尔：不认识的发件人和坏签名要给出不同的说明。</summary>
    public abstract class Check {
        /// <summary>
        /// The protected constructor limits direct subclasses to types that derive from Check, such
        /// as the four nested results.
        /// </summary>
        protected Check() { }

        /// <summary>签名成立，而且它是谁的这件事我能证明。</summary>
        public sealed class Ok : Check {
            public Ok(SyncEnvelope env) { Env = env; }
            public SyncEnvelope Env { get; }
        }
        /// <summary>不认识发件人（本机没有它的公钥），签名没法验。</summary>
        public sealed class Untrusted : Check {
            public Untrusted(string deviceId, string name) { DeviceId = deviceId; Name = name; }
            public string DeviceId { get; }
            public string Name { get; }
        }
        /// <summary>签名解不开或对不上：不读。</summary>
        public sealed class BadSignature : Check { }
        /// <summary>连信封都算不上（可能不是我们的文件，跳过即可）。</summary>
        public sealed class NotEnvelope : Check { }
    }
}
