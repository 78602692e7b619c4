/*
 * A modal password generator that makes a new candidate whenever the length slider or any
 * character-kind switch changes, or the refresh button is pressed. Tapping the result card copies
 * it through the clipboard service. ShowAsync returns the current value only when the primary
 * button closes the dialog, and null otherwise. The primary button is disabled whenever generation
 * yields an empty string, so a returned value is never empty.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;
using Windows.Foundation;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 密码生成器。长度滑块、字符种类开关、换一组和"使用"按钮，"使用"把结果交回调用方。
/// </summary>
public sealed class GeneratorDialog : ContentDialog
{
    /// <summary>
    /// The dialog currently shown. While it is set, another ShowAsync call returns null at once
    /// instead of opening a second dialog.
    /// </summary>
    private static GeneratorDialog? _open;

    public static async Task<string?> ShowAsync()
    {
        var root = App.Root?.Content?.XamlRoot;
        // Without a window root there is nothing to attach the dialog to, so the call also returns
        // null.
        if (root is null || _open is not null) return null;
        var dialog = new GeneratorDialog { XamlRoot = root };
        _open = dialog;
        try
        {
            return await DialogTracker.ShowTrackedAsync(dialog) == ContentDialogResult.Primary ? dialog._value : null;
        }
        catch (Exception)
        {
            // Any exception from showing the dialog reaches the caller as null, like a cancel. The
            // finally block clears _open on every path so the next call can open.
            return null;
        }
        finally { _open = null; }
    }

    private readonly Slider _length;
    private readonly TextBlock _lengthText;
    private readonly TextBlock _valueText;
    private readonly TextBlock _emptyHint;
    private readonly ToggleSwitch _lower, _upper, _digits, _symbols, _avoid;
    private string _value;

    private GeneratorDialog()
    {
        // The range is 6 to 40 and the start value is 16, which matches the initial label text set
        // below.
        _length = new Slider { Minimum = 6, Maximum = 40, Value = 16 };
        _lengthText = Label("FieldLabel");
        _valueText = new TextBlock { FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 16, TextWrapping = TextWrapping.Wrap };
        _emptyHint = Label("ErrorText");
        _lower = Switch("小写 a-z");
        _upper = Switch("大写 A-Z");
        _digits = Switch("数字 0-9");
        _symbols = Switch("符号 !@#");
        _avoid = Switch("去掉易混字符");
        _value = "";
        Title = "密码生成器";
        PrimaryButtonText = "使用";
        CloseButtonText = "关闭";
        DefaultButton = ContentDialogButton.Primary;
        _lengthText.Text = "长度：16";
        _emptyHint.Text = "至少选一种字符";
        _emptyHint.Visibility = Visibility.Collapsed;

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(_lengthText);
        // This is subscribed only after every switch exists, because Regenerate reads all of them.
        // The length is the rounded slider value, so 16.6 becomes 17 in both the label and the
        // generated length.
        _length.ValueChanged += (_, _) => { _lengthText.Text = $"长度：{(int)Math.Round(_length.Value)}"; Regenerate(); };
        body.Children.Add(_length);
        foreach (var t in new[] { _lower, _upper, _digits, _symbols, _avoid })
        {
            t.Toggled += (_, _) => Regenerate();
            body.Children.Add(t);
        }
        var pane = new StackPanel { Spacing = 4 };
        pane.Children.Add(_valueText);
        pane.Children.Add(_emptyHint);
        var card = new Border { Style = St("Card"), Child = pane };
        card.Tapped += (_, _) => Copy();
        ToolTipService.SetToolTip(card, "点击复制");
        body.Children.Add(card);
        var again = new Button { Content = "换一组" };
        again.Style = St("BigButton");
        again.Click += (_, _) => Regenerate();
        body.Children.Add(again);
        Content = body;
        // Fills in the first value before the dialog is shown.
        Regenerate();
    }

    private void Regenerate()
    {
        _value = PasswordGenerator.Generate(
            (int)Math.Round(_length.Value), _lower.IsOn, _upper.IsOn, _digits.IsOn, _symbols.IsOn, _avoid.IsOn);
        // An empty result swaps the value text for the hint and disables the primary button, so
        // ShowAsync cannot hand back an empty password.
        var has = _value.Length > 0;
        _valueText.Text = has ? _value : "";
        _emptyHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        IsPrimaryButtonEnabled = has;
    }

    private void Copy()
    {
        // Nothing is copied when the value is empty, and the copy is skipped when App.Root is
        // null.
        if (_value.Length <= 0) return;
        if (App.Root is { } root) ClipboardService.CopySecret(root, _value);
    }

    private static Microsoft.UI.Xaml.Style St(string key)
        => (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static TextBlock Label(string key) => new() { Style = St(key) };
    /// <summary>
    /// Every switch starts on, and the empty on/off captions leave only the header visible.
    /// </summary>
    private static ToggleSwitch Switch(string text) => new()
    {
        Header = text,
        OnContent = "",
        OffContent = "",
        IsOn = true,
    };
}
