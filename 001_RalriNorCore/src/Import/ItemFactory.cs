/*
 * Creates imported items with Ids unique within one factory and sort keys that rise in creation
 * order. Platforms and accounts draw on the same two counters. All items share the factory's
 * construction time as their UpdatedAt.
 */
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;

namespace RalriNor.Core.Import;

/// <summary>给导入的条目造编号和排序键。</summary>
public sealed class ItemFactory
{
    private readonly long _now = Util.Time.NowMs();
    private int _seq;
    private long _key;

    /// <summary>
    /// With _now = 5000, the first two Ids are "imp-5000-0" and "imp-5000-1".
    /// </summary>
    public string NextId() => $"imp-{_now}-{_seq++}";

    /// <summary>
    /// The key is incremented before use, so with _now = 5000 the keys run 6000, 7000, and so on,
    /// keeping the file's row order.
    /// </summary>
    private long NextKey() => _now + ++_key * 1000;

    public VaultItem Platform(string title, string url, bool token, string note = "") => new()
    {
        Id = NextId(),
        Kind = ItemKind.ENTRY,
        ParentId = null,
        Title = title,
        Url = url,
        Note = note,
        TokenHost = token,
        UpdatedAt = _now,
        SortKey = NextKey(),
    };

    public VaultItem Account(string parentId, string title, string username, string password, string note, string url, TotpConfig? totp) => new()
    {
        Id = NextId(),
        Kind = ItemKind.ENTRY,
        ParentId = parentId,
        Title = title,
        Username = username,
        Password = password,
        Note = note,
        Url = url,
        Totp = totp,
        TokenHost = false,
        UpdatedAt = _now,
        SortKey = NextKey(),
    };
}
