/*
 * Builds the small vector and text icons for the annotation toolbar, keeps the undo and redo
 * history of marks, shows and hides the redaction chip, hands off to scrolling capture, and sets
 * up the window. Icons bind their stroke or fill to the Foreground of the nearest ancestor
 * Control, so they take the color of the control hosting them. Edits go onto _undo through PushOp
 * or PushModify. Undo and Redo pop an Op, replay its Before or After snapshot through Apply, and
 * move it to the other stack. A window is either built fully by the public constructor or built
 * bare by the internal one and wired later with Attach, which also starts a background glass bake
 * whose result is applied on the dispatcher.
 */
using OldSnap.Core;
using OldSnap.Core.Gpu;
using static OldSnap.Core.Native;
using OldSnap.UI;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Collections.Generic;
using Path = System.Windows.Shapes.Path;

namespace OldSnap.Capture;

public partial class OverlayWindow
{
    /// <summary>
    /// Indexes a fixed five-entry array, so h must be 0 to 4; any other value throws
    /// IndexOutOfRangeException.
    /// </summary>
    static string HeadName(int h) => new[]
    {
        Lang.T("渐细", "Tapered"), Lang.T("实心头", "Solid head"), Lang.T("线形头", "Line head"),
        Lang.T("双头实心", "Double solid"), Lang.T("双头线形", "Double line")
    }[h];

    /// <summary>
    /// Same lookup over four entries, so t must be 0 to 3.
    /// </summary>
    static string TextStyleName(int t) => new[]
    {
        Lang.T("无", "Plain"), Lang.T("描边", "Outline"), Lang.T("色块背景", "Color block"), Lang.T("描边 + 深色底", "Outline on dark")
    }[t];

    /// <summary>
    /// Stretch.None keeps the path in its own 0 to 18 coordinates inside the 18x18 box. The stroke
    /// is bound to the Foreground of the first ancestor Control.
    /// </summary>
    Path IconPath(string data, double thickness = 1.8)
    {
        var p = new Path { Data = Geometry.Parse(data), Width = 18, Height = 18 };
        p.Stretch = Stretch.None;
        p.StrokeThickness = thickness;
        p.StrokeStartLineCap = PenLineCap.Round;
        p.StrokeEndLineCap = PenLineCap.Round;
        p.StrokeLineJoin = PenLineJoin.Round;
        p.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return p;
    }

    UIElement DashIcon(int d)
    {
        var p = IconPath("M2,9 H16", 2);
        // A null dash array leaves the line solid. Only non-null patterns set dashes, and styles 2
        // and up get round caps.
        var dash = DashArray(d);
        if (dash != null)
        {
            p.StrokeDashArray = dash;
            p.StrokeDashCap = d >= 2 ? PenLineCap.Round : PenLineCap.Flat;
        }
        return p;
    }

