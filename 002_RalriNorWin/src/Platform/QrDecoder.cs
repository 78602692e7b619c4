/*
 * Reads QR code text from a GDI+ bitmap or an image file using ZXing. Decode copies the pixels out
 * as 32-bit BGRA bytes and passes them through a hybrid binarizer to the QR reader, returning null
 * on each expected failure. DecodeFile loads the file and delegates to Decode.
 */
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace RalriNor.Win.Platform;

/// 从图片里识别二维码（例如 TOTP 的 `otpauth://…` 链接），只认 QR 码。
/// 识别失败返回 null，由调用方决定如何处理。
public static class QrDecoder
{
    public static string? Decode(Bitmap bmp)
    {
        if (bmp.Width <= 0 || bmp.Height <= 0) return null;

        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        System.Drawing.Imaging.BitmapData data;
        try
        {
            // LockBits converts to 32bpp ARGB, whose bytes lie in memory as B, G, R, A, matching
            // the BGRA32 format given to ZXing below.
            data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }

        byte[] pixels;
        try
        {
            // At 4 bytes a pixel a row needs no padding, so Stride equals Width × 4; for example,
            // a 100 × 50 image gives a buffer of 20,000 bytes.
            pixels = new byte[data.Stride * data.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            // Unlocks in finally so the bitmap is released even if the copy throws.
            bmp.UnlockBits(data);
        }

        try
        {
            var source = new RGBLuminanceSource(pixels, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new ZXing.QrCode.QRCodeReader();
            var result = reader.decode(new BinaryBitmap(new HybridBinarizer(source)), new Dictionary<DecodeHintType, object>
            {
                [DecodeHintType.POSSIBLE_FORMATS] = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                [DecodeHintType.TRY_HARDER] = true,
            });
            return result?.Text;
        }
        catch (ReaderException) { return null; }
        catch (ArgumentException) { return null; }
    }

    public static string? DecodeFile(string path)
    {
        try
        {
            using var raw = File.OpenRead(path);
            using var src = new Bitmap(raw);
            // GDI+ needs the stream behind a stream-loaded Bitmap to stay open for that bitmap's
            // whole life; this copy does not depend on raw.
            using var bmp = new Bitmap(src); // 脱离原流，ZXing 扫完不再碰流
            return Decode(bmp);
        }
        catch (Exception) { return null; }
    }
}
