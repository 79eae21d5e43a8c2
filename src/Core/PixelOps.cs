using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OldSnap.Capture;

namespace OldSnap.Core;

/// <summary>Pixel work on the frozen desktop, safe on any thread (results are frozen).</summary>
public static class PixelOps
{
    /// <summary>One pixel per blockPx × blockPx block of the monitor, each the block's average colour;
    /// block (i, j) starts at monitor pixel (i·blockPx, j·blockPx), the last ones are cut short.</summary>
    public static BitmapSource Mosaic(Frozen frozen, MonitorInfo mon, int blockPx)
    {
        var px = Shrink(frozen, mon.Bounds, Math.Max(1, blockPx), out int w, out int h);
        return Bitmap(px, w, h);
    }

    /// <summary>The monitor shrunk by k and blurred, the backdrop of the glass panels; overlay DIP
    /// (x, y) sits at (x·scale/k, y·scale/k) in it. k grows with the scale so the work stays small.</summary>
    public static BitmapSource BakeGlass(Frozen frozen, MonitorInfo mon, double scale, out int k)
    {
        k = Math.Max(2, (int)Math.Round(4 * scale));
        var px = Shrink(frozen, mon.Bounds, k, out int w, out int h);
        // Three box passes approach a Gaussian; radius 5 at 1/k is about 20 DIP on screen.
        for (int i = 0; i < 3; i++) BoxBlur(px, w, h, 5);
        return Bitmap(px, w, h);
    }

    static BitmapSource Bitmap(byte[] px, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>r (clipped to the desktop) averaged over k × k blocks.</summary>
    static unsafe byte[] Shrink(Frozen f, Int32Rect r, int k, out int w, out int h)
    {
        int x0 = Math.Max(r.X, f.X), y0 = Math.Max(r.Y, f.Y);
        int sw = Math.Max(1, Math.Min(r.X + r.Width, f.X + f.Width) - x0), sh = Math.Max(1, Math.Min(r.Y + r.Height, f.Y + f.Height) - y0);
        w = (sw + k - 1) / k; h = (sh + k - 1) / k;
        var xs = new int[w + 1]; var ys = new int[h + 1];
        for (int i = 0; i <= w; i++) xs[i] = Math.Min(i * k, sw);
        for (int i = 0; i <= h; i++) ys[i] = Math.Min(i * k, sh);
        var dst = new byte[w * h * 4];
        fixed (byte* p = f.Pixels) Average(p + (long)(y0 - f.Y) * f.Stride + (x0 - f.X) * 4, f.Stride, xs, ys, dst);
        return dst;
    }

    /// <summary>Area average: output pixel (i, j) is the mean of source columns [xs[i], xs[i+1]) and
    /// rows [ys[j], ys[j+1]); the output is opaque BGRA, xs.Length - 1 wide.</summary>
    internal static unsafe void Average(byte* src, int stride, int[] xs, int[] ys, byte[] dst)
    {
        int w = xs.Length - 1, h = ys.Length - 1;
        var sum = new int[w * 3];
        for (int j = 0; j < h; j++)
        {
            Array.Clear(sum);
            for (int y = ys[j]; y < ys[j + 1]; y++)
            {
                byte* row = src + (long)y * stride;
                for (int i = 0; i < w; i++)
                {
                    int b = 0, g = 0, rr = 0;
                    for (int x = xs[i]; x < xs[i + 1]; x++) { byte* q = row + x * 4; b += q[0]; g += q[1]; rr += q[2]; }
                    sum[i * 3] += b; sum[i * 3 + 1] += g; sum[i * 3 + 2] += rr;
                }
            }
            int rows = ys[j + 1] - ys[j];
            for (int i = 0; i < w; i++)
            {
                int n = Math.Max(1, (xs[i + 1] - xs[i]) * rows), o = (j * w + i) * 4;
                dst[o] = (byte)(sum[i * 3] / n); dst[o + 1] = (byte)(sum[i * 3 + 1] / n); dst[o + 2] = (byte)(sum[i * 3 + 2] / n); dst[o + 3] = 255;
            }
        }
    }

    /// <summary>One horizontal and one vertical box pass of radius r, edges clamped.</summary>
    static void BoxBlur(byte[] px, int w, int h, int r)
    {
        var line = new byte[Math.Max(w, h) * 4];
        for (int y = 0; y < h; y++) BoxLine(px, y * w * 4, 4, w, r, line);
        for (int x = 0; x < w; x++) BoxLine(px, x * 4, w * 4, h, r, line);
    }

    static void BoxLine(byte[] px, int start, int step, int n, int r, byte[] line)
    {
        for (int i = 0; i < n; i++) Buffer.BlockCopy(px, start + i * step, line, i * 4, 4);
        int d = 2 * r + 1;
        for (int c = 0; c < 3; c++)
        {
            int s = 0;
            for (int i = -r; i <= r; i++) s += line[Math.Clamp(i, 0, n - 1) * 4 + c];
            for (int i = 0; i < n; i++)
            {
                px[start + i * step + c] = (byte)(s / d);
                s += line[Math.Min(i + r + 1, n - 1) * 4 + c] - line[Math.Max(i - r, 0) * 4 + c];
            }
        }
    }
}
