/*
 * Icon control that draws a font glyph with an optional diagonal bar laid over it, both centred in
 * a grid whose size follows FontSize. IsRevealed only toggles the bar's visibility. Whenever
 * FontSize changes, the bar's length, thickness and corner radius are recomputed. The bar's fill
 * follows Foreground and falls back to a theme brush when Foreground is null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace RalriNor.Win.Controls;

/// <summary>密钥揭示图标：眼睛图标，揭示态叠加斜线。图标取自 <see cref="Win.Platform.IconFont"/>（E7B3）——
/// 随 <see cref="Control.FontSize"/> 线性缩放，斜线几何派生自同一字号。</summary>
public sealed class SecretEye : ContentControl
{
    public const char Eye = '\uE7B3';

    /// <summary>斜线全长相对字号之比。</summary>
    private const double LengthRatio = 1.35;

    /// <summary>斜线厚度相对字号之比。</summary>
    private const double ThickRatio = 0.085;

    private readonly Grid _host = new();
    private readonly Rectangle _slash;
    private bool _revealed;

    public SecretEye()
    {
        IsTabStop = false;
        // The control is neither hit-testable nor a tab stop, so it acts as a purely visual
        // element inside whatever hosts it.
        IsHitTestVisible = false;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;

        _host.Children.Add(new FontIcon
        {
            Glyph = Eye.ToString(),
            FontFamily = Platform.IconFont.Family,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        _slash = new Rectangle
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Windows.Foundation.Point(.5, .5),
            RenderTransform = new RotateTransform { Angle = 45 },
            Visibility = Visibility.Collapsed,
        };
        _host.Children.Add(_slash);
        Content = _host;

        RegisterPropertyChangedCallback(FontSizeProperty, (_, _) => RefreshGeometry());
        RegisterPropertyChangedCallback(ForegroundProperty, (_, _) => SyncFill());
        // Fill is synced on Loaded as well as on Foreground changes, so the bar gets a brush even
        // if Foreground never changes after construction.
        Loaded += (_, _) => SyncFill();
        RefreshGeometry();
    }

    /// <summary>为 <c>true</c> 时叠加斜线；<c>false</c> 时隐藏斜线。</summary>
    public bool IsRevealed
    {
        get => _revealed;
        set
        {
            if (_revealed == value)
                return;
            _revealed = value;
            _slash.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SyncFill() => _slash.Fill = Foreground ?? Platform.ThemeRes.Brush("TextFillColorPrimaryBrush");

    /// <summary>斜线几何随 <see cref="Control.FontSize"/> 线性派生；厚度取半像素对齐保锐度。</summary>
    private void RefreshGeometry()
    {
        // A non-positive FontSize falls back to 14.
        double size = FontSize > 0 ? FontSize : 14;
        // Math.Round 默认为银行家舍入（中点取偶）
        double thickness = Math.Max(1.4, Math.Round(size * ThickRatio * 2) / 2);
        // For size 14 the bar is 18.9 pixels long before it is rotated 45 degrees about its
        // centre.
        _slash.Width = size * LengthRatio;
        _slash.Height = thickness;
        _slash.RadiusX = _slash.RadiusY = thickness / 2;
        // The host square is the font size plus 6 pixels, for example 20 pixels for size 14.
        _host.Width = size + 6;
        _host.Height = size + 6;
    }
}
