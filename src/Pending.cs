// Pending: every name the first commit uses and does not hold, declared once in the shape its callers need,
// grouped under the open issue that will write it. Each piece leaves this file when it is written for real;
// whoever writes the last one deletes the file.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OldSnap.Core;

// ==== Issue 4: Monitors, native calls and the frozen screen that every capture starts from ====
namespace OldSnap.Core
{
    public static class Native
    {
        public const int SM_SWAPBUTTON = 23;
        public const int SM_XVIRTUALSCREEN = 76;
        public const int SM_YVIRTUALSCREEN = 77;
        public const int SM_CXVIRTUALSCREEN = 78;
        public const int SM_CYVIRTUALSCREEN = 79;
        public const int VK_LBUTTON = 1;
        public const int VK_RBUTTON = 2;
        public const uint WDA_NONE = 0;
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        public static nint HWND_TOPMOST { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool SetForegroundWindow(nint hwnd) => throw new NotImplementedException();
        public static bool BringWindowToTop(nint hwnd) => throw new NotImplementedException();
        public static nint GetForegroundWindow() => throw new NotImplementedException();
        public static uint GetCurrentThreadId() => throw new NotImplementedException();
        public static uint GetWindowThreadProcessId(nint hwnd, out uint pid) => throw new NotImplementedException();
        public static bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach) => throw new NotImplementedException();
        public static uint GetClipboardSequenceNumber() => throw new NotImplementedException();
        public static int GetSystemMetrics(int index) => throw new NotImplementedException();
        public static short GetAsyncKeyState(int vk) => throw new NotImplementedException();
        public static bool SetCursorPos(int x, int y) => throw new NotImplementedException();
        public static bool GetCursorPos(out POINT p) => throw new NotImplementedException();
        public static bool GetWindowRect(nint hwnd, out RECT r) => throw new NotImplementedException();
        public static bool IsWindowVisible(nint hwnd) => throw new NotImplementedException();
        public static nint GetAncestor(nint hwnd, uint flags) => throw new NotImplementedException();
        public static int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size) => throw new NotImplementedException();
        public static int GetWindowLong(nint hwnd, int index) => throw new NotImplementedException();
        public static int GetClassName(nint hwnd, System.Text.StringBuilder sb, int max) => throw new NotImplementedException();
        public static bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags) => throw new NotImplementedException();
        public static bool SetWindowDisplayAffinity(nint hwnd, uint affinity) => throw new NotImplementedException();
        public static bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk) => throw new NotImplementedException();
        public static bool UnregisterHotKey(nint hwnd, int id) => throw new NotImplementedException();
        public struct POINT
        {
            public int X { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Y { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
        public struct RECT
        {
            public int Left { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Top { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Right { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Bottom { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Width { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Height { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
    }
}
namespace OldSnap.Core
{
    public class MonitorInfo
    {
        public Int32Rect Bounds { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Int32Rect Work { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Scale { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Contains(int x, int y) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class Screens
    {
        public static event Action? TopologyChanged;
        public static nint Hwnd(Window w) => throw new NotImplementedException();
        public static void MakeToolWindow(Window w) => throw new NotImplementedException();
        public static void MakeNoActivate(Window w, bool flag = true) => throw new NotImplementedException();
        public static void Place(Window w, int x, int y, int width, int height, bool fill = false, bool allowShrink = false) => throw new NotImplementedException();
        public static void Move(Window w, int x, int y) => throw new NotImplementedException();
        public static Native.POINT Cursor() => throw new NotImplementedException();
        public static Native.RECT RectOf(Window w) => throw new NotImplementedException();
        public static MonitorInfo AtCursor() => throw new NotImplementedException();
        public static List<MonitorInfo> All() => throw new NotImplementedException();
        public static OldSnap.Capture.Frozen CaptureAll() => throw new NotImplementedException();
        public static void Recycle(OldSnap.Capture.Frozen f) => throw new NotImplementedException();
        public static void WatchTopology() => throw new NotImplementedException();
        public static void WarmupCapture() => throw new NotImplementedException();
    }
}
namespace OldSnap.Capture
{
    public class Frozen
    {
        public BitmapSource Crop(Int32Rect monitorBounds) => throw new NotImplementedException();
        public Color PixelAt(int x, int y) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class PixelOps
    {
        public static BitmapSource Mosaic(OldSnap.Capture.Frozen frozen, MonitorInfo mon, int blockPx) => throw new NotImplementedException();
        public static BitmapSource BakeGlass(OldSnap.Capture.Frozen frozen, MonitorInfo mon, double scale, out int k) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core.Gpu
{
    public static class DesktopDup
    {
        public static bool Enabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool Usable { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static string LastError { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void Invalidate() => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class RecentTimings
    {
        public static void Add(double visibleMs, double freezeMs) => throw new NotImplementedException();
        public static Entry[] Snapshot() => throw new NotImplementedException();
        public struct Entry
        {
            public double Visible { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
    }
}
namespace OldSnap.Core
{
    public static class ResStats
    {
        public static string Line() => throw new NotImplementedException();
        public static bool Critical(out string why) => throw new NotImplementedException();
        public static void Reclaim() => throw new NotImplementedException();
    }
}

// ==== Issue 9: Scroll capture: the stitcher, the screen grabber and wheel, and the result window ====
namespace OldSnap.Capture.Scroll
{
    public static class ScrollNative
    {
        public static bool Wheel(int notches) => throw new NotImplementedException();
        public class Grabber : IDisposable
        {
            public Grabber(int x, int y, int width, int height) { throw new NotImplementedException(); }
            public int Bytes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public bool Grab(byte[] dst) => throw new NotImplementedException();
            public void Dispose() => throw new NotImplementedException();
        }
    }
}

// ==== Issue 10: Screen recording: the frame grabber that feeds the MP4 and GIF writers ====
namespace OldSnap.Record
{
    internal class FrameGrabber
    {
        public FrameGrabber(Int32Rect region, int outW, int outH, int fps, bool drawCursor, bool drawClicks, byte accentR, byte accentG, byte accentB, double scale, bool flag) { throw new NotImplementedException(); }
        public FrameQueue Queue { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public TimeSpan Elapsed { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Exception Error { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Paused { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public void SetPaused(bool paused) => throw new NotImplementedException();
        public void Start() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Abort() => throw new NotImplementedException();
    }
}
