/*
 * Holds the process-wide runtime state of the vault app: lock status, the open vault key session,
 * the opened identity (PMU1) session and the in-memory vault items. Each unlock path (account
 * password, device key, PIN, recovery code) decrypts either the identity file or the older
 * whole-vault (PMV2) file, builds a VaultSession, caches the vault key in SecureStore and finishes
 * in MarkUnlocked. Item edits replace Vault through NewVault and then queue a background write in
 * SaveVaultCore; SaveGate and a sequence counter order those writes. Switching, creating and
 * logging into accounts repoint DataPaths at another account directory and call ReloadForDir, and
 * HomeSnapshot returns to the starting account afterwards. Nearly every state change ends with
 * Notifier.Raise so the UI re-reads these static members.
 */
namespace RalriNor.Core.State;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.Storage;
using RalriNor.Core.Sync;
using RalriNor.Core.Util;

/// <summary>唯一的运行时真相：锁状态、会话、数据。一切平台列同一份。</summary>
public static class AppState
{
    /// <summary>
    /// Ten minutes in milliseconds. RegisterAuthFailure restarts the failure streak at 1 once the
    /// last recorded LockUntil lies further in the past than this.
    /// </summary>
    private const long FailStreakResetMs = 600_000L;

    /// <summary>
    /// LoadForCurrentDir and Lock recompute this in the same order: the reauth gate first, then
    /// Locked when an identity file exists or the account is marked created, otherwise NeedSetup.
    /// </summary>
    public static AppStatus Status { get; private set; } = AppStatus.Locked;
    /// <summary>
    /// A null Session means no vault key is held. SaveVaultCore repacks the vault with this
    /// session's key and keyring entries, so every unlock path must set it before any save can
    /// reach disk. Lock and ReloadForDir zero its Vk bytes in place before dropping it.
    /// </summary>
    public static VaultSession? Session { get; private set; }
    /// <summary>
    /// Can stay null while Session is set: the legacy whole-vault unlock and the PIN unlock open
    /// the vault without opening the identity file.
    /// </summary>
    public static UserFileFormat.UserSession? UserSession { get; private set; }

    /// <summary>库内的设备清单：写入方就是当前设备，解锁/加入阶段的本机 Session 信任可靠</summary>
    public static List<UserDeviceRec> CurrentProfileDevices()
    {
        // The in-memory profile is preferred. Without one, a held vault key is used to re-read and
        // open the profile from the identity file on disk.
        var p = UserSession?.Profile;
        if (p == null)
        {
            var vk = Session?.Vk;
            if (vk != null)
            {
                var text = Files.ReadText(DataPaths.UserFile);
                var parsed = text == null ? null : UserFileFormat.Parse(text);
                if (parsed != null) p = UserFileFormat.OpenProfile(parsed, vk);
            }
        }
        // An empty list is returned when no profile can be obtained, so callers never receive
        // null.
        return p?.Devices ?? [];
    }
    /// <summary>
    /// Item operations never edit this object in place; they build a replacement through NewVault
    /// and assign it.
    /// </summary>
    public static Vault Vault { get; private set; } = VaultModel.Empty();

    /// <summary>本机生成的账户内容码</summary>
    public static string PendingRecoveryCode { get; private set; } = "";
    /// <summary>是否保留了快速解锁凭据（密钥缓存）</summary>
    public static bool QuickUnlockAvailable { get; private set; }
    /// <summary>
    /// Set by KdfAsync for the length of one background job. A second KdfAsync call made while it
    /// is true returns that call's onError value at once and is not queued.
    /// </summary>
    public static bool Busy { get; private set; }

    /// <summary>添加账户（新建/登录）正在进行，管理页按钮置灰</summary>
    public static bool AccountOpBusy { get; private set; }
    /// <summary>
    /// True only when both the PIN salt and the wrapped key are present in SecureStore. The stored
    /// length is not needed for this flag.
    /// </summary>
    public static bool PinConfigured { get; private set; }
    /// <summary>
    /// Zero whenever no PIN is configured or the stored length text does not parse as an integer.
    /// </summary>
    public static int PinLength { get; private set; }
    /// <summary>
    /// Set by MarkUnlocked and cleared only by ReloadForDir, so a plain Lock keeps it and later
    /// unlocks in the same process are not cold starts.
    /// </summary>
    public static bool UnlockedOnceInProcess { get; private set; }
    /// <summary>
    /// Set only by a manual Lock. Cleared by each successful unlock path and by ReloadForDir.
    /// </summary>
    public static bool UnlockChoiceRequired { get; private set; }
    /// <summary>注册/解锁后请求「设置 PIN」弹窗，由 UI 监听消费</summary>
    public static bool PinPromptPending { get; private set; }
    /// <summary>
    /// Only another name for MarkMasterRotated's persisted gate; it has no state of its own.
    /// </summary>
    public static bool ReauthRequired { get => MasterRotatedLocked; }
    public static bool IsColdStartUnlock { get => !UnlockedOnceInProcess; }

    /// <summary>最近一次后台写库是否成功</summary>
    public static bool LastSaveOk { get; set; } = true;

    // 串行化库文件写入：异步保存 + 后台 SaveVaultCore + SyncManager 都可能写 vault.pmv，
    // 两路并发会打架（最坏一路写出部分内容/失败）。每次保存都打包的是当前内存库态，
    // 串行后最后一次写入一定包含最新数据。
    private static readonly object SaveGate = new();
    /// <summary>
    /// _saveSeq is bumped once per save request. _savedSeq is read and written only inside SaveGate
    /// and holds the newest sequence already written. Example: saves 5 and 6 are queued and task 6
    /// takes the lock first; it writes and sets _savedSeq to 6, and task 5 then sees 5 &gt; 6 as
    /// false and skips its older snapshot.
    /// </summary>
    private static long _saveSeq, _savedSeq;

    /// <summary>本账户目录下是否已有这套身份</summary>
    public static bool HasUserFile() => Files.Exists(DataPaths.UserFile);

    /// <summary>
    /// 当前账户的身份文件文本（仅登录身份，没有任何库内容）。
    /// </summary>
    public static string? UserFileText() => Files.ReadText(DataPaths.UserFile);

    /// <summary>当前身份文件里有没有账户密码槽。没有的话 VerifyMaster 必然返回 null，
    /// 调用方必须把它识别成「这台设备上验证不了」，而不是「密码不对」。</summary>
    public static bool HasMasterSlot()
    {
        // With no identity session in memory this returns true. Only an open session that has no
        // password-type entry yields false.
        var s = UserSession;
        if (s == null) return true;
        return s.Entries.Any(e => e.Type == UserFileFormat.EntryPassword);
    }

    /// <summary>身份文件里有没有账户密码槽（加入前判能不能验主密码）</summary>
    public static bool CanVerifyMaster()
    {
        // Reads from disk instead of UserSession, so it works while locked. A missing or
        // unparsable file gives false.
        var text = Files.ReadText(DataPaths.UserFile);
        var parsed = text == null ? null : UserFileFormat.Parse(text);
        return parsed?.Entries.Any(e => e.Type == UserFileFormat.EntryPassword) == true;
    }

    /// <summary>跟踪最近一次操作时间</summary>
    public static long LastActivityMs { get; set; } = Time.NowMs();

    /// <summary>
    /// Only stamps the time; nothing in this class reads LastActivityMs.
    /// </summary>
    public static void NoteActivity() => LastActivityMs = Time.NowMs();

    /// <summary>自动生物识别的一次性标志</summary>
    private static bool _autoBioAttempted;

    /// <summary>每次锁定后只自动尝试一次生物识别</summary>
    public static bool TakeAutoBioAttempt()
    {
        // The first call after a reset returns true and every later call returns false. Lock and
        // ReloadForDir reset the flag, which gives one automatic attempt per locked period.
        if (_autoBioAttempted) return false;
        _autoBioAttempted = true;
        return true;
    }

    /// <summary>
    /// 启动入口。首次会把老的「一台电脑一份数据」自动装进当前账户；
    /// 之后再下次起，如果当前账户里什么都没有、而本机其他地方有账户，
    /// 直接指到那个账户，免得起来就是空的。
    /// </summary>
    private static bool _coldBootDone;

    /// <summary>
    /// A DataPaths override skips migration and account selection and uses the global directory
    /// (SetAccount(null)). Otherwise the current account is chosen first, then LoadForCurrentDir
    /// reads every store from that account's directory, and a device name is filled in if the
    /// loaded settings still lack one.
    /// </summary>
    public static void Boot()
    {
        // 测试运行的临时目录就是当前目录，不能去动它的账户目录
        if (DataPaths.Overridden) { DataPaths.SetAccount(null); } else
        {
            // Runs on every Boot call, before the once-per-process block below.
            AccountRegistry.MigrateLegacyIfNeeded();
            // The flag makes pruning and the redirect to another account happen at most once per
            // process, even when Boot is called again.
            if (!_coldBootDone)
            {
                _coldBootDone = true;
                AccountRegistry.PruneEmptyAccounts();
                var current = AccountRegistry.CurrentCode();
                // curInfo stays null when the current code is not registered, and then no redirect
                // happens.
                var curInfo = AccountRegistry.List().FirstOrDefault(a => a.Code == current);
                // 只有当前账户确实存在、且从没成功进过这个账户，才认为它是空的、该找别的账户
                if (!string.IsNullOrWhiteSpace(current) && curInfo != null && !curInfo.Pending
                    && !AccountRegistry.HasLocalData(current))
                {
                    // Picks the most recently used account that is not pending and has local data.
                    // Example: B (LastUsed 100) and C (LastUsed 200) both qualify, so C becomes
                    // current. With no candidate the current account is kept.
                    var other = AccountRegistry.List()
                        .Where(a => !a.Pending && AccountRegistry.HasLocalData(a.Code))
                        .OrderByDescending(a => a.LastUsed)
                        .FirstOrDefault();
                    if (other != null) AccountRegistry.SetCurrent(other.Code);
                }
            }
            // Points DataPaths at whatever account is current after the possible redirect above.
            DataPaths.SetAccount(AccountRegistry.CurrentCode());
        }
        LoadForCurrentDir();
        // 设备名是这台设备的稳定身份：库子设备列表里以它为键。只要它为空，
        // 就用操作系统的机器信息把它兜住并落盘。
        // 若不兜住它每次启动都是空的，列表里就会每起一次长出一台「未知设备」。
        if (string.IsNullOrWhiteSpace(SettingsStore.Current.DeviceName))
            SettingsStore.Update(s => s.DeviceName = DefaultDeviceName());
        // The UI reads Status and the other flags after this notification.
        Notifier.Raise();
    }

    // 厂商写进主板（DMI）的通用占位名字：没有任何区分度，
    // 拿来当设备名只会让多台机器撞名、被库合并判成同一台。
    private static readonly string[] SmbiosPlaceholders =
        ["System Product Name", "System Manufacturer", "System Name",
         "To Be Filled By O.E.M.", "Default string", "None"];

