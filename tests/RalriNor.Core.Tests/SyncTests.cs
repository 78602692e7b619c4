/*
 * Integration tests of WebDAV sync against the DavServer fixture shared through the dav
 * collection. Each device is a separate environment from Env.NewDevice, re-entered with On, which
 * unlocks it by its device key. All state is static, so every call acts on whichever device was
 * selected last. TwoDevices is the common start: A registers online and syncs once, then B joins
 * with the account code and master password and is left current. The tests then run
 * SyncNowBlocking rounds on each side and check items, device lists, revocation, password change,
 * key rotation, migration and refused connections.
 */
using System.Net;
using System.Net.Sockets;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Sync;
using Xunit;

namespace RalriNor.Core.Tests;

[Collection("dav")]
public class SyncTests(DavServer dav)
{
    /// <summary>Device A creates an account online; device B joins it with the code and master password.</summary>
    private (string a, string b, string code) TwoDevices(Action? onA = null)
    {
        var a = Env.NewDevice();
        dav.Connect();
        var reg = AppState.RegisterUser("同步账户", Env.Master);
        Assert.True(reg.Ok, reg.Error);
        AppState.FinishSetupFlow();
        onA?.Invoke();
        SyncManager.SyncNowBlocking();
        Assert.Equal(SyncPhase.Ok, SyncManager.Phase);
        var code = SettingsStore.Current.AccountCode;

        var b = Env.NewDevice();
        dav.Connect();
        // Join returns null on success and an error string otherwise.
        Assert.Null(WebdavJoin.Join(Env.Master, code));
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        return (a, b, code);
    }

