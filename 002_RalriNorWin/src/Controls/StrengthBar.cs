/*
 * Shows a password-strength meter: Show either collapses the panel for empty input or makes it
 * visible and paints it. Paint rates the password with PasswordStrength.Of, then sets the fill
 * width from the panel's current width, one brush for both fill and label, and the accessible
 * name. The last shown password is kept so that a width change can repaint the fill.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalriNor.Core.State;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Controls;

/// <summary>
/// 密码强度条：4px 轨（ChipBackgroundBrush）上按强度取前 25/50/75/100% 着色的填充，
/// 下方"强度：X"标签同色。<see cref="Show"/> 传空串时收起。
/// </summary>
public sealed class StrengthBar : StackPanel
{
    private readonly Border _track;
    private readonly Border _fill;
    private readonly TextBlock _label;
    private string _password = "";
    /// <summary>
    /// Starts at -1 so the first SizeChanged always records a width and repaints.
    /// </summary>
    private double _paintedWidth = -1;

    public StrengthBar()
    {
        Margin = new Thickness(0, 8, 0, 0);
        Spacing = 4;
        _track = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = ThemeRes.Solid("ChipBackgroundBrush"),
        };
        _fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
        _track.Child = _fill;
        _label = new TextBlock { FontSize = 11 };
        Children.Add(_track);
        Children.Add(_label);
        Visibility = Visibility.Collapsed;
        SizeChanged += (_, e) =>
        {
            // Width changes under half a pixel are ignored; larger ones repaint because the fill
            // width is a fraction of ActualWidth.
            if (Math.Abs(e.NewSize.Width - _paintedWidth) < 0.5) return;
            _paintedWidth = e.NewSize.Width;
            if (_password.Length > 0) Paint(_password);
        };
    }

    public void Show(string password)
    {
        _password = password ?? "";
        if (string.IsNullOrEmpty(password))
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        Paint(password);
    }

    private void Paint(string password)
    {
        var (fraction, name, label) = PasswordStrength.Of(password) switch
        {
            Strength.WEAK => (0.25, "DangerBrush", "弱"),
            Strength.FAIR => (0.5, "WarningBrush", "一般"),
            Strength.GOOD => (0.75, "AccentTextFillColorPrimaryBrush", "良好"),
            _ => (1.0, "SuccessBrush", "强"),
        };
        var brush = ThemeRes.Solid(name);
        _fill.Background = brush;
        // Never narrower than 8: at width 20 a weak rating gives 5, which is raised to 8.
        _fill.Width = Math.Max(8, ActualWidth * fraction);
        _label.Text = "强度：" + label;
        _label.Foreground = brush;
        AutomationProperties.SetName(this, "密码强度 " + label);
    }
}