    /// <summary>
    /// f of 0 draws only the outline. f of 1 layers a faded, strokeless filled copy under a
    /// separate outline in a Grid. Any larger f returns one path filled with the Foreground.
    /// </summary>
    UIElement FillIcon(string type, int f)
    {
        var p = IconPath(type == "ellipse" ? "M2.5,9 A6.5,5.5 0 1 1 15.5,9 A6.5,5.5 0 1 1 2.5,9 Z" : "M3,4 H15 V14 H3 Z", 1.6);
        if (f > 0)
            p.SetBinding(Shape.FillProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        if (f == 1) p.Opacity = 0.75;
        var g = new Grid();
        if (f == 1)
        {
            var outline = IconPath(type == "ellipse" ? "M2.5,9 A6.5,5.5 0 1 1 15.5,9 A6.5,5.5 0 1 1 2.5,9 Z" : "M3,4 H15 V14 H3 Z", 1.6);
            p.StrokeThickness = 0;
            p.Opacity = 0.35;
            g.Children.Add(p);
            g.Children.Add(outline);
            return g;
        }
        return p;
    }

    /// <summary>
    /// Cases 1 and 3 draw closed triangle heads and are the only ones given a Foreground fill. The
    /// default arm covers 4 and any out-of-range value.
    /// </summary>
    UIElement HeadIcon(int h)
    {
        string data = h switch
        {
            0 => "M3,15 L14,4 M8,4 H14 V10",
            1 => "M3,15 L12,6 M15,3 L9.5,4.5 L13.5,8.5 Z",
            2 => "M3,15 L15,3 M9,3 H15 V9",
            3 => "M6,12 L12,6 M15,3 L9.5,4.5 L13.5,8.5 Z M3,15 L8.5,13.5 L4.5,9.5 Z",
            _ => "M3,15 L15,3 M9,3 H15 V9 M3,9 V15 H9",
        };
        var p = IconPath(data, 1.7);
        if (h == 1 || h == 3)
            p.SetBinding(Shape.FillProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return p;
    }

    UIElement AlignIcon(int a)
    {
        // The three sketches line up their strokes on the left edge at x 3, on the centre, and on
        // the right edge at x 15, for 0, 1 and any other value.
        string data = a switch
        {
            0 => "M3,5 H15 M3,9 H11 M3,13 H13",
            1 => "M3,5 H15 M5,9 H13 M4,13 H14",
            _ => "M3,5 H15 M7,9 H15 M5,13 H15",
        };
        return IconPath(data, 1.7);
    }

    UIElement Glyph(string text, bool bold, bool italic)
    {
        var tb = new TextBlock { Text = text, FontSize = 14 };
        // A glyph that is not bold is still SemiBold, so plain glyphs stay legible at size 14.
        tb.FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold;
        tb.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
        tb.FontFamily = new FontFamily("Georgia");
        tb.HorizontalAlignment = HorizontalAlignment.Center;
        tb.VerticalAlignment = VerticalAlignment.Center;
        tb.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return tb;
    }

    UIElement TextStyleIcon(int ts)
    {
        var t = new OutlinedText { Text = "A", FontSize = 14, Bold = true, FontFamily = (FontFamily)FindResource("UiFont") };
        var fg = (Brush)FindResource("TbFg");
        var box = new Border { Width = 20, Height = 18, CornerRadius = new CornerRadius(3), Child = t };
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        // Each case previews the text style of the same index in TextStyleName. The default arm
        // handles 3 and anything above it.
        switch (ts)
        {
            case 0:
                t.Fill = fg;
                break;
            case 1:
                t.Fill = Brushes.White;
                t.Stroke = new SolidColorBrush(Color.FromRgb(16, 18, 20));
                t.StrokeWidth = 1.6;
                box.Background = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));
                break;
            case 2:
                box.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                t.Fill = new SolidColorBrush(Color.FromRgb(21, 21, 21));
                break;
            default:
                box.Background = new SolidColorBrush(Color.FromRgb(16, 18, 20));
                t.Fill = (Brush)FindResource("AccentBrush");
                t.Stroke = Brushes.Black;
                t.StrokeWidth = 1;
                break;
        }
        t.Refresh();
        return box;
    }

    /// <summary>
    /// Any new action empties the redo stack, since the redo entries no longer follow from the
    /// current state.
    /// </summary>
    void PushOp(Op op)
    {
        _undo.Push(op);
        _redo.Clear();
        UndoBtn.IsEnabled = true;
    }

    /// <summary>
    /// Merges quick repeated edits into one undo step. If the top op is the same mark and kind,
    /// holds both snapshots, and is under 900 ms old, only its After and time are updated. Example:
    /// nudges at 0, 500 and 1000 ms merge into one op, because each gap is under 900 ms. A null
    /// kind never merges.
    /// </summary>
    void PushModify(Mark m, Mark before, string kind)
    {
        if (kind != null && _undo.Count > 0)
        {
            var last = _undo.Peek();
            if (last.M == m && last.Kind == kind && last.Before != null && last.After != null
                && (DateTime.Now - last.At).TotalMilliseconds < 900)
            {
                last.After = m.Snapshot();
                last.At = DateTime.Now;
                _redo.Clear();
                return;
            }
        }
        PushOp(new Op { M = m, Before = before, After = m.Snapshot(), Kind = kind });
    }

    public void Undo()
    {
        // Text being edited is committed first, so it becomes its own op before undo runs.
        if (_editing != null) CommitText();
        // A polyline still being drawn is discarded instead of undoing a stored op.
        if (_drawing != null && _drawing.Type == "poly")
        {
            Ann.Children.Remove(_drawing.El);
            _drawing = null;
            return;
        }
        // Undo is ignored while a drag is in progress.
        if (_drag != Drag.None || _undo.Count == 0) return;
        var op = _undo.Pop();
        Apply(op, true);
        _redo.Push(op);
        UndoBtn.IsEnabled = _undo.Count > 0;
    }

