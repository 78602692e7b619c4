/*
 * Reads a workbook exported by this program. It unzips every entry into memory and takes sheet
 * names from workbook.xml in order, pairing the i-th name with sheet{i+1}.xml. Each sheet is
 * parsed into rows of column index to text. The password and token sheets are then turned into
 * platform and account items through header-name lookups. Any unreadable archive, missing
 * workbook, or result with no items gives null.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;

namespace RalriNor.Core.Import;

/// <summary>读本程序自己导出的 xlsx：只按它那套列和工作表对得回去，别的表格不认。</summary>
/// <remarks>
/// 格子只按内联字符串取文本，不读样式、公式和共享字符串；
/// 自己也只写这份文件，犯不上上一套通用的表格库。
/// </remarks>
public static class XlsxImport
{
    /// <summary>读不认的文件返回 null，调用方据此提示，不当作合并。</summary>
    public static List<VaultItem>? Parse(byte[] bytes)
    {
        Dictionary<string, byte[]> entries;
        try
        {
            // Any archive or read error returns null.
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            // A duplicate entry name throws inside the try and also ends in null.
            entries = zip.Entries.Where(e => e.FullName.Length > 0).ToDictionary(
                e => e.FullName,
                e => { using Stream s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); });
        }
        catch (Exception) { return null; }

        if (!entries.TryGetValue("xl/workbook.xml", out byte[]? workbook)) return null;
        // 工作表名按出现顺序对应 sheet1.xml、sheet2.xml……
        List<string> names = Regex.Matches(Encoding.UTF8.GetString(workbook), "<sheet[^>]*name=\"([^\"]*)\"")
            .Select(m => Unescape(m.Groups[1].Value)).ToList();
        if (names.Count == 0) return null;

        Dictionary<string, List<Dictionary<int, string>>> sheets = new();
        for (int i = 0; i < names.Count; i++)
        {
            // A sheet file that does not exist is skipped without error.
            if (entries.TryGetValue($"xl/worksheets/sheet{i + 1}.xml", out byte[]? data))
                sheets[names[i]] = Rows(Encoding.UTF8.GetString(data));
        }

        // One shared factory keeps Ids and sort keys unique across both sheets, with password rows
        // before token rows.
        ItemFactory factory = new();
        List<VaultItem> result = new();
        if (sheets.TryGetValue("密码库", out List<Dictionary<int, string>>? passwords))
            result.AddRange(PasswordItems(passwords, factory));
        if (sheets.TryGetValue("动态令牌", out List<Dictionary<int, string>>? tokens))
            result.AddRange(TokenItems(tokens, factory));
        return result.Count == 0 ? null : result;
    }

    /// <summary>"密码库"表：每行带类别，平台起头，它下面的账号挂在最近那一行平台底下。</summary>
    private static IEnumerable<VaultItem> PasswordItems(List<Dictionary<int, string>> rows, ItemFactory f)
    {
        Dictionary<string, int>? cols = Header(rows);
        if (cols == null) yield break;
        VaultItem? platform = null;
        foreach (Dictionary<int, string> row in rows.Skip(1))
        {
            string title = Get(row, cols, "标题");
            // Rows with any other category are ignored. An account row that comes before any
            // platform row is dropped.
            switch (Get(row, cols, "类别"))
            {
                case "平台":
                    platform = f.Platform(title, Get(row, cols, "网址"), false, Get(row, cols, "备注"));
                    yield return platform;
                    break;
                case "账号" when platform != null:
                    // Password accounts never get a TOTP config.
                    yield return f.Account(platform.Id, title, Get(row, cols, "账号"), Get(row, cols, "密码"),
                        Get(row, cols, "备注"), Get(row, cols, "网址"), null);
                    break;
            }
        }
    }

    /// <summary>"动态令牌"表：平台一行（类型写"平台"），账户一行直接带着能算码的密钥。</summary>
    private static IEnumerable<VaultItem> TokenItems(List<Dictionary<int, string>> rows, ItemFactory f)
    {
        Dictionary<string, int>? cols = Header(rows);
        if (cols == null) yield break;
        VaultItem? platform = null;
        foreach (Dictionary<int, string> row in rows.Skip(1))
        {
            string title = Get(row, cols, "标题");
            string url = Get(row, cols, "网址");
            switch (Get(row, cols, "类型"))
            {
                case "平台":
                    platform = f.Platform(title, url, true);
                    yield return platform;
                    break;
                case "动态令牌":
                    // The config is built before the platform check, because both branches below
                    // use it.
                    TotpConfig? totp = TotpOf(Get(row, cols, "密钥"), Get(row, cols, "算法"), Get(row, cols, "位数"), Get(row, cols, "周期"));
                    // Token accounts carry no password or note, but they do get the row's URL.
                    if (platform != null) yield return f.Account(platform.Id, title, Get(row, cols, "账号"), "", "", url, totp);
                    else
                    {
                        // A token row with no platform above it becomes its own token platform
                        // carrying the username and config. The platform variable is not set, so
                        // later rows stay standalone too.
                        VaultItem lone = f.Platform(title, url, true);
                        lone.Username = Get(row, cols, "账号");
                        lone.Totp = totp;
                        yield return lone;
                    }
                    break;
            }
        }
    }

    private static TotpConfig? TotpOf(string secret, string algo, string digitsText, string periodText)
    {
        // A blank secret yields no config at all.
        if (secret.Trim().Length == 0) return null;
        // Digits keeps only digit characters: "6 位" gives 6, "1.5" gives 15, and text with no
        // digits or too many gives 0, which then falls back.
        int digits = Digits(digitsText);
        int period = Digits(periodText);
        // The secret is trimmed and uppercased. The algorithm text is trimmed, uppercased and
        // stripped of hyphens, so "sha-256" becomes SHA256 and anything else becomes SHA1.
        return new TotpConfig
        {
            Secret = secret.Trim().ToUpperInvariant(),
            Algorithm = ParseAlgorithm(algo),
            // 表格里写坏了就退回常用值，好让那条记录至少还能用
            Digits = digits is >= 6 and <= 10 ? digits : 6,
            Period = period is >= 1 and <= 3600 ? period : 30,
        };
    }

    /// <summary>只取其中的数字，"6 位"这种带字的也认。</summary>
    private static int Digits(string s) => int.TryParse(new string(s.Where(char.IsDigit).ToArray()), out int v) ? v : 0;

    /// <summary>不是 SHA-256/SHA-512 的一律按 SHA-1。</summary>
    public static TotpAlgorithm ParseAlgorithm(string text) => text.Trim().ToUpperInvariant().Replace("-", "") switch
    {
        "SHA256" => TotpAlgorithm.SHA256,
        "SHA512" => TotpAlgorithm.SHA512,
        _ => TotpAlgorithm.SHA1,
    };

    /// <summary>列名可能被人改过顺序，按名字找列，找不到的当空字符串。</summary>
    private static Dictionary<string, int>? Header(List<Dictionary<int, string>> rows)
    {
        // The header is the first kept row. An empty sheet yields no column map, and the item
        // readers then stop.
        Dictionary<int, string>? header = rows.FirstOrDefault();
        if (header == null) return null;
        // Blank names are removed; of two columns with the same trimmed name the first is used.
        return header.Where(kv => kv.Value.Trim().Length > 0).GroupBy(kv => kv.Value.Trim())
            .ToDictionary(g => g.Key, g => g.First().Key);
    }

    /// <summary>
    /// A missing column or an absent cell both read as an empty string.
    /// </summary>
    private static string Get(Dictionary<int, string> row, Dictionary<string, int> cols, string name)
        => cols.TryGetValue(name, out int col) && row.TryGetValue(col, out string? v) ? v : "";

    /// <summary>sheet xml 只有自己那份简单结构，逐行逐格取文本就够了。</summary>
    private static List<Dictionary<int, string>> Rows(string xml)
    {
        List<Dictionary<int, string>> result = new();
        // Rows are matched non-greedily, so each capture ends at its own closing row tag.
        foreach (Match row in Regex.Matches(xml, "<row[^>]*>(.*?)</row>", RegexOptions.Singleline))
        {
            Dictionary<int, string> cells = new();
            // The column letters come from the r attribute. A self-closing cell reads as empty
            // text, and a cell without an r attribute right after c is not matched.
            foreach (Match cell in Regex.Matches(row.Groups[1].Value, "<c r=\"([A-Z]+)\\d+\"[^>]*?(?:/>|>(.*?)</c>)", RegexOptions.Singleline))
            {
                Match text = Regex.Match(cell.Groups[2].Value, "<t[^>]*>(.*?)</t>", RegexOptions.Singleline);
                cells[ColIndex(cell.Groups[1].Value)] = Unescape(text.Success ? text.Groups[1].Value : "");
            }
            // Rows without cells are dropped, so the first non-empty row becomes the header.
            if (cells.Count > 0) result.Add(cells);
        }
        return result;
    }

    private static int ColIndex(string letters)
    {
        int n = 0;
        // Letters are read as base 26 starting at 1: "A" gives 0, "Z" gives 25, and "AA" gives
        // 1×26+1−1 = 26.
        foreach (char c in letters) n = n * 26 + (c - 'A' + 1);
        return n - 1;
    }

    /// <summary>
    /// The ampersand entity is replaced last, so "&amp;amp;lt;" becomes the text "&amp;lt;" rather
    /// than "&lt;".
    /// </summary>
    private static string Unescape(string s) => s
        .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
}
