/*
 * Builds an xlsx workbook from the live items of AppState.Vault, with one sheet for passwords and
 * one for time-based tokens. Both row builders walk items in the order from Ordered. Each builder
 * keeps exactly the items the other drops, judging by whether the item or its direct parent is a
 * token host or a token. With withSecrets false, the password and secret cells are empty strings,
 * while every other column is still filled. Row arrays follow the header arrays cell for cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Util;

namespace RalriNor.Core.Export;

/// <summary>把当前库摊成两张表(密码库、动态令牌)导出成 xlsx。
/// withSecrets 为假时,密码列和密钥列给空串。</summary>
public static class ExportTable
{
    public const string PasswordSheet = "密码库";
    public const string TokenSheet = "动态令牌";
    /// <summary>
    /// Each password row has seven cells in this order, so changing the header means changing both
    /// row shapes in PasswordRows.
    /// </summary>
    public static readonly string[] PasswordHeader =
    {
        "标题", "类别", "账号", "密码", "备注", "网址", "更新时间",
    };
    public static readonly string[] TokenHeader =
    {
        "标题", "类型", "账号", "密钥", "算法", "位数", "周期", "网址", "更新时间",
    };

    public static byte[] Build(bool withSecrets)
    {
        var v = AppState.Vault;
        return XlsxWriter.Build(new List<XlsxSheet>
        {
            new(PasswordSheet, PasswordHeader, PasswordRows(v, withSecrets)),
            new(TokenSheet, TokenHeader, TokenRows(v, withSecrets)),
        });
    }

    /// 令牌域(自身或父元素是令牌宿主/令牌)的行归动态令牌表,这里跳过。
    /// 按 Ordered 的顺序写出;父元素缺失时按自身判断。
    public static List<IReadOnlyList<string>> PasswordRows(Vault v, bool withSecrets)
    {
        var live = VaultModel.Live(v);
        // ToDictionary throws if two live items share an Id, which aborts the whole export.
        var byId = live.ToDictionary(i => i.Id, i => i);
        // 令牌域及其子节点不进本表。
        bool TokenDomain(VaultItem i)
        {
            // Only the direct parent is looked at, not higher ancestors.
            var domain = i.ParentId != null && byId.TryGetValue(i.ParentId, out var p) ? p : i;
            return domain.TokenHost || VaultModel.IsToken(domain);
        }
        var rows = new List<IReadOnlyList<string>>(live.Count);
        foreach (var i in Ordered(live))
        {
            if (TokenDomain(i)) continue;
            // Top-level items export as platform rows with a blank account and password, even when
            // withSecrets is true.
            rows.Add(i.ParentId == null
                ? new[] { i.Title, "平台", "", "", i.Note, i.Url, Stamp(i) }
                : new[] { i.Title, "账号", i.Username, withSecrets ? i.Password : "", i.Note, i.Url, Stamp(i) });
        }
        return rows;
    }
    public static List<IReadOnlyList<string>> TokenRows(Vault v, bool withSecrets)
    {
        var live = VaultModel.Live(v);
        var byId = live.ToDictionary(i => i.Id, i => i);
        bool TokenDomain(VaultItem i)
        {
            var domain = i.ParentId != null && byId.TryGetValue(i.ParentId, out var p) ? p : i;
            return domain.TokenHost || VaultModel.IsToken(domain);
        }
        var rows = new List<IReadOnlyList<string>>(live.Count);
        foreach (var i in Ordered(live))
        {
            if (!TokenDomain(i)) continue;
            // 顶层的令牌宿主本身不是令牌:只写标题、网址和时间。
            if (i.ParentId == null && !VaultModel.IsToken(i))
            {
                rows.Add(new[] { i.Title, "平台", "", "", "", "", "", i.Url, Stamp(i) });
                continue;
            }
            var t = i.Totp;
            // For example, Digits 6 and Period 30 give the cells "6位" and "30秒". An item with no
            // Totp gets blank secret, algorithm, digits and period cells.
            rows.Add(new[]
            {
                i.Title, TokenSheet, i.Username,
                withSecrets ? t?.Secret ?? "" : "",
                t?.Algorithm.ToString() ?? "",
                t == null ? "" : $"{t.Digits}位", t == null ? "" : $"{t.Period}秒",
                i.Url, Stamp(i),
            });
        }
        return rows;
    }

    /// 从未改过(UpdatedAt<=0)留空。
    private static string Stamp(VaultItem i) => i.UpdatedAt <= 0 ? "" : Time.Stamp(i.UpdatedAt);

    /// 按 ParentId 分桶,同父元素按 SortKey 排序;每个顶层元素后紧跟它的子元素;
    /// 父元素不在本库里的(ParentId 悬空)追加在末尾。
    private static List<VaultItem> Ordered(List<VaultItem> live)
    {
        var kids = new Dictionary<string, List<VaultItem>>();
        foreach (var i in live)
        {
            var k = i.ParentId ?? "";
            if (!kids.TryGetValue(k, out var l)) kids[k] = l = new List<VaultItem>();
            l.Add(i);
        }
        // Children within each bucket are ordered by SortKey, and a root's children then follow it
        // in this order.
        foreach (var l in kids.Values) l.Sort((a, b) => a.SortKey.CompareTo(b.SortKey));

        var outp = new List<VaultItem>(live.Count);
        foreach (var i in kids.TryGetValue("", out var roots) ? roots.OrderBy(r => r.SortKey) : Enumerable.Empty<VaultItem>())
        {
            outp.Add(i);
            if (kids.TryGetValue(i.Id, out var ch)) outp.AddRange(ch);
        }
        // An item counts as an orphan when no live item has its ParentId. Orphans keep their order
        // from live, not SortKey order.
        foreach (var i in live.Where(i => i.ParentId != null && live.All(p => p.Id != i.ParentId)))
            outp.Add(i); // 孤儿追加在末尾
        return outp;
    }
}
