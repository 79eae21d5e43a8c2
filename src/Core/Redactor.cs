/*
 * Finds the parts of a captured selection that should be blurred: sensitive text spans from OCR
 * lines, faces and QR codes, each returned as a padded rectangle tagged with a kind. DetectAsync
 * matches the text line by line first. It then converts the image to BGRA once and runs face
 * detection and QR decoding side by side on background tasks, reading the same pixel buffer. Text
 * matching gathers candidate spans from the regexes, checks ID numbers by checksum and card
 * numbers by prefix and Luhn, settles overlaps by kind priority, and maps each span to pixels. The
 * face detector is built lazily and shared; the QR reader is one shared instance used under a
 * lock.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using OldSnap.Core.Ocr;
using ZXing;

namespace OldSnap.Core;

/// <summary>屏幕敏感信息脱敏：把选区里的人脸、身份证、银行卡、邮箱、网址、手机号、IP、二维码等位置找出来。零网络 / 零大模型，建立在已有 OCR（给出每行文字 + 每字符边框）之上。

/// 思路：文本规则 + 人脸 + 二维码，全本地。文本侧用正则抓取手机 / 网址 / 邮箱；银行卡 / 身份证靠校验位 + 语境（订单号前缀）压误报。二维码用 ZXing 解码得到结果点，按结果点外扩矩形涂抹码区；人脸用 Windows FaceDetector。</summary>
public static class Redactor
{
    /// <summary>
    /// Every pattern below shares these options.
    /// </summary>
    const RegexOptions Ro = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    // 先通后陷：一段文字可能同时像手机号又像身份号 → 按优先级 + 先到先得去重（一个 token 只算一个类型）
    // 引号用 \x22（双引号）避免 C# 逐字字符串的引号转义歧义。
    static readonly Regex Email = new(@"[A-Za-z0-9][A-Za-z0-9._%+\-]*\s?@\s?[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", Ro);
    /// <summary>
    /// The match stops at whitespace, at Chinese or ASCII closing punctuation, at quotes and at
    /// angle brackets; TextHits trims trailing ASCII punctuation afterwards.
    /// </summary>
    static readonly Regex Url = new(@"(?:https?://|www\.)[^\s，。；、！？）)》」』\x22'<>]+", Ro | RegexOptions.IgnoreCase);
    /// <summary>
    /// Each octet is 0–255 with no leading zero, and the lookarounds reject a neighbouring digit or
    /// dot, so "1.2.3.4.5" yields no match at all.
    /// </summary>
    static readonly Regex Ip = new(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(?![\d.])", Ro);
    /// <summary>
    /// Six-digit region code not starting with 0, birth year 18xx–20xx, month, day, three-digit
    /// sequence and a digit or X, with single optional spaces between groups; TextHits still
    /// verifies the check character.
    /// </summary>
    static readonly Regex IdCard = new(@"(?<![0-9A-Za-z])[1-9]\d{5}[ ]?(?:18|19|20)\d{2}[ ]?(?:0[1-9]|1[0-2])(?:0[1-9]|[12]\d|3[01])[ ]?\d{3}[0-9Xx](?![0-9A-Za-z])", Ro);
    /// <summary>连续数字 / 分段数字串（银行卡）：后面用 Luhn 校验过滤假阳。

    /// 允许空格 / - 分隔</summary>
    static readonly Regex DigitRun = new(@"(?<![\d])\d(?:[ \-]?\d){11,26}(?![\d])", Ro);
    /// <summary>
    /// Optional +86 or 0086 prefix, then eleven digits starting 13–19, optionally split 3-4-4 by a
    /// space or hyphen.
    /// </summary>
    static readonly Regex CnMobile = new(@"(?<![\d+])(?:(?:\+|00)86[ \-]?)?1[3-9]\d[ \-]?\d{4}[ \-]?\d{4}(?!\d)", Ro);
    /// <summary>
    /// Area code of 0 plus two or three digits, optionally in parentheses, then a seven- or
    /// eight-digit local number starting 2–9.
    /// </summary>
    static readonly Regex CnLand = new(@"(?<![\d.])(?:\(0[1-9]\d{1,2}\)|0[1-9]\d{1,2})[ \-]?[2-9]\d{2,3}[ \-]?\d{4}(?![\d.])", Ro);
    /// <summary>
    /// Ten-digit 400/800 numbers, optionally grouped 3-3-4.
    /// </summary>
    static readonly Regex Hotline = new(@"(?<![\d.])[48]00[ \-]?\d{3}[ \-]?\d{4}(?![\d.])", Ro);
    /// <summary>含 + 国家码的国际号。</summary>
    static readonly Regex Intl = new(@"(?<![\w+])\+[1-9]\d{0,2}(?:[ \-]?\(?\d{1,4}\)?){1,5}(?!\d)", Ro);
    // 单号语境：订单号 / 运单号前面那串数字是"编号"，不是号码 — 跳过银行卡（但同段真有手机号照常抓）
    static readonly Regex OrderWords = new(@"订单|单号|编号|流水|运单|快递|发票|order|tracking|invoice|ref", Ro | RegexOptions.IgnoreCase);
    /// <summary>
    /// Any of these words cancels the order-number context, so card detection stays on.
    /// </summary>
    static readonly Regex CardWords = new(@"卡|银行|账号|账户|card|bank|account|visa|master|unionpay|银联", Ro | RegexOptions.IgnoreCase);
    /// <summary>
    /// A kind's index here is its sort key when overlaps are resolved; an ID number beats a card
    /// number, which beats everything else.
    /// </summary>
    static readonly string[] Priority = { "idcard", "bankcard", "email", "url", "phone", "ip" };

    /// <summary>探测敏感区。lines = 当前选区的 OCR 行（缺则只测人脸 + 码）。返回涂抹目标矩形，调用方合并自动涂 + 手打。

    /// 失败隔离：每步本身降级，整体异常也只吞不传（主编辑器禁止此处抛出）。img 可为 null（只测文本）。</summary>
    public static async Task<List<RedactHit>> DetectAsync(BitmapSource? img, IReadOnlyList<OcrLineResult>? lines, CancellationToken ct = default)
    {
        // Created outside the try so the outer catch can still return whatever was gathered.
        var hits = new List<RedactHit>();
        try
        {
            // Both sizes are 0 without an image, which also tells Pad not to clamp.
            int imgW = img?.PixelWidth ?? 0, imgH = img?.PixelHeight ?? 0;
            if (lines != null)
                foreach (var l in lines)
                {
                    // Each line has its own try so one failing line does not drop the hits of the
                    // others.
                    if (l is null || string.IsNullOrEmpty(l.Text)) continue;
                    try { hits.AddRange(TextHits(l, imgW, imgH)); }
                    catch (Exception ex) { OcrLog.Write("Redactor text", ex); }
                }
            // Anything smaller than 16 px on a side is too small for face or QR detection, so only
            // the text hits are returned. When img is null, imgW and imgH are 0 and the same return
            // applies.
            if (img is null || imgW < 16 || imgH < 16 || ct.IsCancellationRequested) return hits;

            BgraImage px;
            // If conversion fails, the text hits found so far are still returned.
            try { px = OcrService.ToBgra(img); } catch (Exception ex) { OcrLog.Write("Redactor pixels", ex); return hits; }

            // Both tasks start before either is awaited, so face and QR detection overlap.
            var faceTask = Task.Run(() => FacesAsync(px, ct));
            var qrTask = Task.Run(() => QrHits(px));          // 同步解码搬后台
            try { hits.AddRange(await faceTask.ConfigureAwait(false)); } catch (Exception ex) { OcrLog.Write("Redactor faces", ex); }
            try { hits.AddRange(await qrTask.ConfigureAwait(false)); } catch (Exception ex) { OcrLog.Write("Redactor qr", ex); }

            // Cancellation seen after detection discards everything, text hits included.
            if (ct.IsCancellationRequested) return new List<RedactHit>();
            return hits;
        }
        catch (Exception ex) { OcrLog.Write("Redactor", ex); return hits ?? new List<RedactHit>(); }
    }

    /// <summary>【步骤① 文本】抹出当前行里的敏感子串（含每字符边框）：正则找 → Luhn/校验位压误报 → 语境门。</summary>
    internal static List<RedactHit> TextHits(OcrLineResult line, int imgW, int imgH)
    {
        string text = line.Text;
        // Candidates are half-open ranges [a, b) into the line text, possibly overlapping.
        var raw = new List<(int a, int b, string kind)>();       // 候选 子串范围 + 类型

        foreach (Match m in IdCard.Matches(text))
        {
            // X is kept and uppercased so the checksum can read the final character.
            string d = Digits(m.Value, keepX: true);
            if (IdChecksum(d)) raw.Add((m.Index, m.Index + m.Length, "idcard"));
        }
        // "订单号 6222…" turns card matching off; "银行卡订单" keeps it on because a card word is present.
        bool orderCtx = OrderWords.IsMatch(text) && !CardWords.IsMatch(text);   // 订单/单号语境且没"卡/银行/账户"字样 → 单号
        if (!orderCtx)
            foreach (Match m in DigitRun.Matches(text))
                foreach (var (s, e) in CardSpans(m.Value))
                    raw.Add((m.Index + s, m.Index + e, "bankcard"));
        foreach (Match m in Email.Matches(text)) raw.Add((m.Index, m.Index + m.Length, "email"));
        foreach (Match m in Url.Matches(text))
        {
            int e = m.Length;                                    // 网址结尾常带句读，摘掉
            while (e > 0 && ".,;:!?'\x22".IndexOf(m.Value[e - 1]) >= 0) e--;
            if (e > 4) raw.Add((m.Index, m.Index + e, "url"));
        }
        foreach (Match m in CnMobile.Matches(text)) raw.Add((m.Index, m.Index + m.Length, "phone"));
        foreach (Match m in CnLand.Matches(text)) raw.Add((m.Index, m.Index + m.Length, "phone"));
        foreach (Match m in Hotline.Matches(text)) raw.Add((m.Index, m.Index + m.Length, "phone"));
        foreach (Match m in Intl.Matches(text))
        {
            // Accepted only with 8 to 15 digits including the country code: "+1 555 0100" has 8
            // and passes.
            int n = Digits(m.Value, false).Length; if (n >= 8 && n <= 15) raw.Add((m.Index, m.Index + m.Length, "phone"));
        }
        foreach (Match m in Ip.Matches(text)) raw.Add((m.Index, m.Index + m.Length, "ip"));

        // 先通后陷：优先级高的先占位，重叠区给后来者跳过（一个 token 一个类型）
        var claimed = new List<(int a, int b)>();
        var output = new List<RedactHit>();
        // Higher-priority kinds claim first, and within a kind longer spans go first; any later
        // candidate overlapping a claimed range is skipped.
        foreach (var (a, b, kind) in raw.OrderBy(c => Array.IndexOf(Priority, c.kind)).ThenByDescending(c => c.b - c.a))
        {
            // Trimming matters because Email allows a space around "@" and the separators can sit
            // at the edges.
            int a0 = a, b0 = b;
            while (a0 < b0 && char.IsWhiteSpace(text[a0])) a0++;
            while (b0 > a0 && char.IsWhiteSpace(text[b0 - 1])) b0--;
            if (b0 <= a0) continue;
            if (claimed.Any(r => a0 < r.b && b0 > r.a)) continue;
            // The range is claimed before the box check, so a span with no usable box still blocks
            // overlapping lower-priority spans.
            claimed.Add((a0, b0));
            var box = SpanBox(line, a0, b0);
            if (box.IsEmpty || box.Width <= 0 || box.Height <= 0) continue;
            output.Add(new RedactHit { Kind = kind, Text = text.Substring(a0, b0 - a0), Box = Pad(box, imgW, imgH) });
        }
        return output;
    }

    /// <summary>只保留数字（可选保留 X）。</summary>
    static string Digits(string s, bool keepX)
    {
        // Only ASCII digits are kept, with x normalised to X.
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsAsciiDigit(c)) sb.Append(c);
            else if (keepX && (c == 'X' || c == 'x')) sb.Append('X');
        return sb.ToString();
    }

    /// <summary>18 位居民身份证校验（GB 11643：加权 7-9-10-5-8-4-2-1-6-3-7-9-10-5-8-4-2，尾数对 "10X98765432" 取值）。</summary>
    internal static bool IdChecksum(string id)
    {
        if (id.Length != 18) return false;
        int[] w = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
        int sum = 0;
        for (int i = 0; i < 17; i++)
        {
            if (!char.IsDigit(id[i])) return false;
            sum += (id[i] - '0') * w[i];
        }
        // The weighted sum mod 11 indexes the table: remainder 0 needs '1', remainder 2 needs 'X'.
        return "10X98765432"[sum % 11] == char.ToUpperInvariant(id[17]);
    }

    /// <summary>Luhn（模 10）校验：从右往左每第二位 ×2，减 9 折算，总和 ÷10 取余为 0。</summary>
    internal static bool Luhn(string d)
    {
        // Doubling starts at the second digit from the right; "79927398713" sums to 70 and passes.
        int sum = 0; bool dbl = false;
        for (int i = d.Length - 1; i >= 0; i--)
        {
            int v = d[i] - '0';
            if (dbl) { v *= 2; if (v > 9) v -= 9; }
            sum += v; dbl = !dbl;
        }
        return sum % 10 == 0;
    }

    /// <summary>一段连续数字（含可选分隔符）里抠出"形似银行卡"且 Luhn 通过的区间（16~19 位）；每个起点只取最长那张，与已取区间重叠的跳过。</summary>
    static IEnumerable<(int s, int e)> CardSpans(string run)
    {
        // Collects each maximal digit group of the run as [s, e), split at the spaces or hyphens
        // DigitRun allows.
        var digits = new List<(int s, int e)>();
        for (int i = 0; i < run.Length; i++)
            if (char.IsDigit(run[i]))
            {
                int e = i; while (e < run.Length && char.IsDigit(run[e])) e++;
                digits.Add((i, e));
                // Jumps to the group's end so the loop's increment lands just past it.
                i = e - 1;
            }
        var buf = new List<(int s, int e)>();
        // From each starting group, whole groups are added until the digit count exceeds 19; only
        // totals of 16–19 are tested, and best keeps the last, longest, passing span.
        for (int i = 0; i < digits.Count; i++)
        {
            var best = (-1, -1);
            int n = 0;
            for (int j = i; j < digits.Count; j++)
            {
                n += digits[j].e - digits[j].s;
                if (n > 19) break;
                if (n < 16) continue;
                string d = Digits(run.Substring(digits[i].s, digits[j].e - digits[i].s), false);
                if (CardPrefix(d) && Luhn(d)) best = (digits[i].s, digits[j].e);
            }
            // A span is kept only if it does not overlap one already kept from an earlier start.
            if (best.Item1 >= 0 && !buf.Any(r => best.Item1 < r.e && best.Item2 > r.s)) buf.Add(best);
        }
        return buf;
    }

    /// <summary>银行卡卡头闸：3-6 开头直通，2 开头只认 2221-2720 卡头。</summary>
    static bool CardPrefix(string d)
    {
        // Callers pass at least 16 digits, so reading four characters is in range.
        if (d[0] is >= '3' and <= '6') return true;
        return d[0] == '2' && int.TryParse(d.AsSpan(0, 4), out int b4) && b4 >= 2221 && b4 <= 2720;
    }

    /// <summary>①文本步：子串范围 → 行内局部框。有真每字符框就直接取并集（纵向并上行框）；否则按字符宽度权重比例估。</summary>
    static Rect SpanBox(OcrLineResult line, int s, int e)
    {
        // Characters below U+2E80 count as narrow (0.55, whitespace 0.35); CJK and beyond count as
        // 1.0.
        static double Wt(char ch) => ch < 0x2E80 ? (char.IsWhiteSpace(ch) ? 0.35 : 0.55) : 1.0;   // ≈ ASCII 0.55 / CJK 1 倍
        var cb = line.CharBoxes;
        // Per-character boxes are used only when their count equals the text length, so indexes
        // line up.
        if (cb != null && cb.Length == line.Text.Length)
        {
            var u = Rect.Empty;
            for (int i = s; i < e; i++)
                if (!cb[i].IsEmpty) u.Union(cb[i]);
            if (!u.IsEmpty)
            {
                // The union is stretched vertically to cover the whole line box.
                double t = Math.Min(u.Top, line.Box.Top), bo = Math.Max(u.Bottom, line.Box.Bottom);
                return new Rect(u.Left, t, u.Width, bo - t);
            }
        }
        // Fallback: the span's share of the total weight times the line width. For "ab中" (weights
        // 0.55, 0.55, 1.0) in a 210-wide box, span [2, 3) starts 110 in and is 100 wide.
        string t0 = line.Text;
        double total = 0, start = 0, cov = 0;
        for (int i = 0; i < t0.Length; i++)
        {
            double wt = Wt(t0[i]); total += wt; if (i < s) start += wt; else if (i < e) cov += wt;
        }
        if (total <= 0) return Rect.Empty;
        double sc = line.Box.Width / total;
        return new Rect(line.Box.X + start * sc, line.Box.Y, cov * sc, line.Box.Height);
    }

    /// <summary>字符框估位偏矮、字形行距有留白，四周各外扩一点（≥2px 或目标高 15%），夹在图像内。</summary>
    static Rect Pad(Rect r, int W, int H)
    {
        // A 40-pixel-high box gets 6 pixels of padding; a 10-pixel one gets the 2-pixel floor.
        double p = Math.Max(2.0, r.Height * 0.15);
        var x = new Rect(r.X - p, r.Y - p, r.Width + 2 * p, r.Height + 2 * p);
        // Clamping happens only when the image size is known; an empty result falls back to the
        // unpadded box.
        if (W > 0 && H > 0) { x.Intersect(new Rect(0, 0, W, H)); if (x.IsEmpty) return r; }        // 夹后为空回原框（只会长一圈，不会空）
        return x;
    }

    // ==================== ② 人脸 ====================
    // detector 是昂贵 COM 实例：只建一次缓存复用。

    // 缓存实例 + 构造在 FaceGate 锁内完成(并发第二次快框选只等构造,避免双 detector 实例/无谓等待)。
    static readonly object FaceGate = new();
    /// <summary>
    /// Holds the creation task so concurrent callers await the same one; a failed creation stays
    /// cached as null and later calls return no faces.
    /// </summary>
    static Task<FaceDetector?>? _faceDet;

    static async Task<List<RedactHit>> FacesAsync(BgraImage px, CancellationToken ct)
    {
        var hits = new List<RedactHit>();
        try
        {
            // Gray8 support is required because the bitmap handed to the detector is built in that
            // format.
            if (!FaceDetector.IsSupported || !FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8)) return hits;
            Task<FaceDetector?> det;
            // The lock covers only reading and setting the task; the await happens outside it.
            lock (FaceGate) { _faceDet ??= CreateFaceDetector(); det = _faceDet; }
            var d = await det.ConfigureAwait(false);
            if (d is null || ct.IsCancellationRequested) return hits;

            // 灰度缩小到 ≤1600px 再建 SoftwareBitmap（检测精度够，像素少得多）。
            double sc = Math.Min(1.0, 1600.0 / Math.Max(px.W, px.H));
            // Sizes are scaled to at most 1600 on the long side, rounded down to even, minimum 2.
            // 3000×2000 becomes 1600×1066, with sx 1.875.
            int w = Math.Max(2, (int)(px.W * sc)) & ~1, h = Math.Max(2, (int)(px.H * sc)) & ~1;
            double sx = (double)px.W / w, sy = (double)px.H / h;     // 检测框是缩图坐标
            var gray = new byte[w * h];
            for (int o = 0; o < h; o++)
            {
                // Each output pixel averages its source block, at least one pixel tall and wide,
                // clipped to the image.
                int y0 = (int)(o * sy), y1 = Math.Max(y0 + 1, Math.Min(px.H, (int)((o + 1) * sy)));
                for (int i = 0; i < w; i++)
                {
                    int x0 = (int)(i * sx), x1 = Math.Max(x0 + 1, Math.Min(px.W, (int)((i + 1) * sx)));
                    int s = 0, n = 0;
                    for (int y = y0; y < y1; y++)
                    {
                        int bRow = y * px.W * 4;
                        // Bytes are B, G, R; the weights 29, 150 and 77 add up to 256, so shifting
                        // by 8 gives a 0–255 luma.
                        for (int x = x0; x < x1; x++) { int p = bRow + x * 4; s += (px.Px[p] * 29 + px.Px[p + 1] * 150 + px.Px[p + 2] * 77) >> 8; n++; }
                    }
                    gray[o * w + i] = (byte)(s / Math.Max(1, n));
                }
            }

            // The buffer holds exactly w·h bytes, one per Gray8 pixel.
            var gbmp = new SoftwareBitmap(BitmapPixelFormat.Gray8, w, h);
            try
            {
                gbmp.CopyFromBuffer(gray.AsBuffer());
                var faces = await d.DetectFacesAsync(gbmp);
                foreach (var f in faces)
                {
                    var fb = f.FaceBox;
                    double x = fb.X * sx, y = fb.Y * sy, fw = fb.Width * sx, fh = fb.Height * sy;
                    // Boxes are mapped back by sx and sy, then widened 15% on each side, raised
                    // 30% above and extended 15% below: a 100×100 face at (200, 200) becomes (185,
                    // 170, 130, 145).
                    var r = new Rect(x - fw * 0.15, y - fh * 0.30, fw * 1.30, fh * 1.45);   // 四周含发际外扩，再夹回图像内
                    r.Intersect(new Rect(0, 0, px.W, px.H));
                    if (!r.IsEmpty) hits.Add(new RedactHit { Kind = "face", Text = "", Box = r });
                }
            }
            finally { gbmp.Dispose(); }   // COM 底层句柄:大框选里每帧都经此,不释放会悄悄泄漏
        }
        catch (Exception ex) { OcrLog.Write("Redactor faces", ex); }
        return hits;
    }

    /// <summary>创建人脸检测器；失败记日志并返回 null。</summary>
    static async Task<FaceDetector?> CreateFaceDetector()
    {
        try
        {
            var det = await FaceDetector.CreateAsync();
            // 最小可检人脸设为 24px
            try { det.MinDetectableFaceSize = new Windows.Graphics.Imaging.BitmapSize { Width = 24, Height = 24 }; } catch { }
            return det;
        }
        catch (Exception ex) { OcrLog.Write("FaceDetector create", ex); return null; }
    }

    // ==================== ③ 二维码 ====================
    // ZXing DecodeMultiple：结果点就是码角，外扩成矩形当涂抹区（多码 / 反色）。
    static readonly object QrGate = new();
    /// <summary>
    /// One reader is shared, and DecodeMultiple runs only inside QrGate.
    /// </summary>
    static readonly BarcodeReaderGeneric QrMulti = new()
    { AutoRotate = false, Options = new ZXing.Common.DecodingOptions { TryHarder = true, TryInverted = true, PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE } } };

    static List<RedactHit> QrHits(BgraImage px)
    {
        var outp = new List<RedactHit>();
        try
        {
            // Images over 16 million pixels (4000×4000) are not decoded.
            if ((long)px.W * px.H > 16000000L) return outp;   // 超大图不解码
            // ToBgra leaves every pixel opaque except Bgr32's, whose fourth byte is unused (often
            // 0), so the fourth byte is ignored rather than read as alpha.
            var lum = new RGBLuminanceSource(px.Px, px.W, px.H, RGBLuminanceSource.BitmapFormat.BGR32);
            Result[] decoded;
            lock (QrGate) decoded = QrMulti.DecodeMultiple(lum);
            if (decoded is null) return outp;
            foreach (var r in decoded)
            {
                var pts = r?.ResultPoints;
                if (pts is null || pts.Length < 2) continue;
                // The bounding box of the result points is padded by a quarter of its longer side
                // plus 4: a 100-wide code gets 29 on each side.
                double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), x1 = pts.Max(p => p.X), y1 = pts.Max(p => p.Y);
                double pad = (Math.Max(x1 - x0, y1 - y0) * 0.25) + 4;
                var rr = new Rect(x0 - pad, y0 - pad, x1 - x0 + 2 * pad, y1 - y0 + 2 * pad);
                rr.Intersect(new Rect(0, 0, px.W, px.H));
                // r is non-null here because its points were read successfully above.
                if (!rr.IsEmpty) outp.Add(new RedactHit { Kind = "qr", Text = r!.Text ?? "", Box = rr });
            }
        }
        catch (Exception ex) { OcrLog.Write("Redactor qr", ex); }
        return outp;
    }
}
