/*
 * Runs the settings-page dialogs that check the account password. One flow checks the local master
 * password on a background thread, then switches the same dialog from the password stage to a
 * stage that shows the current recovery code. A second flow checks the password remotely and keeps
 * its dialog open through a deferral until the check sets its result flags. The file also builds a
 * reward dialog from a bundled image and loads the logo brush; both skip a missing or unreadable
 * asset silently. Two immutable records are declared at the end.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Streams;
using Microsoft.UI;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using RalriNor.Core.State;
using RalriNor.Core.Sync;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class SettingsPage
{
    private sealed partial class RecoveryCodeFlow
    {
        internal async Task VerifyAsync()
        {
            // While a check is running, a second Enter or click is dropped, not queued.
            if (busy)
            {
                return;
            }
            string pw = masterF.Value;
            // An empty password returns without showing any message.
            if (pw.Length == 0)
            {
                return;
            }
            busy = true;
            dlg.IsPrimaryButtonEnabled = false;
            dlg.PrimaryButtonText = "正在验证…";
            bool ok;
            try
            {
                // Task.Run keeps the UI thread free during the check, and any exception it throws
                // counts as a wrong password.
                ok = await Task.Run(() => AppState.VerifyMaster(pw));
            }
            catch
            {
                ok = false;
            }
            // The busy flag and the button are reset on both outcomes, so the user can try again
            // after a failure.
            busy = false;
            dlg.IsPrimaryButtonEnabled = true;
            if (ok)
            {
                verified = true;
                stage1.Visibility = Visibility.Collapsed;
                stage2.Visibility = Visibility.Visible;
                // A null recovery code shows as empty text rather than failing.
                code.Text = AppState.CurrentRecoveryCode() ?? "";
                dlg.Title = "账户密钥";
                dlg.PrimaryButtonText = "完成";
            }
            else
            {
                err.Text = "账户密码不正确";
                err.Visibility = Visibility.Visible;
                dlg.PrimaryButtonText = "确认";
            }
        }

        internal void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Once verified, the click is not cancelled, so the "完成" press closes the dialog.
            if (verified)
            {
                return;
            }
            // Cancel is set synchronously, before the un-awaited check starts, so the dialog stays
            // open. The result is shown by switching stages, not by closing.
            args.Cancel = true;
            _ = VerifyAsync();
        }

        internal void OnSubmit()
        {
            _ = VerifyAsync();
        }
    }

    private sealed class RemoteMasterCheck
    {
        public TextBlock err;
        public SecretField pass;
        public bool verified;
        public bool sameUser;
        public bool takesCloudKey;

        internal async void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The deferral makes the dialog wait for this async handler before it reads Cancel. It
            // is completed in finally so that every return path releases it.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // The dialog stays open by default; only a successful check below sets Cancel back
                // to false.
                args.Cancel = true;
                err.Visibility = Visibility.Collapsed;
                if (pass.Value.Length == 0)
                {
                    err.Text = "请输入账户密码";
                    err.Visibility = Visibility.Visible;
                    return;
                }
                AccountMigrate.RemoteCheck check = await Task.Run(() => AccountMigrate.VerifyRemoteMaster(pass.Value));
                if (!check.Ok)
                {
                    // An empty server message falls back to a fixed wrong-password text.
                    err.Text = check.Message.Length > 0 ? check.Message : "账户密码不对";
                    err.Visibility = Visibility.Visible;
                    return;
                }
                // These fields keep the outcome of the successful check for code that holds this
                // object after the dialog closes.
                verified = true;
                sameUser = check.SameUser;
                takesCloudKey = check.TakesCloudKey;
                args.Cancel = false;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private async Task ShowRewardAsync()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Style = S("Hint"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "感谢支持。用微信扫下面的赞赏码即可。"
        });
        // bmp stays null if the file is missing or cannot be decoded, and the dialog then shows
        // only the text.
        BitmapImage bmp = null;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "reward.png");
            using (FileStream fs = File.OpenRead(path))
            {
                bmp = new BitmapImage();
                await bmp.SetSourceAsync(fs.AsRandomAccessStream());
            }
        }
        catch (Exception)
        {
        }
        if (bmp != null)
        {
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image { Source = bmp, Width = 220, Height = 220 }
            });
        }
        var dialog = new ContentDialog { Title = "赞赏", Content = panel, PrimaryButtonText = "知道了" };
        // The dialog needs the page's XamlRoot before it can be shown.
        dialog.XamlRoot = XamlRoot;
        await DialogTracker.ShowTrackedAsync(dialog);
    }

    /// <summary>
    /// Fire-and-forget loader: any failure is swallowed, and LogoBrush keeps its previous image
    /// source.
    /// </summary>
    private async void LoadLogo()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            using (FileStream fs = File.OpenRead(path))
            {
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(fs.AsRandomAccessStream());
                LogoBrush.ImageSource = bmp;
            }
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// ItemId defaults to an empty string when it is not supplied.
/// </summary>
public sealed record SettingsEntry(string Id, IReadOnlyList<string> From, string ItemId = "");

public sealed record SettingsSnapshot(
    IReadOnlyList<string> Path, IReadOnlyList<string> From,
    string HistoryId, string TrashPlatformId);
