/*
 * Draws a soft drop shadow under a card by giving the element a composition SpriteVisual child
 * that carries a DropShadow. Attach creates this pair once per element. It keeps the host sized to
 * the element through SizeChanged and re-tints the shadow on ThemeRes.Changed. Detach undoes all
 * three and forgets the element, so a later Attach builds everything anew.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace RalriNor.Win.Platform;

/// 给容器卡片加一圈柔和外阴影。
/// WinUI 3 没有内建的卡片阴影，这里走合成器。
/// 阴影挂在容器的 child visual 上，尺寸跟随容器。
/// 同一容器复用已有的阴影，避免重复创建。
public sealed class CardShadow
{
    private const float Blur = 18f;
    private const float OffsetY = 2f;
    private const float LightOpacity = 0.16f;
    private const float DarkOpacity = 0.42f;

    /// <summary>
    /// Keys are held weakly, so this table alone does not keep a card element alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, CardShadow> Live = new();

    private readonly FrameworkElement _target;
    private readonly DropShadow _shadow;
    private readonly SpriteVisual _host;
    private bool _on;

    private CardShadow(FrameworkElement target, DropShadow shadow, SpriteVisual host)
    {
        _target = target;
        _shadow = shadow;
        _host = host;
    }

    public static CardShadow Attach(FrameworkElement target)
    {
        if (Live.TryGetValue(target, out var existed)) return existed; // 反复调用时避免重建
        var compositor = ElementCompositionPreview.GetElementVisual(target).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = Blur;
        shadow.Offset = new Vector3(0, OffsetY, 0);
        shadow.Color = Colors.Black;
        var host = compositor.CreateSpriteVisual();
        host.Shadow = shadow;
        ElementCompositionPreview.SetElementChildVisual(target, host);
        var card = new CardShadow(target, shadow, host) { _on = true };
        card.ApplyTheme();
        // Before the first layout, ActualWidth and ActualHeight are 0 and Resize skips them, so
        // the first SizeChanged sets the host's size.
        card.Resize(target.ActualWidth, target.ActualHeight);
        target.SizeChanged += card.OnSizeChanged;
        ThemeRes.Changed += card.ApplyTheme;
        Live.Add(target, card);
        return card;
    }

    public void Detach()
    {
        if (!_on) return;
        _on = false;
        _target.SizeChanged -= OnSizeChanged;
        ThemeRes.Changed -= ApplyTheme;
        // Passing null removes the host visual, and the shadow goes with it.
        ElementCompositionPreview.SetElementChildVisual(_target, null);
        Live.Remove(_target);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Resize(e.NewSize.Width, e.NewSize.Height);

    private void Resize(double w, double h)
    {
        if (w > 0 && h > 0) _host.Size = new Vector2((float)w, (float)h);
    }

    private void ApplyTheme()
    {
        if (!_on) return; // Detach 之后迟到的主题事件直接忽略
        _shadow.Color = Colors.Black;
        // Opacity follows AppTheme.Effective, not the element's own theme: 0.42 in dark and 0.16
        // in light.
        _shadow.Opacity = AppTheme.Effective == ElementTheme.Dark ? DarkOpacity : LightOpacity;
    }
}
