using OldSnap.Core;
using OldSnap.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OldSnap.Capture;

public partial class OverlayWindow
{
    // ---------- 原图翻译 ----------

    /// <summary>
    /// 原图翻译（Y、工具条「翻译」、译文条换目标语）：识别框里的文字，按段译成 TargetLang，
    /// 每段译文铺上原文的底色盖回原来的位置。贴图的 AiTranslate 是同一条路，只是结果另贴一张。
    /// </summary>
    private async void RunTranslate()
    {
        if (_mode != Mode.Edit || !Features.On("translate")) return;
        if (_editing != null) CommitText();
        if (!Cloud.SignedIn && !await LoginWindow.ShowAsync()) return;
        // The login dialog awaits, so the overlay may have left Edit mode meanwhile.
        if (_mode != Mode.Edit) return;

        // A rerun (new target language) replaces the previous layer and cancels its request.
        ClearTranslation();
        var cts = new CancellationTokenSource(); _transCts = cts;
        string target = TargetLang;
        ShowTransChip(Lang.T("正在识别文字…", "Reading the text…"));
        try
        {
            var lines = await EnsureOcrAsync(showMarks: false);
            if (lines == null || cts.IsCancellationRequested) return;
            var blocks = InPlaceTranslate.Group(lines.Select(l => new TLine { Text = l.Text, X = l.Box.X, Y = l.Box.Y, W = l.Box.Width, H = l.Box.Height }));
            if (blocks.Count == 0) { ShowTransChip(Lang.T("这块区域里没有识别到文字", "No text found in this area")); return; }

            ShowTransChip(Lang.T("正在翻译…", "Translating…"));
            // 一段一行送过去，译文也一段一行回来
            var result = await Cloud.AskAsync("translate", string.Join("\n", blocks.Select(b => b.Text())), cts.Token, targetLang: target);
            // Selection changes, Esc and a newer run all cancel this token; the answer is then dropped.
            if (cts.IsCancellationRequested || _closed) return;
            var texts = result.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            if (texts.Count == 0) { ShowTransChip(Lang.T("翻译结果是空的，再试一次", "The translation came back empty. Try again.")); return; }

            DrawTranslation(blocks, texts);
            ShowTransChip(Lang.T("已译成" + Languages.Name(target), "Translated to " + Languages.Name(target)));
            SetTransView(translated: true);
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested) return;
            LogTranslate(ex);
            ShowTransChip(Cloud.Explain(ex));
        }
    }

    /// <summary>
    /// 每段一块：原文底色的底板盖住原文，上面是原文字色的译文，字号从原文行高起步、排不下就缩。
    /// 回来的行数比段多时，多出来的并进最后一段；少了的段留着原文。
    /// </summary>
    private void DrawTranslation(List<InPlaceTranslate.Block> blocks, List<string> texts)
    {
        var buf = ToBuf(CropPlain());
        var ff = (FontFamily)FindResource("UiFont");
        var measure = MeasureFn(ff);
        var layer = new Canvas { IsHitTestVisible = false };
        _transTexts = new List<string>();
        for (int i = 0; i < blocks.Count && i < texts.Count; i++)
        {
            var b = blocks[i];
            string text = i == blocks.Count - 1 ? string.Join(" ", texts.Skip(i)) : texts[i];
            _transTexts.Add(text);
            // OCR boxes are in crop pixels; the layer sits in Ann, in overlay units (see LineRect).
            // Two pixels more on each side cover the glyphs' edges.
            int x = (int)b.X - 2, y = (int)b.Y - 2, w = (int)Math.Ceiling(b.W) + 4, h = (int)Math.Ceiling(b.H) + 4;
            var (back, ink) = buf.Colors(x, y, w, h);
            double size = FitSize(text, w / _s - 4, h / _s, b.Lines.Average(l => l.H) / _s * 0.8, measure);
            var cover = new Border
            {
                Background = new SolidColorBrush(Rgb(back)),
                Width = w / _s, MinHeight = h / _s,
                Padding = new Thickness(2, 0, 2, 0),
                Child = new TextBlock
                {
                    Text = text, FontFamily = ff, FontSize = size, Foreground = new SolidColorBrush(Rgb(ink)),
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = size * 1.2, LineStackingStrategy = LineStackingStrategy.BlockLineHeight
                }
            };
            Canvas.SetLeft(cover, _sel.X + x / _s); Canvas.SetTop(cover, _sel.Y + y / _s);
            layer.Children.Add(cover);
            RevealText(cover, i * 60);
        }
        // First child of Ann, under every mark (the undo code counts on that position).
        _transLayer = layer;
        Ann.Children.Insert(0, layer);
    }

    static Color Rgb(uint c) => Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c);

    /// <summary>字号从 start 起，按 measure 折行后高出 h 就缩小一成，最小 9。</summary>
    private static double FitSize(string text, double w, double h, double start, Func<string, double, bool, double> measure)
    {
        double size = Math.Max(9, start);
        while (size > 9 && WrapLines(text, w, size, measure) * size * 1.2 > h + 1) size = Math.Max(9, size * 0.9);
        return size;
    }

    /// <summary>按宽度 w 折行后的行数：西文按词折，中日韩按字折。</summary>
    private static int WrapLines(string text, double w, double size, Func<string, double, bool, double> measure)
    {
        int lines = 1; double x = 0;
        foreach (Match m in Regex.Matches(text, @"[\u2E80-\u9FFF\uAC00-\uD7AF\uFF00-\uFFEF]|[^\s\u2E80-\u9FFF\uAC00-\uD7AF\uFF00-\uFFEF]+\s*|\s+"))
        {
            double tw = measure(m.Value, size, false);
            if (x > 0 && x + tw > w) { lines++; x = 0; }
            x += tw;
        }
        return lines;
    }
}
