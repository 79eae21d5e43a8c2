using System.Runtime.InteropServices;
using OldSnap.Core;

namespace OldSnap.Capture.Scroll;

/// <summary>GDI screen grabbing and synthetic wheel input. The grabber is also the GDI path of
/// <see cref="Screens.CaptureAll"/> and of the screen recorder.</summary>
public static class ScrollNative
{
    const uint INPUT_MOUSE = 0, MOUSEEVENTF_WHEEL = 0x0800;
    const int WHEEL_DELTA = 120;
    const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    const int CURSOR_SHOWING = 1;
    const uint DI_NORMAL = 3;

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public MOUSEINPUT mi; }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct CURSORINFO { public int cbSize, flags; public nint hCursor; public Native.POINT pt; }
    [StructLayout(LayoutKind.Sequential)]
    struct ICONINFO { public int fIcon, xHotspot, yHotspot; public nint hbmMask, hbmColor; }

    [DllImport("user32.dll")] static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER bi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] static extern bool GdiFlush();
    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint icon, out ICONINFO ii);
    [DllImport("user32.dll")] static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, uint step, nint brush, uint flags);

    /// <summary>Turns the wheel where the cursor is; positive notches scroll the page down.</summary>
    public static bool Wheel(int notches)
    {
        var input = new INPUT { type = INPUT_MOUSE, mi = new MOUSEINPUT { mouseData = -notches * WHEEL_DELTA, dwFlags = MOUSEEVENTF_WHEEL } };
        return SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>()) == 1;
    }

    /// <summary>Copies one screen region (physical pixels) into a top-down BGRA buffer through a
    /// DIB section that lives as long as the grabber. One thread at a time.</summary>
    public class Grabber : IDisposable
    {
        readonly int _x, _y, _w, _h;
        readonly uint _rop;
        nint _dc, _bmp, _old;
        nint _cursor;
        int _hotX, _hotY;

        /// <summary>layered: CAPTUREBLT, so menus, tooltips and other layered windows are in the picture.</summary>
        public Grabber(int x, int y, int width, int height, bool layered = true)
        {
            _x = x; _y = y; _w = Math.Max(1, width); _h = Math.Max(1, height);
            _rop = layered ? SRCCOPY | CAPTUREBLT : SRCCOPY;
            _dc = CreateCompatibleDC(0);
            // A negative height makes the DIB top-down, so its rows are already in buffer order.
            var bi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = _w, biHeight = -_h, biPlanes = 1, biBitCount = 32 };
            _bmp = _dc == 0 ? 0 : CreateDIBSection(0, ref bi, 0, out Bits, 0, 0);
            if (_bmp == 0)
            {
                Dispose();
                throw new InvalidOperationException(Lang.T("无法截取屏幕（GDI 资源不足）", "Can't capture the screen (out of GDI resources)"));
            }
            _old = SelectObject(_dc, _bmp);
        }

        internal int X => _x;
        internal int Y => _y;
        internal int Width => _w;
        internal int Height => _h;
        public int Bytes => _w * _h * 4;
        /// <summary>The DIB's pixels, stride Width × 4; anyone may write a frame here before <see cref="DrawCursor"/>.</summary>
        internal readonly nint Bits;

        public bool Grab(byte[] dst)
        {
            if (!Blt()) return false;
            CopyTo(dst);
            return true;
        }

        /// <summary>BitBlt of the region into the DIB. False on the secure desktop, a mode switch and the like.</summary>
        internal bool Blt()
        {
            // The screen DC is taken per grab, so the grabber holds no DC tied to a thread or a display mode.
            var screen = GetDC(0);
            if (screen == 0) return false;
            bool ok = BitBlt(_dc, 0, 0, _w, _h, screen, _x, _y, _rop);
            ReleaseDC(0, screen);
            GdiFlush();
            return ok;
        }

        /// <summary>The DIB into dst, opaque: GDI leaves alpha at 0.</summary>
        internal unsafe void CopyTo(byte[] dst)
        {
            int n = _w * _h;
            if (dst.Length < n * 4) throw new ArgumentException("buffer too small", nameof(dst));
            fixed (byte* d = dst)
            {
                uint* s = (uint*)Bits, o = (uint*)d;
                for (int i = 0; i < n; i++) o[i] = s[i] | 0xFF000000;
            }
        }

        /// <summary>Draws the mouse pointer into the DIB where it is on screen (GDI and DXGI frames both lack it).</summary>
        internal void DrawCursor()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci) || (ci.flags & CURSOR_SHOWING) == 0 || ci.hCursor == 0) return;
            // The hotspot is read once per cursor shape; GetIconInfo creates two bitmaps each time.
            if (ci.hCursor != _cursor && GetIconInfo(ci.hCursor, out var ii))
            {
                _cursor = ci.hCursor; _hotX = ii.xHotspot; _hotY = ii.yHotspot;
                if (ii.hbmMask != 0) DeleteObject(ii.hbmMask);
                if (ii.hbmColor != 0) DeleteObject(ii.hbmColor);
            }
            DrawIconEx(_dc, ci.pt.X - _x - _hotX, ci.pt.Y - _y - _hotY, ci.hCursor, 0, 0, 0, 0, DI_NORMAL);
            GdiFlush();
        }

        public void Dispose()
        {
            if (_old != 0) { SelectObject(_dc, _old); _old = 0; }
            if (_bmp != 0) { DeleteObject(_bmp); _bmp = 0; }
            if (_dc != 0) { DeleteDC(_dc); _dc = 0; }
        }
    }
}
