using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;

namespace RalriNor.Win.Platform;

/* Windows Hello, "the system verifies it's you", the app's unlock-with-fingerprint.
   UserConsentVerifier.RequestVerificationAsync pops the REAL system surface: the
   fingerprint / PIN / camera verification dialog, so there is no custom view to paint and the
   OS owns focus the whole time. */
public static class Hello
{
    /* Three states, not two: until the first check answers, the UI must not claim either way. */
    public enum Availability
    {
        Probing,        /* first check hasn't answered yet */
        Available,      /* Hello is live; the toggle is allowed */
        Unavailable,    /* a deliberate no: policy, sensor, set-up, busy */
    }

    public static Availability State { get; private set; } = Availability.Probing;

    /* Why State is Unavailable, shown on the toggle's state line and feeding the About copy. */
    public static string LastError { get; private set; } = "";

    /* True while a verification dialog is up; a second request is refused until it ends. */
    public static bool Busy { get; private set; }

    /// <summary>
    /// Probing counts as not available, so nothing is enabled before the first check answers.
    /// </summary>
    public static bool Available() => State == Availability.Available;

    /* Two-stage gate. CheckAvailabilityAsync is the real device/enrolment check that also
       reflects Group Policy, so Settings can refuse the toggle instead of failing later at
       unlock. Only when it reports no device or no set-up does the key-credential capability
       get a second say. */
    public static async Task<bool> ProbeAsync()
    {
        try
        {
            var r = await UserConsentVerifier.CheckAvailabilityAsync();   /* a real device/enrolment check */

            // Only DeviceNotPresent and NotConfiguredForUser get the key-credential second check;
            // DisabledByPolicy and DeviceBusy stay a plain no, so policy is never overridden by
            // the capability answer.
            bool ok = r == UserConsentVerifierAvailability.Available
                   || ((r == UserConsentVerifierAvailability.DeviceNotPresent
                        || r == UserConsentVerifierAvailability.NotConfiguredForUser)
                       && await KeyCredentialSupportedAsync());

            State = ok ? Availability.Available : Availability.Unavailable;
            // A success clears the message, so a stale reason never sits beside an available
            // toggle.
            LastError = ok ? "" : ProbeFailed(r);   /* strings mirror Map below */
        }
        /* A probe that throws means unsupported, not fatal: the window still paints. */
        catch (Exception e)
        {
            State = Availability.Unavailable;
            // An exception with an empty message still gets the retry hint, so the state line is
            // never blank.
            LastError = e.Message.Length > 0 ? e.Message : "Windows Hello 暂时不可用，点「重新检测」再试";
        }
        Core.Notifier.Raise();   /* every bound copy re-reads (Lock, Settings, the first-launch card) */
        // Returns the State just stored rather than ok, so the caller sees the same answer as
        // every bound view, including after a throw.
        return State == Availability.Available;
    }

    /* Second opinion when the first check says no device or no set-up: whether the
       system supports key credentials at all. */
    private static async Task<bool> KeyCredentialSupportedAsync()
    {
        try
        {
            return await KeyCredentialManager.IsSupportedAsync();   /* the capability gate, kept */
        }
        catch { return false; }   /* unknown means unavailable, never crash and never bluff */
    }

    /* Ask the OS to prove it's the user. */
    public static async Task<(bool ok, string reason)> VerifyAsync(string reason)
    {
        if (Busy) return (false, "上一次验证还没结束");   /* only one verification at a time */
        // Set before the first await, so a second call made while the dialog is up sees Busy and
        // is refused.
        Busy = true;
        Core.Notifier.Raise();
        try
        {
            // The reason text appears inside the system dialog, telling the user what they are
            // confirming.
            var r = await UserConsentVerifier.RequestVerificationAsync(reason);
            var (ok, why) = Map(r);
            // A success leaves LastError as it was; only a failure overwrites it.
            if (!ok) LastError = why;   /* Settings names the failure where the toggle bounced, not after you leave the page */
            return (ok, why);
        }
        /* A thrown verification must never crash: fall back to the account password, lose nothing. */
        catch (Exception e) { Core.CrashLog.Report(e, "Windows Hello 验证"); return (false, "没能唤起系统验证，再点一次试试（也可以用账户密码）"); }
        finally { Busy = false; Core.Notifier.Raise(); }   /* the fingerprint dots stop only because this fires */
    }

    /// <summary>
    /// Any value without its own case, including ones added by later Windows versions, falls to the
    /// generic retry text instead of throwing.
    /// </summary>
    private static string ProbeFailed(UserConsentVerifierAvailability a) => a switch
    {   /* the system's own reasons */
        UserConsentVerifierAvailability.DeviceNotPresent => "没找到可用的 Hello 设备",
        UserConsentVerifierAvailability.NotConfiguredForUser => "这台电脑还没设置 Windows Hello：去「设置 → 账户 → 登录选项」加一个 PIN 或指纹",
        UserConsentVerifierAvailability.DisabledByPolicy => "Windows Hello 被组策略/工作账户禁用",
        UserConsentVerifierAvailability.DeviceBusy => "系统正忙（可能被别的验证占用）",
        _ => "Windows Hello 暂时不可用，点「重新检测」再试",
    };
    /* Each result gets its own message that names the problem and the fix. */
    private static (bool, string) Map(UserConsentVerificationResult r) => r switch
    {
        UserConsentVerificationResult.Verified => (true, ""),
        UserConsentVerificationResult.Canceled => (false, "已取消"),
        UserConsentVerificationResult.DeviceNotPresent => (false, "没找到可用的 Hello 设备"),
        UserConsentVerificationResult.NotConfiguredForUser => (false, "这台电脑还没设置 Windows Hello（去系统设置加个 PIN）"),
        UserConsentVerificationResult.DisabledByPolicy => (false, "被组策略或工作账户禁用"),
        UserConsentVerificationResult.RetriesExhausted => (false, "尝试次数过多：先用 PIN 解锁一次 Windows 再试"),
        UserConsentVerificationResult.DeviceBusy => (false, "系统正忙（可能被别的验证占用）"),
        _ => (false, $"系统返回了没见过的结果：{r}"),
    };
}
