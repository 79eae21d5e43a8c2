/*
 * Handles OCR line picking, side-panel placement and cancellation of background jobs for the
 * overlay window. EnsureOcrAsync crops the current selection, runs recognition, and caches the
 * lines together with the rect they came from. ShowLineMarks then lays one clickable mark per
 * line. The marks feed the shared `_pickedLines` set through Toggle, the floating chip follows
 * that set, and CopySelectedText joins the picked lines. CloseTopPanel peels open layers one at a
 * time, and CancelAi cancels every pending job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using OldSnap.Core;
using OldSnap.UI;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;

namespace OldSnap.Capture;

/// <summary>OverlayWindow：OCR 文字识别 + 侧滑选择面板（浮动 + Acrylic）+ 截图内翻译浮层 + AI 助手（问"它")。</summary>
public partial class OverlayWindow
{
    /// <summary>
    /// The cache is valid only while `_ocrRect` equals `_sel`; EnsureOcrAsync checks both before
    /// reusing it.
    /// </summary>
    private List<OcrLineResult>? _ocrLines;
    /// <summary>
    /// There is one token source per background job; CancelAi cancels them all and drops the
    /// references.
    /// </summary>
    private CancellationTokenSource? _fixCts, _aiCts, _transCts, _qrCts;
    private bool _aiShown, _transShown, _qrShown;
    private Canvas? _transLayer;
    private List<string>? _transTexts;   // 译文，每块一条；复制时逐行拼起来
    private DispatcherTimer? _qrTimer;
    private string? _qrText;
    /// <summary>
    /// True from a mouse-down on a mark until mouse-up on Marks; drag-selection is allowed only
    /// while it is set.
    /// </summary>
    private bool _picking;

    private void InitAi()
    {
        AiInput.TextChanged += (_, _) => AiHint.Visibility = AiInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AiInput.PreviewKeyDown += (s, e) =>
        {
            // Shift+Enter is left unhandled so the key reaches the text box; a plain Enter sends
            // instead.
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { e.Handled = true; OnAiSend(null, null); }
        };
        var ac = (Color)Application.Current.Resources["AccentColor"];
        // The gradient is transparent at both ends and peaks at alpha .22 in the middle, giving a
        // single bright band.
        var grad = new System.Windows.Media.GradientStopCollection
        {
            new System.Windows.Media.GradientStop(ac.WithAlpha(0), 0),
            new System.Windows.Media.GradientStop(ac.WithAlpha(.22), .5),
            new System.Windows.Media.GradientStop(ac.WithAlpha(0), 1),
        };
        Shimmer.Fill = new System.Windows.Media.LinearGradientBrush(grad, 0);
        AiPanel.RenderTransform = new TranslateTransform(-8, 0);
        // The rounded clip depends on the panel's size, so it is rebuilt after every resize.
        AiPanel.SizeChanged += (_, _) => { RoundClip(AiPanel, 14); Kick(); };
        FastTextCopy(OcrText);
        foreach (var x in new FrameworkElement[] { AiPanel, TransChip, QrChip, RedactChip })
            x.MouseLeftButtonDown += (_, e) => e.Handled = true;   // 吃掉冒到 overlay 的左键，防穿透吸色
    }

    /// <summary>鼠标在侧滑面板上时滚轮不缩放选区。</summary>
    private bool OverPanel() =>
        OcrBox.IsMouseOver || AiPanel.IsMouseOver || TransChip.IsMouseOver || QrChip.IsMouseOver || RedactChip.IsMouseOver;

    /// <summary>Esc / 右键（前台）按「最顶上那层面板」逐层剥：AI → OCR → 翻译浮层 → 已选行。有剥则吃掉。</summary>
    private bool CloseTopPanel()
    {
        // Each call peels exactly one layer in this order; a true result tells the caller the key
        // or click was consumed.
        if (_aiShown) { CloseAi(); return true; }
        if (_ocrShown) { CloseOcr(); return true; }
        if (_transShown) { ClearTranslation(); return true; }
        if (_pickedLines.Count > 0) { ClearPicked(); return true; }
        return false;
    }

    /// <summary>OCR/翻译结果框：复制命令直接把选中文字写入剪贴板。</summary>
    private static void FastTextCopy(TextBox tb) =>
        CommandManager.AddPreviewExecutedHandler(tb, (_, e) =>
        {
            if (!ReferenceEquals(e.Command, ApplicationCommands.Copy)) return;
            var s = tb.SelectedText;
            if (string.IsNullOrEmpty(s)) return;
            // The command is marked handled only when text is selected; an empty selection lets
            // the default Copy run.
            e.Handled = true;
            Output.CopyText(s);
        });

    /// <summary>取消所有进行中的异步任务（Esc 退出时调用）。</summary>
    private void CancelAi()
    {
        // Each Cancel sits in its own try, so a throw from one source (for example, if it was
        // already disposed) does not skip the rest.
        foreach (var c in new[] { _fixCts, _aiCts, _transCts, _qrCts, _redactCts }) { try { c?.Cancel(); } catch { } }
        _fixCts = _aiCts = _transCts = _qrCts = _redactCts = null;
    }

    // ---------- 侧滑选择面板 ----------

    /// <summary>OCR / AI 面板定位：贴选区右边，放不下翻左边；都放不下就压在选区右沿内；弹簧滑入 + 阴影渐显。</summary>
    private void PlacePanel(FrameworkElement box, double preferY)
    {
        // Forces layout first so ActualWidth and ActualHeight reflect the current content.
        box.UpdateLayout();
        double w = box.ActualWidth, h = box.ActualHeight;
        double x; bool flip = false;
        // Example: with `_sel.Right`=900, w=300 and `_W`=1280, 1212<1280 gives x=912. If `_W` were
        // 1100 and `_sel.Left`=400, 88>0 gives x=88 and the panel flips. Otherwise it overlaps the
        // selection's right edge, at least 8 px from the left.
        if (_sel.Right + 12 + w < _W) x = _sel.Right + 12;
        else if (_sel.Left - 12 - w > 0) { x = _sel.Left - 12 - w; flip = true; }
        else x = Math.Max(8, _sel.Right - w - 10);
        // Clamps y into [8, `_H`-h-8]; a panel taller than that space ends up at 8.
        double y = Math.Max(8, Math.Min(_H - h - 8, preferY));
        Canvas.SetLeft(box, x); Canvas.SetTop(box, y);
        box.IsHitTestVisible = true;
        var tt = box.RenderTransform as TranslateTransform ?? new TranslateTransform();
        box.RenderTransform = tt;
        Anim.To(box, OpacityProperty, 1, 160);
        Anim.To(tt, TranslateTransform.XProperty, 0, 320, Anim.Spring, flip ? 8 : -8);
        // Only OcrBox and AiPanel have shadows; any other box gets null and skips the shadow fade.
        var sh = ReferenceEquals(box, OcrBox) ? OcrShadow : ReferenceEquals(box, AiPanel) ? AiShadow : null;
        if (sh != null) Anim.To(sh, OpacityProperty, 1, 160);
        PositionSidePanels();
        Kick();
    }

    /// <summary>隐藏一张侧滑面板（OCR 的 / AI 的）。</summary>
    private void HidePanel(FrameworkElement box, FrameworkElement shadow)
    {
        box.IsHitTestVisible = false;
        Fade(box, 0, 120); Fade(shadow, 0, 120);
        // Focus is moved only when it is inside the panel, so focus elsewhere is left alone.
        if (box.IsKeyboardFocusWithin) { Keyboard.Focus(this); Focus(); }   // 焦点还在面板内时交还窗口，Esc 等快捷键继续可用
    }

    /// <summary>按面板当前位置同步 OCR / AI 面板的毛玻璃与阴影。</summary>
    private void PositionSidePanels()
    {
        PositionSidePanel(OcrBox, OcrBlur, OcrShadow);
        PositionSidePanel(AiPanel, AiBlur, AiShadow);
    }

    private void PositionSidePanel(FrameworkElement box, Rectangle blur, FrameworkElement shadow)
    {
        // A panel that is still fading out (opacity above zero but not hit-testable) keeps its
        // glass and shadow in sync.
        if (box.Opacity <= .001 && !box.IsHitTestVisible) return;   // 根本没显示/不可点
        // Left and Top are NaN until they are first set; both are treated as 0.
        double x = Canvas.GetLeft(box); if (double.IsNaN(x)) x = 0;
        double y = Canvas.GetTop(box);  if (double.IsNaN(y)) y = 0;
        double h = box.ActualHeight;
        // The bottom clamp is written back so the panel itself moves, not just its glass.
        if (y + h > _H - 8) { y = Math.Max(8, _H - 8 - h); Canvas.SetTop(box, y); }   // 保持在屏幕内
        Glass(blur, x, y, box.ActualWidth, h);
        // The shadow is inset 2 px on each side, and its size is clamped so it never goes
        // negative.
        Place(shadow, new Rect(x + 2, y + 2, Math.Max(0, box.ActualWidth - 4), Math.Max(0, h - 4)));
    }

    // ---------- OCR ----------

    private async Task<List<OcrLineResult>?> EnsureOcrAsync(bool showMarks)
    {
        // Any change to the selection misses the cache and reruns recognition.
        if (_ocrLines != null && _ocrRect == _sel)
        {
            if (showMarks) ShowLineMarks();   // 缓存命中时直接铺标记
            return _ocrLines;
        }
        PlayScan();
        var bmp = CropPlain();
        // The rect is captured before the await so a selection change during recognition can be
        // detected afterwards.
        var rect = _sel;
        var lines = await OcrService.RecognizeAsync(bmp);
        // The result is discarded and null is returned if the mode left Edit, the window closed,
        // or the selection moved; callers must handle null.
        if (_mode != Mode.Edit || _closed || rect != _sel) return null;
        _ocrLines = lines;
        _ocrRect = rect;
        _ocrRaw = "";
        if (showMarks) ShowLineMarks();
        return lines;
    }

    private void PlayScan()
    {
        // Clearing the running animation lets the scan line restart from the top on every call.
        Scan.BeginAnimation(Canvas.TopProperty, null);
        var ani = new DoubleAnimation(-56, _sel.Height, Anim.D(620)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Scan.Opacity = 1;
        ani.Completed += (_, _) => Fade(Scan, 0, 120);
        Scan.BeginAnimation(Canvas.TopProperty, ani);
    }

    private Rect LineRect(OcrLineResult l)
    {
        // The box coordinates are divided by `_s` and offset by the selection origin. Intersecting
        // with `_sel` clips lines that extend past it; a line with no overlap becomes Empty and is
        // skipped.
        var r = new Rect(_sel.X + l.Box.X / _s, _sel.Y + l.Box.Y / _s, l.Box.Width / _s, l.Box.Height / _s);
        r.Intersect(_sel);
        return r;
    }

    /// <summary>沿 OCR 行铺标记，依次淡入展开。点击=独选，Ctrl/Shift 点击=叠选，按住拖过=连选。</summary>
    private void ShowLineMarks()
    {
        // Rebuilding resets the picks. Setting `_selChipCount` to -1 makes the next ShowSelChip
        // fade the chip in again.
        Marks.Children.Clear();
        _lineMarks.Clear();
        _pickedLines.Clear();
        _selChipCount = -1;
        Fade(SelChip, 0, 120);
        Marks.IsHitTestVisible = true;   // 标记层接收点击
        for (int i = 0; i < _ocrLines!.Count; i++)
        {
                var r = LineRect(_ocrLines[i]);
                if (r.IsEmpty) continue;
                r.Inflate(2, 1);
                // A per-iteration copy, because the closures below would otherwise share the loop
                // variable.
                int idx = i;
                var m = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Opacity = 0,
                    Tag = idx,
                    Cursor = Cursors.IBeam,
                    RenderTransformOrigin = new WpfPoint(0, .5),     // 从行首向右展开
                    RenderTransform = new ScaleTransform(.6, 1),
                };
                m.SetResourceReference(Border.BackgroundProperty, "AccentMarkBrush");
                m.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                _lineMarks[idx] = m;
                m.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    // A plain click empties the whole set, including idx, so Toggle then re-adds
                    // idx; clicking a picked line therefore leaves it as the only pick. Ctrl- or
                    // Shift-click only flips idx.
                    if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) UnpickAll(idx);   // Shift 同 Ctrl：叠选
                    Toggle(idx, allowUnpick: true);
                    // While Marks holds mouse capture, mouse events are routed to Marks, so
                    // OnPickMove hit-tests the marks itself.
                    _picking = true;
                    Marks.CaptureMouse();
                };
                m.MouseEnter += (_, _) =>
                {
                    // Dragging only adds lines; allowUnpick:false never removes one.
                    if (_picking && Mouse.LeftButton == MouseButtonState.Pressed)
                        Toggle(idx, allowUnpick: false);
                };
                Place(m, r);
                Marks.Children.Add(m);
                int delay = i * 24;
                Anim.To(m, OpacityProperty, 1, 200, Anim.Out, 0, delay);
                Anim.To((ScaleTransform)m.RenderTransform, ScaleTransform.ScaleXProperty, 1, 280, Anim.Spring, .6, delay);
        }
            // Removing before adding keeps repeated calls from stacking duplicate handlers.
            Marks.MouseLeftButtonUp -= OnPickUp; Marks.MouseLeftButtonUp += OnPickUp;
            Marks.MouseMove -= OnPickMove; Marks.MouseMove += OnPickMove;
    }

    private void OnPickMove(object sender, MouseEventArgs e)
    {
        if (!_picking) return;
        var p = e.GetPosition(Marks);
        foreach (var kv in _lineMarks)
        {
            var m = kv.Value;
            if (_pickedLines.Contains(kv.Key)) continue;
            // Hit-tests against the mark's canvas position and its Width and Height.
            var r = new Rect(Canvas.GetLeft(m), Canvas.GetTop(m), m.Width, m.Height);
            if (r.Contains(p)) Toggle(kv.Key, allowUnpick: false);
        }
    }

    private void OnPickUp(object sender, MouseButtonEventArgs e) { _picking = false; Marks.ReleaseMouseCapture(); }

    private void Toggle(int idx, bool allowUnpick)
    {
        bool on;
        // When Add reports a duplicate, it returns early, so there is no restyle and no chip
        // update.
        if (allowUnpick && _pickedLines.Contains(idx)) { _pickedLines.Remove(idx); on = false; }
        else { if (!_pickedLines.Add(idx)) return; on = true; }
        if (_lineMarks.TryGetValue(idx, out var m)) StylePicked(m, on);
        ShowSelChip();
    }

    private static void StylePicked(Border m, bool on)
    {
        m.SetResourceReference(Border.BackgroundProperty, on ? "AccentSoftBrush" : "AccentMarkBrush");
        m.BorderThickness = new Thickness(on ? 1 : 0);   // 选中才描边
    }

    private void UnpickAll(int except = -1)
    {
        foreach (var i in _pickedLines)
        {
            if (i == except) continue;
            if (_lineMarks.TryGetValue(i, out var m)) StylePicked(m, false);
        }
        // idx was skipped in the loop but is also unstyled here if it was picked, so every mark
        // ends unstyled; the default -1 matches no line.
        bool wasPicked = _pickedLines.Contains(except);
        _pickedLines.Clear();
        if (wasPicked && _lineMarks.TryGetValue(except, out var me)) StylePicked(me, false);
    }

    /// <summary>浮动复制提示：贴在首个已选行上方（上方放不下就放下方），有选中行即显示；行数或首行不变时不重排。</summary>
    private void ShowSelChip()
    {
        if (_pickedLines.Count == 0) { _selChipCount = -1; Fade(SelChip, 0, 120); return; }
        // Min is the lowest picked index, and the chip anchors to that line's mark.
        int n = _pickedLines.Count, first = _pickedLines.Min;
        // The chip is not repositioned when neither the count nor the anchor line changed.
        if (n == _selChipCount && first == _selChipFirst) return;
        if (n != _selChipCount) { SelChipText.Text = Lang.T($"已选 {n} 行 · Ctrl+C 复制", $"{n} lines selected · Ctrl+C to copy"); SelChip.Measure(new WpfSize(double.PositiveInfinity, double.PositiveInfinity)); }
        // The fade-in plays only when the chip was hidden, which `_selChipCount` marks with -1.
        bool appear = _selChipCount < 0;
        _selChipCount = n; _selChipFirst = first;
        // If the anchor mark is missing, the counters are already updated but the chip stays where
        // it was.
        if (!_lineMarks.TryGetValue(first, out var m)) return;
        var sz = SelChip.DesiredSize;
        // Example: `_W`=1280 and a 200-px chip cap x at 1076, and x is never below 4.
        double x = Math.Max(4, Math.Min(_W - sz.Width - 4, Canvas.GetLeft(m)));
        double y = Canvas.GetTop(m) - sz.Height - 6;
        // If the chip would sit above y=4, it is placed 6 px below the line instead.
        if (y < 4) y = Canvas.GetTop(m) + m.Height + 6;
        Canvas.SetLeft(SelChip, x); Canvas.SetTop(SelChip, y);
        if (appear) Anim.To(SelChip, OpacityProperty, 1, 120);
    }

    private void ClearPicked()
    {
        UnpickAll();
        _selChipCount = -1;
        Fade(SelChip, 0, 120);
    }

    /// <summary>把选中的行复制到剪贴板。</summary>
    private bool CopySelectedText()
    {
        // Returns false only when there is nothing to copy; it returns true even if the clipboard
        // write fails, and the toast appears only on success.
        if (_pickedLines.Count == 0 || _ocrLines == null) return false;
        string txt = string.Join(Environment.NewLine,
            _pickedLines.Where(i => i < _ocrLines.Count).Select(i => _ocrLines[i].Text));
        if (Output.CopyText(txt)) ToastHost.Show(Lang.T("已复制文字", "Text copied"), Lang.T($"{_pickedLines.Count} 行", $"{_pickedLines.Count} lines"));
        return true;
    }

}
