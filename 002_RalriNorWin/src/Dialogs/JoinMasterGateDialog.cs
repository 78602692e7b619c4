/*
 * Asks for the account password before this device is let into the master table, and stays open
 * until the device unlocks or the user skips. Each edit of the password field runs Validate, which
 * enables the primary button only for non-empty input while no check is running. The primary
 * button and Enter both lead to TryVerify, which checks off the UI thread. The close button leads
 * to Leave, which records a skip in AppState.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 首次访问主人表的设备得先输一遍账户密码。这一下是个安全闸：
/// 确认这台设备确实能解锁再放行；失败就报错。
/// </summary>
public sealed class JoinMasterGateDialog : ContentDialog
{
    public static async Task ShowAsync(XamlRoot root)
        => await DialogTracker.ShowTrackedAsync(new JoinMasterGateDialog { XamlRoot = root });

    private readonly SecretField _master = new();
    private readonly TextBlock _hint = new() { Style = St("Hint") };
    private bool _busy;
    private bool _verified;
    private bool _left;

    private JoinMasterGateDialog()
    {
        Title = "验证账户密码";
        PrimaryButtonText = "验证并继续";
        CloseButtonText = "返回";
        DefaultButton = ContentDialogButton.Primary;
        IsPrimaryButtonEnabled = false;

        var body = new StackPanel { Spacing = 0 };
        body.Children.Add(new TextBlock
        {
            Text = "输入账户密码，确认这台设备能用它解锁。",
            Style = St("Hint"), TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12),
        });
        body.Children.Add(new TextBlock { Text = "账户密码", Style = St("FieldLabel") });
        body.Children.Add(_master);
        body.Children.Add(_hint);
        Content = body;

        _master.Edited += _ => Validate();
        // Enter follows the button's enabled state, so it does nothing on an empty field or while
        // a check is running.
        _master.EnterPressed += () => { if (IsPrimaryButtonEnabled) TryVerify(); };
        Validate();

        // Both handlers cancel the built-in close, so the dialog only goes away through Hide,
        // either in TryVerify after success or in Leave.
        PrimaryButtonClick += (_, e) => { e.Cancel = true; TryVerify(); };
        CloseButtonClick += (_, e) => { e.Cancel = true; Leave(); };
    }

    /// <summary>不核验就离开：跳过这道门闸。</summary>
    private void Leave()
    {
        // A skip is ignored during a check or after success, so it can never be recorded for a
        // device that has already unlocked.
        if (_busy || _verified) return;
        _left = true;
        AppState.SkipJoinMasterGate();
        Hide();
    }

    private void Validate()
    {
        IsPrimaryButtonEnabled = _master.Value.Length > 0 && !_busy;
    }

    private async void TryVerify()
    {
        if (_busy || _master.Value.Length == 0) return;
        _busy = true;
        IsPrimaryButtonEnabled = false;
        _hint.Style = St("Hint");
        _hint.Text = "正在验证…";

        var master = _master.Value;
        // The password is copied out on the UI thread before Task.Run. VerifyJoinMaster yields
        // null when the unlock works; otherwise it yields the message shown in the hint.
        var issue = await Task.Run(() => AppState.VerifyJoinMaster(master));

        _busy = false;
        if (issue is null)
        {
            _verified = true;
            Hide();
            return;
        }
        _hint.Style = St("ErrorText");
        _hint.Text = issue;
        _master.Focus(FocusState.Programmatic);
        // With _busy cleared, Validate re-enables the button as long as the field still holds
        // text.
        Validate();
    }

    private static Style St(string key) => (Style)Application.Current.Resources[key];
}
