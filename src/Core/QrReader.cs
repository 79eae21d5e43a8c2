using System.Collections.Generic;

namespace OldSnap.Core;

/// <summary>
/// 离线识别截图里的二维码 / 条码：WPF 像素转成 BGRA32 后交给 ZXing。
/// 识别不到或出错返回 null；调用方负责放到后台线程。
/// </summary>
public static class QrReader
{
    // 只识别 QR / DataMatrix / Code128 / EAN-13。
    private static readonly ZXing.BarcodeReaderGeneric Reader = new()
    {
        AutoRotate = true,
        Options = new ZXing.Common.DecodingOptions
        {
            TryHarder = true,
            TryInverted = true,
            PossibleFormats = new List<ZXing.BarcodeFormat>
            {
                ZXing.BarcodeFormat.QR_CODE,
                ZXing.BarcodeFormat.DATA_MATRIX,
                ZXing.BarcodeFormat.CODE_128,
                ZXing.BarcodeFormat.EAN_13,
            },
        },
    };

    // ZXing 读码器非线程安全：多处后台调用要串行。
    private static readonly object Lock = new();

    public static string? Decode(System.Windows.Media.Imaging.BitmapSource src)
    {
        try
        {
            // Bgr32 and Bgra32 both use 4 bytes per pixel in B,G,R order, so either is copied as
            // is. Bgr32's fourth byte is unused (often 0), so it is read as BGR32, not as alpha.
            var bmp = src;
            if (bmp.Format != System.Windows.Media.PixelFormats.Bgra32 &&
                bmp.Format != System.Windows.Media.PixelFormats.Bgr32)
            {
                var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                conv.Freeze();
                bmp = conv;
            }
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            // 太小或超过 16 MP 的图不识别
            if (w < 20 || h < 20 || (long)w * h > 16_000_000) return null;

            var pix = new byte[w * h * 4];
            // Stride is w * 4 because each row is packed at 4 bytes per pixel.
            bmp.CopyPixels(pix, w * 4, 0);
            var luminance = new ZXing.RGBLuminanceSource(pix, w, h,
                bmp.Format == System.Windows.Media.PixelFormats.Bgr32
                    ? ZXing.RGBLuminanceSource.BitmapFormat.BGR32
                    : ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            // The shared reader is locked around Decode, so calls from several threads run one
            // after another.
            lock (Lock) return Reader.Decode(luminance)?.Text;
        }
        catch { return null; }
    }
}

/// <summary>
/// 截图上被识别出来的敏感区域：Box 在图像像素坐标，Kind 为类别，Text 为命中的文本。
/// </summary>
public sealed class RedactHit
{
    /// <summary>
    /// Box, Kind and Text have no defaults here, so whoever fills them has to set all three.
    /// </summary>
    public System.Windows.Rect Box;
    public string Kind;
    public string Text;
}
