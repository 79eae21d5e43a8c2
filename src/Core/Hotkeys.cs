using System.Windows.Input;

namespace OldSnap.Core;

/// <summary>宿主窗口上的全局快捷键（RegisterHotKey）；按下时 WM_HOTKEY 回到宿主窗口，由 Handle 调对应的动作。</summary>
public sealed class Hotkeys
{
    const int WM_HOTKEY = 0x0312;
    const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;

    readonly nint _hwnd;
    readonly Dictionary<int, Action> _actions = new();

    public Hotkeys(nint hwnd) => _hwnd = hwnd;

    /// <summary>把 id 绑到这个组合上（先放掉 id 原来的）。被别的程序占了返回 false；没设组合就只是放掉，算成功。</summary>
    public bool Register(int id, HotkeyDef def, Action onPressed)
    {
        // Unregister first, so an id that fails to bind again is left unbound rather than on its
        // old combination.
        Unregister(id);
        if (def is null || def.IsEmpty) return true;
        // MOD_NOREPEAT stops a held combination from firing the action again and again.
        uint mods = MOD_NOREPEAT | (def.Alt ? MOD_ALT : 0) | (def.Ctrl ? MOD_CONTROL : 0) | (def.Shift ? MOD_SHIFT : 0) | (def.Win ? MOD_WIN : 0);
        var vk = KeyInterop.VirtualKeyFromKey(def.ParsedKey);
        if (vk == 0 || !Native.RegisterHotKey(_hwnd, id, mods, (uint)vk)) return false;
        _actions[id] = onPressed;
        return true;
    }

    public void Unregister(int id)
    {
        // Ids that never registered are not in _actions, so UnregisterHotKey is only called for
        // ones that did.
        if (_actions.Remove(id)) Native.UnregisterHotKey(_hwnd, id);
    }

    public void UnregisterAll()
    {
        foreach (var id in _actions.Keys.ToList()) Unregister(id);
    }

    public bool Handle(int msg, nint wParam)
    {
        if (msg != WM_HOTKEY) return false;
        // A hotkey message for an unbound id still counts as handled.
        if (_actions.TryGetValue((int)wParam, out var a)) a();
        return true;
    }
}
