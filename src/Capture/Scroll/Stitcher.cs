using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OldSnap.Capture.Scroll;

/// <summary>
/// Stitches the frames of a scrolling capture into one tall image. Frames are top-down BGRA,
/// width x height physical pixels. Every row gets a signature (a hash of its colours); rows that
/// stand at the same place in two frames are the fixed header and footer, and the rows between
/// them are tried at every shift to find how far the page moved.
/// Only Build touches WPF (AddSeam just reads the accent colour), so the rest runs anywhere.
/// </summary>
public sealed class Stitcher
{
    public enum Result { Failed, Behind, Appended, NoChange }

    /// <summary>Stored rows in order from the top of the image: Rows x width x 4 BGRA.</summary>
    public sealed class Chunk
    {
        public byte[] Data { get; }
        public int Rows { get; }
        internal Chunk(byte[] data, int rows) { Data = data; Rows = rows; }
    }

    private readonly int _w, _h, _stride, _maxHeight;
    private readonly double _scale;
    private readonly int _minInfo;                  // rows with detail a match must share, so blank areas never match alone
    private readonly List<Chunk> _chunks = new();
    private readonly List<ulong> _stored = new();   // signature of every stored row

    private byte[]? _ref;                           // last frame kept; the next one is matched against it
    private ulong[] _refSig, _sig, _stillSig;
    private readonly bool[] _flat, _skip;           // rows of the frame being added: one colour / changing by itself
    private bool _committed;                        // the first frame waits outside the chunks until the footer is known
    private int _footer;                            // fixed rows at the bottom; Build takes them from the last frame
    private int _lastTop, _lastBottom = -1;         // body of the frame the last Add did not keep, for SeenBefore

    public Stitcher(int width, int height, double scale, int maxHeight)
    {
        _w = width; _h = height; _stride = width * 4; _scale = scale; _maxHeight = maxHeight;
        _minInfo = Math.Max(4, (int)Math.Round(4 * scale));
        _refSig = new ulong[height]; _sig = new ulong[height]; _stillSig = new ulong[height];
        _flat = new bool[height]; _skip = new bool[height];
    }

    public byte[]? Reference => _ref;
    public IReadOnlyList<Chunk> Chunks => _chunks;
    public bool HasFrame => _ref != null;
    public int Seams { get; private set; }
    /// <summary>Rows that scroll: the frame less its fixed header and footer.</summary>
    public int Body { get; private set; }
    public int TotalHeight => _committed ? _stored.Count + _footer : _ref != null ? _h : 0;
    public bool Full => TotalHeight >= _maxHeight;

    /// <summary>
    /// Matches img against the last frame kept. Appended keeps img (dy rows scrolled, new rows stored)
    /// and hands back in accepted the buffer it no longer needs; otherwise img stays the caller's.
    /// still is a grab taken a moment before img: rows that differ between the two change by themselves
    /// and are left out of the match.
    /// </summary>
    public Result Add(byte[] img, int? expectedDy, byte[]? still, bool cursorAtEdge, out int dy, out byte[]? accepted)
    {
        dy = 0; accepted = null;
        Sign(img, _sig, _flat);
        _lastBottom = -1;
        if (_ref == null)
        {
            Keep(img);
            dy = Body = _h;
            return Result.Appended;
        }

        Array.Clear(_skip);
        if (still != null)
        {
            Sign(still, _stillSig, null);
            int moving = 0;
            for (int y = 0; y < _h; y++) if (_skip[y] = _stillSig[y] != _sig[y]) moving++;
            // Most rows changing means the page itself was still moving; then still says nothing.
            if (moving > _h / 2) Array.Clear(_skip);
        }

        int diff = 0;
        for (int y = 0; y < _h; y++) if (_sig[y] != _refSig[y] && !_skip[y]) diff++;
        if (diff == 0) return Result.NoChange;

        // Fixed header and footer: rows equal to the last frame's at the same place.
        int top = 0, bottom = 0;
        while (_sig[top] == _refSig[top]) top++;
        while (_sig[_h - 1 - bottom] == _refSig[_h - 1 - bottom]) bottom++;
        _lastTop = top; _lastBottom = bottom;

        int d = Match(top, bottom, expectedDy, cursorAtEdge);
        if (d == int.MinValue) return Result.Failed;
        dy = d;
        if (d == 0) return Result.NoChange;
        if (d < 0) return Result.Behind;

        // The stored rows end where the footer starts in the last frame; in this one that place is d rows higher.
        if (!_committed) Commit(bottom);
        int from = Math.Max(top, _h - _footer - d);
        Append(img, _sig, from, _h - _footer - from);
        Body = _h - top - bottom;
        accepted = Keep(img);
        return Result.Appended;
    }

    /// <summary>Stores a frame that matched nothing under a seam line in the accent colour, and keeps it.</summary>
    public void AddSeam(byte[] img, byte[]? still, Color accent, out byte[]? accepted)
    {
        byte b = accent.B, g = accent.G, r = accent.R;
        Sign(img, _sig, _flat);
        if (_ref == null) { accepted = Keep(img); return; }

        // The header and footer still stand where they were; only the rows between are new.
        int top = 0, bottom = 0;
        while (top < _h && _sig[top] == _refSig[top]) top++;
        while (bottom < _h - top && _sig[_h - 1 - bottom] == _refSig[_h - 1 - bottom]) bottom++;
        if (!_committed) Commit(bottom);

        int rows = Math.Max(1, (int)Math.Round(2 * _scale));
        var line = new byte[rows * _stride];
        for (int i = 0; i < line.Length; i += 4) { line[i] = b; line[i + 1] = g; line[i + 2] = r; line[i + 3] = 255; }
        var lineSig = new ulong[rows];
        Sign(line, lineSig, null);
        Append(line, lineSig, 0, rows);
        Append(img, _sig, top, _h - _footer - top);
        Seams++;
        accepted = Keep(img);
    }

