/*
 * Drives the capture overlay's pointer, wheel and keyboard transitions: drawing a selection,
 * moving and resizing it, dragging marks, and showing and placing the toolbar and sub-toolbar. A
 * press picks a Drag kind through BeginDrag. ProcessMove then applies _mouse according to that
 * kind, and EndDrag finishes the drag, possibly entering Edit mode. EndDrag is reached from
 * mouse-up, or from a 50 ms watchdog when the release never arrives. The fields _mode, _drag,
 * _sel, _dragStart, _dragOrig and _moved carry state between these steps. Toolbar code computes a
 * target point anchored to the selection, and PositionPanels lays out every panel from the current
 * point _tbCur.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using OldSnap.Core;
using OldSnap.Core.Gpu;

namespace OldSnap.Capture;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Applies the latest _mouse according to the active drag kind. It reads _lastMouse for
    /// space-bar panning and then overwrites it, so it should run once per processed move.
    /// </summary>
    private void ProcessMove()
    {
        switch (_drag)
        {
            case Drag.New:
                // 拖拽中按住空格：整个选区随鼠标平移（起点始终跟随当前鼠标相对位置）
                {
                    // Shifting _dragStart by the mouse delta translates the rectangle without
                    // resizing it. Example: start (100,100), mouse moving from (200,150) to
                    // (210,150) makes the start (110,100).
                    if (_moved && Keyboard.IsKeyDown(Key.Space))
                        _dragStart = new Point(_dragStart.X + _mouse.X - _lastMouse.X,
                                               _dragStart.Y + _mouse.Y - _lastMouse.Y);

                    // 拖拽阈值：移动超过 3 像素才算框选，防手抖
                    if (!_moved && (Math.Abs(_mouse.X - _dragStart.X) > 3 || Math.Abs(_mouse.Y - _dragStart.Y) > 3))
                    {
                        // Once set, _moved stays true for this drag. EndDrag uses it to tell a
                        // click, which locks onto the hover target, from a real drag.
                        _moved = true;
                        _mode = Mode.Selecting;
                        SetSizeLabel(null, false);
                    }
                    if (_moved)
                    {
                        var end = _mouse;
                        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))  // 等比正方形
                        {
                            // With Shift held the side is the larger span, and the sign follows
                            // the drag direction. Example: start (10,10), mouse (40,25) gives size
                            // 30 and end (40,40); mouse (0,25) gives end (-20,40), which Clamp
                            // later trims.
                            double size = Math.Max(Math.Abs(end.X - _dragStart.X), Math.Abs(end.Y - _dragStart.Y));
                            end = new Point(_dragStart.X + (end.X >= _dragStart.X ? size : -size),
                                            _dragStart.Y + (end.Y >= _dragStart.Y ? size : -size));
                        }
                        // Norm orders the corners so width and height are non-negative, and Clamp
                        // keeps the rectangle on screen.
                        _sel = Clamp(Norm(_dragStart, end));
                    }
                }
                break;
            case Drag.Move:
                {
                    var o = _dragOrig;
                    // Move keeps the original size and clamps the top-left so the rectangle stays
                    // inside the screen. Example: _W=1920, width 400, original X 1500, dragged
                    // +200 gives min(1520, 1700)=1520.
                    double nx = Math.Max(0, Math.Min(_W - o.Width, o.X + _mouse.X - _dragStart.X));
                    double ny = Math.Max(0, Math.Min(_H - o.Height, o.Y + _mouse.Y - _dragStart.Y));
                    _sel = new Rect(nx, ny, o.Width, o.Height);
                    SelChanged();
                    break;
                }
            case Drag.Resize:
                {
                    var o = _dragOrig;
                    double dx = _mouse.X - _dragStart.X, dy = _mouse.Y - _dragStart.Y;
                    // _dir holds compass letters for the grabbed handle, and each letter moves one
                    // edge by the delta from the press, so "nw" moves left and top. Dragging past
                    // the opposite edge flips the rectangle through Norm instead of giving a
                    // negative size.
                    double L = o.Left, T = o.Top, R = o.Right, B = o.Bottom;
                    if (_dir.Contains('w')) L += dx;
                    if (_dir.Contains('e')) R += dx;
                    if (_dir.Contains('n')) T += dy;
                    if (_dir.Contains('s')) B += dy;
                    _sel = Clamp(Norm(new(L, T), new(R, B)));
                    SelChanged();
                    break;
                }
            case Drag.Draw:
                DrawMove(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                break;
            case Drag.MarkMove:
                MarkMoveTo(_mouse);
                break;
            case Drag.MarkHandle:
                MarkHandleTo(_mouse, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                break;
            case Drag.Erase:
                EraseAt(_mouse);
                break;
            default:
                // With no drag active, Hover re-evaluates the hover target, and Edit updates the
                // polygon rubber band and the cursor.
                if (_mode == Mode.Hover) UpdateHover();
                else if (_mode == Mode.Edit) { PolyRubber(); UpdateCursor(); }
                break;
        }
        _lastMouse = _mouse;
        UpdateMag();
        UpdateBrush();
    }

    // ───── 鼠标 ─────

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Perf.FilePath != null) Perf.Log($"overlay down mode={_mode} drag={_drag} btn={e.ChangedButton} primary={_primary}");
        // Inactive is the silent state used when several screens are grouped, and Leaving is
        // shutdown; presses are ignored in both.
        if (_mode == Mode.Inactive || _mode == Mode.Leaving) return;
        FlushMove();
        Kick();
        var p = e.GetPosition(Root);
        // Both points are reset to the press position, so the first move after it starts from a
        // zero delta.
        _mouse = p; _lastMouse = p;

        if (_editing != null)        // 文字输入框显示中
        {
            // A click outside the open text box only commits the text and is consumed; it neither
            // starts a selection nor draws.
            if (_editing.IsMouseOver) return;   // 在框内操作
            CommitText(); e.Handled = true; return;
        }

        // Every press in Hover starts a New drag, and the 3 px threshold later decides whether it
        // is a drag or a click.
        if (_mode == Mode.Hover) { BeginDrag(Drag.New, p); return; }
        if (_mode != Mode.Edit) return;

        var src = e.OriginalSource as Border;
        // Resize handles are Borders kept in _handleEls whose Tag carries the direction letters.
        if (src?.Tag is string dir && _handleEls.Contains(src))
        { _dir = dir; BeginDrag(Drag.Resize, p); return; }

        // Handles of the selected mark are tagged "mk" plus an index, which is parsed from the
        // rest of the tag, so "mk2" gives 2.
        if (e.OriginalSource is FrameworkElement feMk && feMk.Tag is string mtag && mtag.StartsWith("mk", StringComparison.Ordinal) && _selMark != null)
        { BeginMarkHandle(int.Parse(mtag[2..]), p); return; }

        // While a polygon is in progress, a double-click closes it and a single click adds a point
        // through StartDraw.
        if (_drawing != null && _drawing.Type == "poly")
        {
            if (e.ClickCount == 2) FinishPoly();
            else StartDraw(p);
            return;
        }

        if (_sel.Contains(p))
        {
            // Alt or the eraser tool skips mark hit-testing, so the press goes to the tool or the
            // selection instead.
            var hit = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || _tool == "eraser" ? null : HitMark(p);
            if (hit != null)
            {
                if (e.ClickCount == 2 && hit.Type == "text") { StartText(p, hit); return; }
                BeginMarkMove(hit, p);
                return;
            }
            // With no tool, the first click after a mark was selected only deselects it; with a
            // tool the press continues and draws.
            if (_selMark != null) { SelectMark(null); if (_tool == null) return; }
            if (e.ClickCount == 2 && _tool == null) { Finish("copy"); return; }
            if (_tool != null) StartDraw(p);
            else { BeginDrag(Drag.Move, p); Cursor = Cursors.SizeAll; }
            return;
        }

        // 选区外：取消选中 → 重新框选
        if (_selMark != null) { SelectMark(null); return; }
        // 已有标注时不在选区外开新选区，避免丢标注
        if (_marks.Count == 0) { BackToHover(); BeginDrag(Drag.New, p); }
    }

    /// <summary>左键按下开始拖动 + 按住时挂一个 ~50ms 的兜底轮询：被全屏 DirectX 独占窗口抢走的鼠标/键盘事件会被 Windows 吞掉（GetCursorPos 仍能拿到当前坐标），轮询补上 mouse-up 这一拍。</summary>
    private void BeginDrag(Drag kind, Point p)
    {
        // _dragOrig snapshots the selection, so Move and Resize compute from a fixed origin
        // instead of accumulating deltas.
        _drag = kind; _dragStart = p; _dragOrig = _sel; _moved = false;
        // Capturing keeps move and up events arriving after the pointer leaves Root.
        Root.CaptureMouse();
        if (kind != Drag.New) DimToolbar(true);   // 选区操作时工具条退出操作流（New 自始至终拖拽，只会闪一下）
        StartReleaseWatch();
    }
    private void StartReleaseWatch()
    {
        // The timer is created once and reused; Stop then Start restarts its 50 ms interval on
        // each new drag.
        if (_releaseWatch == null)
        {
            _releaseWatch = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
            { Interval = System.TimeSpan.FromMilliseconds(50) };
            _releaseWatch.Tick += (_, _) =>
            {
                // The tick stops itself once there is no drag, the window is closed, or it is
                // leaving.
                if (_drag == Drag.None || _closed || _mode == Mode.Leaving) { _releaseWatch.Stop(); return; }
                // If the mouse buttons are swapped, the primary button is the right one. A set
                // high bit (0x8000) means the button is still down.
                var vs = Native.GetAsyncKeyState(Native.GetSystemMetrics(Native.SM_SWAPBUTTON) != 0 ? Native.VK_RBUTTON : Native.VK_LBUTTON);
                if ((vs & 0x8000) != 0) return;                                 // 仍按着
                var up = Screens.Cursor();                                      // 真实（未被抢走的）坐标
                // Converts screen pixels to overlay units by subtracting the monitor origin and
                // dividing by _s. Example: monitor X 1920, _s 1.5, cursor X 2220 gives 200.
                RecoverReleasedDrag(new((up.X - _mon.Bounds.X) / _s, (up.Y - _mon.Bounds.Y) / _s));
            };
        }
        _releaseWatch.Stop(); _releaseWatch.Start();
    }
    /// <summary>按下丢了 mouse-up（全屏互斥窗口抢走输入焦点/鼠标）时从当前真实光标收官：否则拖动状态残留、之后任意 MouseMove 都在改选区、叠加窗卡住。</summary>
    private void RecoverReleasedDrag(Point up)
    {
        _releaseWatch?.Stop();
        if (_drag == Drag.None || _closed || _mode == Mode.Leaving) return;
        // Logging failures are swallowed, so recovery still proceeds.
        try { Perf.Log($"overlay: mouse-up lost during {_drag}, recovered by watchdog"); CrashReporter.Breadcrumb("overlay mouse-up lost"); } catch { }
        // Forces EndDrag to apply the recovered point through FlushMove before finishing.
        _movePending = true;
        EndDrag(new(Math.Clamp(up.X, 0, _W), Math.Clamp(up.Y, 0, _H)));
    }
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == Drag.None) return;
        EndDrag(e.GetPosition(Root));
    }
    private void EndDrag(Point up)
    {
        // The kind is kept before _drag is cleared so the switch below can still finish that drag.
        var kind = _drag;
        if (kind == Drag.None) return;
        if (Perf.FilePath != null) Perf.Log($"overlay up drag={kind} moved={_moved} sel={_sel.Width:0}x{_sel.Height:0}");
        _releaseWatch?.Stop();
        // If a move had not yet been processed when the release came, the release point becomes
        // the final move, so the last segment is not lost.
        if (_movePending) { _mouse = up; FlushMove(); }   // mouse-up 赶在 Background move 分发前到达，也用其坐标
        Kick();
        _drag = Drag.None;
        // The flag is set only for the duration of the release call, and finally clears it even if
        // the release throws.
        _releasingCapture = true; try { Root.ReleaseMouseCapture(); } finally { _releasingCapture = false; }
        DimToolbar(false);

        switch (kind)
        {
            case Drag.New:
                // A click without movement locks onto the hovered target, or onto the whole screen
                // if there is none.
                if (!_moved) _sel = _target.IsEmpty ? new Rect(0, 0, _W, _H) : _target;   // 单击锁定
                // A selection under 2 px on either side drops back to Hover instead of entering
                // Edit.
                if (_sel.Width < 2 || _sel.Height < 2) { _mode = Mode.Hover; return; }
                EnterEdit();
                break;
            case Drag.Draw:
                DrawEnd();
                break;
            case Drag.MarkMove:
            case Drag.MarkHandle:
                EndMarkDrag();
                break;
            case Drag.Erase:
                EraseEnd();
                break;
        }
        UpdateCursor();
        UpdateMag();
        UpdateBrush();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel events over the toolbar or option panels are left for that content to handle.
        if (OverPanel()) return;   // 工具条/选项面板上的滚轮让位给内容
        e.Handled = true;
        FlushMove();
        int dir = e.Delta > 0 ? 1 : -1;
        if (_mode == Mode.Hover && _chain.Count > 0)
        {
            // In Hover the wheel steps _depth through _chain, and steps past either end are
            // ignored. Example: depth 0 with three entries and a downward notch (dir -1) gives -1,
            // which is dropped.
            int nd = _depth + dir;
            if (nd < 0 || nd >= _chain.Count) return;
            _depth = nd;
            ApplyHoverTarget();
        }
        else if (_mode == Mode.Edit)
        {
            var target = SizeTarget();
            if (target == null) return;    // 无尺寸目标时滚轮不动
            // The step is element [3] of the target's range entry, and Shift triples it.
            double step = AppSettings.Ranges[target][3];
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) step *= 3;
            SetSize(CurrentSize() + dir * step, fromWheel: true);
        }
    }

    private void UpdateCursor()
    {
        // Outside Edit the cursor is always a crosshair.
        if (_mode != Mode.Edit) { Cursor = Cursors.Cross; return; }
        // During a drag the cursor is left as set when that drag began.
        if (_drag != Drag.None) return;          // 拖动中由各 Begin* 决定光标（mark 拖动 → SizeAll）
        if (_sel.Contains(_mouse))
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && HitMark(_mouse) != null) Cursor = Cursors.SizeAll;
            else if (_tool == null) Cursor = Cursors.SizeAll;    // 移动选区
            else if (_tool == "text") Cursor = Cursors.IBeam;
            else if (_tool == "pen" || _tool == "hl" || _tool == "eraser") Cursor = Cursors.None;   // 笔刷/橡皮：隐藏系统光标
            else Cursor = Cursors.Cross;
        }
        else Cursor = _marks.Count > 0 ? Cursors.Arrow : Cursors.Cross;
    }

    // ───── 选区 ─────
    private static Rect Norm(Point a, Point b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                                      Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
    private Rect Clamp(Rect r)
    {
        // Trims the rectangle to the screen but never below 1×1. Example: X -50 with width 100
        // becomes X 0 with width 50; a rectangle wholly off the left edge still yields width 1.
        double l = Math.Max(0, r.X), t = Math.Max(0, r.Y), rr = Math.Min(_W, r.Right), b = Math.Min(_H, r.Bottom);
        return new(l, t, Math.Max(1, rr - l), Math.Max(1, b - t));
    }

    private void EnterEdit()
    {
        // The mode is switched before the session is notified of the change.
        _mode = Mode.Edit;
        _session!.EnteredEdit(this);
        SetSizeLabel(null, false);
        FadeOwn(Mag, 0, 90);                // 放大镜让位给工具条
        SelChanged();
        ShowToolbar();
        // Handles pop in by scaling from 0 to 1, each starting 6 ms after the one before.
        int i = 0; foreach (var h in _handleEls)
        {
            var st = (ScaleTransform)((Decorator)h).Child.RenderTransform;
            Anim.To(st, ScaleTransform.ScaleXProperty, 1, 170, Anim.Spring, from: 0, delayMs: i * 6);
            Anim.To(st, ScaleTransform.ScaleYProperty, 1, 170, Anim.Spring, from: 0, delayMs: i * 6);
            i++;
        }
        UpdateCursor();
        // 热键预选了录屏/OCR 时进入编辑后直接执行
        if (_session.Mode == "record") StartRecording(App.Settings.RecordFormat);
        else if (_session.Mode == "ocr") RunOcr();
    }

    private void BackToHover()
    {
        _mode = Mode.Hover;
        // Clearing _sel before UpdateHover lets the hover target be chosen afresh.
        _sel = Rect.Empty;
        HideToolbar();
        CloseOcr();
        _session!.BackToHover(this);
        Cursor = Cursors.Cross;
        UpdateHover();
    }

    // 多屏群组：让本屏进入静默态 / 恢复框选
    public void SetInactive()
    {
        // Once leaving, later calls can no longer change the state.
        if (_mode == Mode.Leaving) return;   // 收尾中不再改状态
        _mode = Mode.Inactive; FadeOwn(Mag, 0, 90); Cursor = Cursors.Arrow;
        Kick();
    }
    /// <summary>
    /// Only an Inactive screen is returned to Hover; other modes are left alone.
    /// </summary>
    public void SetHover() { if (_mode != Mode.Inactive) return; _mode = Mode.Hover; Cursor = Cursors.Cross; Kick(); }

    private void SelChanged()
    {
        // Annotations are clipped to the new region, and results tied to the old region (OCR, AI
        // chat with its history, translation) are closed.
        Ann.Clip = new RectangleGeometry(_sel);
        Place(ScanHost, _sel); Place(Flash, _sel);
        Scan.Width = _sel.Width;      // 扫光条随选区宽度
        if (_tbShown) PlaceToolbar(false);
        if (_ocrShown || Marks.Children.Count > 0) CloseOcr();
        if (_aiShown) { CloseAi(); AiMsgs.Children.Clear(); _aiHistory.Clear(); }
        if (_transShown) ClearTranslation();
        ScheduleQr();
        Kick();
    }

    // ───── 键盘 ─────
    // 逐级退出：先提交文字/收尾多边形/收起面板/取消选中或工具，最后才关闭截图
    public void Back(bool fromRightClick)
    {
        // Each call unwinds one layer and returns; only when nothing is left does the session end.
        // A right-click with no marks returns to Hover instead of ending.
        if (_mode == Mode.Leaving) return;     // 收尾中
        EndMarkDragNow();
        if (_editing != null) { CommitText(); return; }
        if (FinishPoly()) return;               // 多边形正在绘制 → Esc/右键 收尾，不退出
        if (CloseTopPanel()) return;
        if (_mode == Mode.Edit)
        {
            if (_selMark != null) { SelectMark(null); return; }
            if (_tool != null) { SetTool(null); return; }
            if (fromRightClick && _marks.Count == 0) { BackToHover(); return; }
        }
        _session!.End(false);
    }
    private void SelectAll()
    {
        // Also works in Hover, where it enters Edit; EnterEdit itself calls SelChanged.
        if (_mode == Mode.Leaving || _mode == Mode.Inactive) return;   // 框选阶段也可用；Inactive 是多屏群组的静默态
        _sel = new Rect(0, 0, _W, _H);
        if (_mode == Mode.Edit) SelChanged(); else EnterEdit();
    }

    // ───── 工具条 ─────

    private void ShowToolbar()
    {
        // Layout is forced first so PlaceToolbar can read real sizes.
        TbBox.UpdateLayout();
        PlaceToolbar(first: true);
        // 第一次调用时面板 ActualWidth 可能还没出来，拿不到实际尺寸就摆不准——布局完成后用真实宽度再摆一次
        if (TbBox.ActualWidth < 1)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // The deferred retry checks state again, because the toolbar may have been hidden
                // or the window closed in the meantime.
                if (!_tbShown || _closed || _mode == Mode.Leaving) return;
                PlaceToolbar(first: true); PositionPanels();
            });
        // The current position jumps straight to the target, so the first frame does not fly in
        // from the origin.
        _tbCur = _tbTarget;        // 首帧直达，避免从 0 飞一段
        _tbShown = true; _tbDimmed = false; GuardToolbarShown();
        PositionPanels();
        TbBox.IsHitTestVisible = true;
        var tg = (TransformGroup)TbBox.RenderTransform;
        var s = (ScaleTransform)tg.Children[0]; var tr = (TranslateTransform)tg.Children[1];
        // The scale origin is the right corner nearest the selection: bottom-right when flipped
        // above it, top-right when below.
        TbBox.RenderTransformOrigin = _tbFlip ? new Point(1, 1) : new Point(1, 0);
        Anim.To(TbBox, OpacityProperty, 1, 110, Anim.Out, from: 0);
        Anim.To(TbShadow, OpacityProperty, 1, 150, Anim.Out, from: 0);
        Anim.To(s, ScaleTransform.ScaleXProperty, 1, 220, Anim.Spring, from: 0.97);
        Anim.To(s, ScaleTransform.ScaleYProperty, 1, 220, Anim.Spring, from: 0.97);
        Anim.To(tr, TranslateTransform.YProperty, 0, 220, Anim.Spring, from: _tbFlip ? 6 : -6);
        // 按钮依次入场
        int i = 0; foreach (var ch in TbRow.Children.OfType<FrameworkElement>())
        {
            // Border children are skipped and do not advance the stagger counter.
            if (ch is Border) continue;
            Anim.To(ch, OpacityProperty, 1, 160, Anim.Out, from: 0, delayMs: i * 4);
            Anim.To((TranslateTransform)ch.RenderTransform, TranslateTransform.YProperty, 0, 160, Anim.Out, from: 3, delayMs: i * 4);
            i++;
        }
    }
    private void HideToolbar()
    {
        _tbShown = false;
        TbBox.IsHitTestVisible = false;
        Fade(TbBox, 0, 100); Fade(TbShadow, 0, 100);
        // Hiding the toolbar also clears the active tool.
        SetTool(null);
    }
    private void DimToolbar(bool dim)
    {
        // Does nothing if the toolbar is hidden or already in the requested state.
        if (!_tbShown || _tbDimmed == dim) return;
        _tbDimmed = dim;
        double to = dim ? 0 : 1;
        Anim.To(TbBox, OpacityProperty, to, dim ? 90 : 130);
        Anim.To(TbShadow, OpacityProperty, to, dim ? 90 : 130);
        TbBox.IsHitTestVisible = !dim;
        // The sub-toolbar, when shown, dims and loses hit-testing along with the toolbar.
        if (_subShown) { Anim.To(SubBox, OpacityProperty, to, dim ? 90 : 130); Anim.To(SubShadow, OpacityProperty, to, dim ? 90 : 130); SubBox.IsHitTestVisible = !dim; }
    }

    /// <summary>工具条 + 子工具条成组摆位：以选区为锚，右缘对齐选区（防截到屏外）</summary>
    private void PlaceToolbar(bool first)
    {
        double tw = TbBox.ActualWidth, th = TbBox.ActualHeight;
        double gap = 46;  // 为子工具条预留的高度
        var sel = _sel;
        // The toolbar is right-aligned to the selection within 8 px margins. Example: _W 1920,
        // width 500, sel.Right 300 gives min(1412, -200), raised to 8.
        double left = Math.Max(8, Math.Min(_W - tw - 8, sel.Right - tw));
        double top = sel.Bottom + 10;
        bool flip = false;
        // The toolbar prefers to sit below the selection, leaving room for the sub-toolbar, then
        // above it, then inside its bottom. Example: _H 1080, th 40, sel.Bottom 1000 gives 1096 >
        // 1072, so it goes above. With sel.Top 30 that gives -20, too high, so top becomes 950
        // with no flip.
        if (top + th + gap > _H - 8)
        {
            top = sel.Top - 10 - th; flip = true;
            if (top - gap < 8) { top = sel.Bottom - th - 10; flip = false; }
        }
        top = Math.Max(8, Math.Min(_H - th - 8, top));
        _tbTarget = new Point(left, top);
        _tbFlip = flip;
        // On later calls only the target changes and _tbCur is left unchanged here.
        if (first) _tbCur = _tbTarget;
        Kick();
    }

    /// <summary>把工具条摆到 _tbCur，并让玻璃面、投影、子工具条和侧列跟随</summary>
    private void PositionPanels()
    {
        Canvas.SetLeft(TbBox, _tbCur.X); Canvas.SetTop(TbBox, _tbCur.Y);
        // 投影盖在工具条下面取圆角 → 用边距容器内缩出发光，工具条遮住的部分变得不可见
        double tw = TbBox.ActualWidth, th = TbBox.ActualHeight;
        // The shadow is inset 2 px on each side, and its size never goes negative.
        Place(TbShadow, new Rect(_tbCur.X + 2, _tbCur.Y + 2, Math.Max(0, tw - 4), Math.Max(0, th - 4)));
        Glass(TbBlur, _tbCur.X, _tbCur.Y, tw, th);
        double sw = SubBox.ActualWidth, sh = SubBox.ActualHeight;
        double sl = _tbCur.X + tw - sw;   // 与工具条右缘对齐
        // The sub-toolbar shares the toolbar's right edge and sits 6 px below it, or 6 px above it
        // when flipped.
        double st = _tbFlip ? _tbCur.Y - 6 - sh : _tbCur.Y + th + 6;
        Canvas.SetLeft(SubBox, sl); Canvas.SetTop(SubBox, st);
        Place(SubShadow, new Rect(sl + 2, st + 2, Math.Max(0, sw - 4), Math.Max(0, sh - 4)));
        Glass(SubBlur, sl, st, sw, sh);
        PositionSidePanels();
    }

    /// <summary>浮在截图上的玻璃面：把模糊底图的 Viewbox 对准面板所在区域</summary>
    private void Glass(System.Windows.Shapes.Rectangle blur, double x, double y, double w, double h)
    {
        if (blur.Fill is not ImageBrush ib) return;
        // Converts overlay units into pixels of the blurred image. Example: _s 2 and _glassK 4
        // give 0.5, so a panel at (100,50) sized 400×40 maps to (50,25,200,20).
        double lx = _s / _glassK;
        var vb = new Rect(x * lx, y * lx, Math.Max(0.01, w * lx), Math.Max(0.01, h * lx));
        // The Viewbox is assigned only when it changes.
        if (ib.Viewbox != vb) ib.Viewbox = vb;
    }

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        var tb = (ToggleButton)sender;
        // Clicking the active tool's button turns the tool off.
        SetTool((string)tb.Tag! == _tool ? null : (string)tb.Tag!);
    }
    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        switch ((string)((FrameworkElement)sender).Tag!)
        {
            case "undo": Undo(); break;
            case "ocr": RunOcr(); break;
            case "translate": RunTranslate(); break;   // 框内 AI 翻译
            case "ai": OpenAi(); break;
            case "record": AskRecord(); break;
            case "scroll": StartScroll(); break;
            case "redact": RunRedact(); break;
            case "pin": if (Features.On("pin")) Finish("pin"); break;
            case "save": Finish("save"); break;
            case "copy": Finish("copy"); break;
            case "close": _session!.End(false); break;
        }
    }

    public void SetTool(string? tool)
    {
        // A tool whose feature switch is off is treated as no tool.
        if (tool != null && !Features.On(tool)) tool = null;   // 功能开关关着的工具不启用
        if (_editing != null) CommitText();
        FinishPoly();   // 切换工具收掉正在画的多边形
        if (_selMark != null && tool != null) SelectMark(null);
        // Only the tool changes; _mode is left unchanged.
        _tool = tool;          // 不动模式
        foreach (var kv in _toolButtons) kv.Value.IsChecked = kv.Key == tool;
        if (tool == "mosaic") PrefetchMosaic();
        // 指示球吸附
        if (tool != null)
        {
            var tb = _toolButtons[tool];
            var xr = tb.TranslatePoint(new Point(0, 0), TbRow).X;
            // On first show, any running animation is cleared and X is set directly, so the
            // indicator appears at the button instead of sliding there.
            if (!_indShown)
            {
                IndMove.BeginAnimation(TranslateTransform.XProperty, null);
                IndMove.X = xr;
                Anim.To(IndScale, ScaleTransform.ScaleXProperty, 1, 200, Anim.Spring, from: 0.6);
                Anim.To(IndScale, ScaleTransform.ScaleYProperty, 1, 200, Anim.Spring, from: 0.6);
                Anim.To(Ind, OpacityProperty, 1, 120);
                _indShown = true;
            }
            else Anim.To(IndMove, TranslateTransform.XProperty, xr, 230, Anim.Spring);
        }
        else if (_indShown)
        {
            // With no tool, the indicator shrinks and fades out.
            Anim.To(IndScale, ScaleTransform.ScaleXProperty, 0.6, 160);
            Anim.To(IndScale, ScaleTransform.ScaleYProperty, 0.6, 160);
            Anim.To(Ind, OpacityProperty, 0, 140);
            _indShown = false;
        }
        RefreshSub();
        UpdateCursor();
        UpdateBrush();
    }

    // ───── 子工具条 ─────
    private void RefreshSub()
    {
        // The sub-toolbar appears only for tools with a size target, and its controls are
        // refreshed before it is shown.
        if (SizeTarget() != null) { SyncSizeUi(); SyncDots(); BuildOpts(); ShowSub(); }
        else HideSub();
    }

    private void ShowSub()
    {
        // If it is already shown, switching tools only updates its content, without the pop-in
        // animation.
        if (_subShown) return;               // 换工具只更新内容，不走弹出动画
        _subShown = true;
        SubBox.IsHitTestVisible = !_tbDimmed;
        SubBox.UpdateLayout();
        PositionPanels();
        var tr = (TranslateTransform)SubBox.RenderTransform;
        // While the toolbar is dimmed, the sub-toolbar opens invisible and cannot be clicked.
        Anim.To(SubBox, OpacityProperty, _tbDimmed ? 0 : 1, 110);
        Anim.To(SubShadow, OpacityProperty, _tbDimmed ? 0 : 1, 140);
        Anim.To(tr, TranslateTransform.YProperty, 0, 170, Anim.Out, from: _tbFlip ? 5 : -5);
    }
    private void HideSub()
    {
        if (!_subShown) return;
        _subShown = false;
        SubBox.IsHitTestVisible = false;
        Fade(SubBox, 0, 120); Fade(SubShadow, 0, 120);
    }
}
