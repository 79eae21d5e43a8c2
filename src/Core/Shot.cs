/*
 * Holds a captured bitmap together with its integer screen position.
 */
namespace OldSnap.Core;

/// <summary>一张截图及其在屏幕上的位置。</summary>
public sealed class Shot
{
    public System.Windows.Media.Imaging.BitmapSource Bitmap;
    public int X;
    public int Y;
}