    public void Redo()
    {
        if (_editing != null) CommitText();
        if (_drag != Drag.None || _redo.Count == 0) return;
        var op = _redo.Pop();
        Apply(op, false);
        _undo.Push(op);
        UndoBtn.IsEnabled = true;
    }

    void Apply(Op op, bool undo)
    {
        if (op.Group != null)
        {
            // On undo, a group is replayed in reverse so its members unwind opposite to the order
            // they were applied.
            IEnumerable<Op> ops = undo ? Enumerable.Reverse(op.Group) : op.Group;
            foreach (var o in ops) ApplyOne(o, undo);
        }
        else ApplyOne(op, undo);
        // Numbering and panels are refreshed once after the whole group, not per member.
        Renumber();
        RefreshMarkUi();
        RefreshSub();
    }

    void ApplyOne(Op op, bool undo)
    {
        // A null state means the mark did not exist at that point, so it is removed and deselected
        // first if it is selected.
        var state = undo ? op.Before : op.After;
        bool present = _marks.Contains(op.M);
        if (state == null)
        {
            if (present)
            {
                if (_selMark == op.M) SelectMark(null);
                _marks.Remove(op.M);
                Ann.Children.Remove(op.M.El);
            }
        }
        else
        {
            op.M.Restore(state);
            if (!present)
            {
                // The stored index is clamped to 0 to _marks.Count, so it stays valid if the list
                // has shrunk since the op was recorded.
                int i = Math.Max(0, Math.Min(op.Index, _marks.Count));
                _marks.Insert(i, op.M);
                // When _transLayer is the first child of Ann, mark elements are shifted one slot
                // so they stay above it. Example: index 2 with the layer present inserts at child
                // 3, clamped to the child count.
                int off = Ann.Children.Count > 0 && Ann.Children[0] == _transLayer ? 1 : 0;
                Ann.Children.Insert(Math.Min(i + off, Ann.Children.Count), op.M.El);
            }
            RenderMark(op.M);
        }
    }

    /// <summary>
    /// Unknown kinds fall back to the raw kind string, and null becomes empty.
    /// </summary>
    static string KindName(string kind) => kind switch
    {
        "phone" => Lang.T("手机号", "phone"),
        "email" => Lang.T("邮箱", "email"),
        "idcard" => Lang.T("证件号", "ID"),
        "bankcard" => Lang.T("银行卡", "card"),
        "face" => Lang.T("人脸", "face"),
        "ip" => "IP",
        "url" => Lang.T("链接", "link"),
        "qr" => Lang.T("二维码", "QR"),
        _ => kind ?? "",
    };

    void ShowRedactChip(string text, bool canUndo)
    {
        _redactHide?.Stop();
        RedactText.Text = text;
        RedactUndoBtn.Visibility = canUndo ? Visibility.Visible : Visibility.Collapsed;
        // Forces layout so ActualWidth and ActualHeight reflect the new text before positioning.
        RedactChip.UpdateLayout();
        // x is kept at least 8 px from both window edges. y sits 10 px above the selection, and
        // higher again by the TransChip height plus 6 when that chip shows. If y would fall under
        // 8, the chip moves inside the selection. Example: Top 30 and height 28 give -8, so y
        // becomes 40.
        double x = Math.Max(8, Math.Min(_W - RedactChip.ActualWidth - 8, _sel.Left));
        double y = _sel.Top - RedactChip.ActualHeight - 10;
        if (_transShown) y -= TransChip.ActualHeight + 6;
        if (y < 8) y = _sel.Top + 10;
        Canvas.SetLeft(RedactChip, x);
        Canvas.SetTop(RedactChip, y);
        RedactChip.IsHitTestVisible = true;
        // The slide-in only runs when the chip is not already fully visible, so re-showing it does
        // not make it jump.
        if (RedactChip.Opacity < 0.99)
        {
            var tt = new TranslateTransform(0, 6);
            RedactChip.RenderTransform = tt;
            Anim.To(tt, TranslateTransform.YProperty, 0, 300, Anim.Spring, null, 0, null);
        }
        Anim.To(RedactChip, UIElement.OpacityProperty, 1, 160, null, null, 0, null);
    }

