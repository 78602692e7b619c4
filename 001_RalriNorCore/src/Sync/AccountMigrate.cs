/*
 * Moves the local account into a WebDAV slot, brings it back to purely local, and changes the
 * account code. The identity file user.pmu decides whether a slot is empty, belongs to this
 * account, belongs to another account, or holds foreign files. A migration runs through several
 * calls that share static state. Prepare saves the credentials, marks the migration as in flight
 * and classifies the slot. VerifyRemoteMaster may stash the cloud identity, and ScanConflicts
 * records the differing items. ToCloud consumes all of this, and Abort or any failed path rolls it
 * back by wiping the WebDAV configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Util;

namespace RalriNor.Core.Sync;

/// <summary>
/// WebDAV 号位迁移：本地账户 ↔ 网盘账户。
///
/// 靠网盘号位里的 user.pmu 判断号位状态：
///   空号位 —— 没有任何文件，可以直接迁入
///   自己的 —— 和本机是同一个账户
///   别人的 —— 是另一个账户，拒绝，不碰
///   外来的 —— 有文件，但没有本程序的账户身份
///
/// 网盘号位里的库密钥不会让当前会话自动切换，
/// 除非用户在迁移界面明确选择“改用网盘库”。
/// </summary>
public static class AccountMigrate
{
    /// <summary>
    /// The slot classification Prepare returns. Error covers both bad input and connection
    /// exceptions.
    /// </summary>
    public enum Slot { Empty, Mine, Other, Foreign, Error }

    public sealed record Result(bool Ok, string Message);

    public sealed record Preflight(Slot Slot, string Message = "", string RemoteUserId = "");

    /// <summary>
    /// TakesCloudKey is true only when the cloud identity opens as the same user and its Vk bytes
    /// differ from the current session's Vk.
    /// </summary>
    public sealed record RemoteCheck(bool Ok, bool SameUser, string Message = "", bool TakesCloudKey = false);

    /// <summary>
    /// Both full items are kept so ApplyPicks can clone whichever side the user chose. Id comes
    /// from the decoded remote item, not the hashed file name.
    /// </summary>
    public sealed record Conflict(string Id, string Label, VaultItem Local, VaultItem Remote);

    /// <summary>
    /// The AccountFolder value from before the first Prepare. Because of ??=, repeated Prepare
    /// calls keep the first value, so Abort restores that one.
    /// </summary>
    private static string? _originalFolder;

    /// <summary>迁移进行中：Prepare 之后、ToCloud / Abort 之前。</summary>
    private static bool _inFlight;

    /// <summary>
    /// Set by VerifyRemoteMaster and read by ToCloud. It is cleared by Abort and by a successful
    /// ToCloud.
    /// </summary>
    private static CloudTake? _pendingCloudTake;

    /// <summary>
    /// The last ScanConflicts result. ApplyPicks only looks ids up here, so picks for ids that were
    /// never scanned are ignored.
    /// </summary>
    private static List<Conflict> _conflicts = new();

    private sealed record CloudTake(UserFileFormat.ParsedUserFile Parsed, UserFileFormat.UserSession Opened, string Master);

    /// <summary>
    /// Takes the first configured sync backend. Null means no WebDAV channel is usable.
    /// </summary>
    private static ItemBox? Box() => SyncManager.Backends().FirstOrDefault(b => b.IsConfigured());

    /// <summary>用本机身份文件核验账户密码：对了返回 null，不对返回提示。会话里还没有身份时顺手接上。</summary>
    public static string? VerifyLocalMaster(string master)
    {
        if (string.IsNullOrEmpty(master)) return "请输入账户密码";

        var localFile = Files.ReadText(DataPaths.UserFile);
        if (localFile is null) return "读不到本机的账户身份文件，先重新解锁一次";

        var parsed = TryParse(localFile);
        if (parsed is null) return "本机的账户身份文件读不出来";

        // Opens the identity with the cached pepper, unlike the cloud check, which uses the pepper
        // stored in the file itself.
        var opened = UserFileFormat.OpenWithMaster(parsed, master, AppState.CachedPepper());
        if (opened is null) return "账户密码不对";

        // A correct password also has a side effect: if the session has no identity yet, it adopts
        // the one just opened.
        if (AppState.UserSession is null) AppState.AdoptIdentity(opened);
        return null;
    }

    /// <summary>预检网盘号位：记下网盘配置，扫描号位，判断号位状态。</summary>
    public static Preflight Prepare(string url, string user, string pass)
    {
        // Allowed only in local mode, or when Prepare is called again during a migration that is
        // already in flight.
        if (!AccountMode.IsLocal() && !_inFlight)
            return new Preflight(Slot.Error, "这个账户已经连在网盘上了");

        var code = (SettingsStore.Current.AccountCode ?? "").Trim();
        if (code.Length == 0)
            return new Preflight(Slot.Error, "本机还没有账户代码，先完成建档");

        if (url.Trim().Length == 0 || user.Trim().Length == 0 || pass.Length == 0)
            return new Preflight(Slot.Error, "网盘地址、账号、网盘密码三样都要填");

        if (url.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !SettingsStore.Current.AllowInsecureWebdav)
            return new Preflight(Slot.Error, "地址是 http://：先打开「允许明文连接」，否则程序不会发出任何数据");

        // From here on state is changed before any network call. That is why the exception path
        // below must call Abort, which clears the saved credentials and restores the folder.
        _originalFolder ??= SettingsStore.Current.AccountFolder;
        _inFlight = true;
        WebdavJoin.SaveCredentials(url, user, pass);

        //AccountFolder 空的时候沿用账户代码，先落盘再扫描
        SettingsStore.Update(s =>
        {
            // An existing AccountFolder is kept. The account code is used only when the folder is
            // blank.
            if (string.IsNullOrWhiteSpace(s.AccountFolder)) s.AccountFolder = code;
        });
        try
        {
            WebdavJoin.ScanAccounts();
            var box = Box();
            if (box is null) return new Preflight(Slot.Error, "WebDAV 还没配齐：地址、账号、网盘密码三样都要填");

            var ident = box.Get(IdentitySync.IdentityFile);
            if (string.IsNullOrWhiteSpace(ident))
            {
                // Missing directories count as zero through SafeList. For example, 0 files gives
                // Empty, while 3 in items and 1 in trash gives Foreign with the count 4.
                var count = SafeList(box, "items").Count + SafeList(box, "trash").Count;
                return count == 0 ? new Preflight(Slot.Empty) : new Preflight(Slot.Foreign, $"这个号位里有 {count} 个文件，但没有账户身份");
            }

            var parsed = TryParse(ident);
            // If the identity text exists but does not parse, the slot is treated as foreign
            // rather than as another user's.
            if (parsed is null) return new Preflight(Slot.Foreign, "这个号位上的文件不是本程序的账户身份");

            var localUser = LocalUserId();
            // Mine needs a readable local identity with the same UserId. If the local file is
            // unreadable, any parsed cloud identity is classed as Other.
            return new Preflight(!string.IsNullOrEmpty(localUser) && parsed.UserId == localUser ? Slot.Mine : Slot.Other, "", parsed.UserId);
        }
        catch (Exception ex)
        {
            // Abort undoes the saved credentials and the in-flight flag before the error is
            // reported.
            Abort();
            var msg = (ex.Message ?? "").Trim();
            return new Preflight(Slot.Error, msg.Length > 0 ? msg : "连不上网盘，检查地址、账号和网盘密码");
        }
    }

    private static List<string> SafeList(ItemBox box, string dir)
    {
        // Every exception from List is swallowed, not only a missing directory, and the result
        // becomes an empty list.
        try { return box.List(dir); }
        catch (Exception) { return new List<string>(); }   //目录不存在 = 没有
    }

    private static string? LocalUserId()
    {
        var local = Files.ReadText(DataPaths.UserFile);
        // Returns null when the local identity file is missing or does not parse.
        return local is null ? null : TryParse(local)?.UserId;
    }

    /// <summary>
    /// 按网盘上的身份文件核验账户密码。同一账户但库密钥和本机不一样时，
    /// 记下云端身份，等 ToCloud 改用网盘库。
    /// </summary>
    public static RemoteCheck VerifyRemoteMaster(string master)
    {
        if (string.IsNullOrEmpty(master)) return new RemoteCheck(false, false, "请输入账户密码");

        var box = Box();
        if (box is null) return new RemoteCheck(false, false, "网盘通道不可用，请返回重填");

        var ident = box.Get(IdentitySync.IdentityFile);
        if (string.IsNullOrWhiteSpace(ident)) return new RemoteCheck(false, false, "读不到云端的账户身份");

        var parsed = TryParse(ident);
        if (parsed is null) return new RemoteCheck(false, false, "云端的账户身份读不出来");

        // 用 .pmu 自己记的 pepper 开
        var opened = UserFileFormat.OpenWithMaster(parsed, master);
        if (opened is null) return new RemoteCheck(false, false, "账户密码不对");

        var localUser = LocalUserId();
        // sameUser is false whenever the local identity cannot be read, even if the password
        // opened the cloud file.
        var sameUser = !string.IsNullOrEmpty(localUser) && opened.UserId == localUser;

        // 同账户但库密钥和本机不一样 = 云端号位是另一台设备包的密钥
        var localVk = AppState.Session?.Vk;
        // With no unlocked session Vk, takesKey stays false and no cloud key is ever stashed.
        var takesKey = sameUser && localVk is not null
            && !opened.Vk.SequenceEqual(localVk);

        // Every call that gets this far overwrites the stash. A later verify that does not take
        // the key clears an earlier pending take.
        _pendingCloudTake = takesKey && sameUser ? new CloudTake(parsed, opened, master) : null;
        return new RemoteCheck(true, sameUser, "", takesKey);
    }

    /// <summary>
    /// 云端和本机对同一条目都改过且内容不一样 —— 返回两边原文，让界面问你留哪个。
    /// 没有"拣较新的"。
    /// </summary>
    public static List<Conflict> ScanConflicts()
    {
        var box = Box();
        // While a cloud take is pending, remote names are matched and blobs decrypted with the
        // cloud Vk, so they line up with what is stored in the slot.
        var vk = _pendingCloudTake?.Opened.Vk ?? AppState.Session?.Vk;   //两种钥匙都可能要扫
        if (box is null || vk is null) return new();

        var remote = new Dictionary<string, (long updatedAt, string bucket)>();
        foreach (var bucket in new[] { "items", "trash" })
            foreach (var name in SafeList(box, bucket))
            {
                var split = ItemNaming.ParseName(name);
                if (split is null) continue;
                // Keeps only the newest timestamp per hashed id across both buckets. If an id
                // appears in items at 100 and in trash at 120, the trash entry at 120 wins.
                if (!remote.TryGetValue(split.Value.itemId, out var cur) || split.Value.updatedAt > cur.updatedAt)
                    remote[split.Value.itemId] = (split.Value.updatedAt, bucket);
            }

        var local = new Dictionary<string, VaultItem>();
        foreach (var it in AppState.ItemsForSync())
            local[ItemCrypto.ItemIdHash(vk, it.Id)] = it;

        // Titles are keyed by the plain item Id so LabelOf can resolve a ParentId to a folder
        // name. For duplicate ids the first title is used.
        var titles = AppState.Vault.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First().Title);

        var list = new List<Conflict>();
        foreach (var (id, (remoteAt, bucket)) in remote)
        {
            if (!local.TryGetValue(id, out var lv)) continue;
            if (remoteAt == lv.UpdatedAt) continue;                         //时间戳一样就当一样
            // Rebuilds the exact remote file name from the hashed id and the winning timestamp.
            var blob = box.Get(bucket + "/" + ItemNaming.FileName(id, remoteAt));
            // Remote blobs that are missing, cannot be decrypted or cannot be decoded are skipped
            // silently and never reported as conflicts.
            if (string.IsNullOrWhiteSpace(blob)) continue;
            var json = ItemCrypto.Decrypt(vk, blob);
            if (json is null) continue;
            var rv = ItemJson.Decode(json);
            if (rv is null || SameContent(rv, lv)) continue;                //时间戳不同但内容一样不算冲突
            // The label is built from the local copy. The Id is the remote item's plain Id, and
            // ApplyPicks matches the picks keys against it.
            list.Add(new Conflict(rv.Id, LabelOf(lv, titles), lv, rv));
            // Reporting stops at 60 conflicts. Any further differing items are not listed and
            // cannot be picked.
            if (list.Count >= 60) break;
        }
        // Kept for ApplyPicks, which can only resolve conflicts from the most recent scan.
        _conflicts = list;
        return list;
    }

    private static string LabelOf(VaultItem item, Dictionary<string, string> titles)
    {
        // For example, a parent titled Mail with a blank username and the title Work gives "Mail /
        // Work". With no parent and no name, it gives the unnamed placeholder.
        var folder = item.ParentId is not null && titles.TryGetValue(item.ParentId, out var f) ? f : "";
        var name = !string.IsNullOrWhiteSpace(item.Username) ? item.Username : item.Title;
        return string.IsNullOrWhiteSpace(folder) ? (string.IsNullOrWhiteSpace(name) ? "（未命名）" : name)
            : string.IsNullOrWhiteSpace(name) ? folder : folder + " / " + name;
    }

    /// <summary>
    /// 把当前本地库迁到 WebDAV 号位。号位里是别的账户时拒绝，并退回本地账户。
    /// picks 里每条冲突一个标记：true 用远程进库，false 保留本地；没给齐的不改。
    /// </summary>
    public static Result ToCloud(string url, string user, string pass, string master = "", IReadOnlyDictionary<string, bool>? picks = null)
    {
        // 会话没解锁时 Vk 是 null
        if (!AccountMode.IsLocal() && !_inFlight) return new Result(false, "这个账户已经连在网盘上了");
        // ToArray takes a snapshot of the session Vk, which is used for the upload unless a cloud
        // take replaces it below.
        var vk = AppState.Session?.Vk?.ToArray();
        if (vk is null) return new Result(false, "请先用账户密码解锁一次，再迁移账户");

        var code = (SettingsStore.Current.AccountCode ?? "").Trim();
        if (code.Length == 0) return new Result(false, "本机还没有账户代码，先完成建档");

        var localFile = Files.ReadText(DataPaths.UserFile);
        var localParsed = localFile is null ? null : TryParse(localFile);
        if (localParsed is null) return new Result(false, "读不到本机的账户身份文件，先重新解锁一次");

        // The master password is optional here. An empty string skips verification, while a wrong
        // one stops the migration before any network call.
        if (master.Length > 0)
        {
            var bad = VerifyLocalMaster(master);
            if (bad is not null) return new Result(false, bad);     //账户密码核验不过就不往下走
        }

        // Unlike Prepare, this path does not record _originalFolder or set the in-flight flag. Its
        // failure branches still wipe the WebDAV configuration.
        WebdavJoin.SaveCredentials(url, user, pass);
        SettingsStore.Update(s =>
        {
            if (string.IsNullOrWhiteSpace(s.AccountFolder)) s.AccountFolder = code;
        });
        try
        {
            WebdavJoin.ScanAccounts();
            var box = Box() ?? throw new Exception("WebDAV 还没配齐：地址、账号、网盘密码三样都要填");

            var cloudIdent = box.Get(IdentitySync.IdentityFile);
            // An empty cloud identity lets the migration proceed as if into an empty slot.
            if (!string.IsNullOrEmpty(cloudIdent))
            {
                var cloud = TryParse(cloudIdent);
                // An unparsable identity is refused the same way as another user's. Both reset
                // in-flight state and fall back to local.
                if (cloud is null || cloud.UserId != localParsed.UserId)
                {
                    _inFlight = false;
                    ForgetCloudConfig();
                    return new Result(false, $"网盘上已经有一个账户代码为 {code} 的账户，换一个网盘目录再试");
                }
            }

            // 用户明确选了「改用网盘库」：先按网盘库重开一遍，再走下面的上传
            var take = _pendingCloudTake;
            // The stash is only used if it belongs to the same UserId as the local identity file.
            // AdoptCloudIdentity returns an error text, or null on success.
            if (take is not null && take.Opened.UserId == localParsed.UserId)
            {
                var adopt = AppState.AdoptCloudIdentity(take.Parsed, take.Opened, take.Master, take.Opened.Pepper, true);
                if (adopt is not null)
                {
                    _inFlight = false;
                    ForgetCloudConfig();
                    return new Result(false, adopt);
                }
                // Reloads the key after adoption, so the upload uses the cloud library's Vk.
                vk = AppState.Session?.Vk?.ToArray();           //换成网盘库的钥匙，下面上传用它
                if (vk is null)
                {
                    _inFlight = false;
                    ForgetCloudConfig();
                    return new Result(false, "接管云端库密钥后会话丢失，请重新解锁再试");
                }
            }

            // 冲突项没选就不改任何一边
            if (picks is not null && picks.Count > 0) ApplyPicks(picks);

            var r = ItemSync.RunOnce(box, vk);
            // Success is judged by reading the identity back from the slot after the run and
            // checking its UserId, not by the upload count.
            var again = TryParse(box.Get(IdentitySync.IdentityFile) ?? "");
            if (again is null || again.UserId != localParsed.UserId)
            {
                // 配齐了 WebDAV 却没传上去：退回本地账户
                _inFlight = false;
                ForgetCloudConfig();
                return new Result(false, r.IdentityNote.Length > 0 ? r.IdentityNote : "账户身份没能传上网盘，已退回本地账户");
            }

            // All migration state is cleared before sealing. The two device flags are reset only
            // on this successful path.
            _originalFolder = null;
            _inFlight = false;
            _pendingCloudTake = null;
            _conflicts = new();
            SettingsStore.Update(s => { s.DeviceDowngraded = false; s.MasterRotatedLocked = false; });
            // Seal failure still wipes the WebDAV configuration, even though the upload has
            // already happened.
            if (!SealCloudConfig())
            {
                ForgetCloudConfig();
                return new Result(false, "网盘配置没能写进本机，已退回本地账户，请重试");
            }
            return new Result(true, r.Uploaded > 0 ? $"已上传 {r.Uploaded} 条" : "");
        }
        catch (Exception ex)
        {
            // Any exception during scan, adoption or upload ends the migration and clears the
            // credentials. The exception message is passed through when it is not blank.
            _inFlight = false;
            ForgetCloudConfig();
            var m = (ex.Message ?? "").Trim();
            return new Result(false, m.Length > 0 ? m : "迁移失败，账户仍是本地账户");
        }
    }

    /// <summary>
    /// Runs the blocking migration on the thread pool and returns its Result unchanged.
    /// </summary>
    public static Task<Result> ToCloudAsync(string url, string user, string pass, string master = "", IReadOnlyDictionary<string, bool>? picks = null)
        => Task.Run(() => ToCloud(url, user, pass, master, picks));

    /// <summary>按用户的选择把冲突条目写回本地库，时间戳取两边较新的再加一。</summary>
    private static void ApplyPicks(IReadOnlyDictionary<string, bool> picks)
    {
        var forced = new List<VaultItem>();
        foreach (var (id, useRemote) in picks)
        {
            var conflict = _conflicts.FirstOrDefault(x => x.Id == id);
            if (conflict is null) continue;
            // The chosen side is cloned, so the item stored in _conflicts is never mutated.
            var won = CloneItem(useRemote ? conflict.Remote : conflict.Local);
            // The winner is made newer than both copies. For example, Local 100 and Remote 140
            // give 141 whichever side was chosen.
            won.UpdatedAt = Math.Max(conflict.Local.UpdatedAt, conflict.Remote.UpdatedAt) + 1;
            forced.Add(won);
        }
        // Nothing is applied when no pick matched a scanned conflict.
        if (forced.Count > 0) AppState.ApplySyncItems(forced);
    }

    /// <summary>深拷贝（json 往返）。</summary>
    private static VaultItem CloneItem(VaultItem item) => ItemJson.Decode(ItemJson.Encode(item)) ?? item;

    /// <summary>把云端 WebDAV 配置写进设置并确认落盘，最多试三次。</summary>
    private static bool SealCloudConfig()
    {
        // Each attempt saves the settings, then re-reads the file from disk. The attempt only
        // counts when the stored URL and user are both non-blank.
        for (var i = 0; i < 3; i++)
        {
            SettingsStore.Save();
            var text = Files.ReadText(DataPaths.SettingsFile);
            var saved = string.IsNullOrWhiteSpace(text) ? null : Json.Parse<Settings>(text);
            if (saved is not null && !string.IsNullOrWhiteSpace(saved.WebdavUrl) && !string.IsNullOrWhiteSpace(saved.WebdavUser))
                return true;
        }
        // Returns false after three attempts in which the saved file never showed a WebDAV URL and
        // user.
        return false;
    }

    /// <summary>扣掉时间戳后 JSON 是否一样 —— 区分"同一内容双方都动过"和"真改了字段"。</summary>
    private static bool SameContent(VaultItem a, VaultItem b)
    {
        // Both clones have UpdatedAt zeroed, so two items that differ only in timestamp encode to
        // the same JSON string.
        var x = CloneItem(a); x.UpdatedAt = 0;
        var y = CloneItem(b); y.UpdatedAt = 0;
        return ItemJson.Encode(x) == ItemJson.Encode(y);
    }

    /// <summary>取消迁移进行中的状态。没在迁移中就什么也不做。</summary>
    public static Result Abort()
    {
        // A pending cloud take is dropped even when no migration is in flight.
        _pendingCloudTake = null;
        if (!_inFlight) return new Result(true, "");
        _inFlight = false;
        var orig = _originalFolder;
        _originalFolder = null;
        _conflicts = new();
        ForgetCloudConfig();
        // The folder is restored only when Prepare recorded an original value.
        if (orig is not null) SettingsStore.Update(s => s.AccountFolder = orig);
        return new Result(true, "");
    }

    /// <summary>
    /// 换账户代码：挑一个网盘和本机都没用过的新代码，改写身份文件，
    /// 把本地账户目录搬过去，并更新设置和账户列表。
    /// </summary>
    public static Result ChangeCode()
    {
        var session = AppState.UserSession;
        if (session is null) return new Result(false, "请先用账户密码解锁一次，再换账户代码");

        var old = (SettingsStore.Current.AccountCode ?? "").Trim();
        if (old.Length == 0) return new Result(false, "本机还没有账户代码，先完成建档");
        if (DataPaths.AccountCode is null) return new Result(false, "这个账户还在老布局里，先重启一次再换号");

        var localFile = Files.ReadText(DataPaths.UserFile);
        var localParsed = localFile is null ? null : TryParse(localFile);
        if (localParsed is null) return new Result(false, "本机的账户身份文件读不出来");
        // Opening the profile needs the unlocked session's Vk. A locked session has already been
        // rejected above.
        var data = UserFileFormat.OpenProfile(localParsed, session.Vk);
        if (data is null) return new Result(false, "本机的账户身份解不开");

        HashSet<string> taken;
        try
        {
            // Codes already listed in the WebDAV account scan are avoided. Empty values are
            // dropped, and comparison ignores case.
            taken = new HashSet<string>((WebdavJoin.ScanAccounts() ?? new()).Select(kv => kv.Value).Where(v => v.Length > 0), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            taken = new(StringComparer.OrdinalIgnoreCase);   //连不上网盘时只避开本机已有的代码
        }
        // 本机另外各号位也别踩
        var mine = AccountRegistry.List().Select(a => a.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Draws random codes until one is not used in the cloud, not used on this device, and not
        // the old code.
        var newCode = AccountCode.Random(c => taken.Contains(c) || mine.Contains(c) || c == old);

        var next = data.Clone();
        next.AccountCode = newCode;
        // RewriteProfile returns both the new file text and the resulting session. The session is
        // adopted only after the directory move succeeds.
        var (blob, after) = UserFileFormat.RewriteProfile(session, next, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        // The identity file is rewritten before the directory is moved. If the move then fails,
        // the old file is written back, so nothing carries the new code.
        if (!Files.WriteText(DataPaths.UserFile, blob)) return new Result(false, "改写账户身份失败");

        // 把本地账户目录搬到新代码下
        string oldDir = DataPaths.AccountDirOf(old), newDir = DataPaths.AccountDirOf(newCode);
        try
        {
            // Any existing directory at the new path is deleted recursively first, so the move has
            // a free target.
            if (Directory.Exists(newDir)) Directory.Delete(newDir, true);
            Directory.CreateDirectory(Path.GetDirectoryName(newDir)!);
            // If the old directory does not exist, nothing is moved and the change still succeeds.
            if (Directory.Exists(oldDir)) Directory.Move(oldDir, newDir);
        }
        catch (Exception ex)
        {
            Files.WriteText(DataPaths.UserFile, localFile);
            return new Result(false, "搬账户目录失败：" + ex.Message);
        }
        DataPaths.SetAccount(newCode);
        SettingsStore.Update(s => { s.AccountCode = newCode; s.AccountFolder = newCode; });   //WebDAV 子目录跟着账户代码走
        AccountRegistry.ChangeCode(old, newCode);
        AppState.AdoptIdentity(after);
        // Set to the new code so a later Abort restores that folder and not the old one.
        _originalFolder = newCode;
        return new Result(true, newCode);
    }

    /// <summary>
    /// Nothing means this device was already absent from both lists, and ToLocal treats it like Ok.
    /// </summary>
    private enum LeaveResult { Ok, Nothing, Failed }

    /// <summary>把本机从账户的设备列表里摘掉：推送改写后的身份文件，再删掉网盘上本机的设备文件。</summary>
    private static LeaveResult LeaveDeviceList()
    {
        var devId = DeviceIdentity.DeviceId();
        var session = AppState.UserSession;                 //正常路径有的是会话
        if (session is null)
        {
            var vk = AppState.Session?.Vk;
            if (vk is not null)
            {
                var file = Files.ReadText(DataPaths.UserFile);
                var pf = file is null ? null : UserFileFormat.Parse(file);
                var pd = pf is null ? null : UserFileFormat.OpenProfile(pf, vk);
                if (pf is not null && pd is not null)
                    session = new UserFileFormat.UserSession(pf.UserId, pf.Rev, pf.UpdatedAt, vk, AppState.CachedPepper(), pf.KekSpec, pf.Salt, pf.Entries, pd, null, devId);
            }
        }
        if (session is null) return LeaveResult.Failed;
        // Removes only the device entries whose Id equals this device's id.
        var entries = session.Entries.Where(e => e.Type != UserFileFormat.EntryDevice || e.Id != devId).ToList();   //设备项 = Type 1
        var data = session.Profile.Clone();
        data.Devices.RemoveAll(d => d.DeviceId == devId);
        // Records this device as removed, with the current time.
        data.RemovedDevices = DeviceListMerge.WithRemoved(data.RemovedDevices, devId, Time.NowMs());
        if (entries.Count == session.Entries.Count && data.Devices.Count == session.Profile.Devices.Count)
            return LeaveResult.Nothing;                     //本来就不在列表里
        // Keeps the original profile alongside the filtered entries. RewriteProfile then produces
        // the text from the edited profile data.
        var before = new UserFileFormat.UserSession(session.UserId, session.Rev, session.UpdatedAt, session.Vk, session.Pepper, session.KekSpec, session.Salt, entries, session.Profile, session.PasswordKek, session.WriterDeviceId);
        // 云端身份没推上：不删设备文件
        if (!WebdavJoin.PushIdentityNow(UserFileFormat.RewriteProfile(before, data, devId, DeviceIdentity.PrivateKey()).Blob))
            return LeaveResult.Failed;
        WebdavJoin.DeleteDeviceFile(devId);
        return LeaveResult.Ok;
    }

    /// <summary>回到纯本地：核验账户密码，从设备列表里摘掉本机，更换本机库密钥，清掉网盘配置。</summary>
    public static Result ToLocal(string master = "")
    {
        if (AccountMode.IsLocal()) return new Result(false, "这个账户已经是本地账户");
        // Unlike ToCloud, an empty master password is rejected here through VerifyLocalMaster.
        var bad = VerifyLocalMaster(master);
        if (bad is not null) return new Result(false, bad);
        // Leaving the device list, rotating the key and clearing the configuration happen between
        // BeginAccountSwitch and EndAccountSwitch. The finally block always ends the switch.
        SyncManager.BeginAccountSwitch();
        LeaveResult leave;
        string? rotateError;
        try
        {
            // Any exception from leaving is downgraded to Failed, so key rotation and clearing the
            // configuration still run.
            try { leave = LeaveDeviceList(); } catch (Exception) { leave = LeaveResult.Failed; }
            rotateError = AppState.RotateLocalVaultKey(master);
            ForgetCloudConfig();
        }
        finally { SyncManager.EndAccountSwitch(); }
        // The result is Ok even when the device record or the key rotation failed. Those failures
        // only show up in the note.
        var note = leave == LeaveResult.Failed ? "账户已在本地。网盘上这台设备的记录没能摘掉（连不上），可以在别的设备上把它移除。" : "";
        if (rotateError is not null) note = (note.Length > 0 ? note + " " : "") + "本机密钥没能更换（" + rotateError + "）。";
        return new Result(true, note);
    }

    public static Task<Result> ToLocalAsync(string master = "") => Task.Run(() => ToLocal(master));

    public static void ForgetCloudConfig()
    {
        // Clears the URL and user, disables sync and resets the last sync time. AccountCode and
        // AccountFolder are left as they are.
        SettingsStore.Update(s => { s.WebdavUrl = ""; s.WebdavUser = ""; s.SyncEnabled = false; s.LastSyncAt = 0; });
        SecureStore.Remove(Secure.WebdavPass);
    }

    private static UserFileFormat.ParsedUserFile? TryParse(string text)
    {
        // Any parse exception becomes null, which callers report as an unreadable identity.
        try { return UserFileFormat.Parse(text); }
        catch (Exception) { return null; }   //Base64 解不开等异常一概当"读不出来"
    }
}
