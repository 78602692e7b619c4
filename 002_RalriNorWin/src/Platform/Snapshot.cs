using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace RalriNor.Win.Platform;

/// <summary>
/// 截图模式（--shot &lt;文件&gt;，可配 --w / --h）：把窗口的客户区调到给定的逻辑尺寸，
/// 等界面落定后把窗口内容存成 PNG。没有 --watch 时截完即退出。
/// </summary>
public static class Snapshot
{
    private const int SettleMs = 2000;

    public static void Schedule(MainWindow win)
    {
        if (CommandLine.ShotOut.Length == 0) return;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
        // The size is given in logical pixels; the window is sized in physical ones.
        var scale = GetDpiForWindow(hwnd) / 96.0;
        if (scale <= 0) scale = 1;
        win.AppWindow.ResizeClient(new SizeInt32(
            (int)Math.Round(CommandLine.ShotW * scale), (int)Math.Round(CommandLine.ShotH * scale)));

        var timer = win.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(SettleMs);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            try { await CaptureAsync(win, CommandLine.ShotOut); }
            catch (Exception ex) { Core.CrashLog.Report(ex, "截图（--shot）"); }
            // With --watch the run has its own length and LockProbe ends it.
            if (CommandLine.WatchSec <= 0) win.Exit();
        };
        timer.Start();
    }

    private static async Task CaptureAsync(MainWindow win, string path)
    {
        if (win.Content is null) return;
        var rtb = new RenderTargetBitmap();
        await rtb.RenderAsync(win.Content);
        var pixels = await rtb.GetPixelsAsync();
        using var mem = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, mem);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();

        var bytes = new byte[mem.Size];
        using (var reader = new DataReader(mem.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)mem.Size);
            reader.ReadBytes(bytes);
        }
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllBytesAsync(full, bytes);
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
