using System.Runtime.InteropServices;
using System.Text;

namespace OldSnap.Setup;

/// <summary>安装器用到的 shell 调用：通知资源管理器刷新图标，以及写 .lnk 快捷方式的 COM 接口。</summary>
internal static class SetupNative
{
    public const uint SHCNE_ASSOCCHANGED = 0x08000000;

    [DllImport("shell32.dll")] public static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>系统的 ShellLink 对象（CLSID_ShellLink）。</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    public class CShellLink { }

    /// <summary>IShellLinkW：方法顺序就是 vtable 顺序，一个都不能少、不能换。</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, nint findData, uint flags);
        void GetIDList(out nint pidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
