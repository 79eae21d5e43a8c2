using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace OldSnap.Core;

/// <summary>锁屏、睡眠醒来或显示器变动之后，藏起来又重新显示的 WPF 窗口可能不再出画面（渲染目标丢了）。
/// 有这种事之后，下一次要弹窗口之前把各窗口的渲染目标重建一次。</summary>
public static class WpfRenderWake
{
    static bool _watching;
    static volatile bool _stale;

    /// <summary>开始留意这些系统事件（RenderGuard.Apply 启动时调）。</summary>
    internal static void Watch()
    {
        if (_watching) return;
        _watching = true;
        SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) _stale = true; };
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect) _stale = true;
        };
        SystemEvents.DisplaySettingsChanged += (_, _) => _stale = true;
    }

    /// <summary>要显示截图层、菜单或设置窗口之前调；没出过上面那些事就什么都不做。</summary>
    public static void Ensure(string reason)
    {
        if (!_stale) return;
        _stale = false;
        // 软件渲染没有显卡那一层，不用重建
        if (RenderGuard.Software || Application.Current is not { } app) return;
        CrashReporter.Breadcrumb("render wake: " + reason);
        foreach (Window w in app.Windows)
        {
            if (PresentationSource.FromVisual(w) is not HwndSource { CompositionTarget: { } target }) continue;
            // 切到软件再切回来，WPF 会给这个窗口重建渲染目标
            target.RenderMode = RenderMode.SoftwareOnly;
            app.Dispatcher.BeginInvoke(() => target.RenderMode = RenderMode.Default, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
