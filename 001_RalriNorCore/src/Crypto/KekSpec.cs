/*
 * Describes how a master password becomes a 32-byte KEK. FromHeader rebuilds a spec from stored
 * header fields after range checks, HeaderTag gives the tag to store, and Derive runs the
 * algorithm matching the subtype.
 */
namespace RalriNor.Core.Crypto;

/// <summary>
/// KEK 派生参数（按类型分：不同算法的参数语义不一样）。
/// 新算法 = 新子类 + <see cref="FromHeader"/> 映射一个新标签。
/// </summary>
public abstract record KekSpec
{
    public const int Argon2Tag = 0x01;

    /// <summary>落盘字节 → 子类型（未知标签 null，调用方得报错而不是乱跑）。</summary>
    public static KekSpec? FromHeader(int tag, int memoryKb, int tCost, int pCost) => tag switch
    {
        Argon2Tag when memoryKb >= 1024 && memoryKb <= 4 * 1024 * 1024 && tCost >= 1 && tCost <= 64 && pCost >= 1 && pCost <= 16
            => new Argon2id(memoryKb, tCost, pCost),
        _ => null,
    };

    /// <summary>
    /// Returns the Argon2 tag for every instance, since Argon2id is the only subtype.
    /// </summary>
    public int HeaderTag() => Argon2Tag;

    public byte[] Derive(string master, byte[] salt) => this switch
    {
        Argon2id a => Primitives.Argon2id(master, salt, a.MemoryKb, a.Iterations, a.Parallelism, 32),
        _ => throw new InvalidOperationException(),
    };

    /// <summary>Argon2id：抗 GPU / ASIC 的内存硬派生。</summary>
    public sealed record Argon2id(int MemoryKb, int Iterations, int Parallelism) : KekSpec;

    /// <summary>默认值：19MB / t=2 / p=1。</summary>
    public static KekSpec Default { get; } = new Argon2id(19456, 2, 1);
}
