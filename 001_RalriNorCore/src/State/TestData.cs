/*
 * Builds in-memory sample vaults for tests. Random shuffles the Sites table and keeps 11 to 14 of
 * them. For each kept site it adds a top-level platform item, then one or two account items whose
 * ParentId is that platform's new Guid. Usernames follow the site's AccKind and passwords come
 * from Password. One sortKey counter runs across platforms and accounts, so SortKey follows
 * insertion order. TrashWalk instead returns a fixed seven-item vault of live and deleted items,
 * including one account whose parent id matches no item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalriNor.Core.Model;

namespace RalriNor.Core.State;

/// <summary>
/// 测试数据：随机生成一份密码库。取若干国内常见服务作为平台，
/// 每个平台挂 1~2 个名下账号。账号形态按平台分为三种：手机号即登录账号式、
/// 邮箱式（拼音 + 数字 + 邮箱后缀）、拼音用户名式。
/// 进程内生成、无网络 IO。
/// </summary>
public static class TestData
{
    /// <summary>
    /// Milliseconds in one day; every timestamp here is a millisecond count, so day offsets are
    /// multiplied by this.
    /// </summary>
    private const long DayMs = 86_400_000L;

    /// <summary>
    /// 生成一份测试库。nowAt 可选，钉住生成时刻便于测试。
    /// 结构见模块头：平台 → 账号（含密码与 pwSetAt）。
    /// </summary>
    public static Vault Random(long? nowAt = null)
    {
        // Passing nowAt fixes only the reference time; site choice, counts, offsets and names
        // still come from an unseeded Random, so output differs between calls.
        long now = nowAt ?? Util.Time.NowMs();
        var rnd = new Random();
        var items = new List<VaultItem>();
        long sortKey = 1;

        // 打乱平台表，随机取其中 11~14 家
        foreach (var site in Sites.OrderBy(_ => rnd.Next()).Take(rnd.Next(11, 15)))
        {
            // Each platform's time falls 30 to 359 whole days before now.
            long platAt = now - rnd.Next(30, 360) * DayMs;
            string platId = Guid.NewGuid().ToString();
            items.Add(new VaultItem
            {
                Id = platId,
                Title = site.Name,
                SortKey = sortKey++,
                UpdatedAt = platAt,
                Url = "https://" + site.Host,
            });

            // 约 7 成平台挂 1 个名下账号，3 成 2 个（常用号 + 小号）
            int accCount = rnd.Next(10) < 3 ? 2 : 1;
            for (int a = 0; a < accCount; a++)
            {
                // Password time is 0 to 24 days after its platform, so it is never earlier than
                // the platform's UpdatedAt and always at least 6 days (30 minus 24) before now.
                long pwAt = platAt + rnd.Next(0, 25) * DayMs;
                // With one account the item reuses the site name as its title; with two, the first
                // is 常用号 and the second 小号.
                items.Add(new VaultItem
                {
                    Id = Guid.NewGuid().ToString(),
                    ParentId = platId,
                    Title = accCount == 1 ? site.Name : (a == 0 ? "常用号" : "小号"),
                    Username = site.Kind switch
                    {
                        // 手机号即登录账号式
                        AccKind.Phone => Phone(rnd),
                        // 邮箱式：拼音 + 数字 + 邮箱后缀，后缀从几家常用邮箱里随机取
                        AccKind.Email => Names[rnd.Next(Names.Length)]
                            + rnd.Next(2, 99) + "@" + Mails[rnd.Next(Mails.Length)],
                        // 拼音用户名式，一半概率再拼个两位数字
                        _ => Names[rnd.Next(Names.Length)]
                            + (rnd.Next(2) == 0 ? rnd.Next(10, 99).ToString() : ""),
                    },
                    Password = Password(rnd),
                    PwSetAt = pwAt,
                    Url = "https://" + site.Host,
                    SortKey = sortKey++,
                    UpdatedAt = pwAt,
                });
            }
        }

        // Both builders set the same Schema and Rev; they differ only in Items and time.
        return new Vault
        {
            Schema = VaultModel.SchemaItems,
            Rev = 2,
            UpdatedAt = now,
            Items = items,
        };
    }

    // 大陆手机号：1 + {3,5,7,8,9} + 九位数字
    private static string Phone(Random rnd)
    {
        // The result is always 11 digits: "1", one of these five digits, then nine random digits.
        var keys = new[] { 3, 5, 7, 8, 9 };
        return "1" + keys[rnd.Next(keys.Length)]
            + new string(Enumerable.Repeat(0, 9).Select(_ => (char)('0' + rnd.Next(10))).ToArray());
    }

    // 回收站遍历用的固定小库：
    //   活着的平台（顶层，未删）
    //     └ 散账号（已删）
    //   已删平台（顶层，已删）
    //     ├ 账号甲、账号乙（已删）
    //   空平台（顶层，已删，没有名下账号）
    //   孤儿账号（已删，挂在一个不存在的平台下）
    public static Vault TrashWalk()
    {
        long now = Util.Time.NowMs();
        var items = new List<VaultItem>();
        // The local builder captures items, and SortKey reads items.Count before the Add it feeds,
        // so the seven entries get SortKey 1 to 7 in call order. Reordering the Add calls reorders
        // the keys. Live items get DeletedAt 0, and deleted ones share the same now.
        VaultItem Mk(string id, string? parent, string title, bool deleted) => new()
        {
            Id = id,
            ParentId = parent,
            Title = title,
            Kind = ItemKind.ENTRY,
            Deleted = deleted,
            DeletedAt = deleted ? now : 0,
            SortKey = items.Count + 1,
            UpdatedAt = now,
        };
        items.Add(Mk("tw-live-platform", null, "活着的平台", false));
        items.Add(Mk("tw-loose",         "tw-live-platform", "散账号", true));
        items.Add(Mk("tw-del-platform",  null, "已删平台", true));
        items.Add(Mk("tw-a1",            "tw-del-platform", "账号甲", true));
        items.Add(Mk("tw-a2",            "tw-del-platform", "账号乙", true));
        items.Add(Mk("tw-empty-platform", null, "空平台", true));
        // No item with this parent id is ever added, which makes this the orphan case.
        items.Add(Mk("tw-orphan",        "tw-no-such-platform", "孤儿账号", true));
        return new Vault { Schema = VaultModel.SchemaItems, Rev = 2, UpdatedAt = now, Items = items };
    }

    // 常见平台：平台名、官网域名、账号形态
    private record Site(string Name, string Host, AccKind Kind);

    private enum AccKind { Phone, Email, Handle }

    /// <summary>
    /// There are seventeen entries, so Take(11 to 14) in Random never runs short and always leaves
    /// out at least three sites.
    /// </summary>
    private static readonly Site[] Sites =
    {
        // 社交 / 支付 / 购物
        new("微信",       "wx.qq.com",        AccKind.Phone),
        new("支付宝",     "www.alipay.com",   AccKind.Phone),
        new("淘宝",       "www.taobao.com",   AccKind.Handle),
        new("京东",       "www.jd.com",       AccKind.Phone),
        new("微博",       "weibo.com",        AccKind.Handle),
        new("QQ",         "im.qq.com",        AccKind.Handle),
        // 邮箱体系
        new("网易邮箱",   "mail.163.com",     AccKind.Email),
        new("QQ 邮箱",    "mail.qq.com",      AccKind.Email),
        // 其他服务
        new("知乎",       "www.zhihu.com",    AccKind.Phone),
        new("哔哩哔哩",   "www.bilibili.com", AccKind.Handle),
        new("抖音",       "www.douyin.com",   AccKind.Phone),
        new("百度网盘",   "pan.baidu.com",    AccKind.Phone),
        new("美团",       "www.meituan.com",  AccKind.Phone),
        new("招商银行",   "www.cmbchina.com", AccKind.Phone),
        new("中国移动",   "www.10086.cn",     AccKind.Phone),
        new("公司邮箱",   "mail.example.com", AccKind.Email),
        new("学校教务",   "jwxt.example.edu.cn", AccKind.Handle),
    };

    // 拼音用户名池
    private static readonly string[] Names =
    {
        "xiaoming", "zhangwei", "liuyang", "wangfang", "chenjie", "zhaolei", "sunqi", "xiaoyu", "daming", "linlin",
    };

    // 密码词池：简单英文词
    private static readonly string[] Words =
    {
        "hello", "summer", "happy", "autumn", "moon", "sunshine", "flower", "river", "coffee", "travel",
    };

    // 常用邮箱后缀
    private static readonly string[] Mails = { "qq.com", "163.com", "gmail.com", "outlook.com", "126.com" };

    // 简单密码：词根（多为首字母大写）+ 年份或数字，部分带符号
    private static string Password(Random rnd)
    {
        string w = Words[rnd.Next(Words.Length)];
        // Every word has at least two letters, so the slice is never empty. For example, "coffee"
        // becomes "Coffee".
        string cap = char.ToUpper(w[0]) + w[1..];
        // There are four equally likely shapes. Branch 2 keeps the lowercase word, as in
        // "river#48213". The others use the capitalized form, for example branch 0 gives
        // "Moon1998" with a year from 1970 to 2005.
        return rnd.Next(4) switch
        {
            0 => cap + rnd.Next(1970, 2006),
            1 => cap + rnd.Next(100, 9999) + "!",
            2 => w + "#" + rnd.Next(10000, 99999),
            _ => cap + rnd.Next(10, 99) + new[] { "!", "@", "#", "." }[rnd.Next(4)] + rnd.Next(100, 999),
        };
    }
}
