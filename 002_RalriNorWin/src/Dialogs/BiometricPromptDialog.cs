/*
 * Asks whether to turn on Windows Hello sign-in, and can show the setup flow's progress strip
 * above the explanation. The primary button runs a system verification while the dialog stays
 * open. On success it saves the setting and hides the dialog. On failure it shows the error below
 * the text. Closing the dialog by any path marks the prompt as dismissed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 一次性的"开启 Windows Hello？"提问。关掉或开启成功后都不再问。
/// </summary>
public sealed class BiometricPromptDialog : ContentDialog
{
    /// <summary>
    /// True while a verification is pending, so a second click is cancelled instead of starting
    /// another verification.
    /// </summary>
    private bool _busy;

    public static async Task ShowAsync(Microsoft.UI.Xaml.XamlRoot root)
    {
        await DialogTracker.ShowTrackedAsync(new BiometricPromptDialog { XamlRoot = root });
    }

    private readonly TextBlock _hint = new()
    {
        Style = St("Hint"),
    };

    private BiometricPromptDialog()
    {
        Title = "开启 Windows Hello";
        PrimaryButtonText = "启用";
        CloseButtonText = "先不用";
        DefaultButton = ContentDialogButton.Primary;

        var body = new StackPanel { Spacing = 0 };
        // During first-run setup the progress strip shows Step equal to Total, which marks this as
        // the last setup step.
        if (AppState.SetupFlowPin)
        {
            body.Children.Add(new OobeProgress
            {
                Step = AppState.OobeTotalSteps,
                Total = AppState.OobeTotalSteps,
                Margin = new Thickness(0, 0, 0, 16),
            });
        }
        body.Children.Add(new TextBlock
        {
            Text = "验证一次 Windows Hello 就能打开这个库，不用每次敲账户密码。账户密码照旧可用，随时能在设置里关掉。",
            Style = St("Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        body.Children.Add(_hint);
        Content = body;

        PrimaryButtonClick += OnPrimary;
        Closed += (_, _) => AppState.DismissBiometricPrompt();
    }

    private async void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (_busy)
        {
            args.Cancel = true;
            return;
        }
        // Cancelling the default close keeps the dialog open during and after verification, so
        // only the explicit Hide on success closes it.
        args.Cancel = true;
        _busy = true;
        IsPrimaryButtonEnabled = false;
        // Restores the normal style in case a previous failed attempt left the error style.
        _hint.Style = St("Hint");
        _hint.Text = "正在等系统验证…";
        var (ok, error) = await Hello.VerifyAsync("验证以开启 Windows Hello");
        _busy = false;
        IsPrimaryButtonEnabled = true;
        if (ok)
        {
            SettingsStore.Update(s => s.BiometricEnabled = true);
            AppState.DismissBiometricPrompt();
            Hide();
            return;
        }
        _hint.Style = St("ErrorText");
        _hint.Text = error.Length > 0 ? error : "没能完成验证，再试一次（也可以点「先不用」）";
    }

    private static Microsoft.UI.Xaml.Style St(string key)
        => (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
