/*
 * Runs the OCR, table-copy, translation-chip and AI-question features of the overlay's edit mode.
 * RunOcr gets lines from EnsureOcrAsync, fills the OCR panel, offers the table button through
 * UpdateTableButton, and may start an AI fix, whose result HighlightDiff renders against the raw
 * text. Table copy turns TSV into HTML, wraps it in a CF_HTML envelope and puts both on the
 * clipboard. The OCR and AI panels close each other, and the flags _ocrShown, _aiShown and
 * _transShown decide whether a close call animates anything. The tokens _fixCts, _transCts and
 * _aiCts are cancelled by the matching close methods.
 */
using OldSnap.Core;
using OldSnap.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using System.Windows.Media.Imaging;

namespace OldSnap.Capture;

public partial class OverlayWindow
{


    // ---------- OCR ----------

    private async void RunOcr()
    {
        // Any text being typed is committed first, and the AI panel is closed so the two panels
        // never stack.
        if (_mode != Mode.Edit || !Features.On("ocr")) return;
        if (_editing != null) CommitText();
        CloseAi();

        List<OcrLineResult> lines;
        // A thrown error becomes a toast. A null result ends the run without touching the panel.
        try { lines = await EnsureOcrAsync(showMarks: true); }
        catch (Exception ex) { ToastHost.Show(Lang.T("识别失败", "Recognition failed"), ex.Message); return; }
        if (lines == null) return;

        // With zero lines _ocrRaw is the empty string, while the panel shows the no-text message
        // instead.
        _ocrRaw = string.Join(Environment.NewLine, lines.Select(l => l.Text));
        OcrText.Text = lines.Count > 0 ? _ocrRaw
                                       : Lang.T("这块区域里没有识别到文字", "No text found in this area");
        OcrCount.Text = Lang.T($"{lines.Count} 行", $"{lines.Count} lines");
        var engineTip = EngineLabel();
        OcrCount.ToolTip = engineTip;
        OcrBadge.ToolTip = engineTip;      // 鼠标停在转圈上也能看到用了哪个引擎
        OcrBadge.Visibility = Visibility.Collapsed;

        UpdateTableButton(lines);

        OcrNote.Visibility = Visibility.Collapsed;
        FixScroll.Visibility = Visibility.Collapsed;
        OcrText.Visibility = Visibility.Visible;

        // The panel is placed only on its first showing, so running OCR again does not move it.
        if (!_ocrShown)
        {
            _ocrShown = true;
            PlacePanel(OcrBox, _sel.Top);
        }

        if (lines.Count == 0) return;

        // The automatic AI fix needs at least one line, the AutoFixOcr setting and the ai feature.
        if (!App.Settings.AutoFixOcr || !Features.On("ai")) return;

        // When signed out, a sign-in link is shown instead. FixOcr runs only if the login dialog
        // reports success.
        if (!Cloud.SignedIn)
        {
            OcrNote.Inlines.Clear();
            OcrNote.Inlines.Add(Lang.T("登录后，识别结果会自动用 AI 纠错。", "Sign in and AI will fix recognition errors automatically. "));
            var link = new Hyperlink(new Run(Lang.T("登录", "Sign in"))) { TextDecorations = null };
            link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
            link.Click += async (_, _) => { if (await LoginWindow.ShowAsync()) FixOcr(); };
            OcrNote.Inlines.Add(link);
            OcrNote.Visibility = Visibility.Visible;
            return;
        }
        FixOcr();
    }

