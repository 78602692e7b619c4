/*
 * Blocks the app until this device is reconnected to its account with the account code and the
 * current account password, or until the user leaves for the login and sign-up wizard. The title
 * and text depend on AppState.MasterRotatedLocked. OnConfirm checks the input, awaits
 * AppState.ReauthAsync, and closes the gate only when no issue comes back. Choosing exit only sets
 * a flag and lets the gate close. ShowAsync then asks for confirmation in a second dialog; if that
 * is refused, it clears the flag and shows the same gate again.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 重认证门：另一台设备改了账户密码，或本机已被移出账户。
/// 用账户代码加最新的账户密码接回来。
/// </summary>
public sealed class ReauthGateDialog : ContentDialog
{
    public static async Task<ContentDialogResult> ShowAsync(XamlRoot root)
    {
        var gate = new ReauthGateDialog { XamlRoot = root };
        // The same instance is shown on each pass, so the typed code and password survive a
        // cancelled exit.
        while (true)
        {
            var result = await DialogTracker.ShowTrackedAsync(gate);
            // One dialog at a time: the exit is confirmed once the gate has closed; a cancel reopens it.
            if (!gate._exitAsked || await gate.ConfirmExitAsync()) return result;
            // The flag is reset so that a later close after a successful reauth is not taken as an
            // exit request.
            gate._exitAsked = false;
        }
    }

    private readonly TextBox _code;
    private readonly SecretField _master = new();
    private readonly TextBlock _err;
    private bool _busy;
    private bool _exitAsked;

    private ReauthGateDialog()
    {
        _code = new TextBox
        {
            PlaceholderText = "8 位数字",
            MaxLength = AccountCode.Len,
            Text = DataPaths.AccountCode ?? SettingsStore.Current.AccountCode,
        };
        _err = new TextBlock { Style = St("ErrorText"), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };

        var rotated = AppState.MasterRotatedLocked;
        Title = rotated ? "账户密码已更改" : "设备已被移出";
        PrimaryButtonText = "验证并继续";
        SecondaryButtonText = "退出到登录 / 注册";
        DefaultButton = ContentDialogButton.Primary;

        var body = new StackPanel { Spacing = 10, MaxWidth = 400 };
        body.Children.Add(new TextBlock
        {
            Style = St("Hint"),
            TextWrapping = TextWrapping.Wrap,
            Text = rotated
                ? "账户密码已在其它设备上更新。输入账户代码和最新的账户密码，从网盘把账户重新接回来。"
                : "本设备已被移出这个账户。输入账户代码和账户密码，从网盘把账户重新接回来；本地已存的数据不受影响。",
        });
        body.Children.Add(new TextBlock { Text = "账户代码", Style = St("FieldLabel") });
        body.Children.Add(_code);
        body.Children.Add(new TextBlock { Text = "账户密码", Style = St("FieldLabel") });
        body.Children.Add(_master);
        body.Children.Add(_err);
        Content = body;

        PrimaryButtonClick += OnConfirm;
        SecondaryButtonClick += OnExit;
        // A close-button click is always cancelled, so only the primary and secondary paths can
        // end the gate.
        CloseButtonClick += (_, e) => e.Cancel = true;

        // When the prefilled code has full length, focus goes straight to the password.
        Opened += (_, _) => { if (_code.Text.Length == AccountCode.Len) _master.Focus(FocusState.Programmatic); };
    }

    private async void OnConfirm(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The gate stays open by default; only Hide after a ReauthAsync call with no issue closes
        // it.
        args.Cancel = true;
        if (_busy) return;
        var code = _code.Text.Trim();
        var master = _master.Value;
        // The code is trimmed before its length is checked against AccountCode.Len; the password
        // is used exactly as typed.
        if (code.Length != AccountCode.Len) { ShowErr("请输入 8 位账户代码"); return; }
        if (master.Length == 0) { ShowErr("请输入账户密码"); return; }

        _busy = true;
        var issue = await AppState.ReauthAsync(code, master);
        _busy = false;

        if (issue is not null) { ShowErr(issue); return; }
        Hide();
    }

    /// <summary>
    /// Leaving the click uncancelled lets the gate close with the secondary result, which ShowAsync
    /// returns once the exit is confirmed. A click while ReauthAsync is running is cancelled and
    /// sets no flag.
    /// </summary>
    private void OnExit(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The gate closes; ShowAsync then asks for the confirmation in a second dialog.
        if (_busy) args.Cancel = true;
        else _exitAsked = true;
    }

    private async Task<bool> ConfirmExitAsync()
    {
        // 再确认一道，以免误点
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "退出到登录 / 注册？",
            PrimaryButtonText = "退出",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = ThemeRes.Brush("TextFillColorSecondaryBrush"),
                Text = "会清掉本机这个账户的数据（本地库、身份、快速解锁），回到首次使用的登录 / 注册页。"
                     + "网盘上的数据不受影响，之后还能用「账户代码 + 账户密码」接回来。",
            },
        };
        // Close is the default button, so Enter or dismissal keeps the account; only pressing 退出
        // goes on to ExitToWizard.
        if (await DialogTracker.ShowTrackedAsync(confirm) != ContentDialogResult.Primary) return false;

        // Clears this account's local data and returns to the first-run wizard.
        AppState.ExitToWizard();
        return true;
    }

    private void ShowErr(string text)
    {
        // The error block starts collapsed and stays visible once shown, always holding the latest
        // message.
        _err.Text = text;
        _err.Visibility = Visibility.Visible;
    }

    private static Style St(string key) => (Style)Application.Current.Resources[key];
}
