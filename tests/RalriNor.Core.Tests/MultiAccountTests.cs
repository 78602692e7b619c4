/*
 * Exercises several local accounts on one machine: a second account is created while the first is
 * unlocked, then the test switches between them and deletes one. Every step reads and changes
 * static state in AppState, SettingsStore and DataPaths, so each assertion depends on which
 * account the previous step left current.
 */
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using Xunit;

namespace RalriNor.Core.Tests;

public class MultiAccountTests
{
    [Fact]
    public void CreateSwitchBackAndDeleteLocalAccounts()
    {
        Env.NewAccount("家里");
        AppState.AddItem(null, ItemKind.ENTRY, i => { i.Title = "家里的平台"; return i; });
        var home = SettingsStore.Current.AccountCode;
        Env.Settle();

        Assert.Equal("请填写账户名", AppState.CreateAccount(" ", Env.Master, null));
        Assert.Null(AppState.CreateAccount("工作", Env.Master, null));
        // Back on the first account, still unlocked, with its own vault.
        Assert.Equal(home, DataPaths.AccountCode);
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        Assert.Equal("家里的平台", AppState.Vault.Live().Single().Title);
        var work = AccountRegistry.List().Single(a => a.Code != home);
        Assert.Equal("工作", work.Name);
        Assert.Equal([work.Code], AppState.OtherAccounts().Select(a => a.Code));

        Assert.True(AppState.SwitchAccount(work.Code));
        // Switching to the account that is already current returns false, so SwitchAccount reports
        // whether the current account actually changed.
        Assert.False(AppState.SwitchAccount(work.Code));
        Assert.Equal(work.Code, DataPaths.AccountCode);
        Assert.Equal(AppStatus.Locked, AppState.Status);
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);
        Assert.NotEqual("", AppState.PendingRecoveryForSetup());   // the new account's recovery code waits here
        Assert.Empty(AppState.Vault.Items);
        // Deleting the current account is refused; the same call succeeds further down once home
        // is current again.
        Assert.Equal("不能删除当前正在使用的账户", AppState.DeleteAccount(work.Code));

        Assert.True(AppState.SwitchAccount(home));
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);
        Assert.Equal("家里的平台", AppState.Vault.Live().Single().Title);
        Assert.Null(AppState.DeleteAccount(work.Code));
        Assert.False(Directory.Exists(DataPaths.AccountDirOf(work.Code)));
        Assert.Empty(AppState.OtherAccounts());
    }
}
