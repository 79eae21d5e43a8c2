using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OldSnap.Capture;

/// <summary>
/// The whole virtual desktop at one instant: top-down BGRA, stride Width × 4, its top-left at
/// (X, Y) in physical desktop pixels. Made by <see cref="OldSnap.Core.Screens.CaptureAll"/>.
/// </summary>
public sealed class Frozen
{
    internal readonly int X, Y, Width, Height;
    /// <summary>One spare row at the end, so a crop's last row can always be read with a full stride.</summary>
    internal readonly byte[] Pixels;

    internal Frozen(int x, int y, int width, int height)
    {
        X = x; Y = y; Width = width; Height = height;
        Pixels = GC.AllocateUninitializedArray<byte>(width * (height + 1) * 4);
    }

    internal int Stride => Width * 4;

    /// <summary>The part of the desktop under r (physical desktop coordinates), frozen; parts outside it are black.</summary>
    public unsafe BitmapSource Crop(Int32Rect r)
    {
        int w = Math.Max(1, r.Width), h = Math.Max(1, r.Height);
        BitmapSource bmp;
        if (r.X >= X && r.Y >= Y && r.X + w <= X + Width && r.Y + h <= Y + Height)
        {
            fixed (byte* p = Pixels)
                bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
                    (nint)(p + (long)(r.Y - Y) * Stride + (r.X - X) * 4), h * Stride, Stride);
        }
        else
        {
            var px = new byte[w * h * 4];
            int x0 = Math.Max(r.X, X), x1 = Math.Min(r.X + w, X + Width);
            for (int y = Math.Max(r.Y, Y); y < Math.Min(r.Y + h, Y + Height) && x0 < x1; y++)
                Buffer.BlockCopy(Pixels, (y - Y) * Stride + (x0 - X) * 4, px, ((y - r.Y) * w + x0 - r.X) * 4, (x1 - x0) * 4);
            bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
        }
        bmp.Freeze();
        return bmp;
    }

    /// <summary>The colour at a physical desktop point, clamped to the desktop.</summary>
    public Color PixelAt(int x, int y)
    {
        x = Math.Clamp(x - X, 0, Width - 1);
        y = Math.Clamp(y - Y, 0, Height - 1);
        int i = y * Stride + x * 4;
        return Color.FromRgb(Pixels[i + 2], Pixels[i + 1], Pixels[i]);
    }
}
