namespace RalriNor.Core.Sync;

/// <summary>
/// 云上条目文件的名字：&lt;条目 id 的哈希&gt;_&lt;更新时间毫秒的 36 进制&gt;.enc，
/// 如 "3f2a…9c_lq8z3k1s.enc"。名字里带时间戳，列目录就能比新旧，不必下载内容。
/// </summary>
public static class ItemNaming
{
    private const string Ext = ".enc";
    private const string Digits36 = "0123456789abcdefghijklmnopqrstuvwxyz";

    public static string FileName(string idHash, long updatedAtMs) => idHash + "_" + ToBase36(updatedAtMs) + Ext;

    /// <summary>拆回 (条目 id 哈希, 更新时间)；不是 FileName 写得出的名字返回 null。</summary>
    public static (string itemId, long updatedAt)? ParseName(string name)
    {
        if (!name.EndsWith(Ext, StringComparison.Ordinal)) return null;
        var stem = name[..^Ext.Length];
        var cut = stem.LastIndexOf('_');
        if (cut <= 0) return null;
        var id = stem[..cut];
        if (!id.All(char.IsAsciiHexDigit)) return null;
        long at = 0;
        foreach (var c in stem[(cut + 1)..])
        {
            var d = Digits36.IndexOf(c);
            if (d < 0 || at > (long.MaxValue - d) / 36) return null;
            at = at * 36 + d;
        }
        // Only the spelling FileName writes (no leading zeros, lower case) is accepted, so names round-trip.
        return FileName(id, at) == name ? (id, at) : null;
    }

    private static string ToBase36(long v)
    {
        var s = "";
        do { s = Digits36[(int)(v % 36)] + s; v /= 36; } while (v > 0);
        return s;
    }
}
