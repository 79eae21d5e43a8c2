/*
 * Routes keyboard input for the fullscreen capture overlay by mode and sets up the static drawing
 * resources it shares: dash patterns, a six-color palette with solid and translucent brushes, and
 * resize-handle position fractions. HandleKey lets a focused text box keep its keys. It then
 * handles Escape and Ctrl+A in every mode, cursor nudging and color copy in Hover mode, and
 * shortcuts, nudges and tool toggles only in Edit mode. Mark copies its state out to a separate
 * object and back in. FrameCoalescer folds repeated requests into one run on the next rendering
 * frame, and PerfMode reports a short label for the current mode and drag state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OldSnap.Core;
using OldSnap.UI;
using static OldSnap.Core.Native;

namespace OldSnap.Capture;

/// Fullscreen snipping overlay: interactive editing of a screenshot.
/// Mode flow: Hover (cursor crosshair) → select (drag) → adjust & edit → finish.
public partial class OverlayWindow : Window
{
    static OverlayWindow()
    {
        LineTools = new[] { "rect", "ellipse", "arrow", "poly", "pen" };
        // WPF dash values are multiples of the stroke thickness, so 3, 2 draws a dash three
        // strokes long followed by a gap two strokes long.
        DashDashed = Frozen(new DoubleCollection { 3, 2 });
        // A dash length of 0.01 leaves almost nothing but the gaps, so the stroke shows as a row
        // of points.
        DashDotted = Frozen(new DoubleCollection { 0.01, 2 });
        DashDashDot = Frozen(new DoubleCollection { 3.2, 1.8, 0.01, 1.8 });
        SelBoxDash = Frozen(new DoubleCollection { 4, 3 });
        BrushCache = new Dictionary<Color, SolidColorBrush>();
        Palette = new[]
        {
            Color.FromRgb(255, 77, 79), Color.FromRgb(255, 181, 71), Color.FromRgb(61, 220, 151),
            Color.FromRgb(77, 155, 255), Color.FromRgb(255, 255, 255), Color.FromRgb(26, 28, 30),
        };
        PaletteBrushes = Palette.Select(c => Frozen(new SolidColorBrush(c))).ToArray();
        // Each soft brush is the palette color at 0.45 alpha and shares its index with
        // PaletteBrushes and Palette.
        PaletteSoftBrushes = Palette.Select(c => Frozen(new SolidColorBrush(Anim.WithAlpha(c, 0.45)))).ToArray();
        // Pair i of HandleFx and HandleFy gives a handle's fraction of the box width and height,
        // going clockwise from the top-left: index 0 is (0,0), index 1 is (0.5,0) at the top
        // middle, and index 3 is (1,0.5) at the right middle.
        HandleFx = new double[] { 0, 0.5, 1, 1, 1, 0.5, 0, 0 };
        HandleFy = new double[] { 0, 0, 0, 0.5, 1, 1, 1, 0.5 };
    }

    /// One annotation; the same object is the data model and the rendered visual.
    private sealed partial class Mark
    {
        public string Type;
        public Color Color;
        public double Size;
        public Point A, B;
        public int Number;
        public int Dash, Fill, Head;
        public bool Bold, Italic;
        public int Align;
        public int TStyle;
        public FrameworkElement El;

        /// <summary>
        /// Pts is copied into a new collection, so later edits to the live points leave the
        /// snapshot unchanged; El is not carried over.
        /// </summary>
        public Mark Snapshot() => new()
        {
            Type = Type, Color = Color, Size = Size, A = A, B = B, Pts = new(Pts), Text = Text,
            Number = Number, Dash = Dash, Fill = Fill, Head = Head, Bold = Bold, Italic = Italic, Align = Align,
            TStyle = TStyle,
        };

        /// <summary>
        /// Type, Number and El are left as they are, so a mark keeps its kind, its number and its
        /// visual when a snapshot is applied.
        /// </summary>
        public void Restore(Mark s)
        {
            Color = s.Color; Size = s.Size; A = s.A; B = s.B; Pts = new(s.Pts); Text = s.Text;
            Dash = s.Dash; Fill = s.Fill; Head = s.Head; Bold = s.Bold; Italic = s.Italic; Align = s.Align;
            TStyle = s.TStyle;
        }

        /// <summary>
        /// Moves both anchors and every point by the same amount; for example, dx=5 and dy=-2 move
        /// A from (10,10) to (15,8).
        /// </summary>
        public void Offset(double dx, double dy)
        {
            A = new Point(A.X + dx, A.Y + dy);
            B = new Point(B.X + dx, B.Y + dy);
            for (int i = 0; i < Pts.Count; i++) Pts[i] = new Point(Pts[i].X + dx, Pts[i].Y + dy);
        }
    }

    /// <summary>
    /// Runs work at most once per rendering frame, however many times Request is called before that
    /// frame; _hooked records whether OnFrame is subscribed.
    /// </summary>
    private sealed class FrameCoalescer(Action work)
    {
        private bool _hooked;

        public void Request()
        {
            // Extra requests made before the frame arrives are dropped, so the handler is never
            // subscribed twice.
            if (_hooked) return;
            _hooked = true;
            CompositionTarget.Rendering += OnFrame;
        }

        private void OnFrame(object? sender, EventArgs e)
        {
            // Unhook first so the work may request another frame.
            Cancel();
            work();
        }

        /// <summary>
        /// Runs any pending work at once instead of waiting for the frame, and does nothing if no
        /// request is pending.
        /// </summary>
        public void Flush()
        {
            if (!_hooked) return;
            Cancel();
            work();
        }

        /// <summary>
        /// Drops pending work without running it.
        /// </summary>
        public void Cancel()
        {
            if (!_hooked) return;
            _hooked = false;
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    public void HandleKey(KeyEventArgs e)
    {
        FlushMove(); Kick();
        // A focused text box owns typing; Escape only commits the annotation being edited or closes the top panel.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (_editing != null) CommitText();
                else CloseTopPanel();
            }
            return;
        }
        // System (Alt) and IME-processed keys report the real key separately.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        // Modifiers come from the live keyboard state, not from the event.
        bool ModC = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool ModS = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Escape reaches Back(false) in every mode once no text box has focus, whatever modifiers
        // are held.
        if (key == Key.Escape) { e.Handled = true; Back(false); return; }
        // Ctrl+A is swallowed even when annotations exist, but it selects everything only when
        // there are none.
        if (ModC && key == Key.A) { e.Handled = true; if (_marks.Count == 0) SelectAll(); return; }

        if (_mode == Mode.Hover)
        {
            // The toast appears only if copying the color text succeeded.
            if (key == Key.C && !ModC) { var hh = CurrentColorText(); if (Output.CopyText(hh)) ToastHost.Show(Lang.T("已复制颜色", "Color copied"), hh); e.Handled = true; return; }
            // The flag flips once per physical press; auto-repeat events fall through and are left
            // unhandled.
            if (key is Key.LeftShift or Key.RightShift) { if (!e.IsRepeat) { _rgb = !_rgb; UpdateMag(); e.Handled = true; return; } }
            if (key == Key.Return && !_target.IsEmpty) { _sel = _target; EnterEdit(); e.Handled = true; return; }
            // Fine cursor placement using Up/Down/Left/Right: one pixel, or ten with Shift
            if (key is Key.Left or Key.Right or Key.Up or Key.Down)
            {
                POINT p = Screens.Cursor();
                int step = ModS ? 10 : 1;
                int dx = key == Key.Left ? -step : key == Key.Right ? step : 0;
                int dy = key == Key.Up ? -step : key == Key.Down ? step : 0;
                // Moves the real cursor in screen pixels; for example, Shift+Left from (100,200)
                // goes to (90,200).
                Native.SetCursorPos(p.X + dx, p.Y + dy);
                e.Handled = true;
            }
            return;
        }
        // Selecting and the other non-edit modes ignore every key below this point.
        if (_mode != Mode.Edit) return;
        // Keys count as handled by default; branches that don't use the key set this back to
        // false.
        e.Handled = true;
        if (ModC && key == Key.Z) { if (ModS) Redo(); else Undo(); return; }
        if (ModC && key == Key.Y) { Redo(); return; }
        if (ModC && key == Key.S) { Finish("save"); return; }
        if (ModC && key == Key.C) { if (!CopySelectedText()) Finish("copy"); return; }
        if (ModC && key == Key.T) { if (Features.On("pin")) Finish("pin"); return; }
        // Enter first tries to close an open polygon, and it finishes the capture only when
        // FinishPoly returns false.
        if (key == Key.Return) { if (!FinishPoly()) Finish("copy"); return; }
        // With no annotation selected, Delete and Backspace fall through to the switch default and
        // stay unhandled.
        if (key is Key.Delete or Key.Back) { if (_selMark != null) { DeleteMark(_selMark); return; } }

        // Arrows nudge the selected annotation or the selection (10px with Shift); Ctrl+arrow resizes the selection.
        if (key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            double step = ModS ? 10 : 1;
            double dx = key == Key.Right ? step : key == Key.Left ? -step : 0;
            double dy = key == Key.Down ? step : key == Key.Up ? -step : 0;
            if (_selMark != null)
            {
                NudgeSelected(dx, dy);
                return;
            }
            else if (ModC)
            {
                // Resizing keeps the top-left corner fixed and never goes below 2 px; for example,
                // width 2 stays 2 after Ctrl+Left.
                _sel = Clamp(new Rect(_sel.X, _sel.Y, Math.Max(2, _sel.Width + dx), Math.Max(2, _sel.Height + dy)));
            }
            else
            {
                // Moving keeps the size and limits X to the range from 0 to _W minus the width;
                // with _W 1920, width 400 and X 1515, Shift+Right gives min(1520, 1525) = 1520.
                _sel = new Rect(
                    Math.Max(0, Math.Min(_W - _sel.Width, _sel.X + dx)),
                    Math.Max(0, Math.Min(_H - _sel.Height, _sel.Y + dy)),
                    _sel.Width, _sel.Height);
            }
            SelChanged();
            return;
        }
        // Other Ctrl combinations pass on to other handlers.
        if (ModC) { e.Handled = false; return; }
        // A globally disabled feature should not change tools when its hotkey is pressed.
        string fk = FeatureOfKey(key);
        if (fk != null && !Features.On(fk)) { e.Handled = false; return; }
        switch (key)
        {
            // Pressing the key of the active tool passes null, which turns the tool off.
            case Key.R: SetTool(_tool == "rect" ? null : "rect"); break;           // Toggle: press again to select annotation
            case Key.E: SetTool(_tool == "ellipse" ? null : "ellipse"); break;
            case Key.A: SetTool(_tool == "arrow" ? null : "arrow"); break;
            case Key.P: SetTool(_tool == "pen" ? null : "pen"); break;
            case Key.H: SetTool(_tool == "hl" ? null : "hl"); break;
            case Key.N: SetTool(_tool == "number" ? null : "number"); break;
            case Key.T: SetTool(_tool == "text" ? null : "text"); break;
            case Key.M: SetTool(_tool == "mosaic" ? null : "mosaic"); break;
            case Key.L: SetTool(_tool == "poly" ? null : "poly"); break;
            case Key.X: SetTool(_tool == "eraser" ? null : "eraser"); break;
            case Key.O: RunOcr(); break;
            case Key.Y: RunTranslate(); break;
            case Key.I: OpenAi(); break;
            case Key.V: AskRecord(); break;
            case Key.S: StartScroll(); break;
            case Key.B: RunRedact(); break;
            case Key.F: Finish("pin"); break;
            case Key.OemOpenBrackets:
                // The step is the fourth value in the range entry for the current size target;
                // nothing happens when SizeTarget does not return a string.
                if (SizeTarget() is string sm) SetSize(CurrentSize() - AppSettings.Ranges[sm][3], true);
                break;
            case Key.OemCloseBrackets:
                if (SizeTarget() is string sp) SetSize(CurrentSize() + AppSettings.Ranges[sp][3], true);
                break;
            case Key.LeftAlt:
            case Key.RightAlt:
                UpdateCursor();
                break;
            default: e.Handled = false; break;
        }
    }

    /// <summary>
    /// Returns null once the overlay is closed, or when it is idle in Hover or Inactive mode with
    /// the mouse outside it.
    /// </summary>
    public string PerfMode
    {
        get
        {
            if (_closed) return null;
            switch (_mode)
            {
                case Mode.Leaving: return "leaving";
                case Mode.Inactive: return _mouseInside ? "inactive" : null;
                case Mode.Hover: return _mouseInside ? "hover" : null;
                case Mode.Selecting: return "select";
                default:
                    switch (_drag)
                    {
                        // The label names the type of the mark being drawn, then falls back to the
                        // current tool, then to "?".
                        case Drag.Draw: return "draw:" + (_drawing?.Type ?? _tool ?? "?");
                        case Drag.MarkMove: return "drag-mark";
                        case Drag.MarkHandle: return "reshape-mark";
                        case Drag.Move: return "move-sel";
                        case Drag.Resize: return "resize-sel";
                        case Drag.Erase: return "erase";
                        // When both panels are open, the AI panel is reported, since it is checked
                        // before OCR.
                        default: return _aiShown ? "edit+ai" : _ocrShown ? "edit+ocr" : "edit";
                    }
            }
        }
    }
}
