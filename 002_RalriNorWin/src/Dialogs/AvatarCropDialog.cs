/*
 * Lets the user pick a square part of an image and returns it as a 256×256 PNG. ShowAsync decodes
 * the bytes twice: System.Drawing gives the pixel size that cropping works in, and a BitmapImage
 * gives what is displayed. Inside the dialog, drags and the slider move the image offset (_x, _y)
 * and the zoom, and Layout clamps both after every change. On the primary button, Crop maps the
 * visible square back into source pixels through Factor and redraws that region with GDI+.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalriNor.Win.Platform;
using Drawing = System.Drawing;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace RalriNor.Win.Dialogs;

/// <summary>
/// 头像裁切：图片铺满一个方框，拖动挪位置、滑块放大，框里那块存成 256×256 的 PNG。
/// 取消返回 null；图片读不出来时直接返回 null，不弹窗。
/// </summary>
public sealed class AvatarCropDialog : ContentDialog
{
    private const double View = 240;
    private const int OutSide = 256;

    /// <summary>
    /// Returns null when the window has no XamlRoot, when either decoder rejects the bytes, or when
    /// the dialog closes by any button but the primary one.
    /// </summary>
    public static async Task<byte[]?> ShowAsync(MainWindow window, byte[] raw)
    {
        if (window.Content?.XamlRoot is not { } root) return null;
        int w, h;
        try
        {
            using var probe = new Drawing.Bitmap(new MemoryStream(raw));
            w = probe.Width;
            h = probe.Height;
        }
        catch (Exception) { return null; }
        if (w <= 0 || h <= 0) return null;

        var source = new BitmapImage();
        try
        {
            using var ms = new MemoryStream(raw);
            await source.SetSourceAsync(ms.AsRandomAccessStream());
        }
        catch (Exception) { return null; }

        var dialog = new AvatarCropDialog(source, w, h) { XamlRoot = root };
        if (await DialogTracker.ShowTrackedAsync(dialog) != ContentDialogResult.Primary) return null;
        return dialog.Crop(raw);
    }

    private readonly int _w, _h;
    /// <summary>Scale at which the image just covers the square; zoom multiplies it.</summary>
    private readonly double _cover;
    private readonly CursorSurface _surface = new() { Width = View, Height = View, Background = new SolidColorBrush(Colors.Transparent) };
    private readonly Image _image;
    private readonly Slider _zoom = new() { Minimum = 1, Maximum = 4, StepFrequency = 0.01, Value = 1 };
    private double _zoomValue = 1;
    // Offset of the image's top-left corner inside the square, in view units (never positive).
    private double _x, _y;
    private Windows.Foundation.Point? _grab;

    private AvatarCropDialog(ImageSource source, int w, int h)
    {
        _w = w;
        _h = h;
        // Example: a 480×320 image gives max(0.5, 0.75) = 0.75, so it shows as 360×240 and its
        // short side exactly fills the square.
        _cover = Math.Max(View / w, View / h);
        Title = "裁切头像";
        PrimaryButtonText = "使用";
        CloseButtonText = "取消";
        DefaultButton = ContentDialogButton.Primary;

        _image = new Image { Source = source, Stretch = Stretch.Fill };
        _surface.Children.Add(_image);
        _surface.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, View, View) };
        // The avatar shows as a circle; the ring marks what will be seen.
        var ring = new Shapes.Ellipse
        {
            Width = View, Height = View, StrokeThickness = 2, IsHitTestVisible = false,
            Stroke = new SolidColorBrush(Colors.White), Opacity = 0.85,
        };
        var frame = new Grid { Width = View, Height = View, HorizontalAlignment = HorizontalAlignment.Center };
        frame.Children.Add(_surface);
        frame.Children.Add(ring);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = "拖动图片调整位置，滑块放大。", Style = (Style)Application.Current.Resources["Hint"] });
        body.Children.Add(frame);
        body.Children.Add(_zoom);
        Content = body;

        // Start centred.
        _x = (View - w * _cover) / 2;
        // With the 480×320 example, _x = (240 − 360) / 2 = −60 and _y = 0.
        _y = (View - h * _cover) / 2;
        Layout();

        _zoom.ValueChanged += (_, e) => Zoom(e.NewValue);
        _surface.PointerPressed += OnPressed;
        _surface.PointerMoved += OnMoved;
        _surface.PointerReleased += OnReleased;
        // Losing capture ends the drag, so a later move without a press does nothing.
        _surface.PointerCaptureLost += (_, _) => { _grab = null; _surface.SetDragging(false); };
    }

    private double Factor => _cover * _zoomValue;

    /// <summary>Zooms about the centre of the square.</summary>
    private void Zoom(double value)
    {
        var old = Factor;
        _zoomValue = value;
        // k is the scale step; the next two lines keep the image point under the square's centre
        // fixed. Example: zoom 1→2 with _x = −60 gives 120 − (120 + 60)·2 = −240.
        var k = Factor / old;
        _x = View / 2 - (View / 2 - _x) * k;
        _y = View / 2 - (View / 2 - _y) * k;
        Layout();
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        _grab = e.GetCurrentPoint(_surface).Position;
        _surface.CapturePointer(e.Pointer);
        _surface.SetDragging(true);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_grab is not { } g) return;
        var p = e.GetCurrentPoint(_surface).Position;
        // Only the step since the last event is added, because _grab is moved to the new point.
        _x += p.X - g.X;
        _y += p.Y - g.Y;
        _grab = p;
        Layout();
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        _grab = null;
        _surface.ReleasePointerCapture(e.Pointer);
        _surface.SetDragging(false);
    }

    /// <summary>Keeps the square covered: the image may not be dragged past any edge.</summary>
    private void Layout()
    {
        double iw = _w * Factor, ih = _h * Factor;
        // Factor ≥ _cover makes iw and ih at least View, so the lower bound never exceeds 0 and
        // the clamp range is valid.
        _x = Math.Clamp(_x, View - iw, 0);
        _y = Math.Clamp(_y, View - ih, 0);
        _image.Width = iw;
        _image.Height = ih;
        Canvas.SetLeft(_image, _x);
        Canvas.SetTop(_image, _y);
    }

    /// <summary>The part of the original under the square, as a PNG; null if it cannot be drawn.</summary>
    private byte[]? Crop(byte[] raw)
    {
        try
        {
            using var src = new Drawing.Bitmap(new MemoryStream(raw));
            // The square's side in source pixels. With the example at zoom 1: 240 / 0.75 = 320,
            // and the origin is 60 / 0.75 = 80, giving the rectangle (80, 0, 320, 320).
            var side = View / Factor;
            var from = new Drawing.RectangleF((float)(-_x / Factor), (float)(-_y / Factor), (float)side, (float)side);
            using var outBmp = new Drawing.Bitmap(OutSide, OutSide, Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Drawing.Graphics.FromImage(outBmp))
            {
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Scales the chosen source square onto the whole 256×256 output.
                g.DrawImage(src, new Drawing.RectangleF(0, 0, OutSide, OutSide), from, Drawing.GraphicsUnit.Pixel);
            }
            using var ms = new MemoryStream();
            outBmp.Save(ms, Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch (Exception) { return null; }
    }
}
