/*
 * Builds a multi-line performance report as one string. Each line picks one of two language
 * variants through L.T. The report lists the environment, render tier, monitors and GPU capture
 * state. It then times full-screen grabs on a worker thread, summarises recent hotkey-to-visible
 * timings, and times OCR on a rendered sample. A failed refresh-rate lookup, frame recycle or OCR
 * run becomes a default value or a report line instead of an exception.
 */
using System.Diagnostics;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OldSnap.Capture;
using OldSnap.Core;
using OldSnap.Core.Gpu;
using L = OldSnap.Core.Lang;

namespace OldSnap.UI;

/// <summary>性能自检：让用户在自己机器上看一眼——截图、渲染、识字各花多久，心里有数。
/// 这些数字今后出了问题能直接拿来当依据，也省得每次靠猜。最近真实截图出现时间来自 RecentTimings，
/// 是量出来的，不是现编的。</summary>
public static class SelfTest
{
    public static async Task<string> RunAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T($"OldSnap {Cloud.Version} · Windows {Environment.OSVersion.Version} · {Environment.ProcessorCount} 核",
                          $"OldSnap {Cloud.Version} · Windows {Environment.OSVersion.Version} · {Environment.ProcessorCount} cores"));

        // 1. 渲染层级：Tier 的高 16 位才是级别，2 表示显卡渲染。
        int tier = RenderCapability.Tier >> 16;
        // Example: a Tier of 0x00020000 shifts to 2 and reports GPU; 0x00010000 gives 1 and
        // reports software.
        sb.AppendLine(L.T("界面渲染：" + (tier >= 2 ? "显卡" : "软件（会卡，可能是远程桌面或显卡驱动问题）"),
                          "Rendering: " + (tier >= 2 ? "GPU" : "software (slow; remote desktop or graphics driver?)"))
                      + (RenderGuard.Software ? L.T("（已设为软件渲染）", " (set to software)") : "")
                      + L.T($"，近 7 天界面出错 {RenderGuard.RecentFailures(App.Settings)} 次",
                            $", display errors in 7 days: {RenderGuard.RecentFailures(App.Settings)}"));
        sb.AppendLine(ResStats.Line());

        // 2. 屏幕：数量、刷新率、缩放
        int hz = 60;
        // Keeps 60 Hz if the lookup throws.
        try { hz = Anim.MaxRefreshRate(); } catch { }
        var monitors = Screens.All();
        // Each monitor prints as width×height@percent, e.g. 2560×1440 at Scale 1.25 gives
        // "2560×1440@125%"; entries are joined with " / ".
        sb.AppendLine(L.T($"显示器：{monitors.Count} 块，最高 {hz} Hz，缩放 ",
                          $"Monitors: {monitors.Count}, up to {hz} Hz, scale ")
                      + string.Join(" / ", monitors.Select(m => $"{m.Bounds.Width}×{m.Bounds.Height}@{Math.Round(m.Scale * 100)}%")));
        // The last capture error is appended in parentheses only when it is non-empty.
        sb.AppendLine(L.T("显卡截屏：" + (DesktopDup.Usable ? "开" : "关"), "GPU capture: " + (DesktopDup.Usable ? "on" : "off"))
                      + (string.IsNullOrEmpty(DesktopDup.LastError) ? "" : "（" + DesktopDup.LastError + "）"));

        // 3. 随手截一张整屏，量时间。丢弃第一张（dup 协商、首次 GDI 等有开销），取后 5 张的平均/最慢。
        double[] ms = await Task.Run(() =>
        {
            // Six samples: one warm-up and five that are counted.
            var r = new double[6];
            for (int i = 0; i < r.Length; i++)
            {
                var sw = Stopwatch.StartNew();
                var f = Screens.CaptureAll();
                // Timing stops before Recycle, so returning the frame is not counted.
                r[i] = sw.Elapsed.TotalMilliseconds;
                // A recycle failure is ignored so the remaining samples still run.
                try { Screens.Recycle(f); } catch { }
            }
            return r;
        });
        // Example: {40, 12, 10, 11, 15, 12} reports an average of 12, a worst of 15 and a first
        // grab of 40.
        var tail = ms.Skip(1).ToArray();
        sb.AppendLine(L.T($"截取整个屏幕：平均 {tail.Average():0} ms，最慢 {tail.Max():0} ms（第一次 {ms[0]:0} ms）",
                          $"Full-screen grab: avg {tail.Average():0} ms, worst {tail.Max():0} ms (first {ms[0]:0} ms)"));

        // 4. 最近真实截图：热键按下 → 画面出现。
        var recent = RecentTimings.Snapshot();
        // The empty case is handled separately because Average and Max throw on an empty sequence.
        if (recent.Length == 0)
            sb.AppendLine(L.T("最近截图：这次启动后还没截过图。截几张再测，数据更准",
                              "Recent captures: none since start. Take a few, then run again"));
        else
            sb.AppendLine(L.T($"最近 {recent.Length} 次截图出现：平均 {recent.Average(r => r.Visible):0} ms，最慢 {recent.Max(r => r.Visible):0} ms",
                              $"Last {recent.Length} captures appeared in: avg {recent.Average(r => r.Visible):0} ms, worst {recent.Max(r => r.Visible):0} ms"));

        // 5. 文字识别：用一段真实感的中英文渲染一张图来认，顺便验证 OCR 在这台机器上能跑。
        try
        {
            var img = RenderSample();
            await OcrService.RecognizeAsync(img);                      // 先热一次，免得把模型载入算进去
            var sw = Stopwatch.StartNew();
            // Only this second call is timed.
            var lines = await OcrService.RecognizeAsync(img);
            sb.AppendLine(L.T($"识别文字（{OcrService.EngineName}）：{sw.Elapsed.TotalMilliseconds:0} ms，认出 {lines.Count} 行",
                              $"Text recognition ({OcrService.EngineName}): {sw.Elapsed.TotalMilliseconds:0} ms, {lines.Count} lines"));
        }
        catch (Exception ex)
        {
            // A failure in rendering the sample or in either recognition call becomes a report
            // line with its message.
            sb.AppendLine(L.T("识别文字：出错 ", "Text recognition: failed ") + ex.Message);
        }

        // Append rather than AppendLine, so the report ends without a trailing newline.
        sb.Append(L.T("参考：截图出现在 100 ms 以内算顺手，200 ms 以上会觉得慢。",
                      "Rule of thumb: under 100 ms feels instant; over 200 ms feels slow."));
        return sb.ToString();
    }

    private static BitmapSource RenderSample()
    {
        var tb = new TextBlock
        {
            Text = "OldSnap 性能自检 Performance check\n识别中英文混排 1234567890\n截图、标注、贴图、录屏 Capture annotate pin record",
            FontSize = 28, FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
            Foreground = Brushes.Black, Background = Brushes.White, Padding = new System.Windows.Thickness(24),
            Width = 1200, Height = 320
        };
        // Measure and Arrange are needed because the TextBlock is not in a visual tree; without
        // layout it would render nothing.
        tb.Measure(new System.Windows.Size(1200, 320));
        tb.Arrange(new System.Windows.Rect(0, 0, 1200, 320));
        // At 96 DPI one pixel equals one DIP, so the bitmap is exactly 1200 by 320 pixels.
        var rtb = new RenderTargetBitmap(1200, 320, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(tb);
        // Freezing makes the bitmap immutable so it can be read from other threads.
        rtb.Freeze();
        return rtb;
    }
}
