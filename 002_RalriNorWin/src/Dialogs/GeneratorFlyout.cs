/*
 * An anchored flyout version of the generator that returns its result through a task instead of a
 * dialog result. ShowAsync attaches a TaskCompletionSource before showing the flyout. The Use
 * button sets a flag and hides the flyout. The Closed handler then completes the task with the
 * current value if that flag is set, and with null otherwise, so the Close button or a light
 * dismiss yields null. Each slider or switch change and the refresh button regenerate the value
 * and update the strength bar beside the refresh button.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 生成器的弹层版本，锚定到触发按钮：长度滑块、字符种类开关、换一组、强度条、"使用"和"关闭"。
/// </summary>
public sealed class GeneratorFlyout : Flyout
{
    private readonly Slider _length;
    private readonly TextBlock _lengthText;
    private readonly TextBlock _valueText;
    private readonly TextBlock _emptyHint;
    private readonly ToggleSwitch _lower, _upper, _digits, _symbols, _avoid;
    private string _value;
    /// <summary>
    /// Set only by the Use button. It is read when the flyout closes to choose between the value
    /// and null.
    /// </summary>
    private bool _used;
    /// <summary>
    /// Assigned by ShowAsync before ShowAt, and the constructor is private, so the Closed handler
    /// always has a task to complete.
    /// </summary>
    private TaskCompletionSource<string?>? _tcs;
    private readonly StrengthBar _strength = new();

    private GeneratorFlyout()
    {
        _length = new Slider { Minimum = 6, Maximum = 40, Value = 16 };
        _lengthText = Label("FieldLabel");
        _valueText = new TextBlock
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
        };
        _emptyHint = Label("ErrorText");
        _lower = Switch("小写 a-z");
        _upper = Switch("大写 A-Z");
        _digits = Switch("数字 0-9");
        _symbols = Switch("符号 !@#");
        _avoid = Switch("去掉易混字符");
        _value = "";

        Placement = FlyoutPlacementMode.Bottom;
        // Lets the flyout draw past the window bounds when the anchor sits near an edge.
        ShouldConstrainToRootBounds = false;
        _lengthText.Text = "长度：16";
        _emptyHint.Text = "至少选一种字符";
        _emptyHint.Visibility = Visibility.Collapsed;

        var panel = new StackPanel { Spacing = 8, Width = 320 };
        panel.Children.Add(_lengthText);
        // This is subscribed after the switches are created, because Regenerate reads them. The
        // length is the rounded slider value, so 39.7 gives 40.
        _length.ValueChanged += (_, _) => { _lengthText.Text = $"长度：{(int)Math.Round(_length.Value)}"; Regenerate(); };
        panel.Children.Add(_length);
        foreach (var t in new[] { _lower, _upper, _digits, _symbols, _avoid })
        {
            t.Toggled += (_, _) => Regenerate();
            panel.Children.Add(t);
        }
        var pane = new StackPanel { Spacing = 4 };
        pane.Children.Add(_valueText);
        pane.Children.Add(_emptyHint);
        var card = new Border { Style = St("Card"), Child = pane, Margin = new Thickness(0, 4, 0, 0) };
        card.Tapped += (_, _) => Copy();
        ToolTipService.SetToolTip(card, "点击复制");
        panel.Children.Add(card);
        var again = new Button { Content = "换一组", Style = St("ChipButton") };
        again.Click += (_, _) => Regenerate();
        Grid.SetColumn(again, 0);
        _strength.VerticalAlignment = VerticalAlignment.Center;
        _strength.Margin = new Thickness(0);
        Grid.SetColumn(_strength, 1);
        // Two columns: the refresh button takes its own width and the strength bar fills the rest.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(again);
        row.Children.Add(_strength);
        panel.Children.Add(row);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var use = new Button { Content = "使用", Style = St("AccentButtonStyle"), Padding = new Thickness(12, 5, 12, 6), MinWidth = 130, Height = 32, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The flag is set before Hide so the Closed handler sees it when it picks the result.
        use.Click += (_, _) => { _used = true; Hide(); };
        var close = new Button { Content = "关闭", Style = St("DefaultButtonStyle"), MinWidth = 130, Height = 32, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Hide();
        actions.Children.Add(use);
        actions.Children.Add(close);
        panel.Children.Add(actions);
        Content = panel;
        // TrySetResult does nothing on a task that is already completed, so a repeated Closed
        // event does not throw.
        Closed += (_, _) => _tcs?.TrySetResult(_used ? _value : null);
        // Produces the first value and strength reading before the flyout opens.
        Regenerate();
    }

    public static Task<string?> ShowAsync(FrameworkElement anchor)
    {
        var f = new GeneratorFlyout();
        var tcs = new TaskCompletionSource<string?>();
        f._tcs = tcs;
        f.ShowAt(anchor);
        return tcs.Task;
    }

    private void Regenerate()
    {
        _value = PasswordGenerator.Generate(
            (int)Math.Round(_length.Value), _lower.IsOn, _upper.IsOn, _digits.IsOn, _symbols.IsOn, _avoid.IsOn);
        var has = _value.Length > 0;
        _valueText.Text = has ? _value : "";
        _emptyHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        // The strength bar gets the same value the card shows, or an empty string when generation
        // produced nothing.
        _strength.Show(has ? _value : "");
    }

    private void Copy()
    {
        // Empty values are not copied, and the copy is skipped when App.Root is null.
        if (_value.Length <= 0) return;
        if (App.Root is { } root) ClipboardService.CopySecret(root, _value);
    }

    private static Microsoft.UI.Xaml.Style St(string key)
        => (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static TextBlock Label(string key) => new() { Style = St(key) };
    /// <summary>
    /// All character kinds start enabled, and the blank on/off captions leave only the header text.
    /// </summary>
    private static ToggleSwitch Switch(string text) => new()
    {
        Header = text,
        OnContent = "",
        OffContent = "",
        IsOn = true,
    };
}