    /// <summary>Whether the frame the last Add turned down shows rows already stored (the page went back up).</summary>
    public bool SeenBefore()
    {
        if (_lastBottom < 0) return false;
        int top = _lastTop, end = _h - _lastBottom, allowed = (end - top) / 32;
        for (int s = 0; s + end - top <= _stored.Count; s++)
        {
            int miss = 0, info = 0;
            for (int y = top; y < end && miss <= allowed; y++)
            {
                if (_skip[y]) continue;
                if (_sig[y] != _stored[s + y - top]) miss++;
                else if (!_flat[y]) info++;
            }
            if (miss <= allowed && info >= _minInfo) return true;
        }
        return false;
    }

    public BitmapSource Build()
    {
        var bmp = new WriteableBitmap(_w, TotalHeight, 96 * _scale, 96 * _scale, PixelFormats.Bgr32, null);
        if (!_committed) bmp.WritePixels(new Int32Rect(0, 0, _w, _h), _ref, _stride, 0);
        else
        {
            int y = 0;
            foreach (var c in _chunks) { bmp.WritePixels(new Int32Rect(0, y, _w, c.Rows), c.Data, _stride, 0); y += c.Rows; }
            // The footer comes from the last frame, under everything stored.
            if (_footer > 0) bmp.WritePixels(new Int32Rect(0, y, _w, _footer), _ref, _stride, (_h - _footer) * _stride);
        }
        bmp.Freeze();   // built on the worker thread, shown on the UI thread
        return bmp;
    }

    public void Release()
    {
        _chunks.Clear(); _stored.Clear();
        _ref = null; _committed = false; _lastBottom = -1;
    }

    // Best shift d of the body rows [top, h - bottom): row y of the new frame shows what the last frame
    // had at y + d (d > 0: the page moved up, i.e. it was scrolled down). int.MinValue when none fits.
    private int Match(int top, int bottom, int? expected, bool cursorAtEdge)
    {
        int end = _h - bottom, body = end - top;
        int best = int.MinValue, bestMiss = 0, bestLen = 1, bestPref = 0;
        // 0, 1, -1, 2, -2 … while at least _minInfo rows overlap.
        for (int k = 0; k <= 2 * (body - _minInfo); k++)
        {
            int d = k % 2 == 1 ? (k + 1) / 2 : -(k / 2);
            int from = Math.Max(top, top - d), to = Math.Min(end, end - d), len = to - from;
            int allowed = len / 32, miss = 0, info = 0;     // a few rows may differ (a blinking caret, a hover)
            for (int y = from; y < to && miss <= allowed; y++)
            {
                if (_skip[y]) continue;
                if (_sig[y] != _refSig[y + d]) miss++;
                else if (!_flat[y]) info++;
            }
            if (miss > allowed || info < _minInfo) continue;
            // Fewest differing rows per row compared; on a tie the expected shift when the last one hit it
            // exactly, then no shift, then the expected one, then the nearest.
            int pref = cursorAtEdge && d == expected ? 0 : d == 0 ? 1 : d == expected ? 2 : 3 + Math.Abs(d - (expected ?? 0));
            long a = (long)miss * bestLen, c = (long)bestMiss * len;
            if (best == int.MinValue || a < c || a == c && pref < bestPref) { best = d; bestMiss = miss; bestLen = len; bestPref = pref; }
        }
        return best;
    }

    // The first frame goes into the chunks once the footer is known: all of it above the footer.
    private void Commit(int footer)
    {
        _committed = true;
        _footer = footer;
        Append(_ref!, _refSig, 0, _h - footer);
    }

    private void Append(byte[] src, ulong[] sig, int from, int rows)
    {
        rows = Math.Min(rows, _maxHeight - TotalHeight);
        if (rows <= 0) return;
        var data = new byte[rows * _stride];
        Buffer.BlockCopy(src, from * _stride, data, 0, data.Length);
        for (int i = 0; i < rows; i++) _stored.Add(sig[from + i]);
        _chunks.Add(new Chunk(data, rows));
    }

    // img becomes the frame to match against; the one it replaces goes back to the caller to grab into.
    private byte[]? Keep(byte[] img)
    {
        var old = _ref;
        _ref = img;
        (_refSig, _sig) = (_sig, _refSig);
        _lastBottom = -1;
        return old;
    }

    private void Sign(byte[] px, ulong[] sig, bool[]? flat)
    {
        for (int y = 0; y < sig.Length; y++)
        {
            // FNV-1a over the row's colours; alpha is left out (BitBlt leaves it undefined).
            var row = MemoryMarshal.Cast<byte, uint>(px.AsSpan(y * _stride, _stride));
            uint first = row[0] & 0xFFFFFF;
            ulong h = 14695981039346656037;
            bool one = true;
            foreach (uint p in row)
            {
                uint c = p & 0xFFFFFF;
                one &= c == first;
                h = (h ^ c) * 1099511628211;
            }
            sig[y] = h;
            if (flat != null) flat[y] = one;
        }
    }
}
