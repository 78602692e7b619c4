/*
 * Shows a modal dialog that displays a code, offers a copy button and enables confirmation only
 * after a checkbox is ticked. ShowAsync builds the dialog through the private constructor and
 * shows it through DialogTracker. The primary button runs the caller's callback and then hides the
 * dialog, while a close-button click is cancelled. Copy feedback swaps the icon for 1200 ms before
 * restoring it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

public sealed class RecoveryCodeDialog : ContentDialog
{
    /// <summary>
    /// The only way to show the dialog. The XamlRoot is assigned here because a ContentDialog needs
    /// one before it can be shown.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, string title, string desc,
        string code, string confirmText, Action onConfirm)
    {
        await DialogTracker.ShowTrackedAsync(new RecoveryCodeDialog(title, desc, code, confirmText, onConfirm) { XamlRoot = root });
    }

    private readonly string _code;
    private readonly CheckBox _saved = new() { Content = "我已保存好账户密钥" };
    private readonly FontIcon _copyIcon = new() { Glyph = "\uE8C8", FontSize = 18 };
    private DispatcherTimer? _reset;
    private bool _done;

    private RecoveryCodeDialog(string title, string desc, string code,
        string confirmText, Action onConfirm)
    {
        _code = code;
        Title = title;
        PrimaryButtonText = confirmText;
        DefaultButton = ContentDialogButton.Primary;
        // Confirmation starts disabled. The checkbox handlers below toggle it, so the callback can
        // only fire after the box is checked.
        IsPrimaryButtonEnabled = false;

        StackPanel p = new() { Spacing = 10 };
        p.Children.Add(new TextBlock { Text = desc, Style = St("Hint"),
                                       TextWrapping = TextWrapping.Wrap });
        Grid codeBox = new() { ColumnSpacing = 8 };
        codeBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The code text fills the star-sized column 0, and the 40-pixel copy button sits in the
        // auto-sized column 1.
        codeBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Border labelBorder = new()
        {
            Background = ThemeRes.Brush("ChipBackgroundBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new TextBlock
            {
                Text = code, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            },
        };
        codeBox.Children.Add(labelBorder);
        Button copyButton = new()
        {
            Width = 40, Height = 40, Padding = new Thickness(0), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top,
            Content = _copyIcon,
        };
        ToolTipService.SetToolTip(copyButton, "复制");
        Grid.SetColumn(copyButton, 1);
        codeBox.Children.Add(copyButton);
        p.Children.Add(codeBox);
        _saved.Checked += (_, _) => IsPrimaryButtonEnabled = true;
        _saved.Unchecked += (_, _) => IsPrimaryButtonEnabled = false;
        p.Children.Add(_saved);
        Content = p;

        copyButton.Click += (_, _) => CopyCode();

        PrimaryButtonClick += (_, e) =>
        {
            // Cancelling the default close lets onConfirm run first. Hide then closes the dialog
            // explicitly.
            e.Cancel = true;
            _done = true;
            onConfirm();
            Hide();
        };
        CloseButtonClick += (_, e) =>
        {
            // Cancelling this click keeps the dialog open.
            e.Cancel = true;
        };
    }

    /// <summary>
    /// The copy counts as failed when App.Root is null or CopySecret returns false. That choice
    /// sets which glyph and brush are shown.
    /// </summary>
    private void CopyCode()
    {
        MainWindow? win = App.Root;
        bool ok = win != null && ClipboardService.CopySecret(win, _code);
        // Stopping the previous timer keeps an earlier tick from reverting the icon mid-feedback
        // after a rapid second click.
        _reset?.Stop();
        _copyIcon.Glyph = ok ? "\uE73E" : "\uE711";
        _copyIcon.Foreground = ThemeRes.Brush(ok ? "SuccessBrush" : "DangerBrush");
        DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _reset = t;
        t.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire only once.
            t.Stop();
            _copyIcon.Glyph = "\uE8C8";
            _copyIcon.Foreground = ThemeRes.Brush("TextFillColorPrimaryBrush");
        };
        t.Start();
    }

    private static Style St(string key) => (Style)Application.Current.Resources[key];
}
