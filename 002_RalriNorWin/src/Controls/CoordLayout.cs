using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Controls;

/// <summary>
/// 表单弹窗的统一摆法：同一套标题、主按钮 / 取消、默认键和错误行，各处弹窗长得一样。
/// </summary>
public static class CoordLayout
{
    /// <summary>
    /// An error line that starts collapsed; the caller sets Text and shows it.
    /// </summary>
    public static TextBlock MakeError() => new()
    {
        Style = (Style)Application.Current.Resources["ErrorText"],
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// The dialog is only built, not shown, so the caller can hook PrimaryButtonClick first.
    /// </summary>
    public static ContentDialog MakeDialog(UIElement content, XamlRoot root, string title, string primary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Dialogs live in the popup layer, outside the window's themed root, so they take the
        // window's theme explicitly.
        AppTheme.Apply(dialog);
        return dialog;
    }
}
