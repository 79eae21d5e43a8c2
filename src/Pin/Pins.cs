/*
 * Keeps a static list of open pin windows and applies hide, show and close to every entry, with
 * Hidden recording which bulk change came last. RestoreLast reopens the one shot held in
 * LastClosed, clearing it first so the same shot cannot be reopened twice, or shows a toast if
 * none is held.
 */
using System.Linq;
using OldSnap.Core;
using OldSnap.UI;

namespace OldSnap.Pin;

public static class Pins
{
    public static readonly System.Collections.Generic.List<PinWindow> All = new();
    public static bool Hidden { get; private set; }

    public static System.Collections.Generic.IEnumerable<nint> Handles()
        => All.Select(p => p.Hwnd).Where(h => h != System.IntPtr.Zero).ToList();

    public static void HideAll()
    {
        Hidden = true;
        foreach (var p in All) p.Hide();
    }

    public static void ShowAll()
    {
        Hidden = false;
        foreach (var p in All) p.Show();
    }

    /// <summary>
    /// Loops over a copy, so the loop is unaffected if closing a pin changes All.
    /// </summary>
    public static void CloseAll() { foreach (var p in All.ToList()) p.CloseAnimated(); }

    public static Shot LastClosed;

    public static void RestoreLast()
    {
        var s = LastClosed;
        if (s == null)
        {
            ToastHost.Show(Lang.T("没有可以恢复的贴图", "No pin to reopen"), null, null, null, 0, ToastKind.Info);
            return;
        }
        LastClosed = null;
        PinWindow.Create(s.Bitmap, s.X, s.Y, true);
    }
}