    /// <summary>
    /// 把 AI 纠过的结果铺进 FixView，跟原文不一样的部分用强调色底标出来，返回标出的段数。
    /// </summary>
    private int HighlightDiff(string a, string b)
    {
        FixView.Inlines.Clear();
        // The LCS table holds (n+1)·(m+1) ints. For example, texts of 2,500 and 2,000 characters
        // give 5,000,000 and skip the diff, so the fixed text is shown plain with a count of 0.
        if ((long)a.Length * b.Length > 4_000_000)
        {
            FixView.Inlines.Add(new Run(b));   // 文本太长就不算字符 diff 了，免得爆内存
            return 0;
        }

        int n = a.Length, m = b.Length;
        // d[i,j] is the LCS length of the suffixes a[i..] and b[j..]. It is filled backwards, with
        // the extra last row and column left at zero.
        var d = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
        for (int j = m - 1; j >= 0; j--)
            d[i, j] = a[i] == b[j] ? d[i + 1, j + 1] + 1 : Math.Max(d[i + 1, j], d[i, j + 1]);

        // 顺着 LCS 表把公共部分标出来，剩下的就是 AI 改过的部分
        var keep = new bool[m];
        // On a match b[j] is marked kept. Otherwise the walk steps along whichever side keeps the
        // longer LCS, and a tie drops a character of a. Example a="cat", b="cut" gives
        // keep=[T,F,T].
        for (int i = 0, j = 0; i < n && j < m;)
        {
            if (a[i] == b[j]) { keep[j] = true; i++; j++; }
            else if (d[i + 1, j] >= d[i, j + 1]) i++;
            else j++;
        }

        int fixes = 0;
        // One brush is shared by every highlighted run, so a single animation fades all of them
        // together.
        var mark = new SolidColorBrush((Color)Application.Current.Resources["AccentColor"]) { Opacity = 0.45 };
        // Consecutive characters with the same keep flag form one Run. For "cut" the runs are "c",
        // "u" and "t". Only "u" is highlighted, and fixes=1. Changed runs that are only whitespace
        // are not highlighted or counted.
        for (int j = 0; j < m;)
        {
            int k = j;
            bool same = keep[j];
            while (k < m && keep[k] == same) k++;
            var run = new Run(b[j..k]);
            if (!same && b[j..k].Trim().Length > 0) { run.Background = mark; fixes++; }
            FixView.Inlines.Add(run);
            j = k;
        }
        // 染色稍后淡掉
        mark.BeginAnimation(Brush.OpacityProperty,
            new DoubleAnimation(0.45, 0, TimeSpan.FromMilliseconds(1400)) { BeginTime = TimeSpan.FromMilliseconds(300) });
        return fixes;
    }

    private void CloseOcr()
    {
        // Cancelling the fix and stopping the spinner and shimmer happen before the early return,
        // so they run even when the panel is already hidden.
        try { _fixCts?.Cancel(); } catch { }
        OcrBadgeSpin.BeginAnimation(RotateTransform.AngleProperty, null);
        ShimmerMove.BeginAnimation(TranslateTransform.XProperty, null);
        Shimmer.Visibility = Visibility.Collapsed;
        // Nothing more to undo when neither the panel nor any line marks are present.
        if (!_ocrShown && Marks.Children.Count == 0) return;
        _ocrShown = false;
        _tableTsv = null;
        OcrTableBtn.Visibility = Visibility.Collapsed;
        HidePanel(OcrBox, OcrShadow);
        Marks.Children.Clear();
        _lineMarks.Clear();
        Marks.IsHitTestVisible = false;   // 收起之后不再挡住下层
        _pickedLines.Clear();
        _selChipCount = -1;
        Fade(SelChip, 0, 120);
    }

    private void OnOcrClose(object sender, RoutedEventArgs e) => CloseOcr();

    private void OnOcrCopy(object sender, RoutedEventArgs e)
    {
        // Copying is refused unless _ocrLines holds at least one line. The toast's line count
        // splits on '\n', which Environment.NewLine ends with.
        string text = OcrText.Text;
        if (_ocrLines is not { Count: > 0 }) return;
        if (Output.CopyText(text))
            ToastHost.Show(Lang.T("已复制文字", "Text copied"), Lang.T($"{text.Split('\n').Length} 行", $"{text.Split('\n').Length} lines"));
    }

    private void OnOcrToAi(object sender, RoutedEventArgs e) => OpenAi();

    private static string EngineLabel()
    {
        string name = null;
        // A failing or empty engine name yields a null tooltip rather than an empty label.
        try { name = OcrService.EngineName; } catch { }
        return string.IsNullOrEmpty(name) ? null : Lang.T("识别引擎：", "OCR engine: ") + name;
    }

    // ---------- 框里是表格？给一个「复制为表格」入口 ----------

