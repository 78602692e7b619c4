/*
 * Builds the settings page's master-password dialogs and handles the account-code copy button.
 * BeginMasterEdit opens one dialog that either sets or changes the password. Its Submit checks
 * policy and confirmation locally, then calls AppState, and hides the dialog only on success; a
 * page-level flag stops a second dialog from opening. VerifyMasterThen runs AppState.VerifyMaster
 * off the UI thread and invokes the supplied action only after its dialog has closed with a passed
 * check. The copy handler swaps the icon to show the result and shares one reset timer field
 * across copies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

/// <summary>
/// 全局设置：原地子页跳转（根页 / 外观 / 安全 / PIN / 同步 / WebDAV / 账户 …）。
/// </summary>
public sealed partial class SettingsPage : Page, ICrumbProvider, IStateAware, IPopInner
{
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["root"] = "设置", ["appearance"] = "外观设置", ["security"] = "安全设置", ["pin"] = "PIN 码",
        ["syncset"] = "同步", ["webdav"] = "WebDAV", ["account"] = "账户管理",
        ["accountusers"] = "设备管理", ["migrate"] = "迁移账户", ["importexport"] = "导入与导出",
        ["multiaccount"] = "多账户管理", ["importconflicts"] = "导入冲突",
        ["trash"] = "回收站", ["history"] = "历史密码", ["about"] = "关于",
    };

    private static readonly Duration PinAnimDuration = new(TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Holds the latest icon-reset timer so a new copy can stop the pending one; null until the
    /// first copy.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? reset;

    /// <summary>
    /// True while a BeginMasterEdit dialog is open; cleared by the continuation on the dialog's
    /// ShowAsync task, whichever way it closes.
    /// </summary>
    private bool AccountMasterEditing;
    private async void BeginMasterEdit(string mode)
    {
        if (AccountMasterEditing) return;   // 防重入：避免叠出两个并发对话框、改主口令
        AccountMasterEditing = true;
        var bar = new StrengthBar();
        // Set only around the awaited AppState call, so clicks or Enter presses during
        // verification are ignored.
        var busy = false;
        // An empty or null mode means no password exists yet: the dialog sets one and hides the
        // old-password row; otherwise it changes the existing one.
        bool setting = string.IsNullOrEmpty(mode);
        var oldF = new SecretField { Width = 280 };
        var newF = new SecretField { Width = 280 };
        newF.Edited += v => bar.Show(v);
        var confirmF = new SecretField { Width = 280 };
        var err = CoordLayout.MakeError();
        var panel = new StackPanel { Spacing = 6 };
        if (!setting)   // 设置时没有"原密码"行，省去那段空白
        {
            panel.Children.Add(new TextBlock { Text = "原账户密码", FontSize = 13 });
            panel.Children.Add(oldF);
        }
        panel.Children.Add(new TextBlock { Text = setting ? "账户密码（16 位）" : "新账户密码（16 位）", FontSize = 13 });
        panel.Children.Add(newF);
        panel.Children.Add(new StackPanel { Children = { new TextBlock { Text = "确认账户密码", Margin = new Thickness(0, 12, 0, 0) }, confirmF } });
        panel.Children.Add(bar);
        panel.Children.Add(err);

        var dlg = CoordLayout.MakeDialog(panel, XamlRoot, setting ? "设置账户密码" : "更改账户密码", setting ? "保存" : "更改");
        async Task Submit()
        {
            if (busy) return;
            string newPw = newF.Value;
            // A null result means the password meets the policy. This runs before the confirmation
            // check, so a weak password reports its policy error first.
            string? why = PasswordStrength.PolicyError(newPw);
            if (why != null) { Err(why); return; }
            if (newPw != confirmF.Value) { Err("两次输入的账户密码不一致"); return; }
            busy = true;
            dlg.PrimaryButtonText = "正在验证…";
            // Setting passes only the new password; changing also passes the old field's value for
            // AppState to check.
            bool ok = setting
                ? await AppState.SetMasterPasswordAsync(newPw)
                : await AppState.ChangeMasterAsync(oldF.Value, newPw);
            busy = false;
            dlg.PrimaryButtonText = setting ? "保存" : "更改";
            if (ok) dlg.Hide();
            else Err(setting ? "设置失败，请重试" : "原账户密码错误或写入失败");
        }
        // Submit, not the button, decides when the dialog closes.
        dlg.PrimaryButtonClick += (sender, args) =>
        {
            args.Cancel = true;   // 失败时保持弹窗打开
            _ = Submit();
        };
        var task = dlg.ShowAsync();
        _ = task.AsTask().ContinueWith(_ => AccountMasterEditing = false);   // 各关闭路径的集中门闩释放
        // Enter in the new or confirm field submits like the button; the old-password field has no
        // such hook.
        newF.SubmitRequested += () => _ = Submit();
        confirmF.SubmitRequested += () => _ = Submit();
        void Err(string m) { err.Text = m; err.Visibility = Visibility.Visible; }
        (setting ? newF : oldF).Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The awaited ShowAsync finishes only once the dialog closes. If the dialog is cancelled or
    /// closed without a successful check, next is never called.
    /// </summary>
    private async Task VerifyMasterThen(Action next)
    {
        var masterF = new SecretField { Width = 280 };
        var err = CoordLayout.MakeError();
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = "请先验证账户密码以继续。", FontSize = 13 });
        panel.Children.Add(masterF);
        panel.Children.Add(err);

        var dlg = CoordLayout.MakeDialog(panel, XamlRoot, "验证账户密码", "确认");
        bool passed = false;
        bool busy = false;
        async Task Submit()
        {
            if (busy) return;
            string pw = masterF.Value;
            // An empty entry is ignored silently, with no error shown.
            if (pw.Length == 0) return;
            busy = true;
            dlg.IsPrimaryButtonEnabled = false;
            dlg.PrimaryButtonText = "正在验证…";
            bool ok;
            // Runs on a worker thread to keep the dialog responsive; any exception counts as a
            // failed check.
            try { ok = await Task.Run(() => AppState.VerifyMaster(pw)); }
            catch { ok = false; }
            busy = false;
            // passed is read after ShowAsync returns, so next runs after the dialog is gone rather
            // than inside Submit.
            if (ok) { passed = true; dlg.Hide(); return; }
            dlg.IsPrimaryButtonEnabled = true;
            dlg.PrimaryButtonText = "确认";
            err.Text = "账户密码不正确";
            err.Visibility = Visibility.Visible;
            // On failure the field is cleared and refocused, and the button is re-enabled for
            // another try.
            masterF.Value = "";
            masterF.FocusInput();
        }
        dlg.PrimaryButtonClick += (sender, args) =>
        {
            args.Cancel = true;
            _ = Submit();
        };
        masterF.SubmitRequested += () => _ = Submit();
        masterF.Focus(FocusState.Programmatic);
        await dlg.ShowAsync();
        if (passed) next();
    }

    private void OnCopyAccountCodeText(object s, RoutedEventArgs e)
    {
        // With no account code there is nothing to copy, and the icon stays unchanged.
        if (AccountCodeText.Text.Length == 0) return;

        // Without App.Root, ok is false and the icon shows the failure state.
        bool ok = App.Root is { } root && ClipboardService.CopySecret(root, AccountCodeText.Text);

        // Stopping the earlier timer keeps its pending Tick from reverting the icon just set by
        // this copy.
        reset?.Stop();
        AccountCodeCopyIcon.Glyph = ok ? "\uE73E" : "\uE711";
        AccountCodeCopyIcon.Foreground = ThemeRes.Brush(ok ? "SuccessBrush" : "DangerBrush");

        // Each copy makes a fresh one-shot timer. After 1200 ms its Tick stops itself and restores
        // the default glyph and primary text brush.
        var back = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        reset = back;
        back.Tick += (_, _) => { back.Stop(); AccountCodeCopyIcon.Glyph = "\uE8C8"; AccountCodeCopyIcon.Foreground = ThemeRes.Brush("TextFillColorPrimaryBrush"); };
        back.Start();
    }
}
