using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalriNor.Win.Platform;

/// <summary>
/// 代码里取主题画刷：按窗口当前的明暗（<see cref="AppTheme.Effective"/>）去应用资源的主题字典里找，
/// 而不是按系统主题。主题一变 <see cref="Changed"/> 通知那些自己上色的控件重取。
/// </summary>
public static class ThemeRes
{
    /// <summary>Raised on the UI thread after the window's theme has been re-applied.</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// An unknown key gives a transparent brush rather than throwing, so a missing resource shows
    /// as nothing instead of crashing a page.
    /// </summary>
    public static Brush Brush(string key)
    {
        var dark = AppTheme.Effective == ElementTheme.Dark;
        if (Application.Current?.Resources is { } res)
        {
            if (Find(res, key, dark) is Brush themed) return themed;
            if (res.TryGetValue(key, out var any) && any is Brush plain) return plain;
        }
        return new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// The brush as a solid colour; a brush of another kind (a gradient, an acrylic) becomes its
    /// nearest solid stand-in, transparent.
    /// </summary>
    public static SolidColorBrush Solid(string key)
        => Brush(key) as SolidColorBrush ?? new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Looks in this dictionary's theme dictionaries first, then in its merged dictionaries, last
    /// merged first, the way XAML resolves a ThemeResource. The control library names its dark
    /// dictionary "Default", the app names it "Dark".
    /// </summary>
    private static object? Find(ResourceDictionary dict, string key, bool dark)
    {
        foreach (var name in dark ? new[] { "Dark", "Default" } : new[] { "Light" })
        {
            if (dict.ThemeDictionaries.TryGetValue(name, out var t) && t is ResourceDictionary theme)
            {
                if (theme.TryGetValue(key, out var v)) return v;
            }
        }
        for (int i = dict.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            if (Find(dict.MergedDictionaries[i], key, dark) is { } v) return v;
        }
        return null;
    }
}
