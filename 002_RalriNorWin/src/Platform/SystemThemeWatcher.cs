using Windows.UI.ViewManagement;

namespace RalriNor.Win.Platform;

/// <summary>
/// 系统的应用明暗模式（设置 → 个性化 → 颜色）：<see cref="IsDark"/> 随时读，
/// 系统一改 <see cref="Changed"/> 就响（不在界面线程上）。
/// </summary>
public static class SystemThemeWatcher
{
    /// <summary>
    /// Kept in a static field: UISettings only raises ColorValuesChanged while the instance lives.
    /// </summary>
    private static readonly UISettings Ui = CreateUi();

    public static event Action? Changed;

    private static UISettings CreateUi()
    {
        var ui = new UISettings();
        ui.ColorValuesChanged += (_, _) => Changed?.Invoke();
        return ui;
    }

    /// <summary>
    /// A dark app background means dark mode. If the system cannot be asked, light is assumed.
    /// </summary>
    public static bool IsDark()
    {
        try
        {
            var bg = Ui.GetColorValue(UIColorType.Background);
            return bg.R + bg.G + bg.B < 384;
        }
        catch (Exception) { return false; }
    }
}
