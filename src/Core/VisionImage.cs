using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OldSnap.Core
{
    /// <summary>
    /// Shrinks a capture to a given maximum side for a vision model
    /// and turns it into base64, keeping the payload under a fixed size cap.
    /// </summary>
    public static class VisionImage
    {
        public sealed class Result
        {
            public string Base64;
            public int Width, Height, Bytes;
            // The MIME type has to match the actual bytes.
            public string Mime;
        }

        // One payload cap for every encoded image.
        private const int MaxBytes = 1_200_000;

        // Whether the vision notice has been seen. The flag lives in the app
        // settings; a missing settings object reads as not seen.
        public static bool NoticeShown
        {
            get => (App.Settings?.VisionNoticeSeen) ?? false;
            set
            {
                // Writing the current value or having no settings object skips the save.
                if (App.Settings == null || App.Settings.VisionNoticeSeen == value)
                {
                    return;
                }
                App.Settings.VisionNoticeSeen = value;
                App.Settings.Save();
            }
        }

        public static Result Encode(BitmapSource src, int maxSide)
        {
            BitmapSource b = src;
            // Only 32-bit BGR layouts pass through unchanged, since LooksLikeUi reads each pixel
            // as four bytes with blue, green, red first.
            if (b.Format != PixelFormats.Bgra32
                && b.Format != PixelFormats.Bgr32
                && b.Format != PixelFormats.Pbgra32)
            {
                var conv = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
                conv.Freeze();
                b = conv;
            }

            // The factor never exceeds 1, so small captures are not enlarged; e.g. 3840x2160 with
            // maxSide 1920 gives 0.5, so 1920x1080.
            double k = Math.Min(1.0, (double)maxSide / Math.Max(b.PixelWidth, b.PixelHeight));
            b = Scale(b, k);

            string b64;
            string mime;

            // UI screenshots get lossless PNG when it fits under the pixel and byte caps.
            const int maxPngPixels = 2_400_000;
            byte[] png = null;
            // PNG is tried only for UI-like images of at most 2,400,000 pixels; a PNG over
            // MaxBytes is dropped and the JPEG path runs instead.
            if (LooksLikeUi(b) && (long)b.PixelWidth * b.PixelHeight <= maxPngPixels)
            {
                byte[] p = Png(b);
                if (p.Length <= MaxBytes)
                {
                    png = p;
                }
            }

            byte[] data;
            if (png != null)
            {
                data = png;
                mime = "image/png";
            }
            else
            {
                int quality = 85;
                data = Jpeg(b, quality);
                // Quality steps 85, 70, 55 and stops at 55, so at most three encodes happen before
                // scaling starts.
                while (data.Length > MaxBytes && quality > 55)
                {
                    quality -= 15;
                    data = Jpeg(b, quality);
                }
                // Still too big at the lowest quality: scale down until it fits.
                while (data.Length > MaxBytes && b.PixelWidth > 320)
                {
                    b = Scale(b, 0.75);
                    data = Jpeg(b, quality);
                }
                mime = "image/jpeg";
            }
            b64 = Convert.ToBase64String(data);

            // Width, Height and Bytes describe the encoded image after any extra shrinking, not
            // the requested size.
            return new Result
            {
                Base64 = b64,
                Width = b.PixelWidth,
                Height = b.PixelHeight,
                Bytes = data.Length,
                Mime = mime
            };
        }

        private static BitmapSource Scale(BitmapSource b, double k)
        {
            // Factors within 0.001 of 1 return the same bitmap instead of wrapping it in a
            // transform.
            if (k >= 0.999) { return b; }
            var tb = new TransformedBitmap(b, new ScaleTransform(k, k));
            tb.Freeze();
            return tb;
        }

        // A UI screenshot has long runs of same-color pixels. Samples up to 48 rows
        // and counts pixels whose color matches their left neighbour.
        private static bool LooksLikeUi(BitmapSource b)
        {
            int w = b.PixelWidth, h = b.PixelHeight;
            int stride = w * 4;
            int rows = Math.Min(h, 48);
            var lineBuf = new byte[stride];
            long same = 0, total = 0;
            for (int i = 0; i < rows; i++)
            {
                // Rows are taken at the centre of equal bands, so y stays below h; e.g. h 96 gives
                // rows 1, 3, 5 and so on.
                int y = (int)((i + 0.5) * h / rows);
                b.CopyPixels(new Int32Rect(0, y, w, 1), lineBuf, stride, 0);
                // Starts at the second pixel because each pixel is compared with its left
                // neighbour; alpha is ignored.
                for (int x = 4; x < stride; x += 4)
                {
                    total++;
                    if (lineBuf[x]     == lineBuf[x - 4]
                     && lineBuf[x + 1] == lineBuf[x - 3]
                     && lineBuf[x + 2] == lineBuf[x - 2])
                    {
                        same++;
                    }
                }
            }
            // A bitmap with no pixel pairs, such as one pixel wide, never counts as UI.
            return total > 0 && same > total * 0.62;
        }

        private static byte[] Jpeg(BitmapSource b, int quality)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(b));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        private static byte[] Png(BitmapSource b)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        // For on-screen display.
        public static BitmapSource Thumb(BitmapSource src, int maxSide)
        {
            double k = Math.Min(1.0, (double)maxSide / Math.Max(src.PixelWidth, src.PixelHeight));
            return Scale(src, k);
        }
    }
}
