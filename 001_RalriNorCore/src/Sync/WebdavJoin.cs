/*
 * Joins this device to an account stored on a WebDAV share, and writes or deletes identity files
 * there. Join checks its preconditions and starts a new cancellation token. LocateIdentity then
 * switches the global AccountFolder setting to each candidate folder and tries to open the
 * identity file with the master password and pepper. On success, Join commits that folder, adopts
 * the identity, pushes the local user file back and syncs at once. On failure, Join restores the
 * folder and code it found in the settings.
 */
namespace RalriNor.Core.Sync;

using System.Linq;
using RalriNor.Core.Crypto;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

// WebDAV 换设备认证：
//   这条设备的身份文件是 devices/<设备号>.pm。接入时优先用给定的账户代码
//   定位账户目录，其次才枚举各目录读 user.pmu，用账户密码解开。
public sealed class WebDavItemBox : ItemBox
{
    public string Name => "WebDAV 网盘";

    /// <summary>
    /// 180000 ms is three minutes between pulls.
    /// </summary>
    public long PullEveryMs => 180000;

    public bool IsConfigured() => WebDavBox.IsConfigured();
    public System.Collections.Generic.List<string> List(string dir) => WebDavBox.List(dir);
    public string? Get(string path) => WebDavBox.Get(path);
    public bool Put(string path, string body) => WebDavBox.Put(path, body);
    public void Del(string path) => WebDavBox.Delete(path);

    /// <summary>
    /// Returns false when there is no session key or when the stored file already decrypts to the
    /// same JSON. A failed read gives null, so the file gets written.
    /// </summary>
    public bool PutManifest(string json)
    {
        // 身份清单：devices/<设备号>.pm
        var vk = AppState.Session?.Vk?.ToArray();
        if (vk is null) return false;
        var path = $"devices/{DeviceIdentity.DeviceId()}.pm";
        // 内容没变不覆盖；读不到就覆盖
        var cur = RunCatching(() => Get(path));
        var already = cur?.Let(s => ItemCrypto.Decrypt(vk, s));
        if (already == json) return false;
        return Put(path, ItemCrypto.Encrypt(vk, json));
    }

    /// <summary>
    /// Any exception becomes default, which is null for the string read used here.
    /// </summary>
    private static T? RunCatching<T>(System.Func<T> f) { try { return f(); } catch { return default; } }
}

public static class WebdavJoin
{
    /// <summary>
    /// Only the latest join can be cancelled. An older join already sees StopRequested as true
    /// because _active no longer points to its token.
    /// </summary>
    public static void CancelJoin() => _active.Cancelled = true;

    private static bool StopRequested(JoinToken t) =>
        t.Cancelled || !ReferenceEquals(t, _active);

    /// <summary>
    /// URL and user are trimmed and sync is switched on. An empty password leaves the stored
    /// password untouched.
    /// </summary>
    public static void SaveCredentials(string url, string user, string pass)
    {
        SettingsStore.Update(s => { s.WebdavUrl = url.Trim(); s.WebdavUser = user.Trim(); s.SyncEnabled = true; });
        if (pass.Length > 0) SecureStore.Put(Secure.WebdavPass, pass);
    }

    /// <summary>
    /// Throws a readable message when an http address is blocked or the settings are incomplete.
    /// LocateIdentity treats each pair's Value as a folder name.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ScanAccounts()
    {
        if (WebDavBox.InsecureBlocked())
            throw new System.Exception("地址是 http:// 而没开「允许明文连接」");
        return WebDavBox.ListAccounts() ??
               throw new System.Exception("WebDAV 还没配齐：地址、账号、网盘密码三样都要填");
    }

    public static void SelectAccount(string folder) => SettingsStore.Update(s =>
    {
        s.AccountFolder = folder;
        // 目录名本身是有效账户代码时，同时记下账户代码
        if (folder.Length > 0 && AccountCode.IsValid(folder)) s.AccountCode = folder;
    });

    /// <summary>
    /// Empty means the identity file is missing or blank. Unreadable means it fails to parse.
    /// NoPasswordSlot means it parsed but has no password entry. Error means there is no configured
    /// backend or the read threw.
    /// </summary>
    public static ProbeResult Probe()
    {
        var box = CloudBox();
        if (box is null) return ProbeResult.Error;
        string? text;
        try { text = box.Get(IdentitySync.IdentityFile); }
        catch { return ProbeResult.Error; }

        if (string.IsNullOrEmpty(text)) return ProbeResult.Empty;
        var f = SafeParse(text);
        if (f is null) return ProbeResult.Unreadable;
        return f.Entries.Any(e => e.Type == UserFileFormat.EntryPassword)
            ? ProbeResult.HasIdentity
            : ProbeResult.NoPasswordSlot;
    }

