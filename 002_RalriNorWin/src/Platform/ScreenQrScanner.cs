using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalriNor.Core.State;
using RalriNor.Win.Controls;
using Windows.Graphics;
using Windows.System;
using Drawing = System.Drawing;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace RalriNor.Win.Platform;

/// <summary>
/// 屏幕二维码扫描：主窗口先让开，截下它所在的那块屏幕，铺满一个置顶的全屏窗口，
/// 用户拖出一个框，框里的像素交给 <see cref="QrDecoder"/>。右键或 Esc 取消。
/// </summary>
public static class ScreenQrScanner
{
    /// <summary>Selections smaller than this, in screen pixels, count as a click and are ignored.</summary>
    private const int MinSide = 8;

    /// <summary>
    /// Returns the decoded text, or null when cancelled, when the capture fails or when the framed
    /// area holds no QR code. The main window is restored either way.
    /// </summary>
    public static async Task<string?> ScanAsync(MainWindow window)
    {
        var bounds = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).OuterBounds;
        Drawing.Bitmap? shot = null;
        try
        {
            window.AppWindow.Hide();
            // Gives the compositor time to take the window off the screen before the capture.
            await Task.Delay(300);
            shot = Capture(bounds);
            var region = await SelectAsync(shot, bounds);
            if (region is not { } r) return null;
            using var part = shot.Clone(r, shot.PixelFormat);
            return QrDecoder.Decode(part);
        }
        catch (Exception ex)
        {
            Core.CrashLog.Report(ex, "屏幕二维码扫描");
            return null;
        }
        finally
        {
            shot?.Dispose();
            window.Restore();
        }
    }

    private static Drawing.Bitmap Capture(RectInt32 b)
    {
        var bmp = new Drawing.Bitmap(b.Width, b.Height, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.CopyFromScreen(b.X, b.Y, 0, 0, new Drawing.Size(b.Width, b.Height));
        return bmp;
    }

    private static async Task<ImageSource> ToImageSource(Drawing.Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var source = new BitmapImage();
        await source.SetSourceAsync(ms.AsRandomAccessStream());
        return source;
    }

    /// <summary>
    /// Shows the capture full screen and waits for the user to frame a region. The result is in
    /// the capture's pixels; null when cancelled.
    /// </summary>
    private static async Task<Drawing.Rectangle?> SelectAsync(Drawing.Bitmap shot, RectInt32 bounds)
    {
        var done = new TaskCompletionSource<Drawing.Rectangle?>();
        var surface = new SnipSurface { Background = new SolidColorBrush(Colors.Black) };
        surface.Children.Add(new Image { Source = await ToImageSource(shot), Stretch = Stretch.Fill });
        surface.Children.Add(new Shapes.Rectangle { Fill = new SolidColorBrush(ColorHelper.FromArgb(0x66, 0, 0, 0)), IsHitTestVisible = false });
        var canvas = new Canvas { IsHitTestVisible = false };
        var frame = new Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Colors.White),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(ColorHelper.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
        };
        canvas.Children.Add(frame);
        surface.Children.Add(canvas);
        surface.Children.Add(new Border
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xCC, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock { Text = "拖动鼠标框住二维码（右键或 Esc 取消）", Foreground = new SolidColorBrush(Colors.White) },
        });
        surface.SetCursor(InputSystemCursorShape.Cross);

        // A focusable host so Esc reaches the overlay.
        var host = new ContentControl
        {
            Content = surface,
            IsTabStop = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        var overlay = new Window { Content = host, Title = "框选二维码" };
        overlay.AppWindow.IsShownInSwitchers = false;
        overlay.AppWindow.MoveAndResize(bounds);
        overlay.AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);

        Windows.Foundation.Point? start = null;
        void Finish(Drawing.Rectangle? result) => done.TrySetResult(result);

        host.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) Finish(null); };
        surface.PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(surface);
            if (p.Properties.IsRightButtonPressed) { Finish(null); return; }
            start = p.Position;
            surface.CapturePointer(e.Pointer);
            Place(frame, p.Position, p.Position);
            frame.Visibility = Visibility.Visible;
        };
        surface.PointerMoved += (_, e) =>
        {
            // Framing can take a while; it counts as activity so the vault does not lock under it.
            AppState.NoteActivity();
            if (start is { } s) Place(frame, s, e.GetCurrentPoint(surface).Position);
        };
        surface.PointerReleased += (_, e) =>
        {
            if (start is not { } s) return;
            start = null;
            surface.ReleasePointerCapture(e.Pointer);
            var end = e.GetCurrentPoint(surface).Position;
            // The surface is laid out in logical pixels over a capture in physical ones.
            double kx = shot.Width / Math.Max(1, surface.ActualWidth), ky = shot.Height / Math.Max(1, surface.ActualHeight);
            int x = (int)Math.Round(Math.Min(s.X, end.X) * kx), y = (int)Math.Round(Math.Min(s.Y, end.Y) * ky);
            int w = (int)Math.Round(Math.Abs(end.X - s.X) * kx), h = (int)Math.Round(Math.Abs(end.Y - s.Y) * ky);
            var r = Drawing.Rectangle.Intersect(new Drawing.Rectangle(x, y, w, h), new Drawing.Rectangle(0, 0, shot.Width, shot.Height));
            if (r.Width < MinSide || r.Height < MinSide)
            {
                // Too small to be a selection: start over.
                frame.Visibility = Visibility.Collapsed;
                return;
            }
            Finish(r);
        };
        overlay.Activated += (_, _) => host.Focus(FocusState.Programmatic);
        overlay.Closed += (_, _) => Finish(null);
        overlay.Activate();

        var result = await done.Task;
        overlay.Close();
        return result;
    }

    private static void Place(Shapes.Rectangle frame, Windows.Foundation.Point a, Windows.Foundation.Point b)
    {
        Canvas.SetLeft(frame, Math.Min(a.X, b.X));
        Canvas.SetTop(frame, Math.Min(a.Y, b.Y));
        frame.Width = Math.Abs(b.X - a.X);
        frame.Height = Math.Abs(b.Y - a.Y);
    }
}
