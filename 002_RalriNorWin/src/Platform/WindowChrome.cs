using Microsoft.UI.Composition.SystemBackdrops;

namespace RalriNor.Win.Platform;

/// <summary>
/// 窗口材质能给到哪一样：云母（mica / micaAlt）要 Windows 11，亚克力（acrylic）Windows 10 也有。
/// </summary>
public static class WindowChrome
{
    public static bool MicaAvailable => MicaController.IsSupported();

    private static bool AcrylicAvailable => DesktopAcrylicController.IsSupported();

    /// <summary>
    /// The backdrop the window can really show for a wanted one: "mica" or "micaAlt" when Mica is
    /// supported, otherwise "acrylic"; null when neither material is supported. An unknown name
    /// is read as "mica".
    /// </summary>
    public static string? EffectiveKind(string wanted)
    {
        if (wanted != "acrylic" && MicaAvailable) return wanted == "micaAlt" ? "micaAlt" : "mica";
        return AcrylicAvailable ? "acrylic" : null;
    }
}
