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

    /// <summary>拆回 (条目 id 哈希, 更新时间)；不是本格式的名字返回 null。
    /// 只认 FileName 自己写得出的写法，所以拆出来再拼回去就是原名。</summary>
    public static (string itemId, long updatedAt)? ParseName(string name)
    {
        if (name == null || !name.EndsWith(Ext, System.StringComparison.Ordinal)) return null;
        var stem = name[..^Ext.Length];
        int cut = stem.LastIndexOf('_');
        if (cut <= 0 || cut == stem.Length - 1) return null;
        var id = stem[..cut];
        foreach (char c in id)
            if (!char.IsAsciiHexDigit(c)) return null;
        var at = FromBase36(stem[(cut + 1)..]);
        if (at == null || FileName(id, at.Value) != name) return null;
        return (id, at.Value);
    }

    private static string ToBase36(long v)
    {
        if (v == 0) return "0";
        // 负数前面带 '-'，按无符号的绝对值写，long.MinValue 也写得出
        bool neg = v < 0;
        ulong u = neg ? (ulong)(-(v + 1)) + 1 : (ulong)v;
        var buf = new System.Text.StringBuilder();
        while (u > 0) { buf.Insert(0, Digits36[(int)(u % 36)]); u /= 36; }
        if (neg) buf.Insert(0, '-');
        return buf.ToString();
    }

    private static long? FromBase36(string s)
    {
        bool neg = s.StartsWith('-');
        var digits = neg ? s[1..] : s;
        if (digits.Length == 0 || digits.Length > 13) return null;
        ulong u = 0;
        foreach (char c in digits)
        {
            int d = Digits36.IndexOf(c);
            if (d < 0) return null;
            if (u > (ulong.MaxValue - (ulong)d) / 36) return null;
            u = u * 36 + (ulong)d;
        }
        if (!neg) return u <= long.MaxValue ? (long)u : null;
        if (u > (ulong)long.MaxValue + 1) return null;
        return u == (ulong)long.MaxValue + 1 ? long.MinValue : -(long)u;
    }
}
