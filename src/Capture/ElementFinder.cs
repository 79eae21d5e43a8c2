/*
 * Collects snap targets for the capture overlay: visible top-level windows in Z order and, when
 * deep is set, the UI Automation control tree inside each one. Start runs Walk on a long-running
 * task. Walk first publishes the window list, then fills each window's Kids one window at a time,
 * bumping Version after each publish and setting Done when it finishes, fails or is cancelled.
 * ChainAt reads whatever has been published so far and turns the nested hits under a point into a
 * list clipped to one monitor. Each list is built completely before it is assigned to a volatile
 * field and is not changed afterwards, so readers need no lock.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using OldSnap.Core;

namespace OldSnap.Capture;

/// <summary>
/// 截图时的吸附目标：先列出顶层窗口（按 Z 序，最上面的在前），deep 时再在后台线程里用 UI Automation
/// 逐个窗口走它的控件树。结果一批批发布，每发一批 Version 加一，走完（或被取消）后 Done。
/// 所有矩形都是屏幕物理像素。
/// </summary>
public sealed class ElementFinder
{
    // 走控件树的上限：太深、太多都只是拖慢，不会让吸附更准
    const int MaxDepth = 12;
    /// <summary>
    /// The budget is shared by the whole walk, not given per window: each visited child costs one
    /// unit, so a few huge trees can leave later windows with nothing.
    /// </summary>
    const int MaxNodes = 6000;
    const int MinSide = 4;
    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    const int DWMWA_CLOAKED = 14;
    const int WS_EX_TRANSPARENT = 0x20;

    /// <summary>
    /// One snap candidate: either a top-level window (Hwnd set) or a control (Hwnd left at 0 and
    /// Pinned false).
    /// </summary>
    sealed class Node
    {
        public nint Hwnd;
        public Rect Rect;
        public string? Label;
        public bool Pinned;
        // 后台线程整批写好再赋值，UI 线程读到的要么是 null，要么是完整的一层
        public volatile List<Node>? Kids;
    }

    /// <summary>
    /// Walk replaces this as a whole and ChainAt reads it without locking; it starts empty, so
    /// ChainAt called before the first publish yields only the full-screen entry.
    /// </summary>
    volatile List<Node> _windows = new();
    volatile bool _done;
    /// <summary>
    /// Incremented with Interlocked after every publish; a caller can compare it with the last
    /// value it saw to know when ChainAt may give a different answer.
    /// </summary>
    int _version;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Only ChainAt reads and writes this; it holds the previous result for the reuse check.
    /// </summary>
    List<SnapItem> _last = new();

    public int Version => Volatile.Read(ref _version);
    public bool Done => _done;

    /// <summary>提前加载 UI Automation，第一次截图时不用再等它初始化。</summary>
    public static void Warmup() =>
        Task.Run(() => { try { _ = AutomationElement.RootElement.Current.ControlType; } catch { } });

    /// <param name="skip">不当目标的窗口（宿主窗口、通知）。</param>
    /// <param name="pinned">贴图窗口：本进程的窗口里只有它们算目标，且只到窗口一层。</param>
    /// <param name="deep">还要走窗口里的控件。</param>
    public void Start(HashSet<nint> skip, HashSet<nint> pinned, bool deep)
    {
        // CancellationToken.None lets the task start even after Cancel, so Walk always reaches its
        // finally and Done is eventually set; Walk checks cancellation itself.
        var ct = _cts.Token;
        Task.Factory.StartNew(() => Walk(skip, pinned, deep, ct), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public void Cancel() => _cts.Cancel();

    /// <summary>
    /// 点下面一层套一层的目标，最里面的在前：控件……→ 窗口 → 整个屏幕。都裁到本屏，
    /// 裁完一样大的相邻层只留里面那层。结果和上次一样时返回上次那个列表。
    /// </summary>
    public List<SnapItem> ChainAt(Point physical, Rect monitorPhysical)
    {
        var path = new List<Node>();
        // 顶层窗口按 Z 序排好，第一个盖住这点的就是看得见的那个
        var win = _windows.FirstOrDefault(w => w.Rect.Contains(physical));
        // If no window is under the point (the desktop itself is never listed), the chain is just
        // the full-screen entry.
        if (win != null)
        {
            path.Add(win);
            // Kids is null until the walk reaches this window, when the window was skipped or
            // failed, and below the deepest level, so the descent stops there.
            var kids = win.Kids;
            while (kids != null)
            {
                // 兄弟控件互相重叠时取面积最小的，通常是画在上面的那个
                Node? hit = null;
                foreach (var k in kids)
                    if (k.Rect.Contains(physical) && (hit == null || Area(k.Rect) < Area(hit.Rect))) hit = k;
                if (hit == null) break;
                path.Add(hit);
                kids = hit.Kids;
            }
        }
        var chain = new List<SnapItem>();
        // Walks path backwards so the innermost hit goes in first. Example: a button whose clipped
        // rect equals its panel's keeps only the button entry, because AddClipped skips a rect
        // equal to the one just added.
        for (int i = path.Count - 1; i >= 0; i--) AddClipped(chain, path[i].Rect, path[i].Label, monitorPhysical);
        // A maximized window clipped to the monitor equals the monitor rect, so this entry is then
        // dropped and the window's label covers the whole screen.
        AddClipped(chain, monitorPhysical, Lang.T("整个屏幕", "Full screen"), monitorPhysical);

        // Returning the earlier instance when every rect and label matches lets a caller detect
        // "no change" by reference.
        if (chain.Count == _last.Count && chain.Zip(_last).All(p => p.First.Rect == p.Second.Rect && p.First.Label == p.Second.Label))
            return _last;
        _last = chain;
        return chain;
    }

    static double Area(Rect r) => r.Width * r.Height;

    static void AddClipped(List<SnapItem> chain, Rect r, string? label, Rect mon)
    {
        r.Intersect(mon);
        if (r.IsEmpty || r.Width < 1 || r.Height < 1) return;
        if (chain.Count > 0 && chain[^1].Rect == r) return;
        chain.Add(new SnapItem { Rect = r, Label = label });
    }

    // ───── 后台 ─────

    void Walk(HashSet<nint> skip, HashSet<nint> pinned, bool deep, CancellationToken ct)
    {
        try
        {
            // The window level is published before any control walk, so snapping to windows works
            // while the deep walk is still running.
            var wins = TopWindows(skip, pinned);
            _windows = wins;
            Interlocked.Increment(ref _version);
            if (!deep) return;
            // Element|Children scope fetches the three properties of an element and its direct
            // children in one call; Kids reads them through Cached and CachedChildren and reuses
            // this request at every level.
            var req = new CacheRequest { TreeScope = TreeScope.Element | TreeScope.Children };
            req.Add(AutomationElement.BoundingRectangleProperty);
            req.Add(AutomationElement.NameProperty);
            req.Add(AutomationElement.LocalizedControlTypeProperty);
            int budget = MaxNodes;
            // 上面的窗口先走：鼠标多半就停在它们上面
            foreach (var w in wins)
            {
                if (ct.IsCancellationRequested || budget <= 0) break;
                if (w.Pinned) continue;
                // The window rect is passed as the parent, so first-level controls are clipped to
                // the visible frame; a throw leaves Kids null.
                try { w.Kids = Kids(AutomationElement.FromHandle(w.Hwnd), w.Rect, req, 1, ref budget, ct); }
                catch { }   // 窗口中途关了，或者不回应 UI Automation：这个窗口就只到窗口一层
                // Incremented even when this window's walk failed.
                Interlocked.Increment(ref _version);
            }
        }
        catch { }   // 找不到目标只是没有吸附，截图照常
        finally { _done = true; }
    }

    static List<Node>? Kids(AutomationElement el, Rect parent, CacheRequest req, int depth, ref int budget, CancellationToken ct)
    {
        // Depth is 1 for a window's direct children, so controls are collected at most MaxDepth
        // levels below the window.
        if (depth > MaxDepth || budget <= 0 || ct.IsCancellationRequested) return null;
        AutomationElement cached;
        try { cached = el.GetUpdatedCache(req); }
        catch { return null; }
        List<Node>? list = null;
        foreach (AutomationElement c in cached.CachedChildren)
        {
            // The decrement comes before the check, so once the budget goes negative this loop
            // breaks, and every enclosing level breaks on its next child as well.
            if (--budget < 0) break;
            Rect r;
            string? label;
            try
            {
                r = c.Cached.BoundingRectangle;
                label = LabelOf(c.Cached.Name, c.Cached.LocalizedControlType);
            }
            catch { continue; }
            // 滚出可见区的列表项等：裁到父控件里，什么都不剩的就不要
            r.Intersect(parent);
            // Each child is clipped to its already clipped parent, so no rect extends past the
            // window frame; an empty or too small remainder is skipped together with its whole
            // subtree.
            if (r.IsEmpty || r.Width < MinSide || r.Height < MinSide) continue;
            var n = new Node { Rect = r, Label = label };
            n.Kids = Kids(c, r, req, depth + 1, ref budget, ct);
            (list ??= new()).Add(n);
        }
        return list;
    }

    static string? LabelOf(string? name, string? type)
    {
        var s = string.IsNullOrWhiteSpace(name) ? type : name.Trim();
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.ReplaceLineEndings(" ");
        // Example: a 50-character name becomes its first 40 characters plus an ellipsis; 40
        // characters or fewer pass unchanged.
        return s.Length > 40 ? s[..40] + "…" : s;
    }

    static List<Node> TopWindows(HashSet<nint> skip, HashSet<nint> pinned)
    {
        var own = (uint)Environment.ProcessId;
        var list = new List<Node>();
        // A single buffer is reused across callbacks, which is why Clear comes before each read.
        var cls = new StringBuilder(64);
        // EnumWindows 按 Z 序从上往下给
        EnumWindows((h, _) =>
        {
            // Returning true tells EnumWindows to continue; every filter below skips a window this
            // way instead of stopping the enumeration.
            if (skip.Contains(h) || !Native.IsWindowVisible(h) || IsIconic(h)) return true;
            bool pin = pinned.Contains(h);
            // 本进程的窗口（遮罩、宿主、菜单……）不当目标，只有贴图例外
            Native.GetWindowThreadProcessId(h, out var pid);
            if (pid == own && !pin) return true;
            // 被 DWM 隐藏（别的虚拟桌面、挂起的 UWP）的窗口看不见
            if (Native.DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true;
            // 点击穿透的浮层不挡鼠标，也就不该挡住下面的窗口
            if ((Native.GetWindowLong(h, -20) & WS_EX_TRANSPARENT) != 0) return true;
            cls.Clear();
            Native.GetClassName(h, cls, cls.Capacity);
            // 桌面本身交给“整个屏幕”那一层
            if (cls.ToString() is "Progman" or "WorkerW") return true;
            // 可见边框，不含 Win10 起那圈看不见的缩放边
            Rect r;
            // Falls back to GetWindowRect when the DWM call returns nonzero; a window with neither
            // rect is skipped.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out var fb, Marshal.SizeOf<WinRect>()) == 0)
                r = new Rect(fb.Left, fb.Top, fb.Right - fb.Left, fb.Bottom - fb.Top);
            else if (Native.GetWindowRect(h, out var wr))
                r = new Rect(wr.Left, wr.Top, wr.Width, wr.Height);
            else return true;
            if (r.Width < MinSide || r.Height < MinSide) return true;
            // Nodes are appended in enumeration order, which ChainAt relies on to pick the topmost
            // window.
            list.Add(new Node { Hwnd = h, Rect = r, Label = TitleOf(h), Pinned = pin });
            return true;
        }, 0);
        return list;
    }

    static string? TitleOf(nint h)
    {
        int n = GetWindowTextLength(h);
        if (n <= 0) return null;
        var sb = new StringBuilder(n + 1);
        GetWindowText(h, sb, sb.Capacity);
        // Titles get the same trimming, line folding and 40-character cut as control names; a
        // whitespace-only title becomes null.
        return LabelOf(sb.ToString(), null);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WinRect { public int Left, Top, Right, Bottom; }

    delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumProc proc, nint lParam);

    [DllImport("user32.dll")]
    static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint hwnd, StringBuilder sb, int max);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint hwnd, int attr, out WinRect value, int size);
}
