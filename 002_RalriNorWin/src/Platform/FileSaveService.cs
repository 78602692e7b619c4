using Windows.Storage.Pickers;

namespace RalriNor.Win.Platform;

/// <summary>系统的「另存为」对话框：用户选好位置，把字节写进去。</summary>
public static class FileSaveService
{
    /// <summary>
    /// <paramref name="extension"/> has the dot (".pm"); <paramref name="typeLabel"/> names it in
    /// the type list. Returns false when the user cancels or the write fails.
    /// </summary>
    public static async Task<bool> SaveAsync(MainWindow window, string suggestedName, string extension,
        string typeLabel, byte[] bytes)
    {
        try
        {
            var picker = new FileSavePicker
            {
                // The picker appends the extension itself, so it is taken off the suggested name.
                SuggestedFileName = suggestedName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                    ? suggestedName[..^extension.Length] : suggestedName,
                DefaultFileExtension = extension,
            };
            picker.FileTypeChoices.Add(typeLabel, new List<string> { extension });
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var file = await picker.PickSaveFileAsync();
            if (file is null) return false;
            await File.WriteAllBytesAsync(file.Path, bytes);
            return true;
        }
        catch (Exception) { return false; }
    }
}
