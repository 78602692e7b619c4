using RalriNor.Core.Crypto;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

namespace RalriNor.Win.Platform;

/// <summary>
/// 头像：本机存一份图片文件（<see cref="DataPaths.AvatarFile"/>），同一份也写进账户档案，
/// 其它设备同步后跟着换。选图的对话框也在这里（扫二维码图片时同样用它）。
/// </summary>
public static class AvatarStore
{
    private static readonly string[] ImageTypes = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    public static bool Has() => Files.Exists(DataPaths.AvatarFile);

    /// <summary>Picks an image file and returns its bytes; null when cancelled or unreadable.</summary>
    public static async Task<byte[]?> PickAsync(MainWindow window)
        => (await FilePickService.PickAsync(window, ImageTypes))?.Bytes;

    /// <summary>
    /// Writes the local file, then the profile copy; the profile write raises the state change
    /// that makes the pages show the new picture.
    /// </summary>
    public static void Set(byte[] image)
    {
        if (!Files.WriteBytes(DataPaths.AvatarFile, image)) return;
        AppState.SetProfileAvatar(Primitives.B64(image));
    }
}
