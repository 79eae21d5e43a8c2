namespace OldSnap.Core.Ocr;

/// <summary>不透明 BGRA8888 像素，行紧挨着排（stride = W*4），尺寸就是源图像素。</summary>
public class BgraImage
{
    public BgraImage(byte[] px, int w, int h) { Px = px; W = w; H = h; }

    public byte[] Px { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}
