/*
 * Builds an import plan by matching incoming top-level platforms to active local ones by trimmed
 * title and by token-ness. It then matches the accounts under each platform, first by username and
 * title, then by username alone. Anything without a match becomes an addition. Each differing
 * field becomes a conflict that carries a delegate returning an updated clone of the local item.
 * The used-Id sets keep matching one-to-one, so each local item is claimed by at most one incoming
 * item.
 */
using RalriNor.Core.Model;
using RalriNor.Core.Crypto;

namespace RalriNor.Core.Import;

/// <summary>导入合并的核心：判重、决定新增，找出冲突交给人选。</summary>
public static class ImportPlanner
{
    public static ImportPlan Plan(IReadOnlyList<VaultItem> incoming, IReadOnlyList<VaultItem> local, string label)
    {
        // Deleted local items can never be matched, so an incoming platform whose only local twin
        // is deleted is added as new.
        List<VaultItem> active = local.Where(i => !i.Deleted).ToList();

        // 本机一个条目都没有：全盘新增，不存在冲突
        if (active.Count == 0)
        {
            return new ImportPlan
            {
                Additions = incoming.ToList(),
                Conflicts = new List<ImportConflict>(),
                SourceLabel = label,
            };
        }

        var additions = new List<VaultItem>();
        var conflicts = new List<ImportConflict>();

        // 同一个本机条目不能被两个导入项匹配，否则改到后面的会静悄悄顶掉前面的
        var usedPlatforms = new HashSet<string>();
        var usedAccounts = new HashSet<string>();

        // Only top-level items drive the loop; children are reached through their parent's Id
        // further down.
        foreach (VaultItem inc in incoming.Where(i => i.ParentId == null))
        {
            // A platform counts as a token platform if it has the TokenHost flag or
            // VaultModel.IsToken says so. A password platform and a token platform with the same
            // title therefore never match.
            bool incToken = inc.TokenHost || VaultModel.IsToken(inc);
            VaultItem? match = active.FirstOrDefault(it =>
                it.ParentId == null
                && (it.TokenHost || VaultModel.IsToken(it)) == incToken
                && it.Title.Trim() == inc.Title.Trim()
                && !usedPlatforms.Contains(it.Id));

            if (match == null)
            {
                // 本机没这个平台，把它连同账户一起带过来
                additions.Add(inc);
                // The platform is added unchanged, with its own Id, so its children's ParentId
                // values still point at it.
                additions.AddRange(incoming.Where(k => k.ParentId == inc.Id));
                continue;
            }
            usedPlatforms.Add(match.Id);

            // The name is used only as the label shown with each conflict.
            string platformName = inc.Title.Length > 0 ? inc.Title : "（未命名平台）";

            // 平台级：网址两边都写了且不一样，才算冲突；一边空着不算
            if (match.Url.Length > 0 && inc.Url.Length > 0 && match.Url.Trim() != inc.Url.Trim())
            {
                // The delegate changes only Url on a clone, leaving the item it receives
                // untouched.
                conflicts.Add(new ImportConflict
                {
                    ItemId = match.Id,
                    Context = platformName,
                    Field = "网址",
                    LocalValue = match.Url,
                    ImportedValue = inc.Url,
                    ApplyImported = it => { var c = it.Clone(); c.Url = inc.Url; return c; },
                });
            }

            // Each child of the incoming platform is looked for among the local children of the
            // matched platform.
            foreach (VaultItem kid in incoming.Where(k => k.ParentId == inc.Id))
            {
                // 先按用户名加标题对应；对不上再只按用户名找（导入项没有用户名时不找）
                VaultItem? localKid =
                    active.FirstOrDefault(it => it.ParentId == match.Id
                        && it.Username.Trim() == kid.Username.Trim()
                        && it.Title.Trim() == kid.Title.Trim()
                        && !usedAccounts.Contains(it.Id))
                    ?? active.FirstOrDefault(it => it.ParentId == match.Id
                        && kid.Username.Trim().Length > 0
                        && it.Username.Trim() == kid.Username.Trim()
                        && !usedAccounts.Contains(it.Id));

                // An unmatched account is re-parented onto the local platform's Id, because the
                // incoming platform is not added in this branch.
                if (localKid == null)
                {
                    VaultItem added = kid.Clone();
                    added.ParentId = match.Id;
                    additions.Add(added);
                    continue;
                }
                usedAccounts.Add(localKid.Id);

                // The label reads, for example, "Mail › alice", or uses the account title when the
                // username is empty.
                string kidContext = kid.Username.Length > 0 ? platformName + " › " + kid.Username : platformName + " › " + kid.Title;

                // The check compares trimmed values, but the conflict stores and applies the
                // untrimmed originals.
                void Difference(string name, string a, string b, Func<VaultItem, VaultItem> apply)
                {
                    if (a.Trim() == b.Trim()) return;
                    conflicts.Add(new ImportConflict
                    {
                        ItemId = localKid.Id,
                        Context = kidContext,
                        Field = name,
                        LocalValue = a,
                        ImportedValue = b,
                        ApplyImported = apply,
                    });
                }

                // 账户级：两边去掉首尾空白后不一样就算冲突
                Difference("标题", localKid.Title, kid.Title, it => { var c = it.Clone(); c.Title = kid.Title; return c; });
                // A title conflict can only come from the username-only fallback, since the first
                // lookup already requires equal trimmed titles.
                Difference("备注", localKid.Note, kid.Note, it => { var c = it.Clone(); c.Note = kid.Note; return c; });

                // Token accounts compare only their TOTP settings. The continue below skips the
                // password and URL checks for them.
                if (VaultModel.IsToken(kid))
                {
                    TotpConfig? lcfg = localKid.Totp;
                    TotpConfig? icfg = kid.Totp;
                    // If the incoming account has no TOTP config, nothing is compared for it.
                    if (icfg != null)
                    {
                        // A missing local config compares as an empty secret, so any non-blank
                        // imported secret conflicts. The three checks below then skip because lcfg
                        // is null, and applying the secret takes the whole imported config.
                        Difference("密钥", lcfg?.Secret ?? "", icfg.Secret, it =>
                        {
                            var c = it.Clone();
                            // Starts from the item's settings when they exist, so choosing the
                            // secret leaves algorithm, digits and period as they are locally or
                            // as an earlier choice set them.
                            c.Totp ??= icfg.Clone();
                            c.Totp.Secret = icfg.Secret;
                            return c;
                        });
                        // 算法、位数、周期两边不同也算：哪怕密钥没变，本机生成的码可能就对不上
                        if (lcfg != null && lcfg.Algorithm != icfg.Algorithm)
                        {
                            // Algorithm, digits and period are compared without trimming and only
                            // when a local config exists. If the item has lost its config,
                            // applying one of these fields starts from a clone of the local
                            // config.
                            conflicts.Add(new ImportConflict
                            {
                                ItemId = localKid.Id, Context = kidContext, Field = "算法",
                                LocalValue = lcfg.Algorithm.ToString(), ImportedValue = icfg.Algorithm.ToString(),
                                ApplyImported = it => { var c = it.Clone(); c.Totp ??= lcfg.Clone(); c.Totp.Algorithm = icfg.Algorithm; return c; },
                            });
                        }
                        if (lcfg != null && lcfg.Digits != icfg.Digits)
                        {
                            // The "位" and "秒" suffixes are added for display only; the applied
                            // value is the plain number.
                            conflicts.Add(new ImportConflict
                            {
                                ItemId = localKid.Id, Context = kidContext, Field = "位数",
                                LocalValue = $"{lcfg.Digits} 位", ImportedValue = $"{icfg.Digits} 位",
                                ApplyImported = it => { var c = it.Clone(); c.Totp ??= lcfg.Clone(); c.Totp.Digits = icfg.Digits; return c; },
                            });
                        }
                        if (lcfg != null && lcfg.Period != icfg.Period)
                        {
                            conflicts.Add(new ImportConflict
                            {
                                ItemId = localKid.Id, Context = kidContext, Field = "周期",
                                LocalValue = $"{lcfg.Period} 秒", ImportedValue = $"{icfg.Period} 秒",
                                ApplyImported = it => { var c = it.Clone(); c.Totp ??= lcfg.Clone(); c.Totp.Period = icfg.Period; return c; },
                            });
                        }
                    }
                    continue;
                }

                // Password accounts compare password and URL, using the same trimmed rule as title
                // and note.
                Difference("密码", localKid.Password, kid.Password, it => { var c = it.Clone(); c.Password = kid.Password; return c; });
                Difference("网址", localKid.Url, kid.Url, it => { var c = it.Clone(); c.Url = kid.Url; return c; });
            }
        }

        return new ImportPlan { Additions = additions, Conflicts = conflicts, SourceLabel = label };
    }
}
