using RalriNor.Core.State;
using RalriNor.Core.Storage;
using Xunit;

namespace RalriNor.Core.Tests;

public class AccountTests
{
    [Fact]
    public void RegisterWritesIdentityAndVaultAndGivesRecoveryCode()
    {
        Env.NewDevice();
        Assert.Equal(AppStatus.NeedSetup, AppState.Status);
        var r = AppState.RegisterUser("小明", Env.Master);
        Assert.True(r.Ok, r.Error);
        Assert.False(string.IsNullOrWhiteSpace(r.RecoveryCode));
        Assert.True(File.Exists(DataPaths.UserFile));
        Assert.True(File.Exists(DataPaths.VaultFile));
        Assert.True(AccountCode.IsValid(SettingsStore.Current.AccountCode));
        Assert.Equal("小明", AccountStore.Current.AccountName);

        var again = AppState.RegisterUser("小红", Env.Master);
        Assert.False(again.Ok);
        Assert.Equal("本机已有用户文件", again.Error);
        Assert.False(AppState.RegisterUser("x", "short").Ok);
    }

    [Fact]
    public void LockAndUnlockWithMasterCountsWrongPasswordsTowardCooldown()
    {
        Env.NewAccount();
        AppState.Lock(manual: true);
        Assert.Equal(AppStatus.Locked, AppState.Status);
        Assert.Null(AppState.Session);

        for (var i = 1; i <= 3; i++)
        {
            var bad = AppState.UnlockWithMaster("wrong-password");
            Assert.False(bad.Ok);
            Assert.True(bad.NeedMaster);
            Assert.Equal(i, AccountStore.Current.FailCount);
            Assert.Equal(0, AppState.AuthCooldownSec());
        }
        // The fourth wrong password starts a cooldown during which even the right one is not tried.
        Assert.False(AppState.UnlockWithMaster("wrong-password").Ok);
        Assert.True(AppState.AuthCooldownSec() > 0);
        var during = AppState.UnlockWithMaster(Env.Master);
        Assert.False(during.Ok);
        Assert.Contains("冷却", during.Error);

        Thread.Sleep(1100);
        var ok = AppState.UnlockWithMaster(Env.Master);
        Assert.True(ok.Ok, ok.Error);
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        Assert.Equal(0, AccountStore.Current.FailCount);
    }

    [Fact]
    public void PinSetUnlockCountdownAndRemove()
    {
        Env.NewAccount();
        Assert.False(AppState.SetPin("12ab").Ok);
        Assert.True(AppState.SetPin("246813").Ok);
        Assert.True(AppState.PinConfigured);

        AppState.Lock();
        var wrong = AppState.UnlockWithPin("111111");
        Assert.False(wrong.Ok);
        Assert.Equal(4, AppState.PinAttemptsLeft());
        var right = AppState.UnlockWithPin("246813");
        Assert.True(right.Ok, right.Error);
        Assert.Equal(5, AppState.PinAttemptsLeft());
        Assert.Equal("pin", SettingsStore.Current.LastUnlockMethod);

        // Five wrong PINs in a row switch PIN unlock off.
        AppState.Lock();
        for (var i = 0; i < 5; i++) Assert.False(AppState.UnlockWithPin("000000").Ok);
        Assert.False(AppState.PinConfigured);
        Assert.True(AppState.UnlockWithMaster(Env.Master).Ok);

        Assert.True(AppState.SetPin("97531246").Ok);
        Assert.True(AppState.RemovePin());
        Assert.False(AppState.PinConfigured);
        Assert.Null(SecureStore.Get(Secure.PinWrapped));
    }

    [Fact]
    public void ChangeMasterThenResetWithRecoveryCode()
    {
        var reg = Env.NewAccount();
        Assert.False(AppState.ChangeMaster("not-the-old-one", "Brand-New-Pass-77"));
        Assert.True(AppState.ChangeMaster(Env.Master, "Brand-New-Pass-77"));
        var newRecovery = AppState.PendingRecoveryCode;
        Assert.NotEqual(reg.RecoveryCode, newRecovery);
        Assert.True(AppState.VerifyMaster("Brand-New-Pass-77"));
        Assert.False(AppState.VerifyMaster(Env.Master));

        AppState.Lock();
        Assert.False(AppState.UnlockWithMaster(Env.Master).Ok);
        Assert.True(AppState.UnlockWithMaster("Brand-New-Pass-77").Ok);

        // Forgotten password: the recovery code in force sets a new one; a weak one is refused first.
        AppState.Lock();
        Assert.Equal(PasswordStrength.PolicyError("abcdefgh"), AppState.ResetMasterWithRecovery(newRecovery, "abcdefgh"));
        Assert.Equal("账户密钥不对", AppState.ResetMasterWithRecovery(reg.RecoveryCode, "Recovered-Pass-99"));
        Assert.Null(AppState.ResetMasterWithRecovery(newRecovery, "Recovered-Pass-99"));
        Assert.Equal(AppStatus.Unlocked, AppState.Status);
        AppState.Lock();
        Assert.True(AppState.UnlockWithMaster("Recovered-Pass-99").Ok);
    }

    [Fact]
    public void PasswordPolicyAndStrength()
    {
        Assert.NotNull(PasswordStrength.PolicyError("Ab1!"));          // too short
        Assert.NotNull(PasswordStrength.PolicyError("abcdefgh12"));    // two classes
        Assert.NotNull(PasswordStrength.PolicyError("Abcdefg1"));      // three classes but only fair
        Assert.Null(PasswordStrength.PolicyError("Abcdefgh1234"));
        Assert.Equal(Strength.WEAK, PasswordStrength.Of("abc"));
        Assert.Equal(Strength.STRONG, PasswordStrength.Of("Abcdefgh1234!xyz"));

        Assert.Equal("", PasswordGenerator.Generate(16, false, false, false, false, false));
        var pw = PasswordGenerator.Generate(20, true, true, true, true, true);
        Assert.Equal(20, pw.Length);
        Assert.Equal(4, PasswordStrength.Classes(pw));
        Assert.DoesNotContain(pw, c => "0O1lI|".Contains(c));
    }
}
