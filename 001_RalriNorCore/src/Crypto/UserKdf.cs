namespace RalriNor.Core.Crypto;

/// <summary>本机离线的 KEK 派生参数（比 <see cref="KekSpec.Default"/> 重）。</summary>
public static class UserKdf
{
    /// <summary>
    /// 65536 KB is 64 MiB with t=3, inside the FromHeader limits of 1 MiB to 4 GiB and t 1 to 64.
    /// </summary>
    public static KekSpec Default { get; } = new KekSpec.Argon2id(65536, 3, 1);
}
