namespace RalriNor.Core.Crypto;

/// <summary>一对 EC 密钥:公钥 + 私钥。</summary>
public sealed record EcKeyPair(byte[] PublicKey, byte[] PrivateKey);
