/*
 * Picks the light or dark theme for one element, preferring the theme its host content shows.
 */
using RalriNor.Core.State;
using Microsoft.UI.Xaml;

namespace RalriNor.Win.Platform;

/// 偏好 = 设置页那份 SettingsStore.ThemeMode。
/// Apply 优先跟随宿主内容的实测主题，拿不到时才用偏好。
public static class AppTheme
{
    /// <summary>
    /// ThemeMode 1 forces Light and 2 forces Dark; any other value, such as 0, follows
    /// SystemThemeWatcher.
    /// </summary>
    public static ElementTheme Effective => SettingsStore.Current.ThemeMode switch
    {
        1 => ElementTheme.Light,
        2 => ElementTheme.Dark,
        _ => SystemThemeWatcher.IsDark() ? ElementTheme.Dark : ElementTheme.Light,
    };

    public static void Apply(FrameworkElement element)
    {
        var host = element.XamlRoot?.Content as FrameworkElement;
        element.RequestedTheme = host is { ActualTheme: ElementTheme.Light or ElementTheme.Dark }
            ? host.ActualTheme
            : Effective;
    }
}
