using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using OldSnap.Capture;
using OldSnap.Capture.Scroll;
using OldSnap.Core.Gpu;
using static OldSnap.Core.Native;

namespace OldSnap.Core;

/// <summary>Monitors, placing WPF windows in physical pixels, and freezing the whole desktop.</summary>
public static class Screens
{
    const int GWL_EXSTYLE = -20;
    const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, WS_EX_NOACTIVATE = 0x08000000;
    const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
    const uint MONITOR_DEFAULTTONEAREST = 2, MONITORINFOF_PRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    delegate bool MonitorEnumProc(nint hmon, nint hdc, nint rect, nint data);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(nint hmon, ref MONITORINFO mi);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromRect(ref RECT r, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint hmon, int type, out uint dpiX, out uint dpiY);

    /// <summary>Monitors added, removed, moved or rescaled; raised on the thread that called <see cref="WatchTopology"/>.</summary>
    public static event Action? TopologyChanged;

    public static nint Hwnd(Window w) => new WindowInteropHelper(w).Handle;

    /// <summary>Keeps the window out of Alt+Tab and the taskbar.</summary>
    public static void MakeToolWindow(Window w) => SetExStyle(w, WS_EX_TOOLWINDOW, WS_EX_APPWINDOW);

    /// <summary>The window never takes focus; with clickThrough, clicks also pass to what is below.</summary>
    public static void MakeNoActivate(Window w, bool clickThrough = true) =>
        SetExStyle(w, WS_EX_NOACTIVATE | (clickThrough ? WS_EX_TRANSPARENT : 0), 0);

    static void SetExStyle(Window w, int add, int remove)
    {
        var hwnd = Hwnd(w);
        if (hwnd != 0) SetWindowLong(hwnd, GWL_EXSTYLE, (GetWindowLong(hwnd, GWL_EXSTYLE) | add) & ~remove);
    }

    /// <summary>
    /// Puts the window at an exact physical rectangle. fill: the window's own WPF size follows, so
    /// its layout fills the rectangle and no later layout pass sizes it back (a window that sizes
    /// to its content keeps doing so). allowShrink: a window bigger than its monitor's work area is
    /// cut to it and kept inside it.
    /// </summary>
    public static void Place(Window w, int x, int y, int width, int height, bool fill = false, bool allowShrink = false)
    {
        var hwnd = Hwnd(w);
        if (hwnd == 0) return;
        if (allowShrink)
        {
            var rc = new RECT { Left = x, Top = y, Right = x + width, Bottom = y + height };
            var work = Of(MonitorFromRect(ref rc, MONITOR_DEFAULTTONEAREST)).Work;
            width = Math.Min(width, work.Width); height = Math.Min(height, work.Height);
            x = Math.Clamp(x, work.X, work.X + work.Width - width);
            y = Math.Clamp(y, work.Y, work.Y + work.Height - height);
        }
        const uint flags = SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER;
        SetWindowPos(hwnd, 0, x, y, width, height, flags);
        // Landing on a monitor with another DPI makes WPF rescale the window during the move, so
        // the rectangle is set once more.
        if (GetWindowRect(hwnd, out var r) && (r.Left != x || r.Top != y || r.Width != width || r.Height != height))
            SetWindowPos(hwnd, 0, x, y, width, height, flags);
        if (fill && w.SizeToContent == SizeToContent.Manual)
        {
            var dpi = VisualTreeHelper.GetDpi(w);
            w.Width = width / dpi.DpiScaleX;
            w.Height = height / dpi.DpiScaleY;
        }
    }

    public static void Move(Window w, int x, int y)
    {
        var hwnd = Hwnd(w);
        if (hwnd != 0) SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    public static POINT Cursor()
    {
        GetCursorPos(out var p);
        return p;
    }

    /// <summary>The window's rectangle on screen, physical pixels.</summary>
    public static RECT RectOf(Window w)
    {
        GetWindowRect(Hwnd(w), out var r);
        return r;
    }

    public static MonitorInfo AtCursor() => Of(MonitorFromPoint(Cursor(), MONITOR_DEFAULTTONEAREST));

    /// <summary>Every monitor, the primary one first.</summary>
    public static List<MonitorInfo> All()
    {
        var list = new List<(MonitorInfo m, bool primary)>();
        MonitorEnumProc proc = (h, _, _, _) =>
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            list.Add((Of(h), GetMonitorInfo(h, ref mi) && (mi.dwFlags & MONITORINFOF_PRIMARY) != 0));
            return true;
        };
        EnumDisplayMonitors(0, 0, proc, 0);
        GC.KeepAlive(proc);
        return list.OrderByDescending(e => e.primary).Select(e => e.m).ToList();
    }

