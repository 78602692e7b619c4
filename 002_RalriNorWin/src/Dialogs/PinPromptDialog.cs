/*
 * Collects a numeric PIN twice and stores it through AppState.SetPinAsync, either as step 4 of
 * first-run setup or as a later reminder. Validate runs on every edit of either field. It enables
 * the primary button only when PinUnlock.LooksLikePin accepts the first entry and both entries
 * match, and it picks the hint text and style. The primary click never closes the dialog by
 * itself; OnPrimary awaits the save and hides the dialog only on success. The Closed handler calls
 * AppState.DismissPinPrompt whenever the dialog closes.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 设置 PIN（纯数字 6-16，输两遍确认）— OOBE 可跳过的那步与解锁后的补设提示共用。
/// 确定才设置；取消只是关掉。
/// </summary>
public sealed class PinPromptDialog : ContentDialog
{
    public static async Task ShowAsync(XamlRoot root)
        => await DialogTracker.ShowTrackedAsync(new PinPromptDialog { XamlRoot = root });

    private readonly SecretField _pin = new()
    {
        Placeholder = "6-16 位数字",
        DigitsOnly = true,
        MaxLength = 16,
    };
    private readonly SecretField _confirm = new() { DigitsOnly = true, MaxLength = 16 };
    private readonly TextBlock _hint = new() { Style = St("Hint") };
    private bool _busy;

    private PinPromptDialog()
    {
        Title = "建议设置 PIN 码";
        PrimaryButtonText = "设置";
        CloseButtonText = "先不用";
        DefaultButton = ContentDialogButton.Primary;
        IsPrimaryButtonEnabled = false;

        var body = new StackPanel { Spacing = 0 };
        // The progress indicator appears only when the dialog runs as part of the setup flow.
        if (AppState.SetupFlowPin)
        {
            body.Children.Add(new OobeProgress
            {
                Step = 4,
                Total = AppState.OobeTotalSteps,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 16),
            });
        }
        body.Children.Add(new TextBlock
        {
            Text = "设置后可在本机免输账户密码快速解锁；PIN 只保存在这台设备上。",
            Style = St("Hint"), TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12),
        });
        body.Children.Add(new TextBlock { Text = "PIN 码", Style = St("FieldLabel") });
        body.Children.Add(_pin);
        body.Children.Add(new TextBlock { Text = "确认 PIN", Style = St("FieldLabel") });
        body.Children.Add(_confirm);
        body.Children.Add(_hint);
        Content = body;

        _pin.Edited += _ => Validate();
        _confirm.Edited += _ => Validate();
        Validate();

        // This handler runs before OnPrimary and blocks the close for a PIN that fails the check
        // when no save is running.
        PrimaryButtonClick += (_, e) => { if (!_busy && !PinOk()) e.Cancel = true; };
        PrimaryButtonClick += OnPrimary;
        // There is no button to disable while the PIN is encrypted, so the close button (or Esc)
        // is refused until the operation ends.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };

        Closed += (_, _) => AppState.DismissPinPrompt();
    }

    private bool PinOk() => PinUnlock.LooksLikePin(_pin.Value) && _pin.Value == _confirm.Value;

    private void Validate()
    {
        IsPrimaryButtonEnabled = PinOk() && !_busy;
        // A mismatch is reported only once both fields hold text, and it takes priority over the
        // format message; for example, 123456 against 12345 shows the mismatch text.
        var mismatch = _pin.Value.Length > 0 && _confirm.Value.Length > 0 && _pin.Value != _confirm.Value;
        _hint.Text = mismatch
            ? "两次不一致，请重输第二遍"
            : _pin.Value.Length > 0 && !PinUnlock.LooksLikePin(_pin.Value)
                ? "PIN 只能是 6-16 位纯数字"
                : "";
        _hint.Style = St(mismatch || (_pin.Value.Length > 0 && !PinUnlock.LooksLikePin(_pin.Value))
            ? "ErrorText" : "Hint");
    }

    private async void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (_busy || !PinOk()) { args.Cancel = true; return; }

        args.Cancel = true; // 等设置完成再关
        _busy = true;
        IsPrimaryButtonEnabled = IsSecondaryButtonEnabled = false;
        _hint.Style = St("Hint");
        _hint.Text = "正在加密 PIN…";

        var result = await AppState.SetPinAsync(_pin.Value);
        // _busy is cleared before Hide; otherwise the Closing handler would cancel the close.
        _busy = false;

        if (result.Ok)
        {
            AppState.DismissPinPrompt();
            Hide();
            return;
        }
        _hint.Style = St("ErrorText");
        // An empty error string falls back to a generic retry message.
        _hint.Text = result.Error.Length > 0 ? result.Error : "设置失败，请重试";
        // Only the confirmation is cleared, so the user retypes it against the kept first entry,
        // and Validate keeps the button disabled until the two match again.
        _confirm.Value = "";
        _pin.Focus(FocusState.Programmatic);
        Validate();
    }

    private static Style St(string key) => (Style)Application.Current.Resources[key];
}
