/*
 * Adds the overlay's AI features. AskAi sends the selection's OCR text, or a screenshot image when
 * the text is thin or an image is forced, to Cloud.RunAsync. It streams the reply into a chat
 * bubble through a FrameCoalescer and keeps a short conversation history. FixOcr streams a
 * proofread of the raw OCR text over the original, then counts the differences and replaces both
 * the displayed text and _ocrRaw, which later AskAi calls read. Each method cancels its previous
 * run through a stored CancellationTokenSource, and its callbacks check their own local token so
 * that a superseded run leaves the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OldSnap.Core;

namespace OldSnap.Capture;

public partial class OverlayWindow : Window
{
    // ---------- 标注 ----------
    // 一个完整的标注图形：几何 + 样式。
    private sealed partial class Mark
    {
        public List<System.Windows.Point> Pts = new();
        public string Text = "";
        /// <summary>
        /// Two marks match only when every style field, the text and every point are equal. Size is
        /// compared with a 0.001 tolerance, and the point counts are checked before SequenceEqual
        /// so that lists of different lengths fail early.
        /// </summary>
        public bool Same(Mark s) => Color == s.Color && Math.Abs(Size - s.Size) < 0.001
            && A == s.A && B == s.B && Text == s.Text
            && Dash == s.Dash && Fill == s.Fill && Head == s.Head
            && Bold == s.Bold && Italic == s.Italic && Align == s.Align && TStyle == s.TStyle
            && Pts.Count == s.Pts.Count && Pts.SequenceEqual(s.Pts);
    }

    // 撤销栈里的一步：一笔标注，或者一笔的改前/改后。
    private sealed class Op { public Mark M, Before, After; public int Index; public string Kind; public List<Op> Group; public DateTime At = DateTime.Now; }

    private async void AskAi(string task, string userLabel, string question = null, bool forceImage = false)
    {
        if (!Features.On("ai")) return;
        List<OcrLineResult> lines;
        try { lines = await EnsureOcrAsync(false); }
        catch (Exception ex) { Bubble("assistant", ex.Message, null); return; }
        // Features.On is checked again after the await because AI may have been switched off while
        // OCR was running.
        if (lines == null || !Features.On("ai")) return;

        var text = string.Join(Environment.NewLine, lines.Select(l => l.Text));
        // The stored _ocrRaw, which FixOcr may have replaced with proofread text, is used instead
        // of the joined lines only when the OCR box has text and the OCR was taken for the current
        // selection.
        if (!string.IsNullOrWhiteSpace(OcrText.Text) && _ocrRect == _sel && _ocrRaw.Length > 0) text = _ocrRaw;
        // An empty history means a new conversation, so image mode from an earlier conversation is
        // dropped.
        if (_aiHistory.Count == 0) _aiConvImage = false;
        // Once a conversation's first turn used an image (set below after success), every
        // follow-up keeps sending it.
        bool useImage = forceImage || _aiConvImage || LittleText(lines, text);
        if (useImage && !Cloud.VisionEnabled)
        {
            if (forceImage)
            {
                Bubble("assistant", Lang.T("看图功能暂时关闭了，文字类的 AI 还能用。", "Image understanding is off for now. Text AI still works."), null);
                return;
            }
            useImage = false;
        }
        if (!useImage && text.Trim().Length == 0)
        {
            Bubble("assistant", Lang.T("这块区域里没有文字，AI 没东西可看。", "There's no text here for AI to work with."), null);
            return;
        }
        // The history and question are passed only for "ask", so an image follow-up must switch
        // from "see" to "ask" to carry the conversation.
        if (useImage && task == "see" && _aiHistory.Count > 0) task = "ask";

        try { _aiCts?.Cancel(); } catch { }
        // The local cts is captured so that the checks below test this run's token, not one a
        // newer call has since stored in _aiCts.
        var cts = new CancellationTokenSource(); _aiCts = cts;

        string image = null;
        if (useImage)
        {
            if (!VisionImage.NoticeShown)
            {
                VisionImage.NoticeShown = true;
                AiVisionNote.Visibility = Visibility.Visible;
                AiVisionNote.Opacity = 0;
                Anim.To(AiVisionNote, UIElement.OpacityProperty, 1, 220, null, null, 0, null);
            }
            try { image = await EnsureAiImageAsync(); }
            catch (Exception ex)
            {
                Bubble("assistant", Lang.T("截图编码失败：", "Couldn't encode the screenshot: ") + ex.Message, null);
                return;
            }
            // A newer AskAi may have started while the image was being encoded; this run then
            // stops before adding bubbles.
            if (cts.IsCancellationRequested) return;
        }
        if (!Features.On("ai")) return;

        Bubble("user", userLabel, useImage ? _aiThumb : null);
        var answer = Bubble("assistant", "", null);
        var dots = Thinking(answer);
        // sb collects the whole answer for the history, while pending holds only the pieces the
        // coalescer has not yet painted.
        var sb = new StringBuilder();
        var pending = new StringBuilder();
        var flush = new FrameCoalescer(() =>
        {
            if (pending.Length == 0) return;
            answer.AppendText(pending.ToString());
            pending.Clear();
            AiScroll.ScrollToEnd();
        });
        var history = _aiHistory.ToList();
        // This is the user turn recorded in history: the explicit question, else a fixed prompt
        // for "see", else the label.
        var asked = question ?? (task == "see" ? Lang.T("看看这张截图是什么，讲给我听。", "Describe and explain this screenshot.") : userLabel);

        try
        {
            await Cloud.RunAsync(task, text, piece =>
            {
                if (cts.IsCancellationRequested) return;
                // The first piece stops the thinking dots and clears the placeholder text before
                // any reply text is appended.
                if (sb.Length == 0) { dots.Stop(); answer.Text = ""; }
                sb.Append(piece);
                pending.Append(piece);
                flush.Request();
            }, cts.Token, task == "ask" ? question ?? userLabel : null, task == "ask" ? history : null, null, image);
            // Flush paints any pieces still queued when the stream ends.
            flush.Flush();
            if (cts.IsCancellationRequested) return;
            if (useImage && _aiHistory.Count == 0) _aiConvImage = true;
            _aiHistory.Add(("user", asked));
            // The loop after this keeps the last 6 entries, three user/assistant pairs, dropping
            // the oldest first.
            _aiHistory.Add(("assistant", sb.ToString()));
            while (_aiHistory.Count > 6) _aiHistory.RemoveAt(0);
            AddCopy(answer);
        }
        catch (OperationCanceledException) { flush.Flush(); }
        catch (Exception ex)
        {
            flush.Cancel();
            if (!cts.IsCancellationRequested) answer.Text = Cloud.Explain(ex);
        }
        finally
        {
            flush.Cancel();
            dots.Stop();
            // An empty bubble from a run that was not cancelled gets a retry message instead of
            // staying blank.
            if (string.IsNullOrEmpty(answer.Text) && !cts.IsCancellationRequested)
                answer.Text = Lang.T("没有返回内容，再试一次。", "No response. Try again.");
            UpdateAiQuota();
        }
    }

    private async void FixOcr()
    {
        // raw is captured once, so a later change to _ocrRaw does not shift the comparison during
        // streaming.
        var raw = _ocrRaw;
        if (string.IsNullOrWhiteSpace(raw)) return;
        try { _fixCts?.Cancel(); } catch { }
        var cts = new System.Threading.CancellationTokenSource(); _fixCts = cts;

        OcrNote.Visibility = Visibility.Collapsed;
        OcrBadge.Visibility = Visibility.Visible;
        OcrBadgeText.Text = Lang.T("AI 校对中", "AI proofreading");
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(spin, 30); OcrBadgeSpin.BeginAnimation(RotateTransform.AngleProperty, spin);

        OcrText.Visibility = Visibility.Hidden; FixScroll.Visibility = Visibility.Visible;
        Shimmer.Visibility = Visibility.Visible;
        // The sweep starts 160 px left of the frame and ends 20 px past its right edge, so the
        // shimmer fully enters and leaves.
        var sweep = new DoubleAnimation(-160, OcrFrame.ActualWidth + 20, TimeSpan.FromSeconds(1.1))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Timeline.SetDesiredFrameRate(sweep, 30); ShimmerMove.BeginAnimation(TranslateTransform.XProperty, sweep);

        var fixedText = new StringBuilder();
        var dim = (System.Windows.Media.Brush)FindResource("TbMut");
        var doneRun = new Run("");                                           // 已确认（正文色）
        var caret = new Run("▍"); caret.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        var restRun = new Run(raw) { Foreground = dim };                     // 还没校对（淡色）
        FixView.Inlines.Clear(); FixView.Inlines.Add(doneRun); FixView.Inlines.Add(caret); FixView.Inlines.Add(restRun);

        // 不管字符来多快，一帧只刷新一次（由 FrameCoalescer 合并）。
        System.Action repaint = () =>
        {
            if (cts.IsCancellationRequested) return;
            var f = fixedText.ToString(); doneRun.Text = f;
            // Progress is matched by character count. With a 100-char raw text and 40 fixed chars,
            // the dim run shows the last 60 raw chars.
            int done = Math.Min(raw.Length, f.Length);
            restRun.Text = done < raw.Length ? raw.Substring(done) : "";
            // The view scrolls in proportion to progress, keeping 60 px of context above. With an
            // extent of 600 and 40/100 done, it scrolls to 240 − 60 = 180.
            FixScroll.ScrollToVerticalOffset(Math.Max(0, FixScroll.ExtentHeight * Math.Min(1, (double)f.Length / Math.Max(1, raw.Length)) - 60));
        };
        var paint = new FrameCoalescer(repaint);
        repaint();                                                           // 先把原文摆上，用户立刻看见

        bool ok = false;
        try
        {
            await Cloud.RunAsync("fix", raw, piece =>
            {
                if (cts.IsCancellationRequested) return;
                fixedText.Append(piece);
                paint.Request();                                             // 边收边刷，已确认的深色、未校对的淡色
            }, cts.Token);
            // ok stays false if a newer proofread cancelled this one, even when the stream
            // finished normally.
            ok = !cts.IsCancellationRequested;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested)
            {
                OcrNote.Inlines.Clear(); OcrNote.Inlines.Add(Cloud.Explain(ex));
                OcrNote.Visibility = Visibility.Visible;
            }
        }
        paint.Cancel();                                                      // 失败/取消也别留定时器在后台唤醒 UI 线程
        // A newer proofread owns the view now, its spinner and shimmer included, so this one must
        // not stop, restore or overwrite them. Closing the OCR panel stops them itself.
        if (cts.IsCancellationRequested) return;
        OcrBadgeSpin.BeginAnimation(RotateTransform.AngleProperty, null);
        ShimmerMove.BeginAnimation(TranslateTransform.XProperty, null);
        Shimmer.Visibility = Visibility.Collapsed;
        // A failed run or an empty result restores the original text and hides the badge.
        if (!ok || fixedText.ToString().Trim().Length == 0)
        {
            FixScroll.Visibility = Visibility.Collapsed; OcrText.Visibility = Visibility.Visible;
            OcrBadge.Visibility = Visibility.Collapsed; return;                   // 校对失败 → 悄悄退回原文
        }

        var fixedFinal = fixedText.ToString().Trim();
        // HighlightDiff's return value is the change count shown in the badge.
        int n = HighlightDiff(raw, fixedFinal);
        OcrBadgeText.Text = n == 0 ? Lang.T("AI 已校对 · 没发现错误", "AI checked · no errors")
                                   : Lang.T($"AI 已校对 · 改了 {n} 处", $"AI fixed {n} spots");
        // Replacing _ocrRaw makes later AskAi calls and proofreads work on the corrected text.
        OcrText.Text = fixedFinal; _ocrRaw = fixedFinal;
        // The streamed view stays up for 1.6 s, then is swapped for the plain text box unless the
        // window has closed.
        Delay(1600, () => { if (_closed) return; FixScroll.Visibility = Visibility.Collapsed; OcrText.Visibility = Visibility.Visible; });
    }
}
