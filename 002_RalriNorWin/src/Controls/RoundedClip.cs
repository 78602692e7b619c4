/*
 * Attached property that clips an element's composition visual to a rounded rectangle of the given
 * radius. A positive radius subscribes the element to SizeChanged and applies the clip at once.
 * Each resize rebuilds the geometry from the current actual size. A zero or negative radius
 * removes both the subscription and the clip.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Windows.Foundation;

namespace RalriNor.Win.Controls;

/// <summary>附加圆角裁切 —— 裁掉元素自身超出圆角的内容（修卡片贴顶溢出）。</summary>
public static class RoundedClip
{
    /// <summary>半径（像素）；≤0 = 取消裁切。</summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius", typeof(double), typeof(RoundedClip),
            new PropertyMetadata(0.0, OnRadiusChanged));

    public static double GetRadius(DependencyObject obj)
    {
        return (double)obj.GetValue(RadiusProperty);
    }

    public static void SetRadius(DependencyObject obj, double value)
    {
        obj.SetValue(RadiusProperty, value);
    }

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
            return;

        // Unsubscribing first keeps a repeated positive value from attaching the handler twice.
        fe.SizeChanged -= OnSizeChanged;
        if (e.NewValue is double v && v > 0)
        {
            fe.SizeChanged += OnSizeChanged;
            Apply(fe);
        }
        else
        {
            Visual visual = ElementCompositionPreview.GetElementVisual(fe);
            visual.Clip = null;
        }
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement fe)
            Apply(fe);
    }

    private static void Apply(FrameworkElement el)
    {
        float r = (float)GetRadius(el);
        float w = (float)el.ActualWidth, h = (float)el.ActualHeight;
        // Before layout the actual size is 0, so no clip is set until SizeChanged supplies a real
        // size.
        if (r <= 0 || w <= 0 || h <= 0)
            return;
        // The radius is capped at half the shorter side. For example, a radius of 20 on a 100×30
        // element becomes 15.
        r = Math.Min(r, Math.Min(w, h) / 2f);
        Visual visual = ElementCompositionPreview.GetElementVisual(el);
        Compositor c = visual.Compositor;
        var geo = c.CreateRoundedRectangleGeometry();
        geo.Size = new System.Numerics.Vector2(w, h);
        geo.CornerRadius = new System.Numerics.Vector2(r, r);
        var clip = c.CreateGeometricClip();
        clip.Geometry = geo;
        visual.Clip = clip;
    }
}