    private static VaultItem Login(string user, string pw)
    {
        var plat = AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = "平台-" + user; return i; });
        return AppState.AddItem(plat.Id, ItemKind.ENTRY, i => { i.Username = user; i.Password = pw; return i; });
    }

    private static void On(string device)
    {
        Env.Use(device);
        Assert.True(AppState.UnlockWithDeviceKey().Ok);
    }

    [Fact]
    public void CreateOnlineThenJoinFromSecondDevice()
    {
        var (a, _, code) = TwoDevices();
        Assert.True(File.Exists(Path.Combine(dav.Root, code, "user.pmu")));
        Assert.Equal(WebdavJoin.ProbeResult.HasIdentity, WebdavJoin.Probe());
        Assert.Contains(WebdavJoin.ScanAccounts(), kv => kv.Value == code);
        Assert.Equal(AccountStore.Current.AccountName, "同步账户");

        // Wrong password and wrong code are told apart.
        Env.NewDevice();
        dav.Connect();
        Assert.Equal("账户代码或账户密码不对（也可能是网盘上还没有这个账户）", WebdavJoin.Join("Wrong-Pass-123", code));
        // Any valid eight-digit code that differs from the real one.
        var other = code == "12345678" ? "87654321" : "12345678";
        Assert.Contains("属于别的账户代码", WebdavJoin.Join(Env.Master, other));

        // Adding the account on a computer that has its own account already.
        Env.NewAccount("本机账户");
        // LoginAccount adds the cloud account beside the local one without making it current, as
        // the switch that follows returns true.
        Assert.Null(AppState.LoginAccount(dav.Url, DavServer.User, DavServer.Pass, code, Env.Master, allowInsecure: true));
        Assert.True(AppState.SwitchAccount(code));
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);
        Assert.Equal("同步账户", SettingsStore.Current.AccountName);
    }

    [Fact]
    public void ItemsSyncBothWaysNewestWinsAndPurgedStayGone()
    {
        VaultItem keep = null!, drop = null!, purge = null!;
        // The three logins are made on A before its first sync, so they reach B through the join.
        var (a, b, _) = TwoDevices(() => (keep, drop, purge) = (Login("keep", "pw-1"), Login("drop", "pw-2"), Login("purge", "pw-3")));

        // B is still in its first session after joining: its purge must outlive the restart.
        SyncManager.SyncNowBlocking();
        Assert.Equal("pw-1", AppState.Vault.EntryById(keep.Id)?.Password);
        Assert.NotNull(AppState.Vault.EntryById(purge.Id));
        AppState.SoftDelete(drop.Id);
        AppState.SoftDelete(purge.Id);
        AppState.PurgeForever(purge.Id);
        AppState.UpdateItem(keep.Id, i => { i.Password = "pw-from-b"; return i; });
        SyncManager.SyncNowBlocking();

        On(a);
        // The pause gives A's later edit a newer UpdatedAt than B's, so newest-wins keeps A's
        // password.
        Thread.Sleep(5);
        AppState.UpdateItem(keep.Id, i => { i.Password = "pw-from-a-later"; return i; });
        SyncManager.SyncNowBlocking();
        Assert.Null(AppState.Vault.EntryById(drop.Id));
        Assert.Equal("pw-from-a-later", AppState.Vault.EntryById(keep.Id)!.Password);

        On(b);
        SyncManager.SyncNowBlocking();
        Assert.Equal("pw-from-a-later", AppState.Vault.EntryById(keep.Id)!.Password);
        // B's losing password survives in the history, because a merge joins both copies'
        // histories.
        Assert.Contains("pw-from-b", AppState.Vault.EntryById(keep.Id)!.PwHistory.Select(h => h.Pw));
        // Searching Items instead of EntryById shows the purged record is gone entirely, not
        // merely marked deleted.
        Assert.DoesNotContain(AppState.Vault.Items, i => i.Id == purge.Id);
    }

    [Fact]
    public void RevokedDeviceLearnsItOnItsNextSync()
    {
        var (a, b, code) = TwoDevices();
        // Read while B is current, so this is B's device id.
        var bId = DeviceIdentity.DeviceId();
        SyncManager.SyncNowBlocking();

        On(a);
        SyncManager.SyncNowBlocking();
        Assert.Equal(2, AppState.CurrentProfileDevices().Count);
        Assert.Equal(RevokeResult.Ok, AppState.RevokeDevice(bId));
        SyncManager.SyncNowBlocking();
        Assert.Single(AppState.CurrentProfileDevices());

        On(b);
        Assert.False(AppState.DemotedNotice);
        SyncManager.SyncNowBlocking();
        // The notice appears only after B syncs against the list that no longer holds it, and that
        // round ends in Error.
        Assert.True(AppState.DemotedNotice);
        Assert.Equal(SyncPhase.Error, SyncManager.Phase);

        // Signing in again with the account password brings the device back.
        Assert.Null(AppState.Reauth(code, Env.Master));
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        On(a);
        SyncManager.SyncNowBlocking();
        Assert.Contains(AppState.CurrentProfileDevices(), d => d.DeviceId == bId);
    }

    [Fact]
    public void DevicesThatLeaveStayOffTheList()
    {
        var (a, b, code) = TwoDevices();
        var c = Env.NewDevice();
        dav.Connect();
        Assert.Null(WebdavJoin.Join(Env.Master, code));
        On(a);
        SyncManager.SyncNowBlocking();
        Assert.Equal(3, AppState.CurrentProfileDevices().Count);

        // B moves the account to local, C exits to the wizard: each takes itself off the list.
        On(b);
        SyncManager.SyncNowBlocking();
        Assert.True(AccountMigrate.ToLocalAsync(Env.Master).Result.Ok);
        On(c);
        SyncManager.SyncNowBlocking();
        AppState.ExitToWizard();
        On(a);
        SyncManager.SyncNowBlocking();
        // B and C each sync before leaving, and after A's next sync only A is left on the list.
        Assert.Single(AppState.CurrentProfileDevices());
    }

    [Fact]
    public void MasterChangedOnOneDeviceIsDetectedOnTheOther()
    {
        var (a, b, code) = TwoDevices();
        SyncManager.SyncNowBlocking();
        On(a);
        SyncManager.SyncNowBlocking();      // A learns of B before changing the password, as it would
        Assert.True(AppState.ChangeMaster(Env.Master, "Rotated-Master-88"));
        SyncManager.SyncNowBlocking();

        On(b);
        SyncManager.SyncNowBlocking();
        // B's stored credentials no longer match after the change, so it lands in NeedReauth; the
        // old password is then refused and the new one accepted.
        Assert.Equal(AppStatus.NeedReauth, AppState.Status);
        Assert.True(AppState.MasterChangedNotice);
        Assert.NotNull(AppState.Reauth(code, Env.Master));
        Assert.Null(AppState.Reauth(code, "Rotated-Master-88"));
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        AppState.Lock();
        Assert.True(AppState.UnlockWithMaster("Rotated-Master-88").Ok);
    }

    [Fact]
    public void ARoundStartedWithTheOldKeyPushesOnlyUnderTheRotatedOne()
    {
        Env.NewDevice();
        dav.Connect();
        Assert.True(AppState.RegisterUser("轮换", Env.Master).Ok);
        AppState.FinishSetupFlow();
        Login("before", "pw-1");
        SyncManager.SyncNowBlocking();
        var oldKey = AppState.Session!.Vk.ToArray();
        // The key is rotated and the cloud's identity and items move to it.
        Assert.Null(AppState.RotateLocalVaultKey(Env.Master));
        Assert.True(WebdavJoin.PushIdentityNow(File.ReadAllText(DataPaths.UserFile)));
        var box = SyncManager.Backends().Single();
        ItemSync.RunOnce(box, AppState.Session!.Vk.ToArray());
        var late = Login("late", "pw-2");

        // A round still holding the pre-rotation key runs after the late item is added; the item's
        // file must carry the id hash under the current key and never the one under the old key.
        ItemSync.RunOnce(box, oldKey);
        // Item file names are parsed back to the id hash they carry; names that do not parse give
        // null.
        var hashes = Directory.GetFiles(Path.Combine(dav.Root, SettingsStore.Current.AccountCode, "items"))
            .Select(f => ItemNaming.ParseName(Path.GetFileName(f))?.itemId).ToList();
        Assert.Contains(ItemCrypto.ItemIdHash(AppState.Session!.Vk, late.Id), hashes);
        Assert.DoesNotContain(ItemCrypto.ItemIdHash(oldKey, late.Id), hashes);
    }

    [Fact]
    public void LocalAccountMovesToTheCloudAndBack()
    {
        Env.NewAccount("本地");
        Assert.True(AccountMode.IsLocal());
        var item = Login("me", "local-pw");
        AppState.UpdateItem(item.Id, i => { i.Note = "cloud-note"; return i; });
        SettingsStore.Update(s => s.AllowInsecureWebdav = true);
        // An empty drive is reported as an Empty slot; after the account has been uploaded, the
        // same call reports Mine.
        Assert.Equal(AccountMigrate.Slot.Empty, AccountMigrate.Prepare(dav.Url, DavServer.User, DavServer.Pass).Slot);
        var up = AccountMigrate.ToCloudAsync(dav.Url, DavServer.User, DavServer.Pass, Env.Master).Result;
        Assert.True(up.Ok, up.Message);
        Assert.False(AccountMode.IsLocal());
        var code = SettingsStore.Current.AccountCode;
        Assert.True(File.Exists(Path.Combine(dav.Root, code, "user.pmu")));

        var down = AccountMigrate.ToLocalAsync(Env.Master).Result;
        Assert.True(down.Ok, down.Message);
        Assert.True(AccountMode.IsLocal());

        // Edited while local; moving back up finds the cloud copy differs and lets the user pick.
        AppState.UpdateItem(item.Id, i => { i.Note = "edited-locally"; return i; });
        Assert.Equal(AccountMigrate.Slot.Mine, AccountMigrate.Prepare(dav.Url, DavServer.User, DavServer.Pass).Slot);
        var check = AccountMigrate.VerifyRemoteMaster(Env.Master);
        Assert.True(check.Ok && check.SameUser && check.TakesCloudKey, check.Message);
        var conflict = Assert.Single(AccountMigrate.ScanConflicts());
        Assert.Equal(("edited-locally", "cloud-note"), (conflict.Local.Note, conflict.Remote.Note));
        // Mapping the conflict's id to true takes the cloud copy, as the note check that follows
        // confirms.
        var again = AccountMigrate.ToCloud(dav.Url, DavServer.User, DavServer.Pass, Env.Master,
            new Dictionary<string, bool> { [conflict.Id] = true });
        Assert.True(again.Ok, again.Message);
        Assert.Equal("cloud-note", AppState.Vault.EntryById(item.Id)!.Note);
    }

    [Fact]
    public void ForeignFilesStayAndAWrongDrivePasswordIsReported()
    {
        var (_, _, code) = TwoDevices();
        // A file the sync did not write sits in the items folder; the round must still succeed and
        // leave it in place.
        var foreign = Path.Combine(dav.Root, code, "items", "readme.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(foreign)!);
        File.WriteAllText(foreign, "not ours");
        SyncManager.SyncNowBlocking();
        Assert.Equal(SyncPhase.Ok, SyncManager.Phase);
        Assert.True(File.Exists(foreign));

        WebdavJoin.SaveCredentials(dav.Url, DavServer.User, "wrong-drive-pass");
        SyncManager.SyncNowBlocking();
        Assert.Equal(SyncPhase.Error, SyncManager.Phase);
        // The drive's 401 status reaches the sync message.
        Assert.Contains("401", SyncManager.Message);

        Env.NewDevice();
        SettingsStore.Update(s => s.AllowInsecureWebdav = true);
        WebdavJoin.SaveCredentials(dav.Url, DavServer.User, "wrong-drive-pass");
        // On a fresh device the bad drive password fails Join with the drive-read message, not the
        // code-or-password one.
        Assert.StartsWith("网盘读取失败", WebdavJoin.Join(Env.Master, code));
    }

    [Fact]
    public void PlainHttpIsRefusedBeforeAnythingIsSent()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            Env.NewDevice();
            // The listener only reserves a port and serves nothing; Pending stays false only if no
            // connection was attempted.
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/dav";
            WebdavJoin.SaveCredentials(url, DavServer.User, DavServer.Pass);
            Assert.True(WebDavBox.InsecureBlocked());
            Assert.False(WebDavBox.IsConfigured());
            Assert.StartsWith("地址是 http://", WebdavJoin.Join(Env.Master, "12345678"));
            // Assert.Throws matches the exact type, so ScanAccounts throws a plain Exception and
            // Get an InvalidOperationException.
            Assert.Throws<Exception>(() => WebdavJoin.ScanAccounts());
            Assert.Throws<InvalidOperationException>(() => WebDavBox.Get("user.pmu"));
            Assert.False(listener.Pending());
        }
        finally { listener.Stop(); }
    }
}