    void HideRedactChipLater(double ms)
    {
        // The timer is created once and reused. Each tick re-arms it while the pointer is over the
        // chip, so the chip is never hidden under the mouse.
        if (_redactHide == null)
        {
            _redactHide = new DispatcherTimer();
            _redactHide.Tick += (o, e) =>
            {
                _redactHide.Stop();
                if (RedactChip.IsMouseOver) { _redactHide.Start(); return; }
                HideRedactChip();
            };
        }
        // Stopping before setting the interval restarts the countdown from zero on every call.
        _redactHide.Stop();
        _redactHide.Interval = Anim.T(ms);
        _redactHide.Start();
    }

    void HideRedactChip()
    {
        RedactChip.IsHitTestVisible = false;
        Fade(RedactChip, 0, 160);
    }

    void OnRedactUndo(object sender, RoutedEventArgs e)
    {
        var op = _redactOp;
        _redactOp = null;
        HideRedactChip();
        if (op == null) return;
        // If the redaction is still the newest op, a normal Undo keeps redo working. Otherwise
        // later edits sit on top, so only its marks that are still present are deleted.
        if (_undo.Count > 0 && _undo.Peek() == op)
        {
            Undo();
            return;
        }
        // ToList takes a copy first, because DeleteMark changes _marks during the loop.
        foreach (var o in op.Group.Where(c => _marks.Contains(c.M)).ToList())
            DeleteMark(o.M);
    }

    void StartScroll()
    {
        // Requires edit mode, the scroll feature, and a selection of at least 24 pixels on each
        // side.
        if (_mode != Mode.Edit || !Features.On("scroll")) return;
        var px = SelPixels();
        if (px.Height < 24 || px.Width < 24)
        {
            ToastHost.Show(Lang.T("区域太小了", "Area too small"), Lang.T("长截图要先框一块能滚动的区域", "Select a scrollable area first"), null, null, 0, ToastKind.Warning);
            return;
        }
        // Adds the monitor origin to turn selection pixels into virtual-screen coordinates.
        var region = new Int32Rect(_mon.Bounds.X + px.X, _mon.Bounds.Y + px.Y, px.Width, px.Height);
        _session.End(true);
        // The session is ended and the scroll capture starts 170 ms later. Any failure is logged
        // and shown as a toast.
        Delay(170, () =>
        {
            try
            {
                Scroll.ScrollCapture.Start(region);
            }
            catch (Exception ex)
            {
                LogFeature("长截图", ex, null);
                ToastHost.Show(Lang.T("长截图没能开始", "Couldn't start scrolling capture"), ex.Message, null, null, 0, ToastKind.Auto);
            }
        });
    }

    static T Frozen<T>(T f) where T : Freezable
    {
        // Returns the same instance, frozen only when it can be.
        if (f.CanFreeze) f.Freeze();
        return f;
    }

    /// <summary>
    /// Primes shared services, then creates a throwaway 4x4 window at -32000 with no session,
    /// measures it, closes it, and refills the pool. For 4 Bgr32 pixels per row the stride is 16
    /// bytes, so the buffer is 64 bytes.
    /// </summary>
    public static void Warmup()
    {
        Screens.WatchTopology();
        Task.Run(() => { Screens.WarmupCapture(); });
        if (Features.Effects) ElementFinder.Warmup();
        SettingsWriter.Warmup();
        if (PerfAsync.On) OverlayPerf.InstallStallHooks();
        var bmp = BitmapSource.Create(4, 4, 96, 96, PixelFormats.Bgr32, null, new byte[64], 16);
        bmp.Freeze();
        var mon = new MonitorInfo
        {
            Bounds = new Int32Rect(-32000, -32000, 4, 4),
            Work = new Int32Rect(-32000, -32000, 4, 4),
            Scale = 1
        };
        var w = new OverlayWindow(null, mon, bmp, false);
        w.Measure(new Size(400, 300));
        w.Close();
        OverlayPool.Refill(300);
    }

    public bool IsEditing => _mode == Mode.Edit;

    public bool CursorInside
    {
        get
        {
            POINT p = Screens.Cursor();
            return _mon.Contains(p.X, p.Y);
        }
    }

