using Windows.Storage.Pickers;

namespace RalriNor.Win.Platform;

/// <summary>系统的「打开文件」对话框：选一个文件，连名字带内容读回来。</summary>
public static class FilePickService
{
    /// <summary>
    /// <paramref name="types"/> are extensions with the dot (".pm", ".xlsx"). Returns null when the
    /// user cancels or the file cannot be read.
    /// </summary>
    public static async Task<(string Name, byte[] Bytes)?> PickAsync(MainWindow window, params string[] types)
    {
        try
        {
            var picker = new FileOpenPicker { ViewMode = PickerViewMode.List };
            foreach (var t in types) picker.FileTypeFilter.Add(t);
            if (picker.FileTypeFilter.Count == 0) picker.FileTypeFilter.Add("*");
            // An unpackaged app must tell the picker which window owns it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return null;
            var bytes = await File.ReadAllBytesAsync(file.Path);
            return (file.Name, bytes);
        }
        catch (Exception) { return null; }
    }
}