    /// <summary>
    /// 优先取机型型号；型号是厂商通用占位时改用制造商；都没有再退回中文兜底。结果会落盘成
    /// <see cref="Settings.DeviceName"/>，之后与机器名无关、不随改名而变。
    /// </summary>
    private static string DefaultDeviceName()
    {
        // Example: the model reads as "System Product Name", a placeholder, so the manufacturer is
        // read next. If that is also a placeholder or blank, product becomes empty and the fixed
        // fallback name is returned.
        var product = ReadSystemInformation("SystemProductName");
        if (IsSmbiosPlaceholder(product))
        {
            var maker = ReadSystemInformation("SystemManufacturer");
            product = IsSmbiosPlaceholder(maker) ? "" : maker;
        }
        if (string.IsNullOrWhiteSpace(product)) return "我的电脑";
        // Split with an empty separator array splits on any whitespace, and RemoveEmptyEntries
        // drops the gaps. So "  Foo   Bar " becomes "Foo Bar".
        product = string.Join(" ", product.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        // Cuts the name to its first 32 UTF-16 characters. A 40-character model name keeps
        // characters 0 to 31.
        return product.Length <= 32 ? product : product[..32];
    }

    /// <summary>
    /// Reads one string value from the Windows SystemInformation registry key. A missing key, a
    /// non-string value or any exception, such as access denied or a platform without the registry,
    /// gives null.
    /// </summary>
    private static string? ReadSystemInformation(string value)
    {
        try
        {
            // The using declaration disposes the key handle when the method returns.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SystemInformation");
            return key?.GetValue(value) as string;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null or blank counts as a placeholder. The value is trimmed and compared without case, so "
    /// default STRING " matches.
    /// </summary>
    private static bool IsSmbiosPlaceholder(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return true;
        var t = s.Trim();
        foreach (var p in SmbiosPlaceholders)
            if (t.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// The settings, account and trust stores are loaded before anything else reads from them.
    /// DeviceIdentity.Ensure runs before the device name and the secure-store flags are derived for
    /// this directory.
    /// </summary>
    private static void LoadForCurrentDir()
    {
        SettingsStore.Load();
        AccountStore.Load();
        TrustStore.Load();
        DeviceIdentity.Ensure();
        if (string.IsNullOrWhiteSpace(SettingsStore.Current.DeviceName))
            SettingsStore.Update(s => s.DeviceName = DefaultDeviceName());
        // Only records that a cached vault key exists. Whether that key still opens the vault is
        // checked later, at device-key unlock.
        QuickUnlockAvailable = SecureStore.Get(Secure.VaultKey) != null;
        // PIN 只是设备端的一个钥匙方式：只要这台设备的安全存储里有 salt 和 wrapped，就该认可。
        PinConfigured = SecureStore.Get(Secure.PinSalt) != null && SecureStore.Get(Secure.PinWrapped) != null;
        // A missing or unparsable stored length gives 0. That is outside 6 to 16, so the check
        // below removes such a PIN.
        PinLength = PinConfigured && int.TryParse(SecureStore.Get(Secure.PinLen), out var len) ? len : 0;
        // 上次没走完的降级在这里补做
        if (SettingsStore.Current.DeviceDowngraded) DemoteToLocal(false);
        // 改主密码后的重新登录门禁跨启动保留
        MasterRotatedLocked = SettingsStore.Current.MasterRotatedLocked;
        // 不在 6-16 位范围内的旧 PIN 已无法使用：一次性清掉，让用户重设即可。
        if (PinConfigured && (PinLength < 6 || PinLength > 16))
            RemovePin();
        // Same precedence as Lock: the reauth gate, then an existing identity or created account,
        // else first-run setup.
        Status = MasterRotatedLocked ? AppStatus.NeedReauth
            : (HasUserFile() || AccountStore.Current.Created) ? AppStatus.Locked
            : AppStatus.NeedSetup;
    }

    /// <summary>切换账户之后（目录变了），把内存里的一切重新读一遍</summary>
    public static void ReloadForDir()
    {
        // Zeroing the key in place before dropping the session clears it for any code that still
        // holds the same array. All prompts and flow flags are reset so nothing from the previous
        // account carries over. Callers must call DataPaths.SetAccount first, because
        // LoadForCurrentDir reads whatever directory DataPaths points at.
        if (Session != null) { CryptographicOperations.ZeroMemory(Session.Vk); }
        Session = null; UserSession = null; Vault = VaultModel.Empty();
        UnlockedOnceInProcess = false;
        UnlockChoiceRequired = false;
        PinPromptPending = false;
        SetupFlowPin = false;
        DialogFlowPin = false;
        BiometricPromptPending = false;
        PendingRecoveryCode = "";
        JoinMasterGatePending = false;
        JoinMasterUnverifiable = false;
        _autoBioAttempted = false;
        // Forgets the device identity before LoadForCurrentDir calls DeviceIdentity.Ensure again
        // for the new directory.
        DeviceIdentity.Forget();
        LoadForCurrentDir();
        Notifier.Raise();
    }

    /// <summary>首次创建账户（旧 PMV2 整库格式）。</summary>
    public static bool Setup(string accountName, string master)
    {
        // A password shorter than 8 characters is rejected before any file is touched.
        if (master.Length < 8) return false;
        var empty = VaultModel.Empty(Time.NowMs());
        var pepper = Primitives.RandomBytes(32);
        var kdfSalt = Primitives.RandomBytes(16);
        var entries = new List<KeyringEntry>
        {
            VaultFileFormat.PasswordEntry(pepper, master, kdfSalt, KekSpec.Default),
            VaultFileFormat.DeviceEntry(pepper, DeviceIdentity.DeviceId(), DeviceIdentity.PublicKey())
        };
        // The 32 random bytes named pepper become the vault key of this session, and both keyring
        // entries wrap that same value.
        var session = new VaultSession(pepper, KekSpec.Default, kdfSalt, entries);
        // The vault file is written before any store is updated, so a failed write returns false
        // and leaves the account and settings stores unchanged.
        if (!Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(session, ItemJson.EncodeVault(empty)))) return false;
        CacheVaultKey(pepper);
        // An account code already in settings is kept, otherwise a random one is made. The same
        // code is also stored as the account folder name.
        var code = SettingsStore.Current.AccountCode.Length > 0 ? SettingsStore.Current.AccountCode : AccountCode.Random();
        AccountStore.Update(m => { m.Created = true; m.AccountName = accountName; });
        SettingsStore.Update(s => { s.AccountName = accountName; s.AccountCode = code; s.AccountFolder = code; });
        Vault = empty;
        Session = session;
        MarkUnlocked();
        return true;
    }

    /// <summary>
    /// 创建一个账号：名字 + 账户密码 + 自动生成 PMU1 身份与初始库。
    /// 成功后写入身份文件与库文件，并缓存账户密钥与 pepper。
    /// </summary>
    public static RegisterResult RegisterUser(string displayName, string master,
        string preferredCode = "")
    {
        // Fails early when the password is under 8 characters or an identity file already exists.
        // Nothing is written before those checks.
        if (master.Length < 8) return new RegisterResult(false, "", "账户密码至少 8 位");
        if (HasUserFile()) return new RegisterResult(false, "", "本机已有用户文件");
        // 调用方指定了账户码时直接使用它
        var pre = (preferredCode ?? "").Trim();
        string code;
        if (pre.Length > 0) code = pre;
        else
        {
            // 跳号必须查「真的用过的码」（WebDAV 上还有没有账户文件夹），
            // 不能只看本机目录
            HashSet<string> taken;
            try
            {
                // ScanAccounts is treated as a list of pairs whose values are account codes. Empty
                // values are dropped, and the set ignores case. A null result counts as an empty
                // list.
                taken = (WebdavJoin.ScanAccounts() ?? new List<KeyValuePair<string, string>>())
                    .Select(kv => kv.Value).Where(v => v.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);        // WebDAV 连不上：退化为只看本机
            }
            // Random draws again while the predicate reports a taken code. When the scan threw,
            // the set is empty and any random code is accepted.
            code = AccountCode.Random(c => taken.Contains(c));
        }
        var deviceId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        var priv = DeviceIdentity.PrivateKey();
        UserFileFormat.CreatedUser created;
        // An exception from Create becomes a failed result whose message comes from
        // DescribeFailure, and nothing is written.
        try { created = UserFileFormat.Create(master, displayName.Trim(), code, deviceId, SettingsStore.Current.DeviceName, pub, priv); }
        catch (Exception ex) { return new RegisterResult(false, "", DescribeFailure(ex)); }
        var us = created.Session; var pepper = us.Pepper;
        // Checked before any file is written, so a missing key aborts without side effects.
        if (pepper == null) return new RegisterResult(false, "", "生成账户密钥失败");
        // The identity file is written before the vault file. The in-memory sessions are set only
        // after both writes succeed.
        if (!Files.WriteText(DataPaths.UserFile, created.Blob))
            return new RegisterResult(false, "", "写入用户文件失败");
        var entries = new List<KeyringEntry>
        {
            VaultFileFormat.PasswordEntryWithKek(us.Vk, us.PasswordKek),
            VaultFileFormat.DeviceEntry(us.Vk, deviceId, pub),
        };
        // The vault keyring gets a password entry wrapped with the identity's password KEK and an
        // entry for this device, both around the identity's vault key.
        var session = new VaultSession(us.Vk, us.KekSpec, us.Salt, entries, us.PasswordKek.ToArray());
        if (!Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(session, ItemJson.EncodeVault(VaultModel.Empty(Time.NowMs())))))
            return new RegisterResult(false, "", "写入库文件失败");
        UserSession = us;
        Session = session;
        Vault = VaultModel.Empty(Time.NowMs());
        CacheVaultKey(us.Vk);
        CachePepper(pepper);
        AccountStore.Update(m => { m.Created = true; m.AccountName = displayName.Trim(); m.UserId = us.UserId; });
        SettingsStore.Update(s => { s.AccountName = displayName.Trim(); s.AccountCode = code; s.AccountFolder = code; });
        // The recovery code is derived from the pepper and kept here until ConfirmRecoveryCode or
        // FinishSetupFlow clears it. RegisterUser does not call MarkUnlocked; FinishSetupFlow
        // does.
        PendingRecoveryCode = UserFileFormat.PepperToCode(pepper);
        Notifier.Raise();
        return new RegisterResult(true, PendingRecoveryCode, "");
    }

    public static void ConfirmRecoveryCode()
    {
        PendingRecoveryCode = "";
        Notifier.Raise();
    }

    /// <summary>
    /// 初始化流程收尾。须在调用方已「保存成功」或「确认丢弃」之后再解锁并自动连接。
    /// </summary>
    public static void FinishSetupFlow()
    {
        // Clears every setup prompt first. If the app is already unlocked only a notification
        // follows; otherwise it unlocks and starts one sync when any backend is configured.
        PendingRecoveryCode = "";
        PinPromptPending = false;
        SetupFlowPin = false;
        DialogFlowPin = false;
        BiometricPromptPending = false;
        if (Status == AppStatus.Unlocked) { Notifier.Raise(); return; }
        MarkUnlocked();
        if (SyncManager.AnyConfigured()) SyncManager.SyncNow();
    }

    // ------- 解锁（KDF 在后台线程） -------

    /// <summary>账户密码解锁（PMU1 身份 + PMV2 首个密码槽）。</summary>
    public static Task<UnlockResult> UnlockMasterAsync(string master) =>
        KdfAsync(() => UnlockWithMaster(master), new UnlockResult(false, false, "解锁失败"));

    /// <summary>PIN 本机解锁；不连网。</summary>
    public static Task<UnlockResult> UnlockPinAsync(string pin) =>
        KdfAsync(() => UnlockWithPin(pin), new UnlockResult(false, false, "解锁失败"));

    /// <summary>设置/更换 PIN（会触一次 KDF 派生本机 KEK）。</summary>
    public static Task<PinResult> SetPinAsync(string pin) =>
        KdfAsync(() => SetPin(pin), new PinResult(false, "设置失败"));

    /// <summary>向导「设置账户」：旧整库格式。</summary>
    public static Task<bool> SetupAsync(string account, string master) =>
        KdfAsync(() => Setup(account, master), false);

    /// <summary>向导「设置账户」：创建账户身份、生成账户内容码并解锁。</summary>
    public static Task<RegisterResult> RegisterUserAsync(string displayName, string master,
        string preferredCode = "") =>
        KdfAsync(() => RegisterUser(displayName, master, preferredCode),
            new RegisterResult(false, "", "注册失败"));

    /// <summary>补一条账户密码槽（KDF 在后台线程）。</summary>
    public static Task<bool> SetMasterPasswordAsync(string newMaster) =>
        KdfAsync(() => SetMasterPassword(newMaster), false);

    /// <summary>验证账户密码后改密（KDF 在后台线程）。</summary>
    public static Task<bool> ChangeMasterAsync(string oldMaster, string newMaster) =>
        KdfAsync(() => ChangeMaster(oldMaster, newMaster), false);

    private static async Task<T> KdfAsync<T>(Func<T> work, T onError)
    {
        // The Busy check and set happen on the calling thread before the first await. A call made
        // while another job runs gets onError back and does no work.
        if (Busy) return onError;
        Busy = true; Notifier.Raise();
        // The work runs on the thread pool. An exception is sent to CrashLog and replaced by
        // onError, and the finally block clears Busy and notifies even after a failure.
        try { return await Task.Run(work); }
        catch (Exception ex) { CrashLog.Report(ex); return onError; }
        finally { Busy = false; Notifier.Raise(); }
    }

    /// <summary>账户密码解锁：走 PMU1 身份（有身份文件），否则按旧 PMV2 整库</summary>
    public static UnlockResult UnlockWithMaster(string master)
    {
        // An identity file on disk decides the path; without one the legacy whole-vault file is
        // opened directly with the password.
        if (!HasUserFile()) return UnlockWithVaultFile(master);
        return UnlockWithUserFileMaster(master);
    }

    /// <summary>用账户密码解 PMU1 身份文件</summary>
    private static UnlockResult UnlockWithUserFileMaster(string master)
    {
        // During an active cooldown the password is not checked and the failure count does not
        // grow.
        var gate = CooldownResult();
        if (gate != null) return gate;
        // 身份文件损坏 ≠ 密码输错，不能记入连错冷却
        var text = Files.ReadText(DataPaths.UserFile);
        // A missing or unparsable file returns before RegisterAuthFailure, so file problems never
        // add to the failure streak.
        if (text == null) return new UnlockResult(false, false, "用户文件缺失");
        var parsed = UserFileFormat.Parse(text);
        if (parsed == null) return new UnlockResult(false, false, "这不是当前版本的身份文件（需要 PMU1）");
        // The cached pepper may be null and is passed on as is.
        var pepper = SecureStore.Get(Secure.Pepper)?.Let(Primitives.Unb64);
        var opened = UserFileFormat.OpenWithMaster(parsed, master, pepper);
        if (opened == null)
        {
            // Only a password that fails to open the file counts as a failure. Example: a fifth
            // failure sets a 5-second cooldown, so the message ends with a 5-second wait.
            RegisterAuthFailure();
            var left = AuthCooldownSec();
            return new UnlockResult(false, true, "账户密码不正确" + (left > 0 ? $"，请 {left} 秒后再试" : ""));
        }
        return FinishUserUnlock(parsed, opened);
    }

    /// <summary>PMU1 打开后：按需把更新的身份写回，再用 vk 解库</summary>
    private static UnlockResult FinishUserUnlock(UserFileFormat.ParsedUserFile parsed,
        UserFileFormat.UserSession opened)
    {
        // Shared last step of the password, device-key and recovery unlocks. EnsureDeviceSlot may
        // return a rewritten identity that adds this device, and that one is used from here on.
        // Then the vault is opened or created with the identity's vault key. Session, caches and
        // stores change only after the vault step succeeds.
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        var merged = UserFileFormat.EnsureDeviceSlot(parsed, opened, devId, pub,
            DeviceIdentity.PrivateKey(), SettingsStore.Current.DeviceName,
            null, opened.Pepper ?? CachedPepper());
        var us = opened;
        // The result of writing the merged identity is not checked; the merged session is used
        // either way.
        if (merged != null) { Files.WriteText(DataPaths.UserFile, merged.Value.Blob); us = merged.Value.Session; }
        var vaultText = Files.ReadText(DataPaths.VaultFile);
        VaultSession session;
        // With no vault file, an empty vault is written whose keyring holds only this device's
        // entry.
        if (vaultText == null)
        {
            // 身份已经进来但这个账户还没有库（刚加入的账户，或全新建账户）：
            // 先用同一个 vk 发一份空库，下一轮同步会替换成云上的那一份。
            session = new VaultSession(us.Vk, us.KekSpec, us.Salt,
                new List<KeyringEntry> { VaultFileFormat.DeviceEntry(us.Vk, devId, pub) });
            if (!Files.WriteText(DataPaths.VaultFile,
                    VaultFileFormat.Repack(session, ItemJson.EncodeVault(VaultModel.Empty(Time.NowMs())))))
                return new UnlockResult(false, false, "写入库文件失败");
            Vault = VaultModel.Empty(Time.NowMs());
        }
        else
        {
            var parsedVault = VaultFileFormat.Parse(vaultText);
            if (parsedVault == null) return new UnlockResult(false, false, "库文件格式异常");
            // Failing to decrypt with the identity's vault key returns an error. Nothing has been
            // assigned yet at that point, so the app stays locked.
            var body = VaultFileFormat.DecryptBody(parsedVault, us.Vk);
            if (body == null) return new UnlockResult(false, false, "这个库跟本机用户不匹配");
            var v = ItemJson.DecodeVault(body);
            if (v == null) return new UnlockResult(false, false, "库正文解析失败");
            Vault = v;
            // Adds this device's keyring entry in memory only when the file lacks it. The next
            // SaveVaultCore writes it, because Repack uses the Session's entries.
            var entries = parsedVault.Entries.Any(e => e.Type == VaultFileFormat.EntryDevice && e.Id == devId)
                ? parsedVault.Entries
                : VaultFileFormat.WithEntry(parsedVault.Entries, VaultFileFormat.DeviceEntry(us.Vk, devId, pub));
            // KEK spec and salt come from the vault file, not from the identity.
            session = new VaultSession(us.Vk, parsedVault.KekSpec, parsedVault.Salt, entries);
        }
        Session = session;
        UserSession = us;
        ClearAuthFailures();
        CacheVaultKey(us.Vk);
        if (us.Pepper != null) CachePepper(us.Pepper);
        // The account store keeps an existing UserId and name and only fills blanks. The settings
        // store takes the profile's name and code whenever they are non-empty.
        AccountStore.Update(m => { m.Created = true; if (string.IsNullOrEmpty(m.UserId)) m.UserId = us.UserId;
            if (string.IsNullOrWhiteSpace(m.AccountName)) m.AccountName = us.Profile.DisplayName; });
        SettingsStore.Update(s =>
        {
            if (us.Profile.DisplayName.Trim().Length > 0) s.AccountName = us.Profile.DisplayName;
            if (us.Profile.AccountCode.Length > 0) s.AccountCode = us.Profile.AccountCode;
            if (s.AccountFolder.Length == 0) s.AccountFolder = us.Profile.AccountCode;
        });
        SyncRegistryName(us.Profile.DisplayName);
        SyncAvatarFromProfile();
        UnlockChoiceRequired = false;
        MarkUnlocked();
        return new UnlockResult(true, false, "");
    }

    /// <summary>旧 PMV2 整库：用账户密码打开库文件。</summary>
    private static UnlockResult UnlockWithVaultFile(string master)
    {
        // Same cooldown and failure-counting rules as the identity-file path.
        var gate = CooldownResult();
        if (gate != null) return gate;
        var text = Files.ReadText(DataPaths.VaultFile);
        if (text == null) return new UnlockResult(false, false, "库文件缺失");
        var parsed = VaultFileFormat.Parse(text);
        if (parsed == null) return new UnlockResult(false, false, "这不是当前版本的库文件（需要 PMV2）");
        // Only a failed unwrap with the password counts as an authentication failure. A missing or
        // unparsable file returns earlier.
        var unwrapped = VaultFileFormat.UnwrapWithMaster(parsed, master);
        if (unwrapped == null)
        {
            RegisterAuthFailure();
            var left = AuthCooldownSec();
            return new UnlockResult(false, true,
                "账户密码错误" + (left > 0 ? $"，请 {left} 秒后再试" : ""));
        }
        var vk = unwrapped.Vk;
        var body = VaultFileFormat.DecryptBody(parsed, vk);
        if (body == null) return new UnlockResult(false, false, "正文解密失败");
        var entries = parsed.Entries;
        var devId = DeviceIdentity.DeviceId();
        if (!entries.Any(e => e.Type == VaultFileFormat.EntryDevice && e.Id == devId))
            entries = VaultFileFormat.WithEntry(entries,
                VaultFileFormat.DeviceEntry(vk, devId, DeviceIdentity.PublicKey()));
        // A body that decrypts but does not decode yields an empty vault instead of an error.
        Vault = ItemJson.DecodeVault(body) ?? VaultModel.Empty();
        // The unwrapped KEK is kept in the session so later repacks can keep a password entry.
        Session = new VaultSession(vk, parsed.KekSpec, parsed.Salt, entries, unwrapped.Kek);
        ClearAuthFailures();
        CacheVaultKey(vk);
        UnlockChoiceRequired = false;
        MarkUnlocked();
        // 账户密码开库后，自动迁移为 PMU1 身份文件（用户无感）
        Try(() => MigrateToUserFile(master));
        return new UnlockResult(true, false, "");
    }

    /// <summary>PMV2 账户密码打开后：落成 PMU1 身份文件（登录身份与库密钥分离）</summary>
    private static void MigrateToUserFile(string master)
    {
        // Skips when an identity file already exists or nothing is unlocked. The new identity
        // reuses the current vault key, so the existing vault file stays readable without being
        // rewritten.
        if (HasUserFile()) return;
        var s = Session;
        if (s == null) return;
        // Draws a fresh pepper; an existing UserId is reused, otherwise a new one is generated.
        var pepper = UserFileFormat.RandomPepper();
        var userId = string.IsNullOrEmpty(AccountStore.Current.UserId)
            ? UserFileFormat.RandomUserId() : AccountStore.Current.UserId;
        var now = Time.NowMs();
        var devId = DeviceIdentity.DeviceId();
        var profile = WithTrusted(new UserProfile
        {
            UserId = userId,
            DisplayName = AccountStore.Current.AccountName,
            CreatedAt = now,
            Devices = [new UserDeviceRec
            {
                DeviceId = devId, Name = SettingsStore.Current.DeviceName,
                PubKey = Primitives.B64(DeviceIdentity.PublicKey()),
                AddedAt = now, Platform = "windows",
            }],
        });
        // Starts the identity at revision 1 with no entries and no password KEK. ChangeMaster is
        // what then builds the password and device slots.
        var session = new UserFileFormat.UserSession(userId, 1, now, s.Vk, pepper,
            UserKdf.Default, Primitives.RandomBytes(16), [], profile, null, devId);
        string? text;
        // Any exception or a null result ends the migration silently, before anything is written.
        try { text = UserFileFormat.ChangeMaster(session, master, pepper, devId,
            DeviceIdentity.PublicKey(), DeviceIdentity.PrivateKey()); }
        catch (Exception) { return; }
        if (text == null) return;
        if (!Files.WriteText(DataPaths.UserFile, text)) return;
        MarkIdentityDirty();
        CachePepper(pepper);
        var reparsed = UserFileFormat.Parse(text);
        // If reopening fails, UserSession keeps its previous value, which after this unlock path
        // is null.
        if (reparsed != null)
            UserSession = UserFileFormat.OpenWithMaster(reparsed, master, pepper);
        AccountStore.Update(m => { if (string.IsNullOrEmpty(m.UserId)) m.UserId = userId; });
    }

    /// <summary>
    /// 用本机信任记录补全档案里设备条目缺失的字段；档案里已有的字段优先。
    /// 当前设备若不在档案里、也没被记为已移除，就补上。
    /// </summary>
    private static UserProfile WithTrusted(UserProfile profile)
    {
        // Works on a dictionary copy; the input profile's device list is not changed. Example: the
        // profile lists device X with no name and the trust store knows X by a name, so the result
        // uses the trusted name. Trust entries for devices the profile does not list are ignored.
        var devId = DeviceIdentity.DeviceId();
        var have = new Dictionary<string, UserDeviceRec>();
        foreach (var d in profile.Devices) have[d.DeviceId] = d;
        // This device's own trust record is skipped. It is handled separately below.
        foreach (var t in TrustStore.Current.Where(d => d.DeviceId != devId))
        {
            if (!have.TryGetValue(t.DeviceId, out var cur)) continue;
            // 名字与公钥以设备清单为准；清单里没有的，拿本机信任补上。
            var name = string.IsNullOrEmpty(cur.Name) ? t.Name : cur.Name;
            var pub = string.IsNullOrEmpty(cur.PubKey) ? t.PublicKey : cur.PubKey;
            var pairedAt = cur.AddedAt > 0 ? cur.AddedAt : t.PairedAt;
            var plat = string.IsNullOrEmpty(cur.Platform) ? t.Platform : cur.Platform;
            // A new record is built only when at least one field was actually filled from the
            // trust store.
            if (name != cur.Name || pub != cur.PubKey || pairedAt != cur.AddedAt || plat != cur.Platform)
                have[t.DeviceId] = new UserDeviceRec { DeviceId = t.DeviceId, Name = name,
                    PubKey = pub, AddedAt = pairedAt, Platform = plat };
        }
        // 墓碑优先：当前设备已被记为移除时，不再把它补回来。
        var removed = profile.RemovedDevices;
        // A tombstone for this device in RemovedDevices stops it from being re-added.
        var tombstoned = removed != null && removed.Any(t => t.DeviceId == devId);
        if (!have.ContainsKey(devId) && !tombstoned)
            have[devId] = new UserDeviceRec { DeviceId = devId, Name = SettingsStore.Current.DeviceName,
                PubKey = Primitives.B64(DeviceIdentity.PublicKey()), AddedAt = profile.CreatedAt,
                Platform = "windows" };
        // The clone keeps every other profile field; only Devices is replaced.
        var merged = profile.Clone();
        merged.Devices = [.. have.Values];
        return merged;
    }

    /// <summary>设备解锁：缓存了 vk 就免密</summary>
    public static UnlockResult UnlockWithDeviceKey()
    {
        // Any exception from the inner unlock becomes a failed result carrying the exception's
        // type and message.
        try { return UnlockWithDeviceKeyInner(); }
        catch (Exception ex) { return new UnlockResult(false, true, DescribeFailure(ex)); }
    }

    private static UnlockResult UnlockWithDeviceKeyInner()
    {
        // With an identity file the cached vault key is not used at all: the identity is opened
        // with this device's private key and FinishUserUnlock opens the vault.
        if (HasUserFile())
        {
            var userText = Files.ReadText(DataPaths.UserFile);
            if (userText == null) return new UnlockResult(false, false, "用户文件缺失");
            var parsedUser = UserFileFormat.Parse(userText);
            if (parsedUser == null) return new UnlockResult(false, false, "这不是当前版本的身份文件（需要 PMU1）");
            var signedIn = UserFileFormat.OpenWithDevice(parsedUser,
                DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
            if (signedIn == null) return new UnlockResult(false, true, "本机密钥已失效，请用账户密码解锁");
            return FinishUserUnlock(parsedUser, signedIn);
        }
        // Legacy path. A cached key is required even though the device entry could unwrap the key
        // on its own.
        var cached = SecureStore.Get(Secure.VaultKey)?.Let(Primitives.Unb64);
        if (cached == null)
            return new UnlockResult(false, true, "本机未缓存密钥，请用账户密码解锁一次");
        var vaultText = Files.ReadText(DataPaths.VaultFile);
        if (vaultText == null) return new UnlockResult(false, false, "库文件缺失");
        var parsed = VaultFileFormat.Parse(vaultText);
        if (parsed == null) return new UnlockResult(false, false, "库文件格式异常");
        // The cached key is tried first with a trial decrypt. Example: if another device rotated
        // the vault key, that decrypt fails and this device's keyring entry unwraps the new key
        // instead.
        var vk = VaultFileFormat.DecryptBody(parsed, cached) != null ? cached
            : VaultFileFormat.UnwrapVkWithDevice(parsed, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        if (vk == null) return new UnlockResult(false, true, "密钥已失效，请用账户密码解锁");
        var body = VaultFileFormat.DecryptBody(parsed, vk);
        if (body == null) return new UnlockResult(false, true, "解密失败");
        var devId = DeviceIdentity.DeviceId();
        // Adds this device's entry in memory only; it reaches disk with the next save.
        var entries = parsed.Entries.Any(e => e.Type == VaultFileFormat.EntryDevice && e.Id == devId)
            ? parsed.Entries
            : VaultFileFormat.WithEntry(parsed.Entries,
                VaultFileFormat.DeviceEntry(vk, devId, DeviceIdentity.PublicKey()));
        Vault = ItemJson.DecodeVault(body) ?? VaultModel.Empty();
        Session = new VaultSession(vk, parsed.KekSpec, parsed.Salt, entries);
        ClearAuthFailures();
        CacheVaultKey(vk);
        UnlockChoiceRequired = false;
        MarkUnlocked();
        return new UnlockResult(true, false, "");
    }

    // ------- PIN 本机解锁（纯本机凭据，连续输错不触发账户冷却） -------

    /// <summary>已解锁状态下设置/刷新 PIN：用当前 vk 即时包装 PIN 槽。</summary>
    public static PinResult SetPin(string pin)
    {
        // Needs an open session, because the PIN wraps the current vault key.
        var vk = Session?.Vk;
        if (vk == null) return new PinResult(false, "请先解锁");
        if (!PinUnlock.LooksLikePin(pin))
            return new PinResult(false, "PIN 只能是 6-16 位数字");
        // An empty salt or empty wrapped value from Wrap means wrapping failed.
        var (salt, wrapped) = PinUnlock.Wrap(pin, vk);
        if (salt.Length == 0 || wrapped.Length == 0) return new PinResult(false, "加密失败，请重试");
        // The three writes short-circuit in order. PinConfigured and PinLength change only after
        // all three succeed.
        if (!SecureStore.Put(Secure.PinSalt, salt) || !SecureStore.Put(Secure.PinWrapped, wrapped)
            || !SecureStore.Put(Secure.PinLen, pin.Length.ToString()))
            return new PinResult(false, "本机安全存储写入失败，PIN 无法启用");
        PinConfigured = true;
        PinLength = pin.Length;
        // A new PIN starts with a zero failure count, and DismissPinPrompt may then raise the
        // biometric prompt.
        SettingsStore.Update(s => s.PinFailCount = 0);
        DismissPinPrompt();
        Notifier.Raise();
        return new PinResult(true, "");
    }

    /// <summary>
    /// Also resets the failure counter. It returns true unconditionally.
    /// </summary>
    public static bool RemovePin()
    {
        SecureStore.Remove(Secure.PinSalt);
        SecureStore.Remove(Secure.PinWrapped);
        SecureStore.Remove(Secure.PinLen);
        SettingsStore.Update(s => s.PinFailCount = 0);
        PinConfigured = false; PinLength = 0;
        Notifier.Raise();
        return true;
    }

    /// <summary>距 PIN 被自动关掉还有几次（5 次连错后关闭）</summary>
    public static int PinAttemptsLeft() => Math.Max(0, 5 - SettingsStore.Current.PinFailCount);

    /// <summary>PIN 解锁：错 5 次自动 RemovePin 收起本机 PIN 能力（不触账户冷却）。</summary>
    public static UnlockResult UnlockWithPin(string pin)
    {
        // Neither the account cooldown nor the account failure counter is involved; PIN failures
        // have their own counter in settings.
        if (!PinConfigured) return new UnlockResult(false, true, "本机没有设置 PIN");
        var salt = SecureStore.Get(Secure.PinSalt);
        var wrapped = SecureStore.Get(Secure.PinWrapped);
        if (salt == null || wrapped == null) return new UnlockResult(false, true, "PIN 数据异常，请用账户密码解锁");
        // A null result means the PIN did not unwrap the stored key.
        var vk = PinUnlock.Unwrap(pin, salt, wrapped);
        if (vk == null)
        {
            // Example: the count is 3 and a wrong PIN makes it 4, so the message says one try is
            // left. The next wrong PIN makes it 5 and removes the PIN, and RemovePin resets the
            // count to 0.
            var fail = SettingsStore.Current.PinFailCount + 1;
            SettingsStore.Update(s => s.PinFailCount = fail);
            if (fail >= 5)
            {
                RemovePin();
                return new UnlockResult(false, true,
                    $"PIN 已连错 {fail} 次，PIN 解锁已关闭，请用账户密码解锁后可重设");
            }
            return new UnlockResult(false, false, $"PIN 不正确，还可试 {5 - fail} 次");
        }
        // A correct PIN resets the counter before the vault is opened, even if opening then fails.
        SettingsStore.Update(s => s.PinFailCount = 0);
        return OpenVaultWithKnownVk(vk);
    }

    /// <summary>已知 vk 后打开当前账户库（PIN 本机解锁的最后一步）。</summary>
    private static UnlockResult OpenVaultWithKnownVk(byte[] vk)
    {
        // Opens only the vault. UserSession is not set, so after a PIN unlock it stays null until
        // something else opens the identity.
        var text = Files.ReadText(DataPaths.VaultFile);
        if (text == null) return new UnlockResult(false, false, "库文件缺失");
        var parsed = VaultFileFormat.Parse(text);
        if (parsed == null) return new UnlockResult(false, false, "这不是当前版本的库文件（需要 PMV2）");
        var body = VaultFileFormat.DecryptBody(parsed, vk);
        if (body == null) return new UnlockResult(false, true, "密钥已失效，请用账户密码解锁");
        var devId = DeviceIdentity.DeviceId();
        var entries = parsed.Entries.Any(e => e.Type == VaultFileFormat.EntryDevice && e.Id == devId)
            ? parsed.Entries
            : VaultFileFormat.WithEntry(parsed.Entries,
                VaultFileFormat.DeviceEntry(vk, devId, DeviceIdentity.PublicKey()));
        Vault = ItemJson.DecodeVault(body) ?? VaultModel.Empty();
        Session = new VaultSession(vk, parsed.KekSpec, parsed.Salt, entries);
        ClearAuthFailures();
        CacheVaultKey(vk);
        UnlockChoiceRequired = false;
        // Records that this unlock used the PIN.
        SettingsStore.Update(s => s.LastUnlockMethod = "pin");
        MarkUnlocked();
        return new UnlockResult(true, false, "");
    }

    /// <summary>已解锁但本机没有 PIN 时，请求一次「设置 PIN？」弹窗（UI 监听 PinPromptPending）。</summary>
    public static void RequestPinPrompt()
    {
        // Does nothing when a PIN already exists.
        if (!PinConfigured) PinPromptPending = true;
    }

    /// <summary>
    /// PIN 提示是不是正由「注册/加入」的完成或跳过来触发的。
    /// 这一趟还没走完，就不该弹生物识别；生物识别改为在 PIN 提示关闭之后再评估。
    /// </summary>
    public static bool SetupFlowPin { get; private set; }
    /// <summary>
    /// Plays the same role as SetupFlowPin for DismissPinPrompt, but is set from a dialog through
    /// MarkDialogFlow.
    /// </summary>
    public static bool DialogFlowPin { get; private set; }
    public static void MarkDialogFlow()
    {
        DialogFlowPin = true;
    }
    public static void EnterSetupPinStep() => SetupFlowPin = true;
    /// <summary>初始化流程里的 PIN 步骤（同时仍通过 PinPromptPending 驱动对话框）</summary>
    public static void RequestSetupPinPrompt()
    {
        // Sets the setup flag before requesting, so the dismissal that follows knows to consider
        // the biometric prompt. If a PIN already exists no prompt is raised, but the flag stays
        // set.
        SetupFlowPin = true;
        RequestPinPrompt();
    }

    /// <summary>初始化流程里触发生物识别窗口（供 UI 观察）</summary>
    public static bool BiometricPromptPending { get; private set; }

    /// <summary>生物识别当前是否可用（由 UI 提供）。</summary>
    public static System.Func<bool>? BiometricEligible { get; set; }

    public static void DismissPinPrompt()
    {
        // The flow flags are read before being cleared. The biometric prompt is raised only if one
        // of them was set and the UI's BiometricEligible delegate exists and returns true. No
        // notification is raised here.
        bool wasSetupPin = SetupFlowPin || DialogFlowPin;
        PinPromptPending = false;
        SetupFlowPin = false;
        DialogFlowPin = false;
        // 初始化流程里：PIN 提示关闭之后，评估是否轮到生物识别
        if (wasSetupPin)
            if (BiometricEligible?.Invoke() == true)
                BiometricPromptPending = true;
    }

    /// <summary>
    /// Only clears the flag; no notification follows.
    /// </summary>
    public static void DismissBiometricPrompt()
    {
        BiometricPromptPending = false;
    }

    /// <summary>初始化总步数：生物识别可用时多一步。</summary>
    public static int OobeTotalSteps => BiometricEligible?.Invoke() == true ? 5 : 4;

    /// <summary>加入账户后：要先验一次账户密码，通过后才补应用 PIN/生物识别。</summary>
    public static bool JoinMasterGatePending { get; private set; }
    /// <summary>
    /// Set when VerifyJoinMaster finds no password slot locally or in the cloud copy. Reset by
    /// RequestJoinMasterGate.
    /// </summary>
    public static bool JoinMasterUnverifiable { get; private set; }
    /// <summary>
    /// Opens the gate fresh, clearing any earlier unverifiable result.
    /// </summary>
    public static void RequestJoinMasterGate()
    {
        JoinMasterUnverifiable = false;
        JoinMasterGatePending = true;
    }
    /// <summary>
    /// Closing the gate without verifying still goes on to the PIN prompt.
    /// </summary>
    public static void SkipJoinMasterGate()
    {
        JoinMasterGatePending = false;
        RequestPinPrompt();
    }
    /// <summary>
    /// A null parsed file counts as having no password slot.
    /// </summary>
    private static bool HasPasswordSlot(UserFileFormat.ParsedUserFile? p) =>
        p?.Entries.Any(e => e.Type == UserFileFormat.EntryPassword) == true;

    /// <summary>
    /// 在本机身份或云上身份文件上验证账户密码；成功则关闭门禁框。
    /// 返回显示给用户看的错误文案，成功返回 null。
    /// </summary>
    public static string? VerifyJoinMaster(string master)
    {
        // Checked before any file or network access.
        if (string.IsNullOrEmpty(master)) return "请输入账户密码";
        // May stay null when there is neither a session pepper nor a cached one.
        var pepper = UserSession?.Pepper ?? CachedPepper();
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        var priv = DeviceIdentity.PrivateKey();

        // 候选来源：本机身份文件 + 云上身份文件（不同用户或不同版本时才加入）。
        var localText = Files.ReadText(DataPaths.UserFile);
        var local = localText != null ? UserFileFormat.Parse(localText) : null;

        // The local file is tried first. The cloud copy is added only when it differs in user id
        // or revision, so the same file is never opened twice. Example: local rev 3 and cloud rev
        // 4 of the same user are both tried, local first.
        var candidates = new List<UserFileFormat.ParsedUserFile>();
        if (HasPasswordSlot(local)) candidates.Add(local!);
        try
        {
            // Reads from the first configured backend only. Any exception while reading or parsing
            // leaves just the local candidate.
            var cb = SyncManager.Backends().FirstOrDefault(b => b.IsConfigured());
            var cloudText = cb?.Get(IdentitySync.IdentityFile);
            var cloud = cloudText != null ? UserFileFormat.Parse(cloudText) : null;
            if (HasPasswordSlot(cloud)
                && (local == null || cloud!.UserId != local.UserId || cloud.Rev != local.Rev))
                candidates.Add(cloud!);
        }
        catch (Exception) { /* 云不可用——回退到本机候选 */ }

        // With no password slot anywhere, the result is "cannot verify here", not "wrong
        // password", and the gate stays pending.
        if (candidates.Count == 0)
        {
            JoinMasterUnverifiable = true;
            return "这台设备上找不到账户密码槽，暂时没法验证";
        }

        // Stops at the first candidate the password opens.
        UserFileFormat.UserSession? opened = null;
        foreach (var candidate in candidates)
        {
            opened = UserFileFormat.OpenWithMaster(candidate, master, pepper);
            if (opened != null) break;
        }
        // A wrong password leaves the gate pending and nothing changed.
        if (opened == null) return "账户密码不正确，请重试";

        // Only a pepper that was actually available gets cached.
        if (pepper != null) CachePepper(pepper);
        // 本机身份还没有「密码槽 + 本机设备槽」时，用刚验证过的密码重写身份文件，补上本机槽。
        if (!(HasPasswordSlot(local)
            && local!.Entries.Any(e => e.Type == UserFileFormat.EntryDevice && e.Id == devId)))
        {
            // Rewrites the local identity unless it already has both a password slot and this
            // device's slot. The existing pepper is reused, or a fresh one if none was available.
            string? text = null;
            try
            {
                // An exception is treated like a null result, which falls back to using the opened
                // session without writing.
                text = UserFileFormat.ChangeMaster(opened, master,
                    pepper ?? UserFileFormat.RandomPepper(), devId, pub, priv);
            }
            catch (Exception) { text = null; }
            if (text != null && Files.WriteText(DataPaths.UserFile, text))
            {
                MarkIdentityDirty();
                var reparsed = UserFileFormat.Parse(text);
                UserSession = reparsed != null
                    ? (UserFileFormat.OpenWithMaster(reparsed, master, pepper) ?? opened) : opened;
            }
            else UserSession = opened;
        }
        else UserSession = opened;
        // Caches the vault key of whichever candidate opened, possibly the cloud copy. Session and
        // Status are not changed here.
        CacheVaultKey(opened.Vk);
        JoinMasterGatePending = false;
        return null;
    }

    /// <summary>解锁后把「密钥」缓存起来，之后改用指纹 / Hello / PIN 解锁</summary>
    private static void CacheVaultKey(byte[] vk)
    {
        // QuickUnlockAvailable is set whether or not the Put succeeded.
        SecureStore.Put(Secure.VaultKey, Primitives.B64(vk));
        QuickUnlockAvailable = true;
    }

    private static void CachePepper(byte[] pepper)
    {
        // Stored base64-encoded; CachedPepper decodes it again.
        SecureStore.Put(Secure.Pepper, Primitives.B64(pepper));
    }

    /// <summary>本机登录身份有改动，尚待推送</summary>
    public static void MarkIdentityDirty()
    {
        // Skips the settings write when the flag is already set.
        if (!SettingsStore.Current.IdentityDirty)
            SettingsStore.Update(s => s.IdentityDirty = true);
    }

    /// <summary>
    /// 记下身份当前的 salt。与记录相同且身份没有改动时什么都不做。
    /// </summary>
    public static void NoteIdentitySalt(byte[] salt)
    {
        // Example: a stored CloudSalt equal to this salt with no pending identity change returns
        // at once. Otherwise the salt is recorded and the dirty flag cleared in one update.
        var b64 = Primitives.B64(salt);
        if (SettingsStore.Current.CloudSalt == b64 && !SettingsStore.Current.IdentityDirty) return;
        SettingsStore.Update(s => { s.CloudSalt = b64; s.IdentityDirty = false; });
    }

    // ------- 状态变化（踢/降级/清退共用一套） -------

    public static void ClearQuickUnlock()
    {
        // Removes the PIN, the cached vault key and the biometric setting. It does not lock the
        // app or touch Session.
        RemovePin();
        SecureStore.Remove(Secure.VaultKey);
        QuickUnlockAvailable = false;
        SettingsStore.Update(s => { s.BiometricEnabled = false; });
    }

    /// <summary>
    /// 仅给当前账户打上被踢的标记并通知，不退账户、不清任何东西。
    /// </summary>
    public static void MarkKicked()
    {
        // Only flags the account in the registry and shows the notice; sessions, files and secrets
        // stay as they are.
        AccountRegistry.MarkKicked(DataPaths.AccountCode);
        DemotedNotice = true;
        Notifier.Raise();
    }

    /// <summary>
    /// 当前账户降为本地账户：去掉云状态，保留本地库（设备资格已丢失）。
    /// 需要换钥匙时先用账户密码轮换本地库密钥。
    /// 返回 null = 成功；非 null = 失败原因。
    /// </summary>
    public static string? DemoteToLocal(bool notify = true, string master = "")
    {
        // With notify true or a password given, the local vault key is rotated first, and a
        // rotation error returns before any cloud state is cleared. The call from
        // LoadForCurrentDir passes false and no password, so it only clears the cloud state.
        if (notify || master.Length > 0)
        {
            var rot = RotateLocalVaultKey(master);
            if (rot != null) return rot;
        }
        // Clearing DeviceDowngraded in the same update marks a pending downgrade as done, so
        // LoadForCurrentDir does not repeat it.
        AccountRegistry.ClearKicked(DataPaths.AccountCode);
        SettingsStore.Update(s =>
        {
            s.SyncEnabled = false; s.WebdavUrl = ""; s.WebdavUser = "";
            s.AccountFolder = ""; s.DeviceDowngraded = false;
        });
        // Removes the WebDAV password, the pepper and the cached vault key from secure storage.
        SecureStore.Remove(Secure.WebdavPass);
        SecureStore.Remove(Secure.Pepper);
        SecureStore.Remove(Secure.VaultKey);
        TrustStore.Clear();
        PurgeLedger.Clear();
        // The notice is shown only when notify is set.
        if (notify) DemotedNotice = true;
        Notifier.Raise();
        return null;
    }

    /// <summary>
    /// Always passes notify false with a password. It runs on the thread pool without KdfAsync, so
    /// Busy is not set.
    /// </summary>
    public static Task<string?> DemoteToLocalAsync(string master)
        => Task.Run(() => DemoteToLocal(false, master));

    /// <summary>弹一次降级通知</summary>
    public static void KickNotice()
    {
        // Shows the notice only; nothing else changes.
        DemotedNotice = true;
        Notifier.Raise();
    }

    /// <summary>
    /// 去掉改主密码后的重新登录门禁。
    /// </summary>
    public static void ClearReauthGate()
    {
        // Clears both persisted flags. Status moves to Unlocked only when it is NeedReauth and a
        // session is still held; otherwise it stays as it is until the next Lock or load.
        MasterRotatedLocked = false;
        SettingsStore.Update(s => { s.MasterRotatedLocked = false; s.DeviceDowngraded = false; });
        if (Status == AppStatus.NeedReauth && Session != null) MarkUnlocked();
        Notifier.Raise();
    }

    /// <summary>
    /// 清除本机数据并退出：把本机从账户设备清单里摘掉，删掉本机登录、这一份库和这个账户目录，
    /// 回到「加入账户」的样子。
    /// </summary>
    public static void ExitToWizard()
    {
        // Holds off sync for the whole exit. EndAccountSwitch runs even if the exit throws.
        SyncManager.BeginAccountSwitch();
        try { PerformExitToWizard(); }
        finally { SyncManager.EndAccountSwitch(); }
    }

    /// <summary>
    /// First, best effort: remove this device from the identity and push that to the cloud. Then
    /// clear memory, files, secrets and settings. Last, save a settings copy for prefill, delete
    /// the account directory, fall back to the current registry account and reload.
    /// </summary>
    private static void PerformExitToWizard()
    {
        // 先尽力把本机从身份文件的设备清单里删掉并推到云上
        try
        {
            // With no identity session, one is rebuilt from the held vault key and the identity
            // file on disk.
            var us = UserSession;
            if (us == null)
            {
                var vk = Session?.Vk;
                if (vk != null)
                {
                    var text = Files.ReadText(DataPaths.UserFile);
                    var parsed = text == null ? null : UserFileFormat.Parse(text);
                    var prof = parsed == null ? null : UserFileFormat.OpenProfile(parsed, vk);
                    if (parsed != null && prof != null)
                        us = new UserFileFormat.UserSession(parsed.UserId, parsed.Rev, parsed.UpdatedAt, vk,
                            CachedPepper(), parsed.KekSpec, parsed.Salt, parsed.Entries, prof, null,
                            DeviceIdentity.DeviceId());
                }
            }
            if (us != null)
            {
                var devId = DeviceIdentity.DeviceId();
                // Drops only this device's keyring entry; every other entry is kept.
                var newEntries = us.Entries.Where(e => e.Type != UserFileFormat.EntryDevice || e.Id != devId).ToList();
                // Nothing is pushed unless this device had a keyring entry, even if the device
                // list names it.
                if (newEntries.Count != us.Entries.Count)
                {
                    var newProfile = us.Profile.Clone();
                    newProfile.Devices.RemoveAll(d => d.DeviceId == devId);
                    // Records a removal tombstone so merges elsewhere do not bring the device
                    // back.
                    newProfile.RemovedDevices = DeviceListMerge.WithRemoved(newProfile.RemovedDevices, devId, Time.NowMs());
                    var newText = UserFileFormat.RewriteProfile(
                        new UserFileFormat.UserSession(us.UserId, us.Rev, us.UpdatedAt, us.Vk, us.Pepper,
                            us.KekSpec, us.Salt, newEntries, us.Profile, us.PasswordKek, us.WriterDeviceId),
                        newProfile, devId, DeviceIdentity.PrivateKey()).Blob;
                    // The rewritten identity goes only to the cloud; the local file is deleted
                    // below. The device file is deleted only after a successful push.
                    if (WebdavJoin.PushIdentityNow(newText))
                        WebdavJoin.DeleteDeviceFile(devId);
                }
            }
        }
        catch (Exception) { } // 尽力而为
        // Clears the key bytes in place before the session reference is dropped.
        var priorVk = Session?.Vk;
        if (priorVk is not null) { priorVk.AsSpan().Clear(); }
        Session = null; UserSession = null;
        QuickUnlockAvailable = false;
        PendingRecoveryCode = "";
        JoinMasterGatePending = false;
        PinPromptPending = false; SetupFlowPin = false; DialogFlowPin = false;
        BiometricPromptPending = false;
        UnlockChoiceRequired = false;

        // The identity, vault, trust and account files are deleted before the secure-store
        // entries.
        Files.Delete(DataPaths.VaultFile);
        Files.Delete(DataPaths.UserFile);
        Files.Delete(DataPaths.TrustFile);
        Files.Delete(DataPaths.AccountFile);

        // RemovePin also resets the PIN failure count and notifies.
        RemovePin();
        SecureStore.Remove(Secure.VaultKey);
        SecureStore.Remove(Secure.Pepper);
        SecureStore.Remove(Secure.Master);
        SecureStore.Remove(Secure.WebdavPass);
        SecureStore.Remove(Secure.PendingRecovery);
        TrustStore.Clear();
        PurgeLedger.Clear();
        MasterRotatedLocked = false;
        // Clears the account code and folder so the reload that follows finds no account.
        SettingsStore.Update(s =>
        {
            s.BiometricEnabled = false;
            s.PinFailCount = 0;
            s.DeviceDowngraded = false;
            s.MasterRotatedLocked = false;
            s.AccountCode = "";
            s.AccountFolder = "";
        });
        // Marks the account as never created, so the reload computes NeedSetup unless another
        // account loads.
        AccountStore.Update(a => { a.Created = false; a.AccountName = ""; a.UserId = ""; });

        // 留一份设置给向导预填，然后整个账户目录一起删掉，退到最近使用的账户
        var oldCode = DataPaths.AccountCode;
        // With no account code (global directory) the files are deleted but the directory and
        // registry stay as they are.
        if (oldCode != null)
        {
            var lastText = Files.ReadText(DataPaths.SettingsFile);
            // The settings text is copied to PrefillFile before the directory is deleted.
            if (lastText != null) Files.WriteText(DataPaths.PrefillFile, lastText);
            // A failed directory delete is ignored; the registry entry is still removed.
            try { Directory.Delete(DataPaths.AccountDirOf(oldCode), true); }
            catch (Exception) { } // 再打开时会建一个新的干净目录
            AccountRegistry.Remove(oldCode);
            DataPaths.SetAccount(AccountRegistry.CurrentCode());   // 退到最近生效的账户（可能没有 → 全局）
        }
        // Re-reads every store from the directory now selected and recomputes Status.
        ReloadForDir();
    }

    // ------- 多账户 -------

    public static string? Reauth(string accountCode, string master) =>
        WebdavJoin.Reauth(accountCode, master);

    /// <summary>
    /// Runs the cloud reauthentication on the thread pool without setting Busy.
    /// </summary>
    public static Task<string?> ReauthAsync(string accountCode, string master) =>
        Task.Run(() => Reauth(accountCode, master));

    /// <summary>切到本机另一个已有账户</summary>
    public static bool SwitchAccount(string code)
    {
        // Unknown codes, the current code, and a sync that does not yield within 2000 ms all
        // return false without any change.
        if (AccountRegistry.List().All(a => a.Code != code)) return false;
        if (code == DataPaths.AccountCode) return false;
        if (!SyncManager.TryBeginAccountSwitch(2000)) return false;
        try
        {
            // Locks non-manually first, so the old account's key is zeroed before the directory
            // changes.
            Lock(false);
            AccountRegistry.SetCurrent(code);
            DataPaths.SetAccount(code);
            ReloadForDir();
        }
        finally { SyncManager.EndAccountSwitch(); }
        // Raised after the sync gate is released. The new account is left locked and still has to
        // be unlocked.
        AccountSwitched?.Invoke();
        return true;
    }

    public static event Action? AccountSwitched;

    /// <summary>删除本机上的另一个账户（不能删当前账户）</summary>
    public static string? DeleteAccount(string code)
    {
        // Returns an error message or null on success.
        if (string.IsNullOrWhiteSpace(code)) return "没有指定账户";
        if (code == DataPaths.AccountCode) return "不能删除当前正在使用的账户";
        if (AccountRegistry.List().All(a => a.Code != code)) return "本机没有这个账户";
        // Waits at most 2000 ms for sync to yield before giving up.
        if (!SyncManager.TryBeginAccountSwitch(2000)) return "正在同步，请稍候再删除";
        try
        {
            // A failed directory delete is ignored; the registry entry is removed regardless.
            try { Directory.Delete(DataPaths.AccountDirOf(code), true); }
            catch (Exception) { }
            AccountRegistry.Remove(code);
        }
        finally { SyncManager.EndAccountSwitch(); }
        return null;
    }

    /// <summary>
    /// Lists only accounts other than the current one that still have local data.
    /// </summary>
    public static List<AccountEntry> OtherAccounts() =>
        AccountRegistry.List()
            .Where(a => a.Code != AccountRegistry.CurrentCode() && AccountRegistry.HasLocalData(a.Code))
            .ToList();

    /// <summary>新建一个账户：在新目录里注册，完成后回到原来的账户</summary>
    public static string? CreateAccount(string displayName, string master, WebdavCreds? webdav)
    {
        // Blank names are rejected before anything is registered.
        var name = displayName.Trim();
        if (name.Length == 0) return "请填写账户名";
        AccountRegistry.MigrateLegacyIfNeeded();
        // Records the home account code, a copy of its vault key and its identity session, so
        // Restore can return to it unlocked.
        var snap = HomeSnapshot.Take();
        string code;
        // Draws until the code is unused in the local registry. RegisterUser then takes it as its
        // preferred code without scanning WebDAV.
        do { code = AccountCode.Random(); }
        while (AccountRegistry.List().Any(a => a.Code == code));
        // Registers the code as pending before switching. Every failure below removes it again.
        AccountRegistry.Add(code, name, true);
        if (!snap.SwitchTo(code))
        {
            AccountRegistry.Remove(code);
            snap.Restore();
            return "切换账户目录失败";
        }
        // Guards against the switch landing in another directory. Nothing has been written into
        // the new account at that point.
        if (!string.Equals(DataPaths.AccountCode, code, StringComparison.Ordinal))
        {
            RollbackNewAccount(code, snap.Code);
            snap.Restore();
            return "账户目录未就位，已中止创建（没有改动任何数据），请重试";
        }
        // Runs in the new account's directory, so its identity and vault files are created there.
        var reg = RegisterUser(name, master, code);
        if (!reg.Ok)
        {
            RollbackNewAccount(code, snap.Code);
            snap.Restore();
            return reg.Error;
        }
        // WebDAV credentials are optional. A sync failure is ignored and the account still counts
        // as created.
        if (webdav != null)
        {
            SettingsStore.Update(s => s.AllowInsecureWebdav = webdav.AllowInsecure);
            WebdavJoin.SaveCredentials(webdav.Url, webdav.User, webdav.Pass);
            try
            {
                if (SyncManager.AnyConfigured()) SyncManager.SyncNowBlocking();
            }
            catch (Exception) { }
        }
        // Runs before Restore while the new account is still current. The recovery code is stored
        // for that account and cleared from memory.
        StashPendingRecovery(reg.RecoveryCode);
        snap.Restore();
        return null;
    }

    /// <summary>登录一个云上已有的账户：在新目录里加入，完成后回到原来的账户</summary>
    public static string? LoginAccount(string url, string user, string pass, string accountCode,
        string master, bool allowInsecure = false)
    {
        // Same snapshot, switch, rollback and restore steps as CreateAccount, but the new
        // directory is filled by WebdavJoin.Join.
        AccountRegistry.MigrateLegacyIfNeeded();
        var code = accountCode.Trim();
        if (code.Length == 0) return "请填写账户代码";
        // A code that fails IsValid is rejected before any state changes.
        if (!AccountCode.IsValid(code)) return "账户代码是 8 位数字";
        if (string.Equals(code, DataPaths.AccountCode, StringComparison.Ordinal))
            return "这就是当前正在使用的账户，不用再登录一次";
        // An account already on this machine is refused; the user is told to switch to it instead.
        if (AccountRegistry.List().Any(a => a.Code == code))
            return "本机已经有这个账户了（" + AccountRegistry.NameOf(code) + "），回到账户清单直接切换它";
        var snap = HomeSnapshot.Take();
        AccountRegistry.Add(code, "", true);
        if (!snap.SwitchTo(code))
        {
            AccountRegistry.Remove(code);
            snap.Restore();
            return "切换账户目录失败";
        }
        if (!string.Equals(DataPaths.AccountCode, code, StringComparison.Ordinal))
        {
            RollbackNewAccount(code, snap.Code);
            snap.Restore();
            return "账户目录未就位，已中止登录（没有改动任何数据），请重试";
        }
        // Can only turn insecure WebDAV on; an existing true setting is never switched off here.
        if (allowInsecure && !SettingsStore.Current.AllowInsecureWebdav)
            SettingsStore.Update(s => s.AllowInsecureWebdav = true);
        WebdavJoin.SaveCredentials(url, user, pass);
        // A non-null result is an error message, and the new account is rolled back.
        var error = WebdavJoin.Join(master, code, true, code);
        if (error != null)
        {
            RollbackNewAccount(code, snap.Code);
            snap.Restore();
            return error;
        }
        // Names the registry entry from the account name that the join stored in settings.
        AccountRegistry.Rename(code, SettingsStore.Current.AccountName);
        snap.Restore();
        return null;
    }

    /// <summary>新账户的内容码先存进安全存储，等切到那个账户时再展示</summary>
    private static void StashPendingRecovery(string code)
    {
        // An empty code does nothing. Exceptions from Put are ignored, but the in-memory code is
        // cleared before the Put.
        if (string.IsNullOrEmpty(code)) return;
        PendingRecoveryCode = "";
        try { SecureStore.Put(Secure.PendingRecovery, code); }
        catch (Exception) { }
    }

    /// <summary>
    /// True only while unlocked and while the current account is still flagged pending.
    /// </summary>
    public static bool PendingOnboarding =>
        Status == AppStatus.Unlocked && AccountRegistry.IsPending(DataPaths.AccountCode);

    /// <summary>
    /// Example: a stashed recovery code, no PIN and an eligible biometric give 3 steps. With
    /// nothing left it still returns 1.
    /// </summary>
    public static int AccountSetupSteps
    {
        get
        {
            var steps = 0;
            if (PendingRecoveryForSetup().Length > 0) steps++;
            if (!PinConfigured) steps++;
            if (BiometricEligible?.Invoke() == true) steps++;
            return Math.Max(steps, 1);
        }
    }

    public static string PendingRecoveryForSetup()
    {
        // Only shown while unlocked; otherwise empty.
        if (Status != AppStatus.Unlocked) return "";
        var code = SecureStore.Get(Secure.PendingRecovery);
        return !string.IsNullOrWhiteSpace(code) ? code : "";
    }

    /// <summary>
    /// Removes the stashed code only when one is present.
    /// </summary>
    public static void ConfirmStashedRecovery()
    {
        if (SecureStore.Get(Secure.PendingRecovery) != null)
            SecureStore.Remove(Secure.PendingRecovery);
    }

    /// <summary>
    /// Clears the account's pending flag in the registry, drops any stashed recovery code and
    /// resets every setup-flow flag.
    /// </summary>
    public static void FinishAccountSetup()
    {
        var code = DataPaths.AccountCode;
        if (!string.IsNullOrEmpty(code)) AccountRegistry.MarkInitialized(code);
        ConfirmStashedRecovery();
        SetupFlowPin = false;
        DialogFlowPin = false;
        BiometricPromptPending = false;
        Notifier.Raise();
    }

    public static Task<string?> CreateAccountAsync(string displayName, string master, WebdavCreds? webdav)
    {
        // Creating requires an unlocked app; LoginAccountAsync also accepts Locked.
        if (Status != AppStatus.Unlocked)
            return Task.FromResult<string?>("软件已锁定，请重新打开添加账户");
        return CreateAccountGuardedAsync(displayName, master, webdav);
    }

    private static async Task<string?> CreateAccountGuardedAsync(string displayName, string master, WebdavCreds? webdav)
    {
        // AccountOpBusy is set before waiting for sync, and the finally below clears it even on
        // failure.
        AccountOpBusy = true;
        // BeginAccountSwitch runs on the thread pool, so any wait inside it stays off the calling
        // thread.
        await Task.Run(() => SyncManager.BeginAccountSwitch());
        try
        {
            // If another KDF job is running, KdfAsync returns the fixed failure text without
            // calling CreateAccount.
            return await KdfAsync(() => CreateAccount(displayName, master, webdav), (string?)"创建失败");
        }
        finally
        {
            // Ends the sync hold and clears AccountOpBusy in every outcome.
            SyncManager.EndAccountSwitch();
            AccountOpBusy = false;
            Notifier.Raise();
        }
    }

    public static Task<string?> LoginAccountAsync(string url, string user, string pass, string accountCode,
        string master, bool allowInsecure = false)
    {
        // Accepts Locked as well as Unlocked; other states such as NeedSetup or NeedReauth are
        // refused.
        if (Status != AppStatus.Unlocked && Status != AppStatus.Locked)
            return Task.FromResult<string?>("软件已锁定，请重新打开添加账户");
        return LoginAccountGuardedAsync(url, user, pass, accountCode, master, allowInsecure);
    }

    /// <summary>
    /// Same guard pattern as CreateAccountGuardedAsync, wrapping LoginAccount.
    /// </summary>
    private static async Task<string?> LoginAccountGuardedAsync(string url, string user, string pass,
        string accountCode, string master, bool allowInsecure)
    {
        AccountOpBusy = true;
        await Task.Run(() => SyncManager.BeginAccountSwitch());
        try
        {
            return await KdfAsync(() => LoginAccount(url, user, pass, accountCode, master, allowInsecure),
                (string?)"登录失败");
        }
        finally
        {
            SyncManager.EndAccountSwitch();
            AccountOpBusy = false;
            Notifier.Raise();
        }
    }

    /// <summary>
    /// Deletes the new directory (failures ignored), unregisters it, points back to the previous
    /// code or the registry's current one, and reloads. Callers still call Restore afterwards to
    /// reopen the home vault.
    /// </summary>
    private static void RollbackNewAccount(string code, string? prev)
    {
        try { Directory.Delete(DataPaths.AccountDirOf(code), true); }
        catch (Exception) { }
        AccountRegistry.Remove(code);
        DataPaths.SetAccount(prev ?? AccountRegistry.CurrentCode());
        ReloadForDir();
    }

    // ------- 通知与改主密码门禁 -------

    public static bool MasterRotatedLocked { get; private set; }
    /// <summary>
    /// Set by MarkKicked, KickNotice and a notifying DemoteToLocal; cleared only by
    /// DismissDemotedNotice.
    /// </summary>
    public static bool DemotedNotice { get; private set; }

    /// <summary>
    /// Notifies only when the flag actually changes.
    /// </summary>
    public static void DismissDemotedNotice()
    {
        if (!DemotedNotice) return;
        DemotedNotice = false;
        Notifier.Raise();
    }

    /// <summary>
    /// Set by MarkMasterRotated; cleared only by its dismiss method.
    /// </summary>
    public static bool MasterChangedNotice { get; private set; }

    public static void DismissMasterChangedNotice()
    {
        if (!MasterChangedNotice) return;
        MasterChangedNotice = false;
        Notifier.Raise();
    }

    /// <summary>主密码在别处被改：锁住并要求重新登录</summary>
    public static void MarkMasterRotated()
    {
        // Idempotent: a second call while the gate is up does nothing.
        if (MasterRotatedLocked) return;
        MasterRotatedLocked = true;
        // Persisting the flag first lets it survive a restart, and Lock below computes NeedReauth
        // from it.
        SettingsStore.Update(s => s.MasterRotatedLocked = true);
        // Lock zeroes the key and clears the vault before the status and notice are set.
        Lock(false);
        Status = AppStatus.NeedReauth;
        MasterChangedNotice = true;
        Notifier.Raise();
    }

    /// <summary>
    /// 接管云上的身份：补本机设备槽、写回身份文件，再用新 vk（或原来的 vk）打开本地库。
    /// 返回 null = 成功；非 null = 失败原因。
    /// </summary>
    public static string? AdoptCloudIdentity(UserFileFormat.ParsedUserFile parsed, UserFileFormat.UserSession opened,
        string master, byte[]? pepper, bool stayInSetup = false)
    {
        // Takes over a cloud identity. It adds this device's slot or rewrites the identity with
        // the given password, writes it, and caches keys. It then opens the local vault with the
        // new key, else the prior key (repacking under the new key), else writes an empty vault.
        // Last come the stores, the PIN check and the unlock.
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        var priv = DeviceIdentity.PrivateKey();
        var ensured = UserFileFormat.EnsureDeviceSlot(parsed, opened, devId, pub, priv,
            SettingsStore.Current.DeviceName, null, opened.Pepper ?? CachedPepper());
        var ensuredUs = ensured?.Session ?? opened;
        // When EnsureDeviceSlot made no change, ChangeMaster rebuilds the identity text from the
        // password, the given pepper or a fresh one, and this device's keys.
        var userText = ensured?.Blob
            ?? UserFileFormat.ChangeMaster(opened, master, pepper ?? UserFileFormat.RandomPepper(), devId, pub, priv);
        if (userText == null) return "写入用户文件失败";
        if (!Files.WriteText(DataPaths.UserFile, userText)) return "写入用户文件失败";
        // Reopening with the password is preferred. If that fails, the session from
        // EnsureDeviceSlot or the opened one is used.
        var reparsed = UserFileFormat.Parse(userText);
        var finalUs = reparsed == null
            ? ensuredUs
            : (UserFileFormat.OpenWithMaster(reparsed, master, pepper) ?? ensuredUs);
        UserSession = finalUs;
        var cachePep = finalUs.Pepper ?? pepper;
        if (cachePep != null) CachePepper(cachePep);
        CacheVaultKey(finalUs.Vk);
        // The prior key is copied before anything here replaces Session, so the old vault can
        // still be decrypted.
        var priorVk = Session?.Vk?.ToArray();
        var vaultText = Files.ReadText(DataPaths.VaultFile);
        var vparsed = vaultText == null ? null : VaultFileFormat.Parse(vaultText);

        // A null parsed file or key gives null. So does a body that decrypts but does not decode.
        Vault? Decrypt(byte[]? key)
        {
            if (vparsed == null || key == null) return null;
            var body = VaultFileFormat.DecryptBody(vparsed, key);
            return body != null ? ItemJson.DecodeVault(body) : null;
        }

        // The prior key is tried only when the new key fails.
        var withNew = Decrypt(finalUs.Vk);
        var withPrior = withNew == null ? Decrypt(priorVk) : null;
        var vault = withNew ?? withPrior;
        // True only when the prior key alone opened the vault. Example: another device rotated the
        // key and the local vault still uses the old one, so it is repacked under the new key.
        var rewrap = withNew == null && withPrior != null;
        // With no readable vault under either key, the branch below writes a new empty vault over
        // the file.
        if (vparsed != null && vault != null)
        {
            var entries = vparsed.Entries.Any(e => e.Type == VaultFileFormat.EntryDevice && e.Id == devId)
                ? vparsed.Entries
                : VaultFileFormat.WithEntry(vparsed.Entries, VaultFileFormat.DeviceEntry(finalUs.Vk, devId, pub));
            var session = new VaultSession(finalUs.Vk, vparsed.KekSpec, vparsed.Salt, entries);
            // 库仍是旧 vk 加密的：用新 vk 重新打包
            if (rewrap && !Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(session, Json.Of(vault))))
                return "写入库文件失败";
            Session = session;
            Vault = vault;
        }
        else
        {
            // The new empty vault's keyring holds only this device's entry, under the identity's
            // KEK spec and salt.
            var session = new VaultSession(finalUs.Vk, finalUs.KekSpec, finalUs.Salt,
                new List<KeyringEntry> { VaultFileFormat.DeviceEntry(finalUs.Vk, devId, pub) });
            if (!Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(session, Json.Of(VaultModel.Empty()))))
                return "写入库文件失败";
            Session = session;
            Vault = VaultModel.Empty();
        }
        // Always sets Created and UserId; the account name is filled only when blank.
        AccountStore.Update(a =>
        {
            a.Created = true;
            a.UserId = finalUs.UserId;
            if (a.AccountName.Trim().Length == 0) a.AccountName = finalUs.Profile.DisplayName;
        });
        // Clears both the downgrade and the reauth flags in settings.
        SettingsStore.Update(s =>
        {
            s.DeviceDowngraded = false;
            s.MasterRotatedLocked = false;
            if (finalUs.Profile.DisplayName.Trim().Length > 0) s.AccountName = finalUs.Profile.DisplayName;
            if (finalUs.Profile.AccountCode.Length > 0) s.AccountCode = finalUs.Profile.AccountCode;
            if (s.AccountFolder.Length == 0) s.AccountFolder = finalUs.Profile.AccountCode;
        });
        SyncRegistryName(finalUs.Profile.DisplayName);
        // vk 换了，旧 PIN 包装的是旧钥匙
        if (priorVk != null && !priorVk.AsSpan().SequenceEqual(finalUs.Vk)) RemovePin();
        // Records the identity's salt and clears the dirty flag, since the written identity is the
        // adopted one.
        NoteIdentitySalt(finalUs.Salt);
        MasterRotatedLocked = false;
        SyncAvatarFromProfile();
        // With stayInSetup the sessions are set but Status is not changed to Unlocked.
        if (!stayInSetup) MarkUnlocked();
        return null;
    }

    // ------- 改主密码 -------

    /// <summary>
    /// 验证并重建当前账户的用户会话。
    /// </summary>
    private static UserFileFormat.UserSession? RebuildSessionWithMaster(string master)
    {
        // Opens the identity from disk with the cached pepper. With no cached pepper it returns
        // null even for the right password, so VerifyMaster returns false.
        var text = Files.ReadText(DataPaths.UserFile);
        var parsed = text == null ? null : UserFileFormat.Parse(text);
        byte[]? pepper = SecureStore.Get(Secure.Pepper)?.Let(Primitives.Unb64);
        // A missing file, unparsable text or missing pepper all return null.
        if (parsed == null || pepper == null) return null;
        return UserFileFormat.OpenWithMaster(parsed, master, pepper);
    }

    /// <summary>
    /// 只验证账户密码，不改密、不改库。
    /// </summary>
    public static bool VerifyMaster(string master) => RebuildSessionWithMaster(master) != null;

    /// <summary>
    /// 取出当前账户的内容码：内存会话为准，其次档案里的 pepper、身份文件里的设备 pepper，最后本机缓存。
    /// </summary>
    public static string? CurrentRecoveryCode()
    {
        // Order: the session's pepper, then the profile's pepper if it decodes to exactly 32
        // bytes, then the identity file's device pepper, then the cached pepper. Null only when
        // all four fail.
        if (UserSession?.Pepper is { } p) return UserFileFormat.PepperToCode(p);
        if (UserSession?.Profile?.Pepper is { Length: > 0 } cached)
        {
            var raw = Primitives.Unb64(cached);
            if (raw is { Length: 32 })
                return UserFileFormat.PepperToCode(raw);
        }
        // Reads the identity file from disk; SafeParse turns a parse exception into null.
        var text = Files.ReadText(DataPaths.UserFile);
        if (text != null && SafeParse(text) is { } parsed)
        {
            if (UserFileFormat.DevicePepper(parsed) is { } shared)
                return UserFileFormat.PepperToCode(shared);
        }
        if (SecureStore.Get(Secure.Pepper)?.Let(Primitives.Unb64) is { } cachedAlt)
            return UserFileFormat.PepperToCode(cachedAlt);
        return null;
    }
    // 解析异常归一成 null
    private static UserFileFormat.ParsedUserFile? SafeParse(string? text)
    {
        // Null text and any parse exception both give null.
        if (text == null) return null;
        try { return UserFileFormat.Parse(text); } catch (Exception) { return null; }
    }

    /// <summary>账户密码槽尚不存在时，补一条新槽。</summary>
    public static bool SetMasterPassword(string newMaster)
    {
        // Needs an identity session with a pepper and no existing password slot; otherwise false
        // with nothing written.
        if (newMaster.Length < 8) return false;
        var user = UserSession;
        if (user == null) return false;
        // Refuses when a password slot already exists; changing it goes through ChangeMaster.
        if (user.Entries.Any(e => e.Type == UserFileFormat.EntryPassword)) return false;
        var pepper = user.Pepper;
        if (pepper == null) return false;
        var writerDev = DeviceIdentity.DeviceId();
        // 新账户密码槽用全新 pepper
        var freshPepper = UserFileFormat.RandomPepper();
        // The candidate keeps the vault key and old pepper but gets the default KDF, a fresh
        // 16-byte salt, this device as writer and a device list filled by WithTrusted.
        var candidate = new UserFileFormat.UserSession(
            user.UserId, user.Rev, user.UpdatedAt, user.Vk, pepper,
            UserKdf.Default, Primitives.RandomBytes(16), user.Entries,
            WithTrusted(user.Profile), null, writerDev);
        var userText = UserFileFormat.ChangeMaster(
            candidate, newMaster, freshPepper, writerDev,
            DeviceIdentity.PublicKey(), DeviceIdentity.PrivateKey());
        // A null identity text or failed write returns false; nothing in memory changed before
        // this point.
        if (userText == null || !Files.WriteText(DataPaths.UserFile, userText)) return false;
        MarkIdentityDirty();
        var afterParse = UserFileFormat.Parse(userText);
        // Reopening with the new password and pepper is preferred; the candidate is the fallback.
        UserSession = afterParse != null
            ? (UserFileFormat.OpenWithMaster(afterParse, newMaster, freshPepper) ?? candidate)
            : candidate;
        CachePepper(freshPepper);
        // The recovery code changes to match the fresh pepper and waits in PendingRecoveryCode.
        PendingRecoveryCode = UserFileFormat.PepperToCode(freshPepper);
        return true;
    }

    /// <summary>验主密码 → 重建身份与库 → 持久化</summary>
    public static bool ChangeMaster(string oldMaster, string newMaster)
    {
        // Chooses the identity-file path when one exists, else the legacy vault-file path.
        if (!HasUserFile())
            return ChangeMasterVaultFile(oldMaster, newMaster);
        return ChangeMasterUserFile(oldMaster, newMaster);
    }

    private static bool ChangeMasterUserFile(string oldMaster, string newMaster)
    {
        // Checked before the old password is verified.
        if (newMaster.Length < 8) return false;
        // 内存会话；Pepper 丢失时用本机缓存再解一次
        var us = UserSession;
        // A missing session or a session without a pepper is rebuilt from disk with the old
        // password and the cached pepper.
        if (us == null || us.Pepper == null) us = RebuildSessionWithMaster(oldMaster);
        if (us == null) return false;
        var oldText = Files.ReadText(DataPaths.UserFile);
        if (oldText == null) return false;
        var oldParsed = UserFileFormat.Parse(oldText);
        if (oldParsed == null) return false;
        // 只有旧主密码能开这份身份文件时才允许改密
        var curPepper = us.Pepper;
        if (curPepper == null) return false;
        // The old password must open the identity file on disk with the current pepper, even when
        // a session already exists in memory.
        if (UserFileFormat.OpenWithMaster(oldParsed, oldMaster, curPepper) == null)
            return false;
        // A verified old password also clears any failure streak.
        ClearAuthFailures();
        var writerDev = DeviceIdentity.DeviceId();
        var candidate = new UserFileFormat.UserSession(
            us.UserId, us.Rev, us.UpdatedAt, us.Vk, curPepper, us.KekSpec, us.Salt,
            us.Entries, WithTrusted(us.Profile), null, writerDev);
        // A fresh pepper goes with the new password, so the recovery code changes as well.
        var newPepper = UserFileFormat.RandomPepper();
        var userText = UserFileFormat.ChangeMaster(
            candidate, newMaster, newPepper, writerDev,
            DeviceIdentity.PublicKey(), DeviceIdentity.PrivateKey());
        if (userText == null) return false;
        // The vault keyring is cut down to this device's entry under the same vault key, using the
        // identity's KEK spec and salt.
        var session = new VaultSession(us.Vk, candidate.KekSpec, candidate.Salt,
            [VaultFileFormat.DeviceEntry(us.Vk, writerDev, DeviceIdentity.PublicKey())]);
        var wrapped = VaultFileFormat.Repack(session, ExportJson());
        // The vault file is written before the identity file. A failure at either step returns
        // false without updating Session.
        if (!Files.WriteText(DataPaths.VaultFile, wrapped)) return false;
        // When this write fails, the vault file has already been rewritten with the device-only
        // keyring.
        if (!Files.WriteText(DataPaths.UserFile, userText)) return false;
        MarkIdentityDirty();
        Session = session;
        var afterParse = UserFileFormat.Parse(userText);
        UserSession = afterParse != null
            ? (UserFileFormat.OpenWithMaster(afterParse, newMaster, newPepper) ?? candidate)
            : candidate;
        CachePepper(newPepper);
        PendingRecoveryCode = UserFileFormat.PepperToCode(newPepper);
        return true;
    }

    /// <summary>旧 PMV2 整库：验旧密码后换一条新的密码槽</summary>
    private static bool ChangeMasterVaultFile(string oldMaster, string newMaster)
    {
        // Needs an open session and a password of at least 8 characters.
        if (newMaster.Length < 8) return false;
        var s = Session;
        if (s == null) return false;
        var text = Files.ReadText(DataPaths.VaultFile);
        if (text == null) return false;
        var parsed = VaultFileFormat.Parse(text);
        if (parsed == null) return false;
        // The old password must still unwrap the key from the file on disk.
        if (VaultFileFormat.UnwrapWithMaster(parsed, oldMaster) == null) return false;
        ClearAuthFailures();
        // The new password gets a fresh 16-byte salt and a KEK derived with the default spec.
        var salt = Primitives.RandomBytes(16);
        var kek = KekSpec.Default.Derive(newMaster, salt);
        // The vault key itself does not change; only a password entry wrapped with the new KEK is
        // added to the keyring.
        var entries = VaultFileFormat.WithEntry(s.Entries, VaultFileFormat.PasswordEntryWithKek(s.Vk, kek));
        var next = new VaultSession(s.Vk, KekSpec.Default, salt, entries, kek);
        var ok = Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(next, ExportJson()));
        // Session changes only when the write succeeded.
        if (ok) Session = next;
        return ok;
    }

    /// <summary>
    /// 用账户内容码重置账户密码。
    /// 新钥匙串只带本机设备槽，库的钥匙串随之重建。
    /// </summary>
    public static string? ResetMasterWithRecovery(string code, string newMaster)
    {
        // Uses the strength policy, not the 8-character minimum used elsewhere, and returns its
        // message when it fails.
        var policyError = PasswordStrength.PolicyError(newMaster);
        if (policyError != null) return policyError;
        // A code that does not convert to a pepper returns a format message before any file is
        // read.
        var pepper = UserFileFormat.CodeToPepper(code);
        if (pepper == null) return "账户密钥格式不对（52 位字母数字，可带横杠）";
        var text = Files.ReadText(DataPaths.UserFile);
        if (text == null) return "本机没有账户身份文件，没法用密钥找回";
        var parsed = UserFileFormat.Parse(text);
        if (parsed == null) return "账户身份文件读不出来";
        // The recovery pepper alone opens the identity; no password and no cooldown are involved.
        var unlocked = UserFileFormat.OpenWithRecovery(parsed, pepper);
        if (unlocked == null) return "账户密钥不对";
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        // The candidate uses the recovery pepper, this device as writer and a device list filled
        // by WithTrusted.
        var candidate = new UserFileFormat.UserSession(
            unlocked.UserId, unlocked.Rev, unlocked.UpdatedAt, unlocked.Vk, pepper,
            unlocked.KekSpec, unlocked.Salt, unlocked.Entries,
            WithTrusted(unlocked.Profile), null, devId);
        // A fresh pepper goes with the new password, so a new recovery code replaces the old one.
        var newPepper = UserFileFormat.RandomPepper();
        var userText = UserFileFormat.ChangeMaster(
            candidate, newMaster, newPepper, devId, pub,
            DeviceIdentity.PrivateKey());
        if (userText == null) return "改写账户身份失败";
        var vaultText = Files.ReadText(DataPaths.VaultFile);
        // An existing vault is rebuilt with its KEK spec and salt and a keyring holding only this
        // device's entry. With no vault file this step is skipped.
        if (vaultText != null)
        {
            var vp = VaultFileFormat.Parse(vaultText);
            if (vp == null) return "库文件读不出来";
            var repacked = VaultFileFormat.Rebuild(vp, vp.KekSpec, vp.Salt,
                [VaultFileFormat.DeviceEntry(unlocked.Vk, devId, pub)]);
            if (!Files.WriteText(DataPaths.VaultFile, repacked)) return "写入库文件失败";
        }
        // The identity is written after the vault. Keys are cached only when both writes succeed.
        if (!Files.WriteText(DataPaths.UserFile, userText)) return "写入账户身份失败";
        MarkIdentityDirty();
        CachePepper(newPepper);
        CacheVaultKey(unlocked.Vk);
        var reparsed = UserFileFormat.Parse(userText);
        UserFileFormat.UserSession us;
        if (reparsed != null)
            us = UserFileFormat.OpenWithMaster(reparsed, newMaster, newPepper) ?? candidate;
        else us = candidate;
        PendingRecoveryCode = UserFileFormat.PepperToCode(newPepper);
        // FinishUserUnlock opens the vault and unlocks; its result is not checked, and null is
        // returned either way.
        FinishUserUnlock(reparsed ?? parsed, us);
        return null;
    }

    /// <summary>
    /// Runs through KdfAsync, so a concurrent KDF job makes it return the failure text without
    /// resetting.
    /// </summary>
    public static Task<string?> ResetMasterWithRecoveryAsync(string code, string newMaster)
        => KdfAsync(() => ResetMasterWithRecovery(code, newMaster), (string?)"重置失败，请重试");
    /// <summary>
    /// 用账户密码把本地库换成一把新的库密钥，只保留本机设备槽。
    /// 返回 null = 成功；非 null = 失败原因。
    /// </summary>
    public static string? RotateLocalVaultKey(string master = "") =>
        !HasUserFile() ? RotateLegacyVaultKey(master) : RotateUserFileVaultKey(master);

    /// <summary>
    /// Needs the identity file, a pepper and a password that opens it with a password KEK.
    /// </summary>
    private static string? RotateUserFileVaultKey(string master)
    {
        var userText = Files.ReadText(DataPaths.UserFile);
        if (userText == null) return "读不到本机的账户身份文件";
        var parsed = UserFileFormat.Parse(userText);
        if (parsed == null) return "账户身份文件读不出来";
        // The session pepper is preferred, then the cached one.
        var pepper = UserSession?.Pepper ?? CachedPepper();
        if (pepper == null) return "缺少账户密钥，请先用账户密码解锁一次";
        var us = UserFileFormat.OpenWithMaster(parsed, master, pepper);
        if (us == null) return "账户密码不对";
        // Without a password KEK the new identity cannot keep a password slot, so this is reported
        // like a wrong password.
        var passwordKek = us.PasswordKek;
        if (passwordKek == null) return "账户密码不对";
        var vk = us.Vk;
        // The new vault key is 32 random bytes; the old one is still needed below to decrypt the
        // current vault.
        var newVk = Primitives.RandomBytes(32);
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        // 设备清单只留本机
        var devices = us.Profile.Clone();
        // The rewritten profile lists only this device.
        devices.Devices.RemoveAll(d => d.DeviceId != devId);
        // The identity is rewrapped for the new vault key with the same pepper, KEK spec and
        // password KEK, signed by this device.
        var (text, writtenUs) = UserFileFormat.RewrapWithNewVk(
            new UserFileFormat.UserSession(us.UserId, us.Rev, us.UpdatedAt,
                vk, pepper, us.KekSpec, us.Salt, us.Entries, devices, passwordKek, devId), newVk,
            "", pepper, devId, DeviceIdentity.PrivateKey(), us.KekSpec, null, passwordKek);
        var vaultText = Files.ReadText(DataPaths.VaultFile);
        if (vaultText != null)
        {
            var vp = VaultFileFormat.Parse(vaultText);
            if (vp == null) return "库文件读不出来";
            // The vault is decrypted with the old key and repacked under the new one with a
            // device-only keyring. With no vault file, Session is not replaced.
            var rawVault = VaultFileFormat.DecryptBody(vp, vk);
            if (rawVault == null) return "库文件解不开";
            var session = new VaultSession(newVk, vp.KekSpec, vp.Salt,
                [VaultFileFormat.DeviceEntry(newVk, devId, pub)]);
            var wrapped = VaultFileFormat.Repack(session, rawVault);
            if (!Files.WriteText(DataPaths.VaultFile, wrapped)) return "写入库文件失败";
            Session = session;
        }
        // The vault is written before the identity file.
        if (!Files.WriteText(DataPaths.UserFile, text)) return "写入账户身份失败";
        UserSession = writtenUs;
        CacheVaultKey(newVk);
        // 旧 PIN 包装的是旧 vk
        RemovePin();
        return null;
    }
    /// <summary>旧 PMV2 整库：用账户密码换一把新的库密钥</summary>
    private static string? RotateLegacyVaultKey(string master)
    {
        // Legacy rotation keeps the vault's KEK spec, salt and password KEK, so the same password
        // still opens the file; only the vault key is new.
        var text = Files.ReadText(DataPaths.VaultFile);
        if (text == null) return "库文件缺失";
        var parsed = VaultFileFormat.Parse(text);
        if (parsed == null) return "库文件读不出来";
        // A password that does not unwrap, or an unwrap without a KEK, is reported as a wrong
        // password.
        var unwrapped = VaultFileFormat.UnwrapWithMaster(parsed, master);
        if (unwrapped == null || unwrapped.Kek == null) return "账户密码不对";
        var body = VaultFileFormat.DecryptBody(parsed, unwrapped.Vk);
        if (body == null) return "库文件解不开";
        var newVk = Primitives.RandomBytes(32);
        var devId = DeviceIdentity.DeviceId();
        // The new keyring has exactly two entries: the password entry and this device's entry,
        // both wrapping the new key.
        var entries = new List<KeyringEntry>
        {
            VaultFileFormat.PasswordEntryWithKek(newVk, unwrapped.Kek),
            VaultFileFormat.DeviceEntry(newVk, devId, DeviceIdentity.PublicKey()),
        };
        // Session and the cached key change only after the write succeeds; the PIN wrapped the old
        // key and is removed.
        var s = new VaultSession(newVk, parsed.KekSpec, parsed.Salt, entries, unwrapped.Kek);
        if (!Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(s, body)))
            return "写入库文件失败";
        Session = s;
        CacheVaultKey(newVk);
        RemovePin();
        return null;
    }

    /// <summary>导出内存中的库为明文 JSON。</summary>
    public static string ExportJson() => ItemJson.EncodeVault(Vault);

    /// <summary>
    /// Exceptions from the action are sent to CrashLog and otherwise swallowed.
    /// </summary>
    private static void Try(Action a) { try { a(); } catch (Exception ex) { CrashLog.Report(ex); } }

    /// <summary>把异常翻成用户看得懂的词</summary>
    public static string DescribeFailure(Exception e) =>
        e.Message.Length > 0 ? $"{e.GetType().Name}: {e.Message}" : e.GetType().Name;
    /// <summary>
    /// 账户密码连错后的剩余冷却秒数（记在
    /// <see cref="AccountMeta.FailCount"/> / <see cref="AccountMeta.LockUntil"/>，持久化）。
    /// 阈值：4 次 1s · 5 次 5s · 6 次 15s · 再往上 60s。
    /// </summary>
    public static long AuthCooldownSec()
    {
        // LockUntil is an absolute time in milliseconds; zero or a past time means no cooldown.
        var waitMs = AccountStore.Current.LockUntil - Time.NowMs();
        if (waitMs <= 0) return 0;
        // Rounds up to whole seconds. Example: 1500 ms left gives (1500 + 999) / 1000 = 2 seconds,
        // and 1 ms left gives 1.
        return (waitMs + 999) / 1000;
    }

    /// <summary>
    /// 记录一次真正的密码错误。文件损坏等情况不走这里。
    /// </summary>
    private static void RegisterAuthFailure()
    {
        // Cooldown by streak length: up to 3 failures wait 0 ms, the 4th 1 s, the 5th 5 s, the 6th
        // 15 s, and every later one 60 s.
        var now = Time.NowMs();
        var m = AccountStore.Current;
        // 上一轮冷却结束已久，就从头计数
        var prevRun = m.LockUntil > 0 && now - m.LockUntil > FailStreakResetMs;
        var n = prevRun ? 1 : m.FailCount + 1;
        var waitMs = n switch
        {
            <= 3 => 0L,
            4 => 1_000,
            5 => 5_000,
            6 => 15_000,
            _ => 60_000,
        };
        AccountStore.Update(x =>
        {
            x.FailCount = n;
            // The count and the deadline are stored together in the account store, so they survive
            // a restart.
            x.LockUntil = now + waitMs;
        });
    }

    /// <summary>清零 <see cref="RegisterAuthFailure"/> 记下的连错计数</summary>
    private static void ClearAuthFailures()
    {
        // Writes only when something is non-zero, avoiding a store write on every successful
        // unlock.
        if (AccountStore.Current.FailCount != 0 || AccountStore.Current.LockUntil != 0)
            AccountStore.Update(m => { m.FailCount = 0; m.LockUntil = 0; });
    }

    /// <summary>
    /// Null when no cooldown is running; otherwise a failed result whose message gives the
    /// remaining seconds.
    /// </summary>
    private static UnlockResult? CooldownResult()
    {
        var wait = AuthCooldownSec();
        if (wait <= 0) return null;
        return new UnlockResult(false, false, $"连续输错后的冷却中，还有 {wait} 秒可再试（这期间不会验证密码）");
    }

    private static void MarkUnlocked()
    {
        // Status and the once-unlocked flag are set before the pending flushes run.
        Status = AppStatus.Unlocked;
        UnlockedOnceInProcess = true;
        // The pending name and avatar are written only if UserSession is already set at this
        // point.
        FlushPendingProfileName();
        FlushPendingProfileAvatar();
        // Refreshes the trust store from the profile's devices; a failure is logged and does not
        // stop the unlock.
        Try(() => TrustStore.SyncFromProfile(CurrentProfileDevices()));
        Notifier.Raise();
    }

    /// <summary>锁定：清掉内存里的库和会话，回到解锁页</summary>
    public static void Lock(bool manual = false)
    {
        // Only a manual lock makes the user choose an unlock method next time.
        if (manual) UnlockChoiceRequired = true;
        _autoBioAttempted = false;
        // Zeroes the key in place before dropping the session, so no later code can read the old
        // bytes through Session.
        if (Session != null) { CryptographicOperations.ZeroMemory(Session.Vk); }
        Session = null; UserSession = null;
        Vault = VaultModel.Empty();
        // Same status rule as LoadForCurrentDir, so a rotated password lands on NeedReauth instead
        // of Locked.
        Status = MasterRotatedLocked ? AppStatus.NeedReauth
            : (HasUserFile() || AccountStore.Current.Created) ? AppStatus.Locked : AppStatus.NeedSetup;
        Notifier.Raise();
    }

    // ------- 写操作：只动内存，最后落盘一次 -------

    public static void SaveVault() => SaveVaultCore(notifyUi: true);

    /// <summary>
    /// Locked means no session, and then nothing is saved.
    /// </summary>
    private static void SaveVaultCore(bool notifyUi)
    {
        var s = Session;
        if (s == null) return;
        // The file text and path are computed on the calling thread, so later edits to Vault do
        // not change what this write contains.
        var file = VaultFileFormat.Repack(s, ItemJson.EncodeVault(Vault));
        var path = DataPaths.VaultFile;
        // 在后台写盘，写完按需通知 UI
        // Queued writes may start out of order; one older than what was written is dropped.
        var seq = Interlocked.Increment(ref _saveSeq);
        // Inside the lock, a write runs only if its sequence is newer than the last one written.
        // LastSaveOk reflects only writes that ran. With notifyUi, skipped writes still notify.
        _ = Task.Run(() => { lock (SaveGate) { if (seq > _savedSeq) { _savedSeq = seq; LastSaveOk = Files.WriteText(path, file); } } if (notifyUi) Notifier.Raise(); });
    }
    /// <summary>
    /// 新增一个条目，由 block 填充内容。
    /// </summary>
    public static VaultItem AddItem(string? parentId, ItemKind kind, Func<VaultItem, VaultItem> block)
    {
        // The id is a new GUID, and SortKey is the creation time, so newer items get larger keys.
        var now = Time.NowMs();
        var item = new VaultItem
        {
            Id = Guid.NewGuid().ToString(), Kind = kind, ParentId = parentId,
            UpdatedAt = now, SortKey = now };
        var v = block(item);
        // Sets PwSetAt for a non-empty password in the item that block returns.
        if (!string.IsNullOrEmpty(v.Password)) v.PwSetAt = now;  // 记下密码设置时间
        // Copies the list, so the previous Vault object is left as it was.
        var items = Vault.Items.ToList(); items.Add(v);
        Vault = NewVault(items, now);
        SaveVault();
        return v;
    }

    public static void UpdateItem(string id, Func<VaultItem, VaultItem> block)
    {
        // block gets a clone, so the old item stays as it was for the comparison below. An unknown
        // id changes nothing but still triggers a save.
        var now = Time.NowMs();
        Vault = NewVault(Vault.Items.Select(old =>
        {
            if (old.Id != id) return old;
            var v = block(old.Clone());
            v.UpdatedAt = now;
            // Unchanged password: PwSetAt is backfilled with the old UpdatedAt when it was never
            // set.
            if (v.Password == old.Password)
            {
                if (v.PwSetAt == 0 && !string.IsNullOrEmpty(v.Password))
                    v.PwSetAt = old.UpdatedAt;
                return v;
            }
            // 密码变了：旧密码进历史
            var stamp = new PwStamp { Pw = old.Password, At = old.PwSetAt > 0 ? old.PwSetAt : old.UpdatedAt };
            var list = new List<PwStamp>();
            if (!string.IsNullOrEmpty(stamp.Pw))
            {
                list.Add(stamp);
                // Entries equal to the outgoing password are dropped so it appears only once.
                // Example: old "a" set at 100 with history [a@50, b@40] gives [a@100, b@40].
                list.AddRange(v.PwHistory.Where(h => h.Pw != stamp.Pw));
            }
            else
            {
                // 旧密码为空时不进历史
                list.AddRange(v.PwHistory);
            }
            // The newest entries come first, so Take keeps the most recent MaxPwHistory of them.
            v.PwHistory = list.Take(VaultModel.MaxPwHistory).ToList();
            v.PwSetAt = now;  // 当前密码的设置时间
            return v;
        }).ToList(), now);
        SaveVault();
    }

    /// <summary>
    /// 按给定顺序重排条目的 SortKey；只有真的变了才落盘，且不通知 UI。
    /// </summary>
    public static void ReorderEntries(IReadOnlyList<string> orderedIds)
    {
        // An empty order list returns without any change.
        if (orderedIds.Count == 0) return;
        var rank = new Dictionary<string, long>();
        // Ranks are spaced by 1000 starting at 1000. Example: [x, y] gives x 1000 and y 2000. Ids
        // not in the vault are ignored.
        for (var i = 0; i < orderedIds.Count; i++) rank[orderedIds[i]] = (i + 1) * 1000L;
        var now = Time.NowMs();
        var changed = false;
        var items = Vault.Items.Select(i =>
        {
            // Items that are not listed, or already have the target key, are returned unchanged.
            if (!rank.TryGetValue(i.Id, out var sk)) return i;
            if (i.SortKey == sk) return i;
            changed = true;
            // Only items whose key changes are cloned and get a new UpdatedAt.
            var v = i.Clone(); v.SortKey = sk; v.UpdatedAt = now;
            return v;
        }).ToList();
        // An order that matches the current keys causes no write.
        if (!changed) return;
        Vault = NewVault(items, now);
        // Saves without a UI notification.
        SaveVaultCore(notifyUi: false);
    }

    /// <summary>整体替换条目列表</summary>
    public static void ReplaceItems(List<VaultItem> items)
    {
        // Replaces the whole item list and saves; Rev and DeviceName carry over through NewVault.
        var now = Time.NowMs();
        Vault = NewVault(items, now);
        SaveVault();
    }

    /// <summary>
    /// 把父条目已不存在的未删除子条目提到顶层。
    /// </summary>
    /// <returns>被修复条目的 id 名单；通常为空</returns>
    public static List<string> HealOrphanChildren(long now)
    {
        // Returns the healed ids. An empty vault returns an empty list at once.
        var healed = new List<string>();
        if (Vault.Items.Count == 0) return healed;
        var knownIds = Vault.Items.Select(i => i.Id).ToHashSet();
        var changed = false;
        var items = Vault.Items.Select(i =>
        {
            var p = i.ParentId;
            // Deleted items, top-level items and items whose parent still exists (deleted or not)
            // are left alone. Only a parent id missing from the vault counts as orphaned.
            if (i.Deleted || p == null || knownIds.Contains(p)) return i;
            healed.Add(i.Id);
            var v = i.Clone(); v.ParentId = null; v.UpdatedAt = now;
            changed = true;
            return v;
        }).ToList();
        // Saves only when at least one item was moved.
        if (changed)
        {
            Vault = NewVault(items, now);
            SaveVault();
        }
        return healed;
    }

    public static void SoftDelete(string id)
    {
        // Covers the item and its direct children only. Items already deleted keep their original
        // DeletedAt.
        var now = Time.NowMs();
        // Example: deleting platform P marks P and each account whose ParentId is P, but not items
        // below those accounts.
        var dead = Vault.Items.Where(i => i.Id == id || i.ParentId == id).Select(i => i.Id).ToHashSet();
        Vault = NewVault(Vault.Items.Select(i =>
        {
            if (!dead.Contains(i.Id) || i.Deleted) return i;
            var v = i.Clone(); v.Deleted = true; v.DeletedAt = now; v.UpdatedAt = now;
            return v;
        }).ToList(), now);
        SaveVault();
    }

    /// <summary>恢复条目；已删的父条目一并恢复，恢复顶层条目时连同已删的下级账户。</summary>
    public static void Restore(string id)
    {
        // An unknown id returns without saving.
        var now = Time.NowMs();
        var self = Vault.Items.FirstOrDefault(i => i.Id == id);
        if (self == null) return;
        // A deleted parent is restored too, so the restored child is not left under a deleted
        // parent.
        var parentAlso = self.ParentId != null && Vault.Items.Any(i => i.Id == self.ParentId && i.Deleted) ? self.ParentId : null;
        var back = new HashSet<string> { id };
        if (parentAlso != null) back.Add(parentAlso);
        // Restoring a top-level item also restores its deleted direct children.
        if (self.ParentId == null)
            foreach (var acc in Vault.Items.Where(i => i.ParentId == id && i.Deleted)) back.Add(acc.Id);
        Vault = NewVault(Vault.Items.Select(i =>
        {
            // Items already live keep their timestamps.
            if (!back.Contains(i.Id) || !i.Deleted) return i;
            var v = i.Clone(); v.Deleted = false; v.DeletedAt = 0; v.UpdatedAt = now;
            return v;
        }).ToList(), now);
        SaveVault();
    }

    public static void PurgeForever(string id)
    {
        // Takes the item and its direct children; no match returns without any change.
        var removed = Vault.Items.Where(i => i.Id == id || i.ParentId == id).ToList();
        if (removed.Count == 0) return;
        // 记入永久删除账本，防止同步再把它们带回来
        PurgeLedger.Record(removed.Select(i => i.Id));
        var ids = removed.Select(i => i.Id).ToHashSet();
        Vault = NewVault(Vault.Items.Where(i => !ids.Contains(i.Id)).ToList(), Time.NowMs());
        SaveVault();
    }

    /// <summary>
    /// Keeps the current Rev and DeviceName and forces the item-level schema. UpdatedAt becomes the
    /// given time.
    /// </summary>
    private static Vault NewVault(List<VaultItem> items, long now) =>
        new() { Schema = VaultModel.SchemaItems, Rev = Vault.Rev, UpdatedAt = now, DeviceName = Vault.DeviceName, Items = items };

    /// <summary>
    /// 回收站里的账户条目（删除后 30 天内、未被永久删除）。
    /// </summary>
    public static List<VaultItem> TrashAccounts(long? now = null)
    {
        // Account entries only: deleted, with a parent, not platforms, inside the tombstone window
        // and not in the purge ledger.
        var t = now ?? Time.NowMs();

        var purged = PurgeLedger.Snapshot();
        return Vault.Items.Where(i => i.Deleted && i.ParentId != null && !VaultModel.IsPlatform(i)
            && t - i.DeletedAt < VaultModel.TombstoneKeepMs
            && !purged.ContainsKey(i.Id)).ToList();
    }

    public static List<VaultItem> TrashEmptyPlatforms(long? now = null)
    {
        // Deleted platforms inside the window that are not purged and have no trashed accounts
        // under them, ordered by SortKey.
        var t = now ?? Time.NowMs();
        var purged = PurgeLedger.Snapshot();
        var withAccounts = TrashAccounts(t).Select(i => i.ParentId).ToHashSet();
        return Vault.Items
            .Where(i => i.Deleted && VaultModel.IsPlatform(i)
                     && t - i.DeletedAt < VaultModel.TombstoneKeepMs
                     && !purged.ContainsKey(i.Id) && !withAccounts.Contains(i.Id))
            .OrderBy(i => i.SortKey).ToList();
    }

    /// <summary>把远端整库合并进本地，返回变化条数</summary>
    public static int ApplyMergedRemote(string remoteJson)
    {
        // A remote body that does not decode returns 0 without saving.
        var incoming = ItemJson.DecodeVault(remoteJson);
        if (incoming == null) return 0;
        // Expired local tombstones are dropped before merging, and the result is saved even when
        // nothing changed.
        var (merged, changed) = VaultModel.MergeVaults(
            VaultModel.PurgeTombstones(Vault, Time.NowMs(), VaultModel.TombstoneKeepMs), incoming);
        Vault = merged; SaveVault();
        return changed;
    }

    // ------- 逐条同步 -------

    /// <summary>参与同步的条目：未删除的，加上 30 天内的墓碑</summary>
    public static List<VaultItem> ItemsForSync(long? now = null)
    {
        // Live items are always included; tombstones only while younger than TombstoneKeepMs.
        var t = now ?? Time.NowMs();
        return Vault.Items.Where(i => i.Deleted
            ? t - i.DeletedAt < VaultModel.TombstoneKeepMs
            : true).ToList();
    }

    /// <summary>逐条合并远端条目，跳过已永久删除的；返回变化条数</summary>
    public static int ApplySyncItems(List<VaultItem> incoming)
    {
        // An empty batch returns 0 without pruning or saving.
        if (incoming.Count == 0) return 0;
        var now = Time.NowMs();
        var purged = PurgeLedger.Snapshot();
        var merged = VaultModel.PurgeTombstones(Vault, now, VaultModel.TombstoneKeepMs);
        var byId = new Dictionary<string, VaultItem>();
        foreach (var i in merged.Items) byId[i.Id] = i;

        var changed = 0;
        foreach (var inc in incoming)
        {
            // Purged ids are skipped unless the incoming copy is newer than the purge time.
            // Example: purged at 500 and incoming UpdatedAt 400 is skipped, but 600 is merged.
            if (purged.TryGetValue(inc.Id, out var purgedAt) && inc.UpdatedAt <= purgedAt) continue;
            // A null local item passes into MergeItem as null when the id is unknown locally.
            var (m, didChange) = VaultModel.MergeItem(byId.GetValueOrDefault(inc.Id), inc);
            if (didChange) changed++;
            byId[inc.Id] = m;
        }
        // With nothing merged, the vault is still saved if pruning expired tombstones shrank it.
        if (changed == 0)
        {
            if (merged.Items.Count != Vault.Items.Count) { Vault = merged; SaveVault(); }
            return 0;
        }
        // Rev grows by the number of changed items, e.g. rev 10 with 3 changes becomes 13. Items
        // are reordered by SortKey.
        Vault = new Vault
        {
            Schema = VaultModel.SchemaItems, Rev = merged.Rev + changed, UpdatedAt = Math.Max(merged.UpdatedAt, now),
            DeviceName = merged.DeviceName,
            Items = byId.Values.OrderBy(i => i.SortKey).ToList(),
        };
        SaveVault();
        return changed;
    }

    /// <summary>老库升级：把 schema 提到 2、rev 至少为 2，只做一次。</summary>
    public static void MarkItemGeneration()
    {
        // Skips a vault already on the item schema with Rev above 1.
        if (Vault.Schema >= VaultModel.SchemaItems && Vault.Rev > 1) return;
        // Raises Rev to at least 2 and keeps items and timestamps.
        Vault = new Vault { Schema = VaultModel.SchemaItems, Rev = Math.Max(Vault.Rev, 2), UpdatedAt = Vault.UpdatedAt,
            DeviceName = Vault.DeviceName, Items = Vault.Items };
        SaveVault();
    }
    /// <summary>本机缓存的 pepper（null = 没有）</summary>
    public static byte[]? CachedPepper() => SecureStore.Get(Secure.Pepper)?.Let(Primitives.Unb64);

    /// <summary>接管一份已打开的身份会话，并同步名字、头像与信任设备</summary>
    public static void AdoptIdentity(UserFileFormat.UserSession sess)
    {
        // Sets only the identity side; Session and Status are not touched.
        UserSession = sess;
        Try(() => TrustStore.SyncFromProfile(sess.Profile.Devices));
        if (sess.Pepper != null) CachePepper(sess.Pepper);
        // Sets Created and fills a blank name; unlike FinishUserUnlock, the UserId is not written.
        AccountStore.Update(m =>
        {
            m.Created = true;
            if (string.IsNullOrWhiteSpace(m.AccountName)) m.AccountName = sess.Profile.DisplayName;
        });
        // Profile name and code replace the settings values when non-empty; the folder is filled
        // only when blank.
        SettingsStore.Update(s =>
        {
            if (sess.Profile.DisplayName.Trim().Length > 0) s.AccountName = sess.Profile.DisplayName;
            if (sess.Profile.AccountCode.Length > 0) s.AccountCode = sess.Profile.AccountCode;
            if (s.AccountFolder.Length == 0) s.AccountFolder = sess.Profile.AccountCode;
        });
        SyncRegistryName(sess.Profile.DisplayName);
        FlushPendingProfileName();
        FlushPendingProfileAvatar();
        SyncAvatarFromProfile();
    }

    /// <summary>改账户显示名；未解锁时先记下，解锁后再写进身份档案</summary>
    public static void SetProfileDisplayName(string name)
    {
        // A blank name does nothing. Otherwise the settings name and the registry name change at
        // once, whether or not the identity can be rewritten.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return;
        SettingsStore.Update(s => s.AccountName = n);
        SyncRegistryName(n);
        var us = UserSession;
        // Without an identity session the name waits as pending; MarkUnlocked and AdoptIdentity
        // write it later.
        if (us == null)
        {
            SettingsStore.Update(s => s.PendingProfileName = n);
            Notifier.Raise();
            return;
        }
        // A profile that already has this name only clears the pending value.
        if (us.Profile.DisplayName == n)
        {
            SettingsStore.Update(s => s.PendingProfileName = "");
            Notifier.Raise();
            return;
        }
        var p = us.Profile.Clone();
        p.DisplayName = n;
        // The rewritten profile is signed with this device's keys.
        var (text, nextUs) = UserFileFormat.RewriteProfile(us, p, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        // The pending name is cleared only after the file write succeeds, so a failed write is
        // retried at the next flush.
        if (Files.WriteText(DataPaths.UserFile, text))
        {
            UserSession = nextUs;
            SettingsStore.Update(s => s.PendingProfileName = "");
        }
        Notifier.Raise();
    }

    /// <summary>
    /// A blank name or no current account code leaves the registry unchanged.
    /// </summary>
    private static void SyncRegistryName(string? name)
    {
        var n = (name ?? "").Trim();
        var code = DataPaths.AccountCode;
        if (n.Length == 0 || string.IsNullOrEmpty(code)) return;
        AccountRegistry.Rename(code, n);
    }

    public static void FlushPendingProfileName()
    {
        // Does nothing without a pending name or an identity session; the pending value then stays
        // for a later call.
        var want = (SettingsStore.Current.PendingProfileName ?? "").Trim();
        if (want.Length == 0) return;
        var us = UserSession;
        // Returns before touching settings when there is no identity session.
        if (us == null) return;
        SettingsStore.Update(s => s.AccountName = want);
        SyncRegistryName(want);
        // When the profile already matches, only the pending value is cleared.
        if (us.Profile.DisplayName == want)
        {
            SettingsStore.Update(s => s.PendingProfileName = "");
            Notifier.Raise();
            return;
        }
        var p = us.Profile.Clone();
        p.DisplayName = want;
        var (text, nextUs) = UserFileFormat.RewriteProfile(us, p, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        if (Files.WriteText(DataPaths.UserFile, text))
        {
            UserSession = nextUs;
            SettingsStore.Update(s => s.PendingProfileName = "");
        }
        Notifier.Raise();
    }

    public static void SetProfileAvatar(string? b64)
    {
        // Locked: a non-empty avatar is kept as pending; a null or empty one is not recorded.
        var us = UserSession;
        if (us == null)
        {
            // Only a non-empty value becomes pending, so clearing the avatar while locked has no
            // effect.
            if (!string.IsNullOrEmpty(b64))
                SettingsStore.Update(s => s.PendingProfileAvatar = b64!);
            Notifier.Raise();
            return;
        }
        // An unchanged avatar returns without writing or notifying; a null value clears the avatar
        // in the profile.
        if (us.Profile.Avatar == b64) return;
        var p = us.Profile.Clone();
        p.Avatar = b64;
        var (text, next) = UserFileFormat.RewriteProfile(
            us, p, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        if (Files.WriteText(DataPaths.UserFile, text))
        {
            UserSession = next;
            SettingsStore.Update(s => s.PendingProfileAvatar = "");
        }
        Notifier.Raise();
    }

    public static void FlushPendingProfileAvatar()
    {
        // Same flow as FlushPendingProfileName, for the avatar.
        var want = SettingsStore.Current.PendingProfileAvatar ?? "";
        if (want.Length == 0) return;
        var us = UserSession;
        if (us == null) return;
        if (us.Profile.Avatar == want)
        {
            SettingsStore.Update(s => s.PendingProfileAvatar = "");
            Notifier.Raise();
            return;
        }
        var p = us.Profile.Clone();
        p.Avatar = want;
        var (text, next) = UserFileFormat.RewriteProfile(
            us, p, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        if (Files.WriteText(DataPaths.UserFile, text))
        {
            UserSession = next;
            SettingsStore.Update(s => s.PendingProfileAvatar = "");
        }
        Notifier.Raise();
    }

    /// <summary>若档案里有头像且落地文件不一致，写入头像文件（跨设备同步首帧）</summary>
    public static void SyncAvatarFromProfile()
    {
        // Does nothing without a profile avatar or when the base64 does not decode.
        var b64 = UserSession?.Profile.Avatar;
        if (string.IsNullOrEmpty(b64)) return;
        var raw = Primitives.Unb64(b64);
        if (raw == null) return;
        var cur = Files.ReadBytes(DataPaths.AvatarFile);
        // Skips the write when the file already holds the same bytes.
        if (cur != null && cur.AsSpan().SequenceEqual(raw)) return;
        if (Files.WriteBytes(DataPaths.AvatarFile, raw))
            Notifier.Raise();
    }

    /// <summary>改「这台设备」的名字，并同步到身份档案里的设备清单</summary>
    public static void RenameThisDevice(string name)
    {
        // A blank name does nothing. The settings name changes first in every other case.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return;
        // The local device name changes even if the identity cannot be rewritten.
        SettingsStore.Update(s => s.DeviceName = n);
        var devId = DeviceIdentity.DeviceId();
        var priv = DeviceIdentity.PrivateKey();
        var us = UserSession;
        // With an identity session, the profile is rewritten only when it lists this device.
        if (us != null)
        {
            var p = us.Profile.Clone();
            // Every record with this device id gets the new name.
            if (p.Devices.Any(d => d.DeviceId == devId))
            {
                foreach (var d in p.Devices.Where(d => d.DeviceId == devId))
                    d.Name = n;
                var (text, next) = UserFileFormat.RewriteProfile(us, p, devId, priv);
                if (Files.WriteText(DataPaths.UserFile, text))
                    UserSession = next;
            }
            Notifier.Raise();
            return;
        }
        // 未解锁：用本机设备钥匙打开身份文件再改
        var userText = Files.ReadText(DataPaths.UserFile);
        var parsed = userText == null ? null : UserFileFormat.Parse(userText);
        if (parsed == null) return;
        // Returns quietly when the device key no longer opens the identity.
        var freshUs = UserFileFormat.OpenWithDevice(parsed, devId, priv);
        if (freshUs == null) return;
        var fresh = freshUs.Profile.Clone();
        if (!fresh.Devices.Any(d => d.DeviceId == devId)) return;
        foreach (var d in fresh.Devices.Where(d => d.DeviceId == devId))
            d.Name = n;
        var (txt, _) = UserFileFormat.RewriteProfile(freshUs, fresh, devId, priv);
        Files.WriteText(DataPaths.UserFile, txt);
        Notifier.Raise();
    }

    /// <summary>把一台设备从账户里移除：删槽、删清单条目并记墓碑</summary>
    public static RevokeResult RevokeDevice(string deviceId)
    {
        // Removes the device's keyring entry and list record and adds a tombstone, signed by this
        // device. It fails when the device is neither in the keyring nor in the list.
        var hadSession = UserSession != null;
        // A temporary session is opened from the vault key when no identity session exists.
        var us = UserSession ?? OpenTemporarySessionFromVk();
        if (us == null) return RevokeResult.Failed;
        var newEntries = us.Entries.Where(e => e.Type != UserFileFormat.EntryDevice || e.Id != deviceId).ToList();
        var listed = us.Profile.Devices.Any(d => d.DeviceId == deviceId);
        // Nothing to remove means failure, and no file is written.
        if (newEntries.Count == us.Entries.Count && !listed) return RevokeResult.Failed;
        var profile = us.Profile.Clone();
        profile.Devices.RemoveAll(d => d.DeviceId == deviceId);
        // The tombstone stops merges from bringing the revoked device back.
        profile.RemovedDevices = DeviceListMerge.WithRemoved(profile.RemovedDevices, deviceId, Time.NowMs());
        // The session passed in carries the filtered entries and the old profile; the new profile
        // is passed next to it.
        var (text, next) = UserFileFormat.RewriteProfile(
            new UserFileFormat.UserSession(us.UserId, us.Rev, us.UpdatedAt, us.Vk, us.Pepper,
                us.KekSpec, us.Salt, newEntries, us.Profile, us.PasswordKek, us.WriterDeviceId),
            profile, DeviceIdentity.DeviceId(), DeviceIdentity.PrivateKey());
        if (!Files.WriteText(DataPaths.UserFile, text)) return RevokeResult.Failed;
        // UserSession is replaced only when one existed before; a temporary session is not kept.
        if (hadSession) UserSession = next;
        TrustStore.Remove(deviceId);
        // After the local write: the trust record is dropped, the device's cloud file deleted and
        // a local change noted for sync.
        WebdavJoin.DeleteDeviceFile(deviceId);
        SyncManager.NoteLocalChange();
        return RevokeResult.Ok;
    }

    /// <summary>没有身份会话时，用当前库的 vk 临时打开身份档案</summary>
    private static UserFileFormat.UserSession? OpenTemporarySessionFromVk()
    {
        // Needs a held vault key and an identity file whose profile that key opens; otherwise
        // null.
        var vk = Session?.Vk;
        if (vk == null) return null;
        var text = Files.ReadText(DataPaths.UserFile);
        var parsed = text == null ? null : UserFileFormat.Parse(text);
        if (parsed == null) return null;
        var profile = UserFileFormat.OpenProfile(parsed, vk);
        if (profile == null) return null;
        // Pepper fallback order: the cached pepper, then the file's device pepper, then the
        // profile's stored pepper.
        var pepper = CachedPepper() ?? UserFileFormat.DevicePepper(parsed);
        // The profile pepper is decoded only when both earlier sources gave nothing.
        if (pepper == null && !string.IsNullOrEmpty(profile.Pepper))
            pepper = Primitives.Unb64(profile.Pepper);
        return new UserFileFormat.UserSession(parsed.UserId, parsed.Rev, parsed.UpdatedAt, vk, pepper,
            parsed.KekSpec, parsed.Salt, parsed.Entries, profile, null, parsed.WriterDeviceId);
    }

    /// <summary>别的设备换了钥匙后：接管新身份并用新 vk 重新打包本地库</summary>
    public static bool AdoptRotatedIdentity(UserFileFormat.ParsedUserFile parsed, UserFileFormat.UserSession us)
    {
        // Needs an open vault session; without one nothing is written.
        var s = Session;
        if (s == null) return false;
        var devId = DeviceIdentity.DeviceId();
        var pub = DeviceIdentity.PublicKey();
        // The identity is written only when EnsureDeviceSlot returns a change; a failed write
        // returns false before anything else changes.
        var ensured = UserFileFormat.EnsureDeviceSlot(parsed, us, devId, pub, DeviceIdentity.PrivateKey(),
            SettingsStore.Current.DeviceName, null, us.Pepper ?? CachedPepper());
        var finalUs = ensured?.Session ?? us;
        // HasValue is true only when a rewritten identity was returned.
        if (ensured.HasValue && !Files.WriteText(DataPaths.UserFile, ensured.Value.Blob)) return false;
        UserSession = finalUs;
        if (finalUs.Pepper != null) CachePepper(finalUs.Pepper);
        // Keeps the session's KEK spec and salt, with a keyring holding only this device's entry
        // under the new key.
        var session = new VaultSession(finalUs.Vk, s.KekSpec, s.Salt,
            new List<KeyringEntry> { VaultFileFormat.DeviceEntry(finalUs.Vk, devId, pub) });
        // The in-memory vault is repacked under the new key. On failure Session keeps the old key,
        // while UserSession has already been replaced.
        if (!Files.WriteText(DataPaths.VaultFile, VaultFileFormat.Repack(session, ExportJson()))) return false;
        Session = session;
        CacheVaultKey(finalUs.Vk);
        return true;
    }

    /// <summary>
    /// AllowInsecure is false unless set.
    /// </summary>
    public sealed record WebdavCreds(string Url, string User, string Pass, bool AllowInsecure = false);

    /// <summary>添加账户前记下当前账户与解锁态，结束后切回来</summary>
    private sealed class HomeSnapshot
    {
        /// <summary>
        /// Null code means the global directory.
        /// </summary>
        private readonly string? _code;
        /// <summary>
        /// A copy of the vault key, so it survives ReloadForDir zeroing the live array.
        /// </summary>
        private readonly byte[]? _vk;
        private readonly UserFileFormat.UserSession? _user;

        private HomeSnapshot(string? code, byte[]? vk, UserFileFormat.UserSession? user)
        {
            _code = code;
            _vk = vk;
            _user = user;
        }

        public string? Code => _code;

        /// <summary>
        /// Takes the home account's code, a key copy and its identity session before any switch.
        /// </summary>
        public static HomeSnapshot Take() =>
            new(DataPaths.AccountCode, AppState.Session?.Vk?.ToArray(), AppState.UserSession);

        /// <summary>
        /// Changes the registry, DataPaths and the in-memory state together.
        /// </summary>
        public bool SwitchTo(string code)
        {
            AccountRegistry.SetCurrent(code);
            DataPaths.SetAccount(code);
            AppState.ReloadForDir();
            // Reports whether DataPaths actually ended up on the requested code.
            return DataPaths.AccountCode == code;
        }

        /// <summary>
        /// Goes back to the saved code, or the global directory when it was null, reloads and
        /// clears every prompt. If a key was saved and still opens the vault, the home account
        /// comes back unlocked with its identity session.
        /// </summary>
        public void Restore()
        {
            var vk = _vk;
            // The registry is updated only for a non-null code; DataPaths is always updated.
            if (_code != null) AccountRegistry.SetCurrent(_code);
            DataPaths.SetAccount(_code);
            AppState.ReloadForDir();
            // These flags are cleared after the reload, so prompts from the new account's flow do
            // not appear in the home account.
            AppState.PinPromptPending = false;
            AppState.SetupFlowPin = false;
            AppState.DialogFlowPin = false;
            AppState.BiometricPromptPending = false;
            // The identity session is restored only when the vault reopens. When home was locked,
            // it stays locked.
            if (vk != null && ReopenVault(vk)) AppState.UserSession = _user;
            Notifier.Raise();
        }

        /// <summary>
        /// Reopens the vault with the saved key. A missing or unreadable vault, or a key that does
        /// not decrypt it, returns false and leaves the app locked.
        /// </summary>
        private static bool ReopenVault(byte[] vk)
        {
            var text = Files.ReadText(DataPaths.VaultFile);
            if (text == null) return false;
            var parsed = VaultFileFormat.Parse(text);
            if (parsed == null) return false;
            var body = VaultFileFormat.DecryptBody(parsed, vk);
            if (body == null) return false;
            AppState.Vault = ItemJson.DecodeVault(body) ?? VaultModel.Empty();
            // Uses the file's keyring unchanged; no device entry is added here.
            AppState.Session = new VaultSession(vk, parsed.KekSpec, parsed.Salt, parsed.Entries);
            AppState.MarkUnlocked();
            return true;
        }
    }
}
