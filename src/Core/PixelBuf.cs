using System;

namespace OldSnap.Core;

/// <summary>一块 BGRA 像素（每像素 4 字节，一行紧挨一行）。原图翻译用它取一段文字的底色和字色。</summary>
public class PixelBuf
{
    readonly byte[] _px;
    readonly int _w, _h;

    public PixelBuf(byte[] px, int w, int h) { _px = px; _w = w; _h = h; }

    /// <summary>
    /// 框 (x, y, w, h) 的底色和字色，都是 0xRRGGBB。底色取框外一圈像素每个通道的中位数：
    /// 笔画很少碰到这一圈，底色有点渐变也不怕；字色取框里离底色最远的那个像素。
    /// </summary>
    public (uint Back, uint Ink) Colors(int x, int y, int w, int h)
    {
        var ring = new uint[2 * (w + 2) + 2 * h];
        int n = 0;
        for (int i = -1; i <= w; i++) { ring[n++] = At(x + i, y - 1); ring[n++] = At(x + i, y + h); }
        for (int j = 0; j < h; j++) { ring[n++] = At(x - 1, y + j); ring[n++] = At(x + w, y + j); }
        uint back = 0;
        for (int shift = 0; shift <= 16; shift += 8)
        {
            var ch = Array.ConvertAll(ring, c => (byte)(c >> shift));
            Array.Sort(ch);
            back |= (uint)ch[ch.Length / 2] << shift;
        }

        uint ink = back; int far = -1;
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                uint c = At(x + i, y + j);
                int d = Math.Abs((int)(c >> 16 & 255) - (int)(back >> 16 & 255)) + Math.Abs((int)(c >> 8 & 255) - (int)(back >> 8 & 255)) + Math.Abs((int)(c & 255) - (int)(back & 255));
                if (d > far) { far = d; ink = c; }
            }
        return (back, ink);
    }

    /// <summary>(x, y) 处的 0xRRGGBB；出界的坐标收到最近的边上。</summary>
    uint At(int x, int y)
    {
        int i = (Math.Clamp(y, 0, _h - 1) * _w + Math.Clamp(x, 0, _w - 1)) * 4;
        return (uint)(_px[i + 2] << 16 | _px[i + 1] << 8 | _px[i]);
    }
}
