/*
 * Runs two edit-mode actions on the current selection: a background QR decode that shows the
 * decoded text in a chip placed next to the selection, and one-click redaction that covers OCR and
 * detector hits with mosaic marks. Both cancel any earlier run through a stored
 * CancellationTokenSource and remember the selection rect. After every await they drop the result
 * if the token was cancelled, the selection moved or resized, or the overlay left Edit mode.
 * Redaction adds all its marks through one grouped Op and animates them in from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.Capture
{
    public partial class OverlayWindow : Window
    {
        private async void RunQrDetect()
        {
            // Selections smaller than 24 units on either side are never scanned.
            if (_mode != Mode.Edit || _sel.Width < 24 || _sel.Height < 24) return;
            try { _qrCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _qrCts = cts;
            var gen = _sel;
            var crop = CropPlain();
            // ContinueWith turns a faulted or cancelled decode into null instead of throwing. The
            // token only stops Task.Run from starting the work, so a decode that is already
            // running finishes and is filtered out by the checks below.
            var txt = await Task.Run(() => QrReader.Decode(crop), cts.Token)
                .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
            // gen is a Rect value, so any move or resize of the selection during the decode
            // discards the text.
            if (cts.IsCancellationRequested || _mode != Mode.Edit || gen != _sel || string.IsNullOrEmpty(txt)) return;
            _qrText = txt;
            QrText.Text = txt;
            bool link = txt.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || txt.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            QrOpenBtn.Visibility = link ? Visibility.Visible : Visibility.Collapsed;
            QrChip.UpdateLayout();
            // Clamps the chip within 8-unit margins: with _W 1920, a chip 200 wide and _sel.Left
            // 1800, cx = min(1712, 1800) = 1712.
            double cx = Math.Max(8, Math.Min(_W - QrChip.ActualWidth - 8, _sel.Left));
            double cy = _sel.Bottom + 10;
            // 要是选区底下正好摆着工具条（没翻上去），把码片放它里面会碰在一起——下面排不开就往上翻。
            if (_tbShown && !_tbFlip) cy = _sel.Bottom + 10 + TbBox.ActualHeight + (_subShown ? SubBox.ActualHeight + 6 : 0) + 8;
            // If the chip would cross the bottom margin, it goes above the selection instead, but
            // never higher than 8.
            if (cy + QrChip.ActualHeight > _H - 8) cy = Math.Max(8, _sel.Top - QrChip.ActualHeight - 10);
            Canvas.SetLeft(QrChip, cx); Canvas.SetTop(QrChip, cy);
            _qrShown = true;
            QrChip.IsHitTestVisible = true;
            // The chip starts 6 units low and springs up into place while it fades in.
            var tr = new TranslateTransform(0, 6); QrChip.RenderTransform = tr;
            Anim.To(QrChip, OpacityProperty, 1, 160, null);
            Anim.To(tr, TranslateTransform.YProperty, 0, 300, Anim.Spring);
        }

        /// <summary>一键打码：本机 OCR 找手机号/邮箱/证件号 + 人脸检测，整片马赛克，一次回退全撤掉。</summary>
        private async void RunRedact()
        {
            if (_mode != Mode.Edit || !Features.On("redact")) return;
            if (_editing != null) CommitText();   // 别让还在编辑的文字跟这次介入中间插一手，顺序会乱
            FinishPoly();
            SelectMark(null);

            try { _redactCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _redactCts = cts;
            var gen = _sel;
            ShowRedactChip(Lang.T("正在找手机号、邮箱、证件号和人脸…", "Looking for phone numbers, emails, IDs and faces…"), canUndo: false);
            PlayScan();
            PrefetchMosaic();

            List<RedactHit> hits;
            try
            {
                var lines = await EnsureOcrAsync(false) ?? new List<OcrLineResult>();
                // The chip is hidden only if this run is still the latest, so a newer run's chip
                // stays visible.
                if (cts.IsCancellationRequested || gen != _sel || _mode != Mode.Edit) { if (_redactCts == cts) HideRedactChip(); return; }
                hits = await Redactor.DetectAsync(CropPlain(), lines, cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { LogFeature("一键打码", ex); ShowRedactChip(Lang.T("没能完成识别：", "Detection failed: ") + ex.Message, canUndo: false); HideRedactChipLater(3200); return; }

            if (cts.IsCancellationRequested || gen != _sel || _mode != Mode.Edit) { if (_redactCts == cts) HideRedactChip(); return; }
            // Drops null hits and boxes smaller than one pixel before they are mapped.
            hits = (hits ?? new List<RedactHit>()).Where(h => h != null && h.Box.Width >= 1 && h.Box.Height >= 1).ToList();
            if (hits.Count == 0) { ShowRedactChip(Lang.T("没找到需要打码的内容", "Nothing sensitive found"), false); HideRedactChipLater(2400); return; }

            var px = SelPixels();
            // Hit boxes are pixel coordinates inside the crop. Dividing by _s converts them to
            // canvas units and adds the selection's origin: px.X 300 and _s 1.5 give ox 200, and a
            // box at X 30 lands at 220.
            double ox = px.X / _s, oy = px.Y / _s;
            var ops = new List<Op>();
            var made = new List<(Mark M, Rect At)>();
            var kind = new List<string>();
            // Reading order (top, then left) sets both the order of the marks and their stagger.
            foreach (var h0 in hits.OrderBy(h => h.Box.Y).ThenBy(h => h.Box.X).ToList())
            {
                var r = new Rect(ox + h0.Box.X / _s, oy + h0.Box.Y / _s, h0.Box.Width / _s, h0.Box.Height / _s);
                // Pads each box by 2 per side and clips it to the selection. Slivers under 2 units
                // are skipped.
                r.Inflate(2, 2); r.Intersect(_sel); if (r.IsEmpty || r.Width < 2 || r.Height < 2) continue;
                var m = NewMark("mosaic", r.TopLeft); m.B = r.BottomRight;
                RenderMark(m); Ann.Children.Add(m.El); _marks.Add(m);
                // Index records where the mark sits in _marks, for the grouped Op.
                ops.Add(new Op { M = m, After = m.Snapshot(), Index = _marks.Count - 1 });
                made.Add((m, r)); kind.Add(h0.Kind ?? "");
            }
            if (ops.Count == 0) { ShowRedactChip(Lang.T("没找到需要打码的内容", "Nothing sensitive found"), false); HideRedactChipLater(2400); return; }
            var op = new Op { Group = ops };
            PushOp(op);
            _redactOp = op;

            // 一格一格压下去，不要一把齐刷刷全闪
            var accent = (Color)Application.Current.Resources["AccentColor"];
            foreach (var (m, at) in made)
            {
                // The delay grows with the mark's depth in the selection: 0 ms at the top, 260 ms
                // halfway down, 520 ms at the bottom.
                double delay = Math.Max(0, (at.Top - _sel.Top) / Math.Max(1, _sel.Height)) * 520;
                var el = m.El; el.Opacity = 0;
                el.RenderTransformOrigin = new Point(0.5, 0.5);
                var st = new ScaleTransform(0.86, 0.86); el.RenderTransform = st;
                Anim.To(el, OpacityProperty, 1, 220, Anim.Out, 0, delayMs: delay + 120);
                Anim.To(st, ScaleTransform.ScaleXProperty, 1, 320, Anim.Spring, 0.86, delayMs: delay + 120);
                // Clears the scale transform once the spring settles.
                Anim.To(st, ScaleTransform.ScaleYProperty, 1, 320, Anim.Spring, 0.86, delayMs: delay + 120, onDone: () => el.RenderTransform = null);
                var flash = new Rectangle { Width = at.Width + 6, Height = at.Height + 6, RadiusX = 4, RadiusY = 4, StrokeThickness = 1.5, IsHitTestVisible = false };
                flash.Stroke = new SolidColorBrush(accent); flash.Fill = new SolidColorBrush(Anim.WithAlpha(accent, 0.18)); flash.Opacity = 0;
                Canvas.SetLeft(flash, at.X - 3); Canvas.SetTop(flash, at.Y - 3); MarkUi.Children.Add(flash);
                // The flash fades in on the mark's delay, holds for 260 ms, fades out, then
                // removes itself from MarkUi.
                Anim.To(flash, OpacityProperty, 1, 120, Anim.Out, 0, delayMs: delay, onDone: () =>
                    Anim.To(flash, OpacityProperty, 0, 420, Anim.Out, delayMs: 260, onDone: () => MarkUi.Children.Remove(flash)));
            }

            // Counts the hits of each kind, most frequent first, to build the summary text.
            var parts = kind.GroupBy(k => k).OrderByDescending(g => g.Count()).Select(g => $"{KindName(g.Key)} {g.Count()}");
            ShowRedactChip(Lang.T($"打码 {ops.Count} 处：", $"Redacted {ops.Count}: ") + string.Join(" · ", parts), canUndo: true);
            HideRedactChipLater(6000);
        }
    }
}
