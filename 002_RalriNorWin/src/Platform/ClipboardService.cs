using Windows.ApplicationModel.DataTransfer;

namespace RalriNor.Win.Platform;

/// <summary>
/// 复制密码、验证码、账户密钥这类机密：不进剪贴板历史，也不随账户漫游到别的设备。
/// </summary>
public static class ClipboardService
{
    /// <summary>
    /// The clipboard belongs to the window's UI thread; a call from elsewhere copies nothing.
    /// Returns false when the copy did not happen.
    /// </summary>
    public static bool CopySecret(MainWindow window, string text)
    {
        if (!window.DispatcherQueue.HasThreadAccess) return false;
        try
        {
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            package.SetText(text);
            Clipboard.SetContentWithOptions(package, new ClipboardContentOptions
            {
                IsAllowedInHistory = false,
                IsRoamable = false,
            });
            // Flush keeps the text on the clipboard after the app exits.
            Clipboard.Flush();
            return true;
        }
        catch (Exception) { return false; }
    }
}
