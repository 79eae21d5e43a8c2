/*
 * Turns mouse and keyboard input on the capture overlay into annotation marks (boxes, ellipses,
 * mosaics, arrows, polylines, pen and highlighter strokes, numbers, text), and lets the user
 * hit-test, select, move, reshape, restyle, erase and delete them. A mark being drawn lives in
 * _drawing until DrawEnd or FinishPoly adds it to _marks and pushes an Op with its snapshot and
 * list index. Edits take a Snapshot first and call PushModify only when the result differs. Drags
 * run BeginMarkMove or BeginMarkHandle, then MarkMoveTo or MarkHandleTo per move, then
 * EndMarkDrag. Number marks are renumbered in list order after removals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.Capture
{
    public partial class OverlayWindow
    {
        // 折线
        private Point PolyPoint(Point p)
        {
            // Shift snaps to 45° only once a vertex is fixed: the last entry in Pts is the
            // rubber-band end, so the anchor is the point before it.
            if (_drawing == null || _drawing.Pts.Count < 2 || !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                return p;
            return Snap45(_drawing.Pts[_drawing.Pts.Count - 2], p);
        }
        private void PolyRubber()
        {
            if (_drawing == null || _drawing.Type != "poly") return;
            // The last point follows the mouse on every call while all earlier vertices stay put,
            // which gives the live rubber-band segment.
            _drawing.Pts[_drawing.Pts.Count - 1] = PolyPoint(_mouse);
            RenderMark(_drawing);
        }
        /// 回车确认折线，返回是否确认了一条
        private bool FinishPoly()
        {
            var m = _drawing;
            if (m == null || m.Type != "poly") return false;
            _drawing = null;
            if (m.Pts.Count > 1) m.Pts.RemoveAt(m.Pts.Count - 1);           // 去掉橡皮线段的端点
            // Walks backwards so RemoveAt never shifts an index still to be visited; e.g.
            // (0,0),(1,0),(10,0) drops (1,0), which is 1 px from its predecessor.
            for (int i = m.Pts.Count - 1; i > 0; i--)
                if ((m.Pts[i] - m.Pts[i - 1]).Length < 2) m.Pts.RemoveAt(i);
            // Fewer than two usable vertices leaves nothing to keep, so the element is removed and
            // no undo entry is made, yet true is still returned because a pending polyline was
            // consumed.
            if (m.Pts.Count < 2) { Ann.Children.Remove(m.El); return true; }
            RenderMark(m);
            _marks.Add(m);
            // Records the addition with the mark's final state and its position at the end of
            // _marks.
            PushOp(new Op { M = m, After = m.Snapshot(), Index = _marks.Count - 1 });
            SelectMark(m);
            return true;
        }

        // ===== 绘制 =====
        private void DrawMove(bool shift)
        {
            var m = _drawing;
            if (m == null) return;
            var p = _mouse;
            switch (m.Type)
            {
                case "rect": case "ellipse": case "mosaic":
                    // Box-like marks keep only two corners, A fixed at the press and B following
                    // the mouse; Shift passes the corner through Square.
                    m.B = shift ? Square(m.A, p) : p; break;
                case "arrow": m.B = shift ? Snap45(m.A, p) : p; break;
                case "hl": case "pen":
                    // Shift on the highlighter replaces the whole stroke with one horizontal
                    // segment at A's height, ending at the mouse X.
                    if (m.Type == "hl" && shift) { m.Pts = new List<Point> { m.A, new Point(p.X, m.A.Y) }; break; }
                    var last = m.Pts[m.Pts.Count - 1];
                    // A point is added only when it is more than 1.5 px away in summed X and Y
                    // distance, e.g. a move of (1, 0.4) sums to 1.4 and is skipped. Strokes are
                    // drawn through DrawPenIncremental and the method returns before the full
                    // RenderMark below.
                    if (Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y) > 1.5)
                    { m.Pts.Add(p); DrawPenIncremental(m); }
                    return;
            }
            RenderMark(m);
        }
        private void DrawEnd()
        {
            var m = _drawing;
            _drawing = null;
            _penTail = null;
            if (m == null) return;
            // When the element is a Canvas holding more than one child, the mark is rendered once
            // more in full before it is kept.
            if (m.El is Canvas pc && pc.Children.Count > 1) RenderMark(m);
            // 太小视为误操作
            bool tiny = false;
            // The size test needs both sides under 3 px, so a 2×50 box is kept; pen, highlighter,
            // poly and text marks are never treated as tiny here.
            if (m.Type == "rect" || m.Type == "ellipse" || m.Type == "mosaic")
            { var r = Norm(m.A, m.B); tiny = r.Width < 3 && r.Height < 3; }
            if (m.Type == "arrow") tiny = (m.B - m.A).Length < 6;
            if (tiny) { Ann.Children.Remove(m.El); return; }
            _marks.Add(m);
            PushOp(new Op { M = m, After = m.Snapshot(), Index = _marks.Count - 1 });
            SelectMark(m);
        }

        // ===== 橡皮：实时擦除并合并为一步撤销 =====
        private void EraseAt(Point p)
        {
            // Half the eraser size is passed to Hit as extra tolerance, so a larger eraser catches
            // marks from farther away.
            double tol = App.Settings.SizeOf("eraser") / 2.0;
            // Iterating from the end means each recorded Index matches the list at the moment of
            // removal, and lower indices are not disturbed by removals in this pass.
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                var m = _marks[i];
                // The text mark open in the editor is never erased.
                if (m == _editingMark || !Hit(m, p, tol)) continue;
                if (_selMark == m) SelectMark(null);
                _marks.RemoveAt(i);
                // _erased is used without a null check, so a list must already be assigned before
                // erasing starts; EraseEnd sets it back to null.
                _erased.Add(new Op { M = m, Before = m.Snapshot(), Index = i });
                // The element is held in a local so the completion callback removes this mark's
                // element even after the loop moves on.
                FrameworkElement el = m.El;   // 渐隐到透明后移除
                Anim.To(el, UIElement.OpacityProperty, 0, 160, Anim.Out, null, 0, () =>
                {
                    Ann.Children.Remove(el);
                    // Clearing the animation and resetting Opacity to 1 means the element shows at
                    // full opacity if it is added back later.
                    el.BeginAnimation(UIElement.OpacityProperty, null);
                    el.Opacity = 1;
                });
            }
        }
        private void EraseEnd()
        {
            if (_erased != null && _erased.Count > 0)
            {
                // All marks erased during one stroke go into a single grouped Op, and numbers are
                // compacted once at the end rather than per mark.
                PushOp(new Op { Group = _erased });
                Renumber();
            }
            _erased = null;
        }

        // ===== 文本 =====
        private void StartText(Point p, Mark existing)
        {
            // Only one text editor may be open; an open one is committed before another starts.
            if (_editing != null) CommitText();
            SelectMark(null);
            var m = existing;
            if (m == null)
            {
                double size = App.Settings.SizeOf("text");
                // The element's top-left is put 2 px left of and 0.7×size above the click; with
                // size 20 at (100,100) it lands at (98,86).
                m = NewMark("text", new Point(p.X - 2, p.Y - size * 0.7));
                RenderMark(m);
                Ann.Children.Add(m.El);
                // A null _editingBefore marks a brand-new text; CommitText then relies on it not
                // yet being in _marks.
                _editingBefore = null;
            }
            else
            {
                // The pre-edit state is kept so the whole editing session can become one modify
                // entry, or be restored before deletion.
                _editingBefore = m.Snapshot();
            }
            var tb = TextEditor(m);
            _editing = tb; _editingMark = m;
            TextView(m).Visibility = Visibility.Hidden;
            tb.Visibility = Visibility.Visible;
            tb.Text = m.Text;
            // The mark element takes hit testing only while its editor is open; CommitText turns
            // it off again.
            m.El.IsHitTestVisible = true;
            TextShell(m).BorderBrush = new SolidColorBrush(m.Color.WithAlpha(0.6));
            RefreshSub();
            // Focus is posted at Input priority so the editor, just made visible, can accept
            // focus; an existing text is fully selected, while a new one puts the caret at the
            // end.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tb.Focus(); Keyboard.Focus(tb);
                if (existing != null) tb.SelectAll();
                else tb.CaretIndex = tb.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        private void CommitText()
        {
            var tb = _editing; var m = _editingMark;
            // Fields are cleared before any other work, so a nested call sees no open editor and
            // returns at once.
            _editing = null; _editingMark = null;
            if (tb == null || m == null) return;
            m.Text = tb.Text;
            tb.Visibility = Visibility.Collapsed;
            TextView(m).Visibility = Visibility.Visible;
            m.El.IsHitTestVisible = false;
            TextShell(m).BorderBrush = Brushes.Transparent;
            RenderText(m);
            // A mark not yet in _marks was created by StartText and has no undo history; emptying
            // it just drops the element. An existing mark gets its text back before it is deleted,
            // so undo restores the text it had before the edit.
            bool isNew = !_marks.Contains(m);
            if (string.IsNullOrWhiteSpace(m.Text))
            {
                if (isNew) Ann.Children.Remove(m.El);
                else { m.Restore(_editingBefore); DeleteMark(m); }
            }
            else if (isNew)
            {
                _marks.Add(m);
                PushOp(new Op { M = m, After = m.Snapshot(), Index = _marks.Count - 1 });
                SelectMark(m);
            }
            else if (_editingBefore != null && !_editingBefore.Same(m))
            {
                PushModify(m, _editingBefore, null);
                SelectMark(m);
            }
            _editingBefore = null;
            RefreshSub();
            // Keyboard focus goes back to the window so shortcuts work again after editing.
            Keyboard.Focus(this); Focus();
        }

        // ===== 命中 =====
        private Mark HitMark(Point p)
        {
            // Points outside the selection rectangle _sel never hit a mark.
            if (!_sel.Contains(p)) return null;
            // Later marks sit on top, so scanning from the end returns the topmost hit.
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                var m = _marks[i];
                if (m == _editingMark) continue;
                if (Hit(m, p, 0)) return m;
            }
            return null;
        }
        private bool Hit(Mark m, Point p, double extra)
        {
            // The base tolerance grows with stroke width but is at least 5: size 4 gives 6, size 1
            // gives 5.
            double tol = Math.Max(5, m.Size / 2.0 + 4) + extra;
            switch (m.Type)
            {
                case "rect":
                    var r = Norm(m.A, m.B);
                    var outer = r; outer.Inflate(tol, tol);
                    if (!outer.Contains(p)) return false;
                    // Filled boxes, or boxes too thin to have a hollow centre, count over their
                    // whole area; otherwise only the band along the border does, e.g. a 100×100
                    // box with tol 6 misses inside its central 88×88.
                    if (m.Fill > 0 || r.Width < 2 * tol || r.Height < 2 * tol) return true;
                    var inner = r; inner.Inflate(-tol, -tol);
                    return !inner.Contains(p);
                case "ellipse":
                    var b = Norm(m.A, m.B);
                    double rx = Math.Max(1, b.Width / 2), ry = Math.Max(1, b.Height / 2);
                    // The point is scaled to the unit circle, so v is 1 on the outline and below 1
                    // inside.
                    double dx = (p.X - (b.X + rx)) / rx, dy = (p.Y - (b.Y + ry)) / ry;
                    double v = Math.Sqrt(dx * dx + dy * dy);
                    if (m.Fill > 0 && v <= 1) return true;
                    // |v−1| times the smaller radius approximates pixel distance from the outline:
                    // with both radii 50, v = 1.1 is about 5 px off and hits at tol 6. Ellipses
                    // whose smaller radius is under 1.5×tol also hit anywhere inside.
                    return Math.Abs(v - 1) * Math.Min(rx, ry) <= tol || (Math.Min(rx, ry) < tol * 1.5 && v <= 1);
                case "mosaic":
                    // A mosaic counts across its whole area and ignores the stroke tolerance; only
                    // the caller's extra is added.
                    var mr = Norm(m.A, m.B); mr.Inflate(extra, extra);
                    return mr.Contains(p);
                case "arrow":
                    // Arrows get their own wider reach so the head is easy to grab: size 4 allows
                    // 9.4 px from the shaft.
                    return DistSeg(p, m.A, m.B) <= Math.Max(6, m.Size * 1.6 + 3) + extra;
                case "poly": case "pen": case "hl":
                    // A single-point stroke is tested as a disc around that point.
                    if (m.Pts.Count == 1) return (p - m.Pts[0]).Length <= tol;
                    for (int i = 0; i < m.Pts.Count - 1; i++)
                        if (DistSeg(p, m.Pts[i], m.Pts[i + 1]) <= tol) return true;
                    return false;
                case "number":
                    return (p - m.A).Length <= m.Size / 2.0 + 2 + extra;
                case "text":
                    var tr = TextBounds(m); tr.Inflate(extra, extra);
                    return tr.Contains(p);
            }
            return false;
        }
        private static double DistSeg(Point p, Point a, Point b)
        {
            var ab = b - a; double l2 = ab.LengthSquared;
            // A segment shorter than 0.01 px is treated as a point to avoid dividing by almost
            // zero.
            if (l2 < 0.0001) return (p - a).Length;
            // t is the projection of p onto the segment clamped to [0,1]; for a=(0,0), b=(10,0),
            // p=(15,3) it clamps from 1.5 to 1, giving distance √34 ≈ 5.83 to b.
            double t = Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / l2));
            return (p - (a + ab * t)).Length;
        }
        private static Rect TextBounds(Mark m)
        {
            // Minimum width 16 and height Size keep empty or not-yet-measured text clickable.
            return new Rect(Canvas.GetLeft(m.El), Canvas.GetTop(m.El),
                Math.Max(16, m.El.ActualWidth), Math.Max(m.Size, m.El.ActualHeight));
        }

        // ===== 选中与调整 =====
        private Rect BoundsOf(Mark m)
        {
            switch (m.Type)
            {
                case "rect": case "ellipse":
                    { var r = Norm(m.A, m.B); r.Inflate(m.Size / 2.0, m.Size / 2.0); return r; }
                case "mosaic": return Norm(m.A, m.B);
                case "arrow":
                    { var r = Norm(m.A, m.B); r.Inflate(m.Size * 1.5 + 4, m.Size * 1.5 + 4); return r; }
                case "poly": case "pen": case "hl":
                    {
                        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                        foreach (var p in m.Pts)
                        { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
                        var r = new Rect(new Point(x0, y0), new Point(x1, y1));
                        r.Inflate(m.Size / 2.0, m.Size / 2.0); return r;
                    }
                case "number":
                    return new Rect(m.A.X - m.Size / 2, m.A.Y - m.Size / 2, m.Size, m.Size);
                case "text":
                    // Forces layout so ActualWidth and ActualHeight reflect the current text
                    // before measuring.
                    m.El.UpdateLayout();
                    return TextBounds(m);
            }
            return Rect.Empty;
        }
        private List<Point> HandlePoints(Mark m)
        {
            var pts = new List<Point>();
            if (m.Type == "rect" || m.Type == "ellipse" || m.Type == "mosaic")
            {
                var r = Norm(m.A, m.B);
                // Corners are listed clockwise from top-left, so the opposite of handle i is
                // (i+2)%4, which MarkHandleTo relies on.
                pts.Add(r.TopLeft); pts.Add(r.TopRight); pts.Add(r.BottomRight); pts.Add(r.BottomLeft);
            }
            else if (m.Type == "arrow") { pts.Add(m.A); pts.Add(m.B); }
            else if (m.Type == "poly") pts.AddRange(m.Pts);
            // Pen, highlighter, number and text marks get no handles and show only the dashed box.
            return pts;
        }
        private void SelectMark(Mark m)
        {
            _selMark = m;
            RefreshMarkUi(); RefreshSub(); UpdateBrush(); UpdateCursor();
        }
        private void EnsureMarkLayer()
        {
            if (_markLayer != null) return;
            _markLayer = new Canvas();
            // Inserting at index 0 keeps the selection layer beneath any other MarkUi children.
            MarkUi.Children.Insert(0, _markLayer);
            _markBox = new Rectangle { StrokeThickness = 1, StrokeDashArray = SelBoxDash, IsHitTestVisible = false,
                Visibility = Visibility.Collapsed };
            // A resource reference lets the dashed box follow the current AccentBrush.
            _markBox.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            _markLayer.Children.Add(_markBox);
        }
        private void RefreshMarkUi()
        {
            EnsureMarkLayer();
            var m = _selMark;
            var b = Rect.Empty;
            // The box and handles appear only in Edit mode; in any other mode the selection is
            // hidden.
            if (m != null && _mode == Mode.Edit) b = BoundsOf(m);
            if (b.IsEmpty)
            {
                _markBox.Visibility = Visibility.Collapsed;
                foreach (var h in _markHandles) h.Visibility = Visibility.Collapsed;
                return;
            }
            b.Inflate(4, 4);
            Place(_markBox, b);
            _markBox.Visibility = Visibility.Visible;
            var pts = HandlePoints(m);
            for (int i = 0; i < pts.Count; i++)
            {
                Border h;
                // Handle borders are created on demand and reused by index; each is an 18×18
                // transparent hit area around a 9 px dot, centred by the −9 offsets and tagged
                // "mk" plus its index.
                if (i < _markHandles.Count) h = _markHandles[i];
                else
                {
                    var dot = new Ellipse { Width = 9, Height = 9, Fill = Brushes.White, StrokeThickness = 1.5, IsHitTestVisible = false };
                    dot.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                    h = new Border { Width = 18, Height = 18, Background = Brushes.Transparent,
                        Tag = "mk" + i, Child = dot, Cursor = Cursors.Cross };
                    _markHandles.Add(h);
                    _markLayer.Children.Add(h);
                }
                h.Visibility = Visibility.Visible;
                Canvas.SetLeft(h, pts[i].X - 9); Canvas.SetTop(h, pts[i].Y - 9);
            }
            // Handles beyond what this mark needs stay in the layer but are hidden.
            for (int i = pts.Count; i < _markHandles.Count; i++) _markHandles[i].Visibility = Visibility.Collapsed;
        }
        private void BeginMarkMove(Mark m, Point p)
        {
            SelectMark(m);
            _before = m.Snapshot();
            _dragMark = m;
            // Every mark but a mosaic is moved visually through a RenderTransform during the drag;
            // a mosaic goes through Restore, Offset and RenderMark on each move.
            _dragByTransform = m.Type != "mosaic" && m.El != null;
            if (_dragByTransform)
            {
                _dragTT = new TranslateTransform();
                // ReadLocalValue returns UnsetValue when no local transform exists, so the cast
                // gives null; an existing transform is kept and the drag translation is appended
                // after it.
                _dragPrevTransform = m.El.ReadLocalValue(UIElement.RenderTransformProperty) as Transform;
                m.El.RenderTransform = _dragPrevTransform == null
                    ? (Transform)_dragTT
                    : new TransformGroup { Children = { _dragPrevTransform, _dragTT } };
                EnsureMarkLayer();
                // The same TranslateTransform moves the selection box and handles, so they track
                // the mark with no re-layout.
                _markLayer.RenderTransform = _dragTT;
            }
            BeginDrag(Drag.MarkMove, p);
            Cursor = Cursors.SizeAll;
        }
        private void BeginMarkHandle(int idx, Point p)
        {
            _handleIdx = idx;
            // Requires a selected mark; handle drags always rebuild geometry, never use the
            // transform.
            _before = _selMark.Snapshot();
            _dragMark = _selMark;
            _dragByTransform = false;
            BeginDrag(Drag.MarkHandle, p);
        }
        private void MarkMoveTo(Point p)
        {
            var m = _dragMark ?? _selMark;
            if (m == null || _before == null) return;
            if (_dragByTransform)
            {
                // Only the shared translation changes here; the mark's data is updated once in
                // EndMarkDrag.
                _dragTT.X = p.X - _dragStart.X;
                _dragTT.Y = p.Y - _dragStart.Y;
                return;
            }
            // Restoring first means each move applies the total offset from the drag start instead
            // of adding up: start (10,10), mouse (25,13) gives (15,3) from the original.
            m.Restore(_before);
            m.Offset(p.X - _dragStart.X, p.Y - _dragStart.Y);
            RenderMark(m);
            RefreshMarkUi();
        }
        private void MarkHandleTo(Point p, bool shift)
        {
            var m = _dragMark ?? _selMark;
            if (m == null || _before == null) return;
            m.Restore(_before);
            if (m.Type == "arrow")
            {
                // Handle 0 is A, with B as the anchor for the 45° snap; handle 1 is B, anchored on
                // A.
                if (_handleIdx == 0) m.A = shift ? Snap45(m.B, p) : p;
                else m.B = shift ? Snap45(m.A, p) : p;
            }
            else if (m.Type == "poly")
            {
                if (_handleIdx >= 0 && _handleIdx < m.Pts.Count)
                {
                    // Each vertex snaps against the one before it; the first vertex uses the
                    // second, or itself when it is the only one.
                    var anchor = _handleIdx > 0 ? m.Pts[_handleIdx - 1] : m.Pts[Math.Min(1, m.Pts.Count - 1)];
                    m.Pts[_handleIdx] = shift ? Snap45(anchor, p) : p;
                }
            }
            else
            {
                var nb = Norm(_before.A, _before.B);
                // The corner opposite the dragged handle stays fixed: dragging handle 0, top-left,
                // anchors bottom-right. A and B are rewritten as anchor and mouse point, so they
                // may no longer be the same corners as before.
                var anchor = new[] { nb.TopLeft, nb.TopRight, nb.BottomRight, nb.BottomLeft }[(_handleIdx + 2) % 4];
                m.A = anchor;
                m.B = shift ? Square(anchor, p) : p;
            }
            RenderMark(m);
            RefreshMarkUi();
        }
        private void EndMarkDrag()
        {
            var m = _dragMark ?? _selMark;
            if (_dragByTransform)
            {
                // The offset is read before the transform is dropped, then written into the mark's
                // points so the element can draw at rest without a transform.
                double dx = _dragTT?.X ?? 0, dy = _dragTT?.Y ?? 0;
                if (m?.El != null)
                {
                    if (_dragPrevTransform != null) m.El.RenderTransform = _dragPrevTransform;
                    else m.El.ClearValue(UIElement.RenderTransformProperty);
                }
                if (_markLayer != null) _markLayer.RenderTransform = null;
                if (m != null && _before != null) { m.Restore(_before); m.Offset(dx, dy); RenderMark(m); }
            }
            _dragByTransform = false;
            _dragPrevTransform = null;
            _dragTT = null;
            _dragMark = null;
            // A click that did not move or reshape the mark leaves the snapshot equal and adds no
            // undo entry.
            if (m != null && _before != null && !_before.Same(m)) PushModify(m, _before, null);
            _before = null;
            RefreshMarkUi();
        }

        // 拖动中松手偶发收不到事件：用轮询兜底结束拖动，
        // 否则残留的工具栏阴影会一直被紧急抬高。
        private void EndMarkDragNow()
        {
            // Only mark drags are ended here; other drag kinds are left to their own handlers.
            if (_drag != Drag.MarkMove && _drag != Drag.MarkHandle) return;
            _releaseWatch?.Stop();
            _drag = Drag.None;
            if (Root.IsMouseCaptured) Root.ReleaseMouseCapture();
            DimToolbar(false);
            EndMarkDrag();
        }

        // ===== 选中标注的属性后处理 =====
        private void EditSelected(Action<Mark> change, string kind = null)
        {
            var m = _editingMark ?? _selMark;
            if (m == null) return;
            var before = m.Snapshot();
            change(m);
            RenderMark(m);
            RefreshMarkUi();
            // Changes to the text under edit are not recorded here; CommitText records the whole
            // session against _editingBefore.
            if (m != _editingMark && !before.Same(m)) PushModify(m, before, kind);
        }
        private void ResizeSelected(double v) => EditSelected(m => m.Size = v, kind: "size");
        private void RecolorSelected(Color c) => EditSelected(m => m.Color = c);
        private void NudgeSelected(double dx, double dy) => EditSelected(m => m.Offset(dx, dy), kind: "nudge");
        private void DeleteMark(Mark m)
        {
            // An active drag on this mark is ended first so its transforms and drag state are
            // released before the mark leaves the list.
            if (m == _dragMark) EndMarkDragNow();
            int i = _marks.IndexOf(m);
            if (i < 0) return;
            if (_selMark == m) SelectMark(null);
            _marks.RemoveAt(i);
            Ann.Children.Remove(m.El);
            // Records the removal with the mark's state and former index.
            PushOp(new Op { M = m, Before = m.Snapshot(), Index = i });
            Renumber();
        }
        private void Renumber()
        {
            int n = 1;
            foreach (var m in _marks)
                if (m.Type == "number") { if (m.Number != n) { m.Number = n; RenderMark(m); } n++; }
        }

        // ===== 选项栏 =====
        private void BuildOpts()
        {
            Opts.Children.Clear();
            string type = SizeTarget();
            if (type == null) return;
            // Buttons show the edited or selected mark's values, or the stored defaults when
            // nothing is selected. Each click handler holds the m seen at build time, which is why
            // SetStyle rebuilds the bar after every change.
            var m = _editingMark ?? _selMark;
            var s = App.Settings;
            if (LineTools.Contains(type))
            {
                int dash = m != null ? m.Dash : s.StyleOf(DashKey(type));
                Opts.Children.Add(OptButton(DashIcon(dash),
                    Lang.T("线型：", "Line: ") + DashName(dash), false,
                    () => { int d = NextDash(m?.Dash ?? dash); SetStyle(type, "dash", d); }));
            }
            if (type == "rect" || type == "ellipse")
            {
                int fill = m != null ? m.Fill : s.StyleOf(FillKey(type));
                Opts.Children.Add(OptButton(FillIcon(type, fill),
                    Lang.T("填充：", "Fill: ") + FillName(fill), fill > 0,
                    () => { int f = ((m?.Fill ?? fill) + 1) % 3; SetStyle(type, "fill", f); }));
            }
            if (type == "arrow")
            {
                int head = m != null ? m.Head : s.StyleOf("head");
                Opts.Children.Add(OptButton(HeadIcon(head),
                    Lang.T("箭头：", "Arrow: ") + HeadName(head), false,
                    () => { int h = ((m?.Head ?? head) + 1) % 3; SetStyle(type, "head", h); }));
            }
            if (type == "text")
            {
                bool bold = m != null ? m.Bold : s.StyleOf("t.bold") == 1;
                bool italic = m != null ? m.Italic : s.StyleOf("t.italic") == 1;
                int align = m != null ? m.Align : s.StyleOf("t.align");
                int style = m != null ? m.TStyle : s.StyleOf("t.style", 1);
                Opts.Children.Add(OptButton(Glyph("B", true, false), Lang.T("加粗", "Bold"), bold,
                    () => { if (m != null) { bool v = !m.Bold; EditSelected(x => x.Bold = v); SyncTextView(m); } else SetStyle(type, "bold", (m?.Bold ?? bold) ? 0 : 1); }));
                Opts.Children.Add(OptButton(Glyph("I", false, true), Lang.T("斜体", "Italic"), italic,
                    () => { if (m != null) { bool v = !m.Italic; EditSelected(x => x.Italic = v); SyncTextView(m); } else SetStyle(type, "italic", (m?.Italic ?? italic) ? 0 : 1); }));
                for (int a = 0; a < 3; a++)
                {
                    int alignment = a;
                    Opts.Children.Add(OptButton(AlignIcon(alignment),
                        new[] { Lang.T("居左", "Left"), Lang.T("居中", "Center"), Lang.T("居右", "Right") }[alignment],
                        align == alignment, () => { if (m != null) { EditSelected(x => x.Align = alignment); SyncTextView(m); } else SetStyle(type, "align", alignment); }));
                }
                Opts.Children.Add(OptButton(TextStyleIcon(style),
                    Lang.T("样式：", "Style: ") + TextStyleName(style), style > 0,
                    () => { int t = ((m?.TStyle ?? style) + 1) % 3;
                        if (m != null) { EditSelected(x => x.TStyle = t); SyncTextView(m); } else SetStyle(type, "tstyle", t); }));
            }
        }
        private void SetStyle(string type, string prop, int v)
        {
            var s = App.Settings;
            switch (prop)
            {
                // The stored default is updated first, so the next new mark of this type uses the
                // same choice.
                case "dash": s.Styles[DashKey(type)] = v; break;
                case "fill": s.Styles[FillKey(type)] = v; break;
                case "head": s.Styles["head"] = v; break;
                case "bold": s.Styles["t.bold"] = v; break;
                case "italic": s.Styles["t.italic"] = v; break;
                case "align": s.Styles["t.align"] = v; break;
                case "tstyle": s.Styles["t.style"] = v; break;
            }
            // The same value is then applied to the mark being edited or selected through
            // EditSelected, which records undo when it changes.
            if (_editingMark != null || _selMark != null)
                EditSelected(m =>
                {
                    switch (prop)
                    {
                        case "dash": m.Dash = v; break;
                        case "fill": m.Fill = v; break;
                        case "head": m.Head = v; break;
                        case "bold": m.Bold = v == 1; break;
                        case "italic": m.Italic = v == 1; break;
                        case "align": m.Align = v; break;
                        case "tstyle": m.TStyle = v; break;
                    }
                });
            BuildOpts();
            // The bar is rebuilt and laid out at once so its new size is current straight away.
            SubBox.UpdateLayout();
        }

        private Button OptButton(UIElement icon, string tip, bool on, Action click)
        {
            var b = new Button { Style = (Style)FindResource("DotButton"), Content = icon, ToolTip = tip };
            // Active options use the accent colour, others the toolbar foreground, both as
            // resource references.
            if (on) b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            else b.SetResourceReference(Control.ForegroundProperty, "TbFg");
            b.Click += (_, _) => click();
            return b;
        }
        /// <summary>
        /// Index order matches the dash codes 0 to 3; FillName likewise matches fill codes 0 to 2.
        /// </summary>
        private static string DashName(int d) => new[] { Lang.T("实线", "Solid"), Lang.T("虚线", "Dashed"), Lang.T("点线", "Dotted"), Lang.T("点划线", "Dash-dot") }[d];
        private static string FillName(int f) => new[] { Lang.T("不填充", "None"), Lang.T("半透明", "Translucent"), Lang.T("实心", "Solid") }[f];
    }
}
