/*
 * Chooses the system icon font once: Segoe Fluent Icons when it is installed, and Segoe MDL2
 * Assets otherwise.
 */
using Microsoft.UI.Xaml.Media;

namespace RalriNor.Win.Platform;

public static class IconFont
{
    /// <summary>
    /// The family is resolved at type initialization, so a font installed later is not picked up
    /// until the app restarts.
    /// </summary>
    public static FontFamily Family { get; } = Resolve();

    private static FontFamily Resolve()
    {
        return !HasFluentIcons() ? new FontFamily("Segoe MDL2 Assets") : new FontFamily("Segoe Fluent Icons");
    }

    /// 探测系统是否装了内建图标族。`new FontFamily("Segoe Fluent
    /// Icons")` 构造无论装没装都成功，查不到字形时静默回落，所以必须
    /// 枚举系统字族，再看字库文件是不是真在
    private static bool HasFluentIcons()
    {
        try
        {
            // First probe: the GDI+ list of installed font families, compared case-insensitively.
            using var collection = new System.Drawing.Text.InstalledFontCollection();
            foreach (var family in collection.Families)
                if (string.Equals(family.Name, "Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch (Exception) { /* 枚举失败退回查文件 */ }

        try
        {
            var fonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            // Second probe: the font file in the Windows Fonts folder.
            if (System.IO.File.Exists(System.IO.Path.Combine(fonts, "SegoeIcons.ttf"))) return true;
        }
        catch (Exception) { /* 都探不到就当没有 */ }

        return false;
    }
}
