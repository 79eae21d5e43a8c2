/*
 * Recognizes text in a WPF bitmap and returns lines with per-character boxes in reading order.
 * RecognizeAsync copies the bitmap to opaque BGRA, then awaits one shared load task for the
 * embedded-model engine, which is created lazily under a lock. It runs recognition on the thread
 * pool, then converts, merges and orders the lines. When the engine is unavailable, the pixel copy
 * fails or recognition throws, the call goes to the Windows OCR path instead. That path rescales
 * the image and round-trips it through PNG, then synthesizes character boxes before ordering. A
 * load or warmup failure sets the shared _ppFailed flag, which routes every later call to Windows
 * OCR.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OldSnap.Core.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace OldSnap.Core;

/// <summary>OCR facade.
///
/// Primary engine: the internal PP-OCR engine, with its ONNX models embedded as resources.
///
/// Fallback: when the embedded models or OnnxRuntime cannot be loaded, or inference throws
/// on a specific image, we fall back to the Windows OCR engine (Windows.Media.Ocr).
///
/// Per-character boxes (OcrLineResult.CharBoxes): PP-OCR carries them natively; the
/// Windows-OCR fallback synthesizes them by splitting each word box proportionally.
/// Lines are merged CJK-aware and returned in reading order.</summary>
public static class OcrService
{
    /// <summary>
    /// Reports the primary engine's name until _ppFailed is set, so it also does so while loading
    /// is still in progress.
    /// </summary>
    public static string EngineName => !_ppFailed ? "PP-OCRv6" : "Windows OCR";
    /// <summary>
    /// While the primary engine has not failed this does not load anything; otherwise it triggers
    /// the one-time Windows engine creation.
    /// </summary>
    public static bool Available => !_ppFailed || WinEngine() != null;

    /// <summary>
    /// Loads the engine on the thread pool and runs its warmup; unlike a recognition error, an
    /// exception here sets _ppFailed and disables the primary engine for the rest of the process.
    /// </summary>
    public static Task WarmupAsync() => Task.Run(async () =>
    {
        try { (await LoadAsync().ConfigureAwait(false))?.Warmup(); }
        catch (Exception ex) { _ppFailed = true; OcrLog.Write("OCR warmup", ex); }
    });

    // ---- PP-OCR engine (internal, embedded-model, primary) ------------------------------
    private static volatile bool _ppFailed;
    /// <summary>
    /// Cached load task, null until the first LoadAsync; a completed task whose result is null
    /// means the load failed.
    /// </summary>
    private static Task<PpOcrEngine?>? _load;
    /// <summary>
    /// Serializes the lazy assignment of _load so that concurrent first callers share one task.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Empty unless loading completed successfully with a non-null engine.
    /// </summary>
    internal static string LastTimings => _load is { IsCompletedSuccessfully: true, Result: { } e } ? e.LastTimings : "";

    private static Task<PpOcrEngine?> LoadAsync()
    {
        lock (Gate)
        {
            // Because ??= runs under the lock, CreateEngine runs at most once; a failed load is
            // never retried, since its completed null task stays cached.
            return _load ??= Task.Run<PpOcrEngine?>(() =>
            {
                try { return CreateEngine(); }
                catch (Exception ex) { _ppFailed = true; OcrLog.Write("PP-OCR load (falling back to Windows OCR)", ex); return null; }
            });
        }
    }

    /// <summary>
    /// Detection and recognition models are required; the classifier model is optional.
    /// </summary>
    private const string ResDet = "OldSnap.Ocr.det.onnx", ResRec = "OldSnap.Ocr.rec.onnx", ResCls = "OldSnap.Ocr.cls.onnx";

    private static PpOcrEngine CreateEngine()
    {
        var asm = typeof(OcrService).Assembly;
        // Copies one manifest resource into a byte array, throwing FileNotFoundException when it
        // is absent; the MemoryStream is pre-sized from the resource length.
        byte[] Read(string name)
        {
            using var s = asm.GetManifestResourceStream(name) ?? throw new FileNotFoundException("embedded OCR model missing", name);
            using var ms = new MemoryStream((int)s.Length);
            s.CopyTo(ms);
            return ms.ToArray();
        }
        // Half the logical processors with a floor of 2, e.g. 12 gives 6 and 2 gives max(2, 1) =
        // 2.
        var threads = Math.Max(2, Environment.ProcessorCount / 2);
        byte[]? cls = null;
        // Any failure reading the classifier leaves cls null and the engine is built without it; a
        // missing det or rec resource throws into LoadAsync, which sets _ppFailed.
        try { cls = Read(ResCls); } catch { }
        return new PpOcrEngine(Read(ResDet), Read(ResRec), cls, threads);
    }

    public static async Task<List<OcrLineResult>> RecognizeAsync(BitmapSource src)
    {
        // Images under 2 pixels in either dimension return an empty list without touching either
        // engine.
        if (src is null || src.PixelWidth < 2 || src.PixelHeight < 2) return [];
        if (!_ppFailed)
        {
            BgraImage? img = null;
            try { img = ToBgra(src); }
            catch (Exception ex) { OcrLog.Write("OCR pixel copy", ex); }
            if (img != null)
            {
                // The first call may wait here for the models to finish loading.
                var eng = await LoadAsync();
                if (eng != null)
                {
                    try
                    {
                        var lines = await Task.Run(() => eng.Recognize(img));
                        // FromPp yields null for lines with no visible text; those are dropped
                        // before Merge joins neighbouring pieces and Order sorts them.
                        return Order(Merge(lines.Select(FromPp).Where(l => l != null).ToList()!));
                    }
                    catch (Exception ex)
                    {
                        // One failed inference must not disable PP-OCR for the rest of the
                        // session.  Log, fall back for this call.
                        OcrLog.Write("PP-OCR recognize (using Windows OCR for this call)", ex);
                    }
                }
            }
        }
        // Reached when the primary engine is disabled, the pixel copy failed, loading returned
        // null or recognition threw; exceptions from this path, such as a missing language pack,
        // propagate to the caller.
        return await RecognizeWindowsAsync(src);
    }

    /// <summary>Any pixel format -> opaque BGRA8888; translucent pixels are composited onto
    /// white (Pbgra32 and straight alpha alike), Bgr32 is copied as is.</summary>
    internal static BgraImage ToBgra(BitmapSource src)
    {
        var s = src;
        var fmt = s.Format;
        if (fmt != PixelFormats.Bgra32 && fmt != PixelFormats.Bgr32 && fmt != PixelFormats.Pbgra32)
        {
            // Any other format becomes straight-alpha Bgra32 so the compositing loop below can
            // treat it uniformly.
            var conv = new FormatConvertedBitmap(s, PixelFormats.Bgra32, null, 0);
            conv.Freeze();
            s = conv;
            fmt = PixelFormats.Bgra32;
        }
        int w = s.PixelWidth, h = s.PixelHeight;
        // checked makes an oversized image throw OverflowException instead of wrapping to a wrong
        // buffer size.
        var b = new byte[checked(w * h * 4)];
        // The stride is exactly w*4 with no padding, so pixel n starts at byte 4*n.
        s.CopyPixels(b, w * 4, 0);
        if (fmt != PixelFormats.Bgr32)
        {
            bool premul = fmt == PixelFormats.Pbgra32;
            // Straight alpha blends each channel over white: channel 100 at alpha 128 gives (12800
            // + 255*127)/255 = 177. Premultiplied already holds c*a/255, so adding 255-a gives the
            // same result: 50 + 127 = 177. Min clamps premultiplied values that would exceed 255.
            for (int i = 0; i < b.Length; i += 4)
            {
                int a = b[i + 3];
                if (a == 255) continue;
                for (int c = 0; c < 3; c++)
                {
                    int v = premul ? b[i + c] + (255 - a) : (b[i + c] * a + 255 * (255 - a)) / 255;
                    b[i + c] = (byte)Math.Min(255, v);
                }
                b[i + 3] = 255;
            }
        }
        return new BgraImage(b, w, h);
    }

    // ---- shared helpers (geometry, merging, reading order) ------------------------------

    private static bool IsCjk(char c) => c is >= (char)0x3000 and <= '\u303f'
        || c is >= (char)0x4e00 and <= '\u9fff' || c is >= (char)0xff00 and <= '\uffef';

    /// <summary>Build a line from already DIP-space elements (word or synthesized character):
    /// whitespace elements collapse to a single blank, which is dropped at the ends and
    /// between two CJK characters.  boxes[i] belongs to els[i].</summary>
    private static OcrLineResult? Build(List<string> els, List<Rect> boxes, double conf)
    {
        // texts and cb stay parallel, so each kept element keeps its own box.
        var texts = new List<string>(); var cb = new List<Rect>();
        for (int i = 0; i < els.Count; i++)
        {
            string t = els[i];
            if (string.IsNullOrEmpty(t)) continue;
            if (string.IsNullOrWhiteSpace(t))
            {
                // A blank is skipped at the start of a line or directly after another blank, so
                // runs of whitespace collapse to one.
                if (texts.Count == 0 || texts[^1] == " ") continue;
                string? next = null;
                // Looks ahead for the next visible element; if there is none, the blank is
                // trailing and is dropped.
                for (int j = i + 1; j < els.Count; j++) if (!string.IsNullOrWhiteSpace(els[j])) { next = els[j]; break; }
                if (next == null) continue;
                char p = texts[^1][^1];
                // The elements "中", " ", "文" become "中文", while "ab", " ", "cd" become "ab cd".
                if (IsCjk(p) && IsCjk(next[0])) continue;
                t = " ";
            }
            texts.Add(t); cb.Add(boxes[i]);
        }
        if (texts.Count == 0) return null;
        var sb = new StringBuilder();
        var chars = new List<Rect>();
        for (int i = 0; i < texts.Count; i++)
        {
            sb.Append(texts[i]);
            // Every UTF-16 unit of an element gets that element's box, so CharBoxes.Length equals
            // Text.Length; a surrogate-pair element contributes two identical entries.
            for (int k = 0; k < texts[i].Length; k++) chars.Add(cb[i]);
        }
        // Starting from Rect.Empty, the union covers every kept element, including the gap boxes
        // of kept blanks.
        var bounds = Rect.Empty;
        foreach (var r in cb) bounds.Union(r);
        return new OcrLineResult { Text = sb.ToString(), CharBoxes = chars.ToArray(), Confidence = conf, Box = bounds };
    }

    // ---- PP-OCR conversion --------------------------------------------------------------

    /// <summary>PP-OCR line (DIP char boxes) -> OcrLineResult (same units).</summary>
    private static OcrLineResult? FromPp(PpLine l)
    {
        // Corner coordinates become Rects, with negative extents clamped to zero.
        var boxes = l.CharBoxes.Select(b => new Rect(b.X0, b.Y0, Math.Max(0, b.X1 - b.X0), Math.Max(0, b.Y1 - b.Y0))).ToList();
        var r = Build(l.Chars, boxes, Math.Round(l.Confidence, 4));
        if (r == null) return null;
        // Replaces the character-box union from Build with the engine's own line bounds.
        r.Box = new Rect(l.Bounds.X0, l.Bounds.Y0, Math.Max(0, l.Bounds.X1 - l.Bounds.X0), Math.Max(0, l.Bounds.Y1 - l.Bounds.Y0));
        return r;
    }

    // ---- lines merging -------------------------------------------------------------------

    /// <summary>Merge horizontally adjacent pieces of one line: similar height (ratio at most
    /// 1.4), vertical overlap of at least 70% of the smaller height, and a horizontal gap
    /// between -0.3 and 0.5 of that height.  A CJK-to-CJK join gets no blank.</summary>
    private static List<OcrLineResult> Merge(List<OcrLineResult> lines)
    {
        if (lines.Count < 2) return lines;
        // The outer loop seeds from the leftmost unused piece. The inner scan repeats over all
        // unused pieces for as long as any merge happened, because cur's box grows with each join
        // and may then reach pieces it skipped.
        var sorted = lines.OrderBy(l => l.Box.X).ToList();
        var used = new bool[sorted.Count]; var output = new List<OcrLineResult>();
        for (int i = 0; i < sorted.Count; i++)
        {
            if (used[i]) continue;
            var cur = sorted[i]; used[i] = true; bool mergedAny = true;
            while (mergedAny)
            {
                mergedAny = false;
                for (int j = 0; j < sorted.Count; j++)
                {
                    if (used[j]) continue;
                    var nx = sorted[j];
                    double lo = Math.Min(cur.Box.Height, nx.Box.Height), hi = Math.Max(cur.Box.Height, nx.Box.Height);
                    // The height ratio must be at most 1.4: heights 20 and 27 pass (27 ≤ 28),
                    // while 20 and 30 fail; zero-height boxes are never merged.
                    if (lo <= 0 || hi > lo * 1.4) continue;
                    double top = Math.Max(cur.Box.Top, nx.Box.Top), bot = Math.Min(cur.Box.Bottom, nx.Box.Bottom);
                    if (bot - top < 0.7 * lo) continue;                           // vertically distinct lines
                    double gap = nx.Box.Left - cur.Box.Right;
                    // With a smaller height of 20, gaps from -6 through 10 are accepted.
                    if (gap < -0.3 * lo || gap > 0.5 * lo) continue;              // overlap or beyond a space
                    bool cjkJoin = IsCjk(cur.Text[^1]) && IsCjk(nx.Text[0]);
                    string joined = cur.Text + (cjkJoin ? "" : " ") + nx.Text;
                    Rect[]? chars = null;
                    if (cur.CharBoxes != null && nx.CharBoxes != null)
                    {
                        // The separator box spans the gap so that character boxes stay aligned
                        // with the inserted blank; if either side lacks CharBoxes, the merged line
                        // has none.
                        var sep = new Rect(cur.Box.Right, Math.Min(cur.Box.Top, nx.Box.Top), Math.Max(0, gap), Math.Max(cur.Box.Height, nx.Box.Height));
                        chars = cjkJoin ? cur.CharBoxes.Concat(nx.CharBoxes).ToArray() : cur.CharBoxes.Concat(new[] { sep }).Concat(nx.CharBoxes).ToArray();
                    }
                    var b = cur.Box; b.Union(nx.Box);
                    int tl = cur.Text.Length, nl = nx.Text.Length;
                    // Confidence is averaged by length: 0.9 over 4 characters and 0.6 over 2 gives
                    // (3.6 + 1.2)/6 = 0.8.
                    double conf = (cur.Confidence * tl + nx.Confidence * nl) / Math.Max(1, tl + nl);
                    cur = new OcrLineResult { Text = joined, Box = b, CharBoxes = chars, Confidence = Math.Round(conf, 4) };
                    used[j] = true; mergedAny = true;
                }
            }
            output.Add(cur);
        }
        return output;
    }

    // ---- reading order ------------------------------------------------

    /// <summary>Group into bands of vertically-overlapping boxes, sort the bands top-down and
    /// each band by x, concatenate.</summary>
    internal static List<OcrLineResult> Order(List<OcrLineResult> lines)
    {
        // Each band tracks the running top and bottom of its members along with the items
        // themselves.
        var bands = new List<(double t, double b, List<OcrLineResult> items)>();
        // Lines are visited in order of their vertical centre.
        foreach (var l in lines.OrderBy(l => l.Box.Top + l.Box.Height / 2))
        {
            double t = l.Box.Top, b = l.Box.Bottom; int hit = -1;
            for (int i = 0; i < bands.Count; i++)
            {
                var (bt, bb, _) = bands[i];
                double ov = Math.Min(b, bb) - Math.Max(t, bt);
                // A line joins the first band whose overlap with it exceeds half the smaller
                // height: a line at 10–30 against a band at 0–20 overlaps by 10, which is not more
                // than 10, so it opens a new band.
                if (ov > 0.5 * Math.Min(b - t, bb - bt)) { hit = i; break; }
            }
            if (hit < 0) bands.Add((t, b, [l]));
            else { var band = bands[hit]; band.items.Add(l); bands[hit] = (Math.Min(band.t, t), Math.Max(band.b, b), band.items); }
        }
        // Bands are ordered by top edge and the items within each band by left edge.
        return bands.OrderBy(r => r.t).SelectMany(r => r.items.OrderBy(i => i.Box.X)).ToList();
    }

    // ---- Windows OCR fallback (fallback-only) --------------------------------------------

    private static global::Windows.Media.Ocr.OcrEngine? _win;
    /// <summary>
    /// Makes the engine creation attempt only once; a null result is cached as well, so later calls
    /// do not retry.
    /// </summary>
    private static bool _winTried;

    private static global::Windows.Media.Ocr.OcrEngine? WinEngine()
    {
        if (_winTried) return _win;
        _winTried = true;
        try
        {
            // Each Chinese tag is tried in turn; if none yields an engine, the user-profile
            // languages are used.
            foreach (var tag in new[] { "zh-Hans-CN", "zh-CN", "zh-Hans" })
            {
                try
                {
                    var lang = new global::Windows.Globalization.Language(tag);
                    if (global::Windows.Media.Ocr.OcrEngine.IsLanguageSupported(lang))
                    {
                        _win = global::Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
                        if (_win != null) return _win;
                    }
                }
                catch { }
            }
            _win = global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception ex) { OcrLog.Write("Windows OCR init", ex); }
        return _win;
    }

    internal static async Task<List<OcrLineResult>> RecognizeWindowsAsync(BitmapSource src)
    {
        var engine = WinEngine() ?? throw new InvalidOperationException(Lang.T(
            "系统里没有可用的 OCR 语言包。到「设置 → 时间和语言 → 语言」里装中文或英文语言包后再试。",
            "No OCR language pack found. Add a language in Settings → Time & language → Language, then try again."));
        // Images whose larger side is under 1600 px are upscaled 2x; scale records the total
        // factor so that word boxes can be mapped back.
        double scale = Math.Max(src.PixelWidth, src.PixelHeight) < 1600 ? 2 : 1;
        var work = src;
        if (scale > 1)
        {
            var up = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            up.Freeze();
            work = up;
        }
        double maxDim = global::Windows.Media.Ocr.OcrEngine.MaxImageDimension;
        if (work.PixelWidth > maxDim || work.PixelHeight > maxDim)
        {
            // Shrinks uniformly so that both sides fit MaxImageDimension, folding k into scale.
            double k = Math.Min(maxDim / work.PixelWidth, maxDim / work.PixelHeight);
            var small = new TransformedBitmap(work, new ScaleTransform(k, k));
            small.Freeze();
            work = small;
            scale *= k;
        }
        byte[] png;
        // The WPF bitmap is encoded to PNG and decoded as a WinRT SoftwareBitmap, which the engine
        // accepts.
        using (var ms = new MemoryStream())
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(work));
            enc.Save(ms);
            png = ms.ToArray();
        }
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        // The write leaves the position at the end, so the stream must be rewound before the
        // decoder reads it.
        stream.Seek(0);
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        using var bmp = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bmp);
        var list = new List<OcrLineResult>();
        foreach (var l in result.Lines)
        {
            if (l.Words.Count == 0) continue;
            // Flat DIP element list per line: a blank between words and one element per
            // character, whose box is a share of the word box (CJK weight 1, others 0.55).
            var els = new List<string>();
            var boxes = new List<Rect>();
            var prevWord = Rect.Empty;
            foreach (var w in l.Words)
            {
                var engineBox = w.BoundingRect;
                // Dividing by scale maps engine coordinates back to the units of src.
                var wb = new Rect(engineBox.X / scale, engineBox.Y / scale, engineBox.Width / scale, engineBox.Height / scale);
                if (els.Count > 0)
                {
                    // The blank between two words gets the gap box between them; Build later drops
                    // it if both neighbours are CJK.
                    els.Add(" ");
                    boxes.Add(new Rect(prevWord.Right, Math.Min(prevWord.Top, wb.Top), Math.Max(0, wb.Left - prevWord.Right), Math.Max(prevWord.Height, wb.Height)));
                }
                var wEls = new List<string>();
                var wText = w.Text ?? "";
                for (int k = 0; k < wText.Length; k++)
                {
                    // A surrogate pair stays one element so that a character is never split across
                    // two boxes.
                    if (char.IsHighSurrogate(wText[k]) && k + 1 < wText.Length) { wEls.Add(wText.Substring(k, 2)); k++; }
                    else wEls.Add(wText[k].ToString());
                }
                // For the word "ab中", 41 wide: wt = 0.55 + 0.55 + 1 = 2.1, so a and b each get
                // about 10.74 and 中 gets about 19.52, which fills the full 41.
                double wt = wEls.Sum(s => IsCjk(s[0]) ? 1.0 : 0.55);
                double gx = wb.X;
                foreach (var s in wEls)
                {
                    double bw = wt > 0 ? wb.Width * (IsCjk(s[0]) ? 1 : 0.55) / wt : 0;
                    els.Add(s);
                    boxes.Add(new Rect(gx, wb.Y, bw, wb.Height));
                    gx += bw;
                }
                prevWord = wb;
            }
            // Confidence is fixed at 1.0 on this path.
            var r = Build(els, boxes, 1.0);
            if (r != null) list.Add(r);
        }
        // Lines from this path are ordered but not merged.
        return Order(list);
    }
}
