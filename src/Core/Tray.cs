using System.IO;
using System.Runtime.InteropServices;

namespace OldSnap.Core;

/// <summary>通知区域图标（Shell_NotifyIcon）：程序图标、提示 "OldSnap"，鼠标消息回调到宿主窗口。
/// 资源管理器重启后（TaskbarCreated）重新加回去。</summary>
public sealed class Tray : IDisposable
{
    const int CallbackMsg = 0x8000 + 1;        // WM_APP + 1
    const int WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205;
    const uint NIM_ADD = 0, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIconW(uint msg, ref NOTIFYICONDATAW data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] static extern bool ChangeWindowMessageFilterEx(nint hwnd, int msg, uint action, nint changeInfo);
    [DllImport("user32.dll")] static extern nint CreateIconFromResourceEx(byte[] bits, uint size, bool icon, uint ver, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint LoadIconW(nint hInstance, nint name);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint hIcon);

    readonly nint _hwnd;
    readonly int _taskbarCreated;
    nint _icon;
    bool _ownIcon;

    public event Action? LeftClick;
    public event Action? RightClick;

    public Tray(nint hwnd)
    {
        _hwnd = hwnd;
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        // 以管理员身份运行时，资源管理器（普通权限）发来的这条消息默认会被挡掉
        ChangeWindowMessageFilterEx(hwnd, _taskbarCreated, 1, 0);
        LoadIcon();
        Add();
    }

    void LoadIcon()
    {
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/oldsnap.ico"));
            using var ms = new MemoryStream();
            res.Stream.CopyTo(ms);
            _icon = IconFromIco(ms.ToArray(), Native.GetSystemMetrics(49));   // SM_CXSMICON
            _ownIcon = _icon != 0;
        }
        catch { }
        if (_icon == 0) _icon = LoadIconW(0, 32512);                   // IDI_APPLICATION
    }

    /// <summary>从 .ico 文件里挑不小于 size 的最小一张（都比它小就挑最大的）做成 HICON。</summary>
    static nint IconFromIco(byte[] ico, int size)
    {
        int count = BitConverter.ToUInt16(ico, 4), best = -1, bestW = 0;
        for (int i = 0; i < count; i++)
        {
            int w = ico[6 + i * 16] == 0 ? 256 : ico[6 + i * 16];
            bool better = best < 0 || (bestW < size ? w > bestW : w >= size && w < bestW);
            if (better) { best = i; bestW = w; }
        }
        if (best < 0) return 0;
        int len = BitConverter.ToInt32(ico, 6 + best * 16 + 8), off = BitConverter.ToInt32(ico, 6 + best * 16 + 12);
        return CreateIconFromResourceEx(ico[off..(off + len)], (uint)len, true, 0x00030000, size, size, 0);
    }

    NOTIFYICONDATAW Data() => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
        uCallbackMessage = CallbackMsg,
        hIcon = _icon,
        szTip = "OldSnap",
        szInfo = "",
        szInfoTitle = "",
    };

    void Add()
    {
        var d = Data();
        Shell_NotifyIconW(NIM_ADD, ref d);
    }

    /// <summary>宿主窗口的消息先过这里：图标的鼠标回调和 TaskbarCreated 算处理掉了。</summary>
    public bool Handle(int msg, nint wParam, nint lParam)
    {
        if (msg == _taskbarCreated && _taskbarCreated != 0) { Add(); return true; }
        if (msg != CallbackMsg) return false;
        switch ((int)lParam & 0xFFFF)
        {
            case WM_LBUTTONUP: LeftClick?.Invoke(); break;
            case WM_RBUTTONUP: RightClick?.Invoke(); break;
        }
        return true;
    }

    public void Dispose()
    {
        if (_icon == 0) return;
        var d = Data();
        Shell_NotifyIconW(NIM_DELETE, ref d);
        if (_ownIcon) DestroyIcon(_icon);
        _icon = 0;
    }
}
