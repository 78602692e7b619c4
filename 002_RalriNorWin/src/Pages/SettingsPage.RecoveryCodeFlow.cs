/*
 * Holds the settings page's account-password gate for PIN and Windows Hello changes, two helpers
 * that defer work to the next turn of the page's dispatcher queue, and a dialog flow that asks for
 * the account password before it shows the account key. The dialog is a ContentDialog with two
 * stacked panels: the password stage is visible and the key stage starts collapsed. An extension
 * method can press a dialog's primary button from code, so its PrimaryButtonClick handlers run as
 * they would for a real click.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class SettingsPage
{
    /// <summary>
    /// 账户密码闸：PIN 与 Windows Hello 的改动先过这一道。身份文件里没有账户密码槽时无从验证，直接放行；
    /// 否则由 <see cref="VerifyMasterThen"/> 验证，只有验证通过才返回 true。
    /// </summary>
    private async Task<bool> MasterGateAsync(string action)
    {
        if (!AppState.CanVerifyMaster()) return true;
        // passed becomes true only if VerifyMasterThen runs the callback before its task finishes,
        // so a cancelled or failed verification returns false.
        var passed = false;
        await VerifyMasterThen(() => passed = true);
        return passed;
    }

    /// <summary>
    /// 把一段活挪到界面线程的下一拍再做：当前的点击或按键事件先返回，对话框的去留先定下来。
    /// </summary>
    private void Tick(Action work) => DispatcherQueue.TryEnqueue(() => work());

    /// <summary>
    /// The enqueued lambda is async and awaits work, so the work's continuations stay on the
    /// dispatcher queue's thread.
    /// </summary>
    private void Tick(Func<Task> work) => DispatcherQueue.TryEnqueue(async () => await work());

    /// <summary>
    /// 查看账户密钥：第一段验证账户密码，通过后第二段才显示密钥和复制按钮。
    /// </summary>
    private sealed partial class RecoveryCodeFlow
    {
        private readonly ContentDialog dlg;
        private readonly SecretField masterF = new();
        private readonly TextBlock err = new() { Style = S("ErrorText"), Visibility = Visibility.Collapsed };
        private readonly StackPanel stage1 = new() { Spacing = 8 };
        private readonly StackPanel stage2 = new() { Spacing = 8, Visibility = Visibility.Collapsed };
        private readonly TextBlock code = new()
        {
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        private readonly FontIcon copyIcon = new() { Glyph = "\uE8C8", FontSize = 14 };
        /// <summary>
        /// Holds the latest reset timer so that the next copy can stop it before starting a new
        /// one.
        /// </summary>
        private DispatcherTimer? copyReset;
        private bool busy;
        private bool verified;

        /// <summary>
        /// Both stages are built here and placed in one panel; the error text and the key stage
        /// start collapsed.
        /// </summary>
        private RecoveryCodeFlow(XamlRoot root)
        {
            stage1.Children.Add(FieldLabel("账户密码"));
            stage1.Children.Add(masterF);
            stage1.Children.Add(err);
            stage2.Children.Add(code);
            var copyBtn = new Button { Content = copyIcon, Style = S("ChipButton") };
            copyBtn.Click += (_, _) => OnCopy();
            stage2.Children.Add(copyBtn);
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(stage1);
            panel.Children.Add(stage2);
            dlg = new ContentDialog
            {
                Title = "确认账户密码",
                Content = panel,
                PrimaryButtonText = "确认",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root,
            };
            dlg.PrimaryButtonClick += OnPrimaryClick;
            masterF.SubmitRequested += OnSubmit;
        }

        internal static async Task ShowAsync(XamlRoot root)
        {
            var flow = new RecoveryCodeFlow(root);
            // Focus is requested before the dialog is shown, so the password field is ready for
            // typing when the dialog opens.
            flow.masterF.FocusInput();
            await DialogTracker.ShowTrackedAsync(flow.dlg);
        }

        /// <summary>
        /// 复制成功打勾、失败打叉，1200 ms 后复位成复制图标；连点时先停掉上一次的复位。
        /// </summary>
        private void OnCopy()
        {
            // copied is false when there is no root window or when CopySecret declines the copy.
            bool copied = App.Root is { } w && ClipboardService.CopySecret(w, code.Text);
            copyReset?.Stop();
            copyIcon.Glyph = copied ? "\uE73E" : "\uE711";
            copyIcon.Foreground = ThemeRes.Brush(copied ? "SuccessBrush" : "DangerBrush");
            // Each press creates its own timer. The tick handler stops only that timer, so a timer
            // stopped by a later press never resets the icon.
            var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            copyReset = back;
            back.Tick += (_, _) =>
            {
                back.Stop();
                copyIcon.Glyph = "\uE8C8";
                // ClearValue, rather than assigning a brush, lets the icon fall back to its styled
                // or inherited foreground.
                copyIcon.ClearValue(IconElement.ForegroundProperty);
            };
            back.Start();
        }
    }
}

internal static class ContentDialogExtensions
{
    /// <summary>
    /// 按一下对话框模板里的主按钮（经它的自动化对等体），PrimaryButtonClick 的处理照点击那样跑；
    /// 模板还没生成、找不到主按钮时什么也不做。
    /// </summary>
    public static void RaisePrimaryButtonClick(this ContentDialog dialog)
    {
        if (FindButton(dialog, "PrimaryButton") is { } button)
            new ButtonAutomationPeer(button).Invoke();
    }

    /// <summary>
    /// Searches the visual tree depth-first and checks each child's Name before descending into it.
    /// The first match wins, and the search returns null when nothing matches.
    /// </summary>
    private static Button? FindButton(DependencyObject node, string name)
    {
        var n = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is Button b && b.Name == name) return b;
            if (FindButton(child, name) is { } found) return found;
        }
        return null;
    }
}