    /// <summary>
    /// Points AccountFolder at the given folder only for this check, and the finally block restores
    /// it. The result is true only for a parsed file with no recovery entry, so a parsed file with
    /// no entries at all also counts. Missing or unparsable files give false.
    /// </summary>
    public static bool AccountNeedsRecovery(string folder)
    {
        if (folder.Length == 0) return false;
        var original = SettingsStore.Current.AccountFolder;
        SettingsStore.Update(s => s.AccountFolder = folder);
        try
        {
            var box = CloudBox();
            var text = box is null ? null : TryGet(box, IdentitySync.IdentityFile);
            var f = text is null ? null : SafeParse(text);
            return f is not null && f.Entries.All(e => e.Type != UserFileFormat.EntryRecovery);
        }
        finally { SettingsStore.Update(s => s.AccountFolder = original); }
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the user.
    /// </summary>
    public static string? Join(string master, string accountCode = "", bool stayInSetup = false,
        string? expectLocalCode = null)
    {
        if (master.Length == 0) return "请输入账户密码";

        var originalFolder = SettingsStore.Current.AccountFolder;
        var originalCode = SettingsStore.Current.AccountCode;
        // Every failure after this point goes through fail, so LocateIdentity's folder switching
        // never outlives a failed join.
        string? fail(string msg)
        {
            // 失败必须回到写入前的目录
            SettingsStore.Update(s => { s.AccountFolder = originalFolder; s.AccountCode = originalCode; });
            return msg;
        }

        if (WebDavBox.InsecureBlocked())
            return fail("地址是 http://：先打开「允许明文连接」，否则程序不会发出任何数据");
        // Returns without fail because nothing has been written yet.
        if (expectLocalCode is not null && !string.Equals(PinnedCode(), expectLocalCode, System.StringComparison.Ordinal))
            return "账户目录已切换，已中止接入（没有改动任何数据）";

        var token = new JoinToken();
        // Replacing _active is how older joins learn they should stop.
        _active = token;

        var pepper = AppState.UserSession?.Pepper ?? AppState.CachedPepper();
        (string folder, UserFileFormat.ParsedUserFile file, UserFileFormat.UserSession opened)? found = null;
        string? accessError = null;
        try { found = LocateIdentity(accountCode, master, pepper); }
        catch (IdentityAccessError e) { accessError = e.Message; }
        // A specific access error wins. Otherwise the wording depends on whether an account code
        // was typed.
        if (found is null)
            return fail(accessError ?? (accountCode.Trim().Length == 0
                ? "这个网盘目录里还没有账户，请先在其中一台设备上创建账户"
                : "账户代码或账户密码不对（也可能是网盘上还没有这个账户）"));
        if (StopRequested(token)) return fail("已取消");

        var (folder, parsed, opened) = found.Value;
        // Keeps an account code that is already set and only fills an empty one from the opened
        // profile.
        SettingsStore.Update(s => { s.AccountFolder = folder; if (s.AccountCode.Length == 0) s.AccountCode = opened.Profile.AccountCode; });
        // A cancel that arrives after this check still lets the adoption run, but it skips the
        // push and sync below.
        var stopping = StopRequested(token);

        var adopt = AppState.AdoptCloudIdentity(parsed, opened, master, pepper, stayInSetup);
        if (adopt is not null) return fail(adopt); // 失败仍回写入前目录
        if (stopping) return null;

        // 用本机账户文件覆盖云端，让其他设备看到新身份
        var box = CloudBox();
        if (box is not null)
        {
            // Overwriting the cloud copy with the local user file lets other devices see the newly
            // adopted identity.
            var mine = Files.ReadText(DataPaths.UserFile);
            if (mine is not null) Try(() => box.Put(IdentitySync.IdentityFile, mine));
        }
        AppState.ClearReauthGate();
        SyncManager.SyncNowBlocking(); // 接入成功后立刻同步一次
        return null;
    }

    private static string PinnedCode() =>
        string.IsNullOrWhiteSpace(DataPaths.AccountCode)
            ? SettingsStore.Current.AccountCode
            : DataPaths.AccountCode;

    /// <summary>
    /// The typed code is compared case-insensitively, but the pinned code is what gets passed on.
    /// expectLocalCode makes Join abort if the pinned code changes before it starts.
    /// </summary>
    public static string? Reauth(string accountCode, string master)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            return "请输入账户代码";
        var pinned = PinnedCode();
        if (string.IsNullOrWhiteSpace(pinned))
            return "账户目录未就位，请回到锁屏重新解锁";
        if (!string.Equals(accountCode.Trim(), pinned, System.StringComparison.OrdinalIgnoreCase))
            return "账户代码不对：再认证只能接回本机这个账户";
        return Join(master, pinned, stayInSetup: false, expectLocalCode: pinned);
    }

    /// <summary>
    /// Runs the blocking Reauth on the thread pool.
    /// </summary>
    public static System.Threading.Tasks.Task<string?> ReauthAsync(string accountCode, string master) =>
        System.Threading.Tasks.Task.Run(() => Reauth(accountCode, master));