    static MonitorInfo Of(nint hmon)
    {
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(hmon, ref mi))
        {
            // No monitor answer (a display going away): the virtual screen stands in.
            mi.rcMonitor = mi.rcWork = new RECT
            {
                Left = GetSystemMetrics(SM_XVIRTUALSCREEN), Top = GetSystemMetrics(SM_YVIRTUALSCREEN),
                Right = GetSystemMetrics(SM_XVIRTUALSCREEN) + GetSystemMetrics(SM_CXVIRTUALSCREEN),
                Bottom = GetSystemMetrics(SM_YVIRTUALSCREEN) + GetSystemMetrics(SM_CYVIRTUALSCREEN),
            };
        }
        double scale = 1;
        try { if (GetDpiForMonitor(hmon, 0, out uint dpi, out _) == 0 && dpi > 0) scale = dpi / 96.0; } catch { }
        return new MonitorInfo
        {
            Bounds = new Int32Rect(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Width, mi.rcMonitor.Height),
            Work = new Int32Rect(mi.rcWork.Left, mi.rcWork.Top, mi.rcWork.Width, mi.rcWork.Height),
            Scale = scale,
        };
    }

    // ---- the frozen desktop ----

    static readonly object _grabLock = new();
    static ScrollNative.Grabber? _gdi;     // reused while the virtual screen keeps its rectangle
    static Frozen? _spare;

    /// <summary>The whole virtual desktop in one buffer: desktop duplication when it is on and
    /// works, GDI otherwise.</summary>
    public static unsafe Frozen CaptureAll()
    {
        int x = GetSystemMetrics(SM_XVIRTUALSCREEN), y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int w = Math.Max(1, GetSystemMetrics(SM_CXVIRTUALSCREEN)), h = Math.Max(1, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        var f = Interlocked.Exchange(ref _spare, null);
        if (f == null || f.X != x || f.Y != y || f.Width != w || f.Height != h) f = new Frozen(x, y, w, h);
        bool ok;
        fixed (byte* p = f.Pixels) ok = DesktopDup.TryGrab(x, y, w, h, (nint)p, f.Stride);
        if (!ok)
            lock (_grabLock)
            {
                if (_gdi == null || _gdi.X != x || _gdi.Y != y || _gdi.Width != w || _gdi.Height != h)
                {
                    _gdi?.Dispose();
                    _gdi = null;
                    _gdi = new ScrollNative.Grabber(x, y, w, h);
                }
                if (!_gdi.Grab(f.Pixels)) throw new InvalidOperationException(Lang.T("无法截取屏幕", "Can't capture the screen"));
            }
        return f;
    }

    /// <summary>Hands a desktop buffer back once nothing reads it, so the next capture skips the allocation.</summary>
    public static void Recycle(Frozen? f)
    {
        if (f != null) _spare = f;
    }

    /// <summary>One throwaway capture: loads the duplication or GDI objects and leaves a buffer ready.</summary>
    public static void WarmupCapture()
    {
        try { Recycle(CaptureAll()); } catch { }
    }

    // ---- topology ----

    static bool _watching;
    static string _topology = "";

    public static void WatchTopology()
    {
        if (_watching) return;
        _watching = true;
        var ui = Dispatcher.CurrentDispatcher;
        _topology = Topology();
        // Display changes cover monitors coming and going; a new scale arrives as a settings change.
        void Check() => ui.BeginInvoke(() =>
        {
            var now = Topology();
            if (now == _topology) return;
            _topology = now;
            DesktopDup.Invalidate();
            TopologyChanged?.Invoke();
        });
        SystemEvents.DisplaySettingsChanged += (_, _) => Check();
        SystemEvents.UserPreferenceChanged += (_, _) => Check();
    }

    static string Topology() =>
        string.Join(";", All().Select(m => $"{m.Bounds.X},{m.Bounds.Y},{m.Bounds.Width},{m.Bounds.Height}@{m.Scale}"));
}
