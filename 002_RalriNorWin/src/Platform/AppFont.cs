/*
 * Installs app-wide implicit styles so text controls use the font in Uri. Apply builds one style
 * per control type through Restyle, which sets the family, resets weight to Normal, and stores the
 * style in the application resources under the type itself. Apply needs Application.Current and
 * does nothing without it. Code is a separate monospace family that Apply leaves alone.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalriNor.Win.Platform;

public static class AppFont
{
    public const string Uri = "ms-appx:///Assets/Fonts/MiSans.ttf#MiSans VF";

    public static FontFamily Text { get; } = new FontFamily(Uri);
    public static FontFamily Code { get; } = new FontFamily("Cascadia Mono, Consolas");

    public static void Apply()
    {
        if (Application.Current is not { } app) return;
        var font = Text;

        Restyle(typeof(TextBlock), TextBlock.FontFamilyProperty, TextBlock.FontWeightProperty, "BaseTextBlockStyle", app, font);
        Restyle(typeof(RichTextBlock), RichTextBlock.FontFamilyProperty, RichTextBlock.FontWeightProperty, null, app, font);
        Restyle(typeof(HyperlinkButton), Control.FontFamilyProperty, Control.FontWeightProperty, null, app, font);
    }

    private static void Restyle(Type target, DependencyProperty familyProp, DependencyProperty? weightProp,
        string? baseKey, Application app, FontFamily font)
    {
        var style = new Style(target);
        // Only the TextBlock call passes a base key. The style inherits BaseTextBlockStyle when
        // the app resources yield a Style under that key, and otherwise starts empty.
        if (baseKey != null && app.Resources.TryGetValue(baseKey, out var b) && b is Style baseStyle)
        {
            style.BasedOn = baseStyle;
        }
        style.Setters.Add(new Setter(familyProp, font));
        if (weightProp != null)
        {
            // 这里收回常规粗细，交给页面自己声明
            style.Setters.Add(new Setter(weightProp, FontWeights.Normal));
        }
        app.Resources[target] = style; // 隐式样式按目标类型匹配，覆盖同类型键
    }
}