    // 先试给定账户代码对应的目录，再试枚举到的其他目录；
    // 某个目录读不到或解不开就继续试下一个 —— 不让第一个空目录把别的账户遮住。
    private static (string folder, UserFileFormat.ParsedUserFile file, UserFileFormat.UserSession opened)?
        LocateIdentity(string accountCode, string master, byte[] pepper)
    {
        var code = (accountCode ?? "").Trim();
        var order = new System.Collections.Generic.List<string>();
        // The given code is tried first. Scanned folders follow and skip that code, so it is not
        // tried twice.
        if (code.Length > 0) order.Add(code);
        try
        {
            foreach (var (_, folder) in ScanAccounts())
                if (folder != code) order.Add(folder);
        }
        catch { /* 枚举失败时只试给定的代码 */ }

        // ??= keeps only the first error of each kind.
        string? netErr = null, openErr = null, parseErr = null;
        bool wrongCode = false, anyRead = false;
        foreach (var folder in order)
        {
            SettingsStore.Update(s => s.AccountFolder = folder);
            // The backend is fetched again after each folder switch, and a missing backend ends
            // the whole search with an error.
            var target = CloudBox()
                ?? throw new IdentityAccessError("网盘还没连上：地址 / 账号 / 网盘密码缺一样，或 http 地址没开「允许明文连接」");
            string? text;
            try { text = target.Get(IdentitySync.IdentityFile); }
            catch (System.Exception e) { netErr ??= e.Message; continue; }
            // An empty file does not count as read, so it cannot hide an error from another
            // folder.
            if (string.IsNullOrEmpty(text)) continue;

            var f = SafeParse(text);
            if (f is null) { parseErr ??= "内容不是有效的账户文件（可能损坏）"; continue; }
            anyRead = true;
            UserFileFormat.UserSession? u;
            try { u = UserFileFormat.OpenWithMaster(f, master, pepper); }
            catch (System.Exception e) { openErr ??= e.Message; continue; }
            if (u is null) continue;
            var profileCode = u.Profile.AccountCode;
            // This is an ordinal, case-sensitive comparison, and it applies only when both codes
            // are non-empty.
            if (code.Length > 0 && profileCode.Length > 0 &&
                profileCode != code) { wrongCode = true; continue; }
            return (folder, f, u);
        }
        // Errors are reported only when no folder matched. Network, parse and open errors surface
        // only if no file parsed at all, in that order of priority. Example: folder A fails on the
        // network and folder B parses but the password is wrong, so anyRead is true, wrongCode is
        // false, and the result is null.
        if (anyRead && wrongCode)
            throw new IdentityAccessError("这个账户代码和密码都对，但网盘上那份身份属于别的账户代码，请核对 8 位代码");
        if (!anyRead && netErr is not null) throw new IdentityAccessError("网盘读取失败：" + netErr);
        if (!anyRead && parseErr is not null) throw new IdentityAccessError("网盘上的账户文件读不出来：" + parseErr);
        if (!anyRead && openErr is not null) throw new IdentityAccessError("本机无法解开账户文件：" + openErr);
        return null;
    }

    private sealed class IdentityAccessError : System.Exception
    {
        public IdentityAccessError(string message) : base(message) { }
    }

    private sealed class JoinToken
    {
        /// <summary>
        /// volatile because the token is read from ReauthAsync's thread-pool thread and may be set
        /// by CancelJoin from another thread.
        /// </summary>
        public volatile bool Cancelled;
    }

    private static JoinToken _active = new();

    /// <summary>
    /// Picks the first configured backend in the order SyncManager returns them.
    /// </summary>
    private static ItemBox? CloudBox() => SyncManager.Backends().FirstOrDefault(b => b.IsConfigured());

    // 立刻把这台的账户文件推上网盘（不等同步间隔）
    public static bool PushIdentityNow(string blob)
    {
        var box = CloudBox();
        if (box is null) return false;
        try { return box.Put(IdentitySync.IdentityFile, blob); }
        catch { return false; }
    }

    // 移除设备：把它的身份文件从网盘删掉
    public static void DeleteDeviceFile(string deviceId)
    {
        var box = CloudBox();
        if (box is null) return;
        // Errors are ignored.
        try { box.Del($"devices/{deviceId}.pm"); }
        catch { }
    }

    private static string? TryGet(ItemBox box, string path)
    {
        try { return box.Get(path); }
        catch { return null; }
    }

    private static UserFileFormat.ParsedUserFile? SafeParse(string text)
    {
        try { return UserFileFormat.Parse(text); }
        catch { return null; }
    }

    /// <summary>
    /// Swallows any exception, so a failed identity push in Join does not stop the join.
    /// </summary>
    private static void Try(System.Action a) { try { a(); } catch { } }

    public enum ProbeResult { Empty, HasIdentity, NoPasswordSlot, Unreadable, Error }
}