    /// <summary>
    /// 这块区域看起来是张表就把「复制为表格」展出来，不是就不出现。
    /// 至少两行两列才算。
    /// </summary>
    private void UpdateTableButton(List<OcrLineResult> lines)
    {
        // Reset first so a table from an earlier run never survives. A TableBuilder exception is
        // logged and leaves the button hidden.
        _tableTsv = null;
        OcrTableBtn.Visibility = Visibility.Collapsed;
        if (lines == null || lines.Count < 2) return;
        try
        {
            // Needs a successful build with at least 2 rows, at least 2 columns and non-empty TSV.
            if (!TableBuilder.TryBuild(lines, out var tsv, out _, out var rows, out var cols)
                || rows < 2 || cols < 2 || string.IsNullOrEmpty(tsv)) return;

            _tableTsv = tsv;
            _tableRows = rows;
            _tableCols = cols;
            OcrTableBtn.Visibility = Visibility.Visible;
            OcrTableBtn.Opacity = 0;
            Anim.To(OcrTableBtn, OpacityProperty, 1, 200, Anim.Out, 0, 120);
        }
        catch (Exception ex) { LogFeature("复制为表格", ex); }
    }

    private void OnOcrTable(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_tableTsv)) return;
        try
        {
            // Plain TSV and HTML go into one data object. SetDataObject with true keeps the data
            // after the app exits. A busy clipboard (COMException) is retried up to 5 times with
            // 40 ms sleeps.
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, _tableTsv);
            data.SetData(DataFormats.Html, ClipboardHtml(TsvToHtml(_tableTsv)));
            bool ok = false;
            for (int i = 0; i < 5 && !ok; i++)
            {
                try { Clipboard.SetDataObject(data, true); ok = true; }
                catch (COMException) { Thread.Sleep(40); }
            }
            if (ok)
                ToastHost.Show(Lang.T($"表格 {_tableRows}×{_tableCols} 已复制", $"{_tableRows}×{_tableCols} table copied"),
                               Lang.T("粘到 Excel 或 WPS 会自动分好格", "Paste into Excel or WPS to get real cells"));
            else ToastHost.Show(Lang.T("复制失败", "Copy failed"),
                                Lang.T("剪贴板被其他程序占用，稍后再试", "Another app is using the clipboard. Try again."));
        }
        catch (Exception ex) { ToastHost.Show(Lang.T("复制失败", "Copy failed"), ex.Message); }
    }

    /// <summary>粘进 Excel / 网页的格式。每格一个 td，带边框。</summary>
    private static string TsvToHtml(string tsv)
    {
        var b = new System.Text.StringBuilder("<table border=\"1\" style=\"border-collapse:collapse\">");
        // CRLF is normalised and empty lines are skipped, so a trailing newline adds no empty row.
        foreach (var raw in tsv.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Length == 0) continue;
            b.Append("<tr>");
            foreach (var cell in raw.Split('\t'))
            {
                var t = cell.Trim();
                // 员工号 / 身份证这类数字给成文本格式，Excel 不会把开头的 0 吃掉
                bool text = t.Length >= 8 && Regex.IsMatch(t, @"^[0-9 \-]+$");
                b.Append(text ? "<td style=\"mso-number-format:'\\@'\">" : "<td>").Append(HtmlAscii(cell)).Append("</td>");
            }
            b.Append("</tr>");
        }
        return b.Append("</table>").ToString();
    }

    private static string HtmlAscii(string s)
    {
        // 非 ASCII 都转成数字实体再进剪贴板：某些接收端不按 UTF-8 解，中文会变问号
        var b = new System.Text.StringBuilder();
        foreach (char c in s)
        {
            if (c == '<') b.Append("&lt;");
            else if (c == '>') b.Append("&gt;");
            else if (c == '&') b.Append("&amp;");
            else if (c == '"') b.Append("&quot;");
            else if (c > '~' || c < ' ') b.Append("&#x").Append(((int)c).ToString("X")).Append(';');
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>Windows CF_HTML 信封：头里记每个字节的偏移，粘贴端靠它找正文。</summary>
    private static string ClipboardHtml(string fragment)
    {
        const string start = "<html><body>\r\n<!--StartFragment-->";
        const string end = "<!--EndFragment-->\r\n</body></html>";
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // D10 pads every offset to 10 digits, so formatting with zeros gives the final header
        // length: 13+22+20+26+24 = 105. Because the fragment is ASCII, character counts equal the
        // byte offsets.
        int headerLen = string.Format(header, 0, 0, 0, 0).Length;
        int sh = headerLen, eh = sh + start.Length;
        int se = eh + fragment.Length, ee = se + end.Length;
        // The fragment starts at 105+34 = 139. Argument order maps StartHTML=sh, EndHTML=ee,
        // StartFragment=eh and EndFragment=se.
        return string.Format(header, sh, ee, eh, se) + start + fragment + end;
    }

    // ---------- 原图翻译 ----------

    /// <summary>目标语，换成上次用过的，首次随界面语言</summary>
    private string TargetLang => !string.IsNullOrEmpty(App.Settings.TranslateTarget) ? App.Settings.TranslateTarget
        : !Lang.Zh ? "en" : "zh-Hans";

    private static PixelBuf ToBuf(BitmapSource src)
    {
        // The image is converted to Bgra32 with a stride of w*4. A 100×50 image gives a
        // 20,000-byte buffer.
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var buf = new byte[w * h * 4];
        bgra.CopyPixels(buf, w * 4, 0);
        return new PixelBuf(buf, w, h);
    }

    /// <summary>
    /// 译文排版用的宽度测量：给定文本、像素字号和是否加粗，返回 FormattedText 量出的宽度（含末尾空白）。
    /// </summary>
    private static Func<string, double, bool, double> MeasureFn(FontFamily ff)
    {
        // Both typefaces are built once and captured by the returned closure. Each call then
        // builds a FormattedText, with the size clamped to at least 1 and pixelsPerDip 1, and
        // empty text returns 0.
        Typeface regular = new(ff, FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        Typeface bold = new(ff, FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal);
        return (text, px, isBold) =>
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var ft = new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                isBold ? bold : regular,
                Math.Max(1, px),
                Brushes.Black,
                1);
            return ft.WidthIncludingTrailingWhitespace;
        };
    }

    /// <summary>从左到右的透明度渐变入场，不是整块淡入。</summary>
    private static void RevealText(FrameworkElement el, double delayMs)
    {
        // The mask goes from black at 0 to transparent at 0.12. Moving the stops from -0.12/0 to
        // 1/1.12 sweeps this soft edge left to right, and removing the mask at the end leaves the
        // element fully opaque.
        GradientStop stop = new GradientStop(Colors.Black, 0), edge = new GradientStop(Colors.Transparent, 0.12);
        var m = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        m.GradientStops.Add(stop); m.GradientStops.Add(edge);
        el.OpacityMask = m;
        Anim.To(stop, GradientStop.OffsetProperty, 1.0, 460, Anim.Out, -0.12, delayMs);
        Anim.To(edge, GradientStop.OffsetProperty, 1.12, 460, Anim.Out, 0, delayMs,
            () => el.OpacityMask = null);
    }

    private static void LogTranslate(Exception ex, string note = null) => LogFeature("原图翻译", ex, note);

    /// <summary>
    /// Appends a timestamped entry to crash.log holding the exception text, or the note when ex is
    /// null. Any failure is swallowed so logging never throws.
    /// </summary>
    private static void LogFeature(string feature, Exception ex, string note = null)
    {
        try
        {
            string path = Path.Combine(AppSettings.Dir, "crash.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {feature}: {(ex != null ? ex.ToString() : note)}\n\n");
        }
        catch { }
    }

    // ---- 译文条 ----
    private void ShowTransChip(string status)
    {
        // The action buttons and their container stay collapsed until SetTransView shows them.
        _transShown = true;
        TransStatus.Text = status;
        TransLangBtn.Content = "→ " + Languages.Name(TargetLang) + "  ▾";
        TransOrigBtn.Visibility = TransNewBtn.Visibility = TransCopyBtn.Visibility = Visibility.Collapsed;
        ((FrameworkElement)TransOrigBtn.Parent).Visibility = Visibility.Collapsed;
        // Forces layout so ActualWidth and ActualHeight reflect the new status and language text
        // before positioning.
        TransChip.UpdateLayout();
        // Left edge follows the selection but is clamped 8 px from both window sides.
        double x = Math.Max(8, Math.Min(_W - TransChip.ActualWidth - 8, _sel.Left));
        double y = _sel.Top - TransChip.ActualHeight - 10;
        // The chip sits 10 px above the selection. With _sel.Top=20 and a 30 px chip y would be
        // -20, so it moves inside the selection at 30.
        if (y < 8) y = _sel.Top + 10;
        Canvas.SetLeft(TransChip, x); Canvas.SetTop(TransChip, y);
        TransChip.IsHitTestVisible = true;
        Anim.To(TransChip, OpacityProperty, 1, 160);
    }

    private void SetTransView(bool translated)
    {
        ((FrameworkElement)TransOrigBtn.Parent).Visibility = Visibility.Visible;
        TransOrigBtn.Visibility = TransNewBtn.Visibility = TransCopyBtn.Visibility = Visibility.Visible;
        // The translated layer is only faded, not removed, so switching back and forth keeps it.
        // The inactive button dims to 0.55.
        if (_transLayer != null) Anim.To(_transLayer, OpacityProperty, translated ? 1 : 0, 180);
        TransOrigBtn.Opacity = translated ? 0.55 : 1;
        TransNewBtn.Opacity = translated ? 1 : 0.55;
    }

    /// <summary>取消进行中的翻译，撤掉译文层并收起译文条。</summary>
    private void ClearTranslation()
    {
        // Cancel and layer removal run even when the chip is hidden. Only the chip fade depends on
        // _transShown.
        try { _transCts?.Cancel(); } catch { }
        if (_transLayer != null) { Ann.Children.Remove(_transLayer); _transLayer = null; }
        _transTexts = null;
        if (!_transShown) return;
        _transShown = false;
        TransChip.IsHitTestVisible = false;
        Fade(TransChip, 0, 120);
    }

    private void OnTransOrig(object sender, RoutedEventArgs e) => SetTransView(translated: false);
    private void OnTransNew(object sender, RoutedEventArgs e) => SetTransView(translated: true);
    private void OnTransCopy(object sender, RoutedEventArgs e)
    {
        if (_transTexts == null) return;
        if (Output.CopyText(string.Join(Environment.NewLine, _transTexts)))
            ToastHost.Show(Lang.T("已复制译文", "Translation copied"));
    }

    /// <summary>
    /// The English hint appears only in the Chinese UI and only when it differs from the Chinese
    /// name. Picking a language saves it in the background and reruns the translation.
    /// </summary>
    private void OnTransLang(object sender, RoutedEventArgs e) =>
        MenuPopup.ShowAtCursor(Languages.All.Select(l => new MenuEntry
        {
            Text = Lang.Zh ? l.Zh : l.En,
            Hint = Lang.Zh ? (l.Zh == l.En ? "" : l.En) : "",
            Check = l.Id == TargetLang,
            Click = () => { App.Settings.TranslateTarget = l.Id; SettingsWriter.SaveInBackground(); RunTranslate(); }
        }).ToList());

    // ---------- AI 追问 ----------

    private async void OpenAi()
    {
        if (_mode != Mode.Edit || !Features.On("ai")) return;
        if (_editing != null) CommitText();

        // The mode is checked again after the awaited login because the overlay can leave edit
        // mode while the dialog is open.
        if (!Cloud.SignedIn && !await LoginWindow.ShowAsync()) return;
        if (_mode != Mode.Edit) return;

        if (_ocrShown)   // 纠错面板和 AI 面板重叠着会糊一起，这里只保留一个
        {
            HidePanel(OcrBox, OcrShadow);
            _ocrShown = false;
        }

        AiTier.Text = App.Settings.AiTier == "pro" ? "PRO" : "FLASH";
        UpdateAiQuota();
        // 看图开关要先拿到配置才知道通不通：先按手头的显隐，拿到配置后再补
        AiSeeChip.Visibility = Cloud.VisionEnabled ? Visibility.Visible : Visibility.Collapsed;
        // The continuation runs on the thread pool, so the UI update is sent through the
        // dispatcher and skipped once the window has closed.
        Cloud.EnsureConfigAsync().ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (!_closed) AiSeeChip.Visibility = Cloud.VisionEnabled ? Visibility.Visible : Visibility.Collapsed;
        }), TaskScheduler.Default);

        // The pulse starts only on first showing. CloseAi stops it.
        if (!_aiShown)
        {
            _aiShown = true;
            PlacePanel(AiPanel, _sel.Top);
            // 面板开着时小球慢慢呼吸，帧率压到 30
            var pulse = new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(1.4))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            Timeline.SetDesiredFrameRate(pulse, 30);
            AiOrb.BeginAnimation(OpacityProperty, pulse);
        }
        // Focus is queued at Input priority so it happens after the current handler has finished.
        Dispatcher.BeginInvoke(() => { AiInput.Focus(); Keyboard.Focus(AiInput); }, System.Windows.Threading.DispatcherPriority.Input);

        // 首次打开：先把这块区域的文字读一遍
        if (_aiHistory.Count == 0 && AiMsgs.Children.Count == 0)
        {
            // The hint bubble is rewritten when OCR finishes. It stays unchanged on a null result,
            // and an exception's message replaces it.
            var hint = Bubble("assistant", Lang.T("我在读这块区域的文字…", "Reading the text in this area…"));
            try
            {
                var lines = await EnsureOcrAsync(showMarks: false);
                if (lines == null) return;
                hint.Text = lines.Count == 0
                    ? (Cloud.VisionEnabled
                        ? Lang.T("这块区域里没有文字。点「看图」，或者直接问，我会看截图本身。", "No text here. Tap See, or just ask and I'll look at the screenshot itself.")
                        : Lang.T("这块区域里没有识别到文字。AI 只能处理截图里的文字，换一块区域试试。", "No text found here. AI works on the text in your screenshot. Try another area."))
                    : Lang.T($"读到 {lines.Count} 行文字。点上面的按钮，或者直接问我。", $"Found {lines.Count} lines of text. Pick an action above or just ask.");
            }
            catch (Exception ex) { hint.Text = ex.Message; }
        }
    }

    private void UpdateAiQuota()
    {
        var me = Cloud.Me;
        // Blank when there is no signed-in user data.
        AiQuota.Text = me == null ? "" : Lang.T($"本月约剩 {me.Quota.ApproxLeft} 次", $"~{me.Quota.ApproxLeft} left this month");
    }

    private void CloseAi()
    {
        // Cancelling and stopping the pulse happen before the early return, so they run even when
        // the panel is hidden.
        try { _aiCts?.Cancel(); } catch { }
        AiOrb.BeginAnimation(OpacityProperty, null);
        if (!_aiShown) return;
        _aiShown = false;
        HidePanel(AiPanel, AiShadow);
    }

    private void OnAiClose(object sender, RoutedEventArgs e) => CloseAi();

    /// <summary>
    /// 点提示词直接发送。不走输入框：用户点的意图就是「把这条当问题问出去」，
    /// 再塞回输入框等确认一步没有信息量。
    /// </summary>
    private void OnAiChip(object sender, RoutedEventArgs e)
    {
        // Tag picks the action and Content is the shown label. "points" and "reply" become "ask"
        // with a fixed prompt, and unknown tags do nothing.
        string action = (string)((FrameworkElement)sender).Tag;
        string label = (string)((ContentControl)sender).Content;   // 显示文本已按界面语言翻过
        switch (action)
        {
            case "see": AskAi("see", label, null, true); break;
            case "summary": AskAi("summary", label); break;
            case "explain": AskAi("explain", label); break;
            case "points": AskAi("ask", label, Lang.T("把截图里的关键信息列成要点，每条一行。", "List the key information as short bullet points, one per line.")); break;
            case "reply": AskAi("ask", label, Lang.T("这是别人发给我的内容。帮我写一条得体、简短的回复，直接给回复内容。", "Someone sent me this. Draft a short, appropriate reply. Give only the reply.")); break;
        }
    }

    private void OnAiSend(object sender, RoutedEventArgs e)
    {
        // An empty question only refocuses the box. Otherwise the box is cleared and the text is
        // sent as both label and prompt.
        string q = AiInput.Text.Trim();
        if (q.Length == 0) { AiInput.Focus(); return; }
        AiInput.Text = "";
        AskAi("ask", q, q);
    }

    private bool LittleText(List<OcrLineResult> lines, string context)
    {
        // 认出来的字不到 20 个就算字少
        if (context.Trim().Length < 20) return true;
        // Compares the total OCR box area with the selection area scaled by _s, and Max(1, …)
        // prevents division by zero. For a 400×300 selection at _s=1 (120,000) with 4,000 of boxes
        // the cover is 3.3%, so the result is true.
        double area = lines.Sum(l => l.Box.Width * l.Box.Height);
        double total = Math.Max(1, _sel.Width * _s * _sel.Height * _s);
        return area / total < 0.04 && total > 120 * 120;
    }

    private async Task<string> EnsureAiImageAsync()
    {
        // The encoded image is reused while the selection rectangle is unchanged. Otherwise it is
        // encoded on the thread pool, and the 96 px thumbnail is made on the calling thread.
        if (_aiImage != null && _aiImageRect == _sel) return _aiImage;
        // 有批注就用合成图：框、编号、箭头上的字一起交给 AI 读
        var src = _marks.Count > 0 ? Compose() : CropPlain();
        int side = Cloud.VisionMaxSide;
        var enc = await Task.Run(() => VisionImage.Encode(src, side));
        _aiImage = enc.Base64;
        _aiImageRect = _sel;
        _aiThumb = VisionImage.Thumb(src, 96);
        return _aiImage;
    }

}