    Rect _ocrRect = Rect.Empty;
    string _ocrRaw = "";
    readonly List<(string, string)> _aiHistory = new();
    readonly SortedSet<int> _pickedLines = new();
    readonly Dictionary<int, Border> _lineMarks = new();
    int _selChipCount = -1;
    int _selChipFirst = -1;
    Rect _aiImageRect = Rect.Empty;
    readonly HashSet<nint> _coverLogged = new();
    readonly List<Mark> _marks = new();
    readonly Stack<Op> _undo = new();
    readonly Stack<Op> _redo = new();
    readonly Dictionary<int, Task<BitmapSource>> _mosaics = new();
    readonly List<Border> _markHandles = new();
    Rect _target = Rect.Empty;
    Rect _disp = Rect.Empty;
    Rect _sel = Rect.Empty;
    List<SnapItem> _chain = new();
    TimeSpan _lastFrame = TimeSpan.Zero;
    int _magPx = int.MinValue;
    Rect _shownSel = new Rect(-1, -1, 0, 0);
    bool _selForce = true;
    int _szW = -1;
    int _szH = -1;
    bool _sizeTagDirty = true;
    double _brushTarget = 6;
    readonly Dictionary<UIElement, double> _fadeOwn = new();
    int _finderSeen = -1;
    double _glassK = 1;
    readonly Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> _toolButtons = new();
    readonly List<Border> _handleEls = new();

    /// <summary>
    /// Sets the fields before Construct, then Attach assigns them again along with everything that
    /// depends on the bitmap.
    /// </summary>
    public OverlayWindow(CaptureSession session, MonitorInfo mon, BitmapSource bmp, bool primary)
    {
        _session = session;
        _mon = mon;
        _bmp = bmp;
        _primary = primary;
        _s = mon.Scale;
        Construct();
        Attach(session, mon, bmp, primary);
    }

    /// <summary>
    /// Sets only the monitor and scale. The session and bitmap stay unset until Attach supplies
    /// them.
    /// </summary>
    internal OverlayWindow(MonitorInfo mon)
    {
        _mon = mon;
        _s = mon.Scale;
        Construct();
    }

    public void Attach(CaptureSession session, MonitorInfo mon, BitmapSource bmp, bool primary)
    {
        _session = session;
        _mon = mon;
        _bmp = bmp;
        _primary = primary;
        _s = mon.Scale;
        // Only the primary monitor's window takes focus when shown.
        ShowActivated = primary;
        Shot.Source = bmp;
        _magBrush = new ImageBrush(bmp) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        // Nearest-neighbor scaling keeps magnified screenshot pixels sharp.
        RenderOptions.SetBitmapScalingMode(_magBrush, BitmapScalingMode.NearestNeighbor);
        MagView.Fill = _magBrush;
        ApplyFeatures();
        BakeGlass();
        StartGuard();
    }

    void BakeGlass()
    {
        if (!Features.Effects) return;
        var fr = _session?.Frozen;
        if (fr == null) return;
        var mon = _mon; double s = _s;
        long t0 = Stopwatch.GetTimestamp();
        // The bake runs off the UI thread. The continuation on the default scheduler drops faulted
        // or empty results and posts back to the dispatcher.
        _ = Task.Run(() =>
        {
            var baked = PixelOps.BakeGlass(fr, mon, s, out int k);
            return (baked, k);
        }).ContinueWith(t =>
        {
            if (t.IsFaulted || t.Result.Item1 == null) return;
            var img = t.Result.Item1;
            int k = t.Result.Item2;
            PerfAsync.Log($"glass baked {img.PixelWidth}x{img.PixelHeight} (1/{k}) in {Perf.Ms(t0):0.0} ms");
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The window may have closed, be leaving, or have effects turned off by the time
                // the bake finishes, so the result is dropped in those cases.
                if (_closed || _mode == Mode.Leaving || !Features.Effects) return;
                _glassK = k;
                foreach (var r in new[] { TbBlur, SubBlur, OcrBlur, AiBlur })
                {
                    // Each blurred panel gets its own ImageBrush over the shared baked image, and
                    // k is kept in _glassK.
                    var b = new ImageBrush(img) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
                    RenderOptions.SetBitmapScalingMode(b, BitmapScalingMode.Linear);
                    r.Fill = b;
                }
                if (_tbShown) PositionPanels(); else PositionSidePanels();
            }));
        }, TaskScheduler.Default);
    }
}
