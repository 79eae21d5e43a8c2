using System.IO;
using System.Buffers;

namespace OldSnap.Record;

// Streaming GIF89a encoder with a PER-FRAME local color table and optional
// inter-frame transparency.
//
// Why per-frame: a single global 256-color table visibly bands smooth
// gradients. Giving each frame its own table lets the palette match that
// frame, with no clip-wide statistics.
//
// Why inter-frame transparency: frames where only a small region changed
// are stored at the size of that region. Pixels identical to the previous
// frame become transparent, and only the changed bounding box is stored
// with its own table, so the region's palette is built from that region's
// pixels.
//
// A frame's delay is only known once the next frame arrives, so each frame
// is buffered and flushed then.
internal sealed class GifWriter : IDisposable
{
    /// <summary>
    /// Index 255 is never produced by Map, because palettes hold at most MaxColors (255) entries,
    /// so it can mark unchanged pixels without colliding with a real color.
    /// </summary>
    private const byte Transparent = 255;
    private const int MaxColors = 255;

    // Palette build / fit check: sample this many pixels (over the changed
    // bound box) instead of every pixel. Enough for the median cut to find
    // the dominant colors and for the fit check to catch mis-shaded content.
    private const int SampleBudget = 160_000;
    // An existing palette color within this weighted distance of a pixel's
    // quantized cube is "as good as new" — don't rebuild over it.
    private const int ReuseErr = 1452;
    /// <summary>
    /// Example: 1,234,567 ticks is 123.46 ms, and Cs rounds it to 12 centiseconds.
    /// </summary>
    private const long TicksPerCs = 100_000; // 10 ms in 100ns ticks

    private readonly int _w, _h;
    private readonly Stream _out;
    private readonly Lzw _lzw = new();
    private readonly MemoryStream _pending = new(1 << 20);
    /// <summary>
    /// Only set from the first Add, so Finish with no frames added leaves endTicks untouched and
    /// writes just the header and trailer.
    /// </summary>
    private long _t0 = -1;            // first frame's ticks; GIF time starts at zero

    // Per-frame palette, reused all recording.
    private readonly byte[] _pr = new byte[256], _pg = new byte[256], _pb = new byte[256];
    /// <summary>
    /// Must be reset to -1 whenever the palette changes, or stale indices from the old palette
    /// would be emitted.
    /// </summary>
    private readonly short[] _lut = new short[65536];     // RGB565 -> color index; -1 = unfilled
    private readonly int[] _lutErr = new int[65536];      // weighted distance to that color
    private readonly byte[] _table = new byte[256 * 3];   // serialized local color table

    // Build-time histogram, sparse-reset via _touched.
    private readonly int[] _hc = new int[65536], _hr = new int[65536],
                           _hg = new int[65536], _hb = new int[65536];
    /// <summary>
    /// Lists the histogram keys hit during a build so only those buckets are zeroed afterwards,
    /// instead of clearing all 65536.
    /// </summary>
    private readonly int[] _touched = new int[65536];

    // Previous composited frame and this frame's indices, sized on the first
    // frame (after it, the size is fixed).
    private uint[]? _prev;
    private byte[]? _index;

    private bool _hasPending;
    private bool _pendingTrans;
    private long _pendingTicks;
    private int _pn;
    private bool _hasPalette;

    public int Frames { get; private set; }

    public GifWriter(string path, int width, int height)
    {
        _w = width;
        _h = height;
        _out = new BufferedStream(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), 1 << 16);
        WriteHeader();
    }

    private void WriteHeader()
    {
        WriteAscii("GIF89a");
        WriteShort(_w);
        WriteShort(_h);
        _out.WriteByte(0);  // no global color table
        _out.WriteByte(0);  // background index
        _out.WriteByte(0);  // pixel aspect ratio
        // Netscape looping extension: loop forever.
        _out.WriteByte(0x21);
        _out.WriteByte(0xFF);
        _out.WriteByte(11);
        WriteAscii("NETSCAPE2.0");
        _out.WriteByte(3);
        _out.WriteByte(1);
        WriteShort(0);
        _out.WriteByte(0);
    }

    // bgra is width*height*4 bytes, top-down, alpha ignored. Changed pixels
    // map to an opaque palette index; unchanged ones become transparent.
    public void Add(byte[] bgra, long ticks)
    {
        // Rebasing on the first frame makes its ticks zero, and every later delay is measured from
        // there.
        if (_t0 < 0) _t0 = ticks;
        ticks -= _t0;
        // Reads each pixel as one little-endian uint, so blue sits in the low byte and red in bits
        // 16 to 23; Key and the histogram rely on that layout.
        var cur = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(bgra.AsSpan(0, _w * _h * 4));

        var first = _prev == null;
        int x0 = 0, y0 = 0, x1 = _w - 1, y1 = _h - 1;
        if (first)
        {
            // First frame: the whole image is the bounding box, and there is
            // no previous frame for transparency.
            _prev = new uint[_w * _h];
            _index = new byte[_w * _h];
        }
        else if (!DiffBox(cur, out x0, out y0, out x1, out y1))
        {
            // Returning early leaves the pending frame unflushed, so its delay keeps growing until
            // a differing frame or Finish arrives.
            return; // identical to the previous frame: nothing to show or time
        }
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;

        // Reuse the frame's own palette when the new colors are close to it,
        // so content that hasn't meaningfully changed doesn't dither around a
        // freshly built centroid.
        if (!_hasPalette || !PaletteFits(cur, x0, y0, bw, bh, first))
            BuildPalette(cur, x0, y0, bw, bh, first);

        var anyTrans = false;
        var n = 0;
        for (var y = y0; y <= y1; y++)
        {
            var off = y * _w;
            for (var x = x0; x <= x1; x++)
            {
                var c = cur[off + x];
                // The first frame never uses transparency, since nothing is drawn beneath it.
                if (!first && c == _prev![off + x])
                {
                    _index![n++] = Transparent;
                    anyTrans = true;
                }
                else
                {
                    _index![n++] = Map(c);
                }
            }
        }

        // Must run before _pending is overwritten below: the buffered frame is written using this
        // frame's ticks as its end time.
        FlushPending(ticks);

        _pending.SetLength(0);
        _pending.WriteByte(0x2C);
        WriteShort(_pending, x0);
        WriteShort(_pending, y0);
        WriteShort(_pending, bw);
        WriteShort(_pending, bh);
        // The table is always written at 256 entries even when fewer colors are in use; the unused
        // tail is zero-filled so no bytes from an earlier palette leak into the file.
        _pending.WriteByte(0x87); // local color table present, 8-bit (256-entry) size
        for (var i = 0; i < 256; i++)
        {
            if (i < _pn)
            {
                _table[i * 3] = _pr[i];
                _table[i * 3 + 1] = _pg[i];
                _table[i * 3 + 2] = _pb[i];
            }
            else
            {
                _table[i * 3] = _table[i * 3 + 1] = _table[i * 3 + 2] = 0;
            }
        }
        _pending.Write(_table, 0, 768);
        _lzw.Encode(_index!, n, _pending);

        _hasPending = true;
        _pendingTrans = anyTrans;
        _pendingTicks = ticks;
        Frames++;

        // Composite: carry the changed region into the previous frame.
        for (var y = y0; y <= y1; y++)
        {
            var off = y * _w + x0;
            // Only the bounding box is copied; pixels outside it already equal cur, because
            // DiffBox found no difference there.
            cur.Slice(off, bw).CopyTo(_prev.AsSpan(off, bw));
        }
    }

    // Bounding box of the pixels that differ from the previous frame.
    private bool DiffBox(Span<uint> cur, out int x0, out int y0, out int x1, out int y1)
    {
        // Starts from an inverted box so the first differing row sets all four edges.
        x0 = _w; y0 = _h; x1 = -1; y1 = -1;
        for (var y = 0; y < _h; y++)
        {
            var off = y * _w;
            var row = cur.Slice(off, _w);
            var prev = _prev.AsSpan(off, _w);
            if (row.SequenceEqual(prev)) continue;
            if (y < y0) y0 = y;
            y1 = y;
            var l = 0;
            while (row[l] == prev[l]) l++;
            var r = _w - 1;
            while (row[r] == prev[r]) r--;
            if (l < x0) x0 = l;
            if (r > x1) x1 = r;
        }
        // y1 stays -1 only when every row matched.
        return y1 >= 0;
    }

    // GIF frame delay, centiseconds. Browsers raise delays under 2 to 10;
    // rounding to the nearest centisecond keeps steady gaps on steady ticks.
    private static long Cs(long ticks) => (ticks + TicksPerCs / 2) / TicksPerCs;

    private void FlushPending(long nextTicks)
    {
        if (!_hasPending) return;
        // Delays come from rounded absolute times, not rounded gaps, so rounding error never
        // accumulates: steady 33.3 ms ticks give 3,3,4,3,3,4 cs, which sums to the real elapsed
        // time.
        var cs = Cs(nextTicks) - Cs(_pendingTicks);
        // Clamped to 2..65535: the lower bound keeps viewers from raising the delay to 10, and the
        // upper bound is the largest value the 16-bit field can hold.
        var delay = (int)Math.Max(2, Math.Min(65535, cs));

        _out.WriteByte(0x21);
        _out.WriteByte(0xF9);
        _out.WriteByte(4);
        // Disposal = do not dispose (the next frame's transparent pixels show
        // this one); no user input. Transparency flag only when the frame has any.
        _out.WriteByte((byte)(0x04 | (_pendingTrans ? 1 : 0)));
        WriteShort(delay);
        // The transparent index is always written, but viewers only apply it when the flag bit is
        // set.
        _out.WriteByte(Transparent);
        _out.WriteByte(0);

        _pending.Position = 0;
        _pending.CopyTo(_out);
        _hasPending = false;
    }

    public void Finish(long endTicks)
    {
        // Finish uses the same rebased clock as Add.
        if (_t0 >= 0) endTicks -= _t0;
        if (_hasPending)
            // Show the last frame for at least 20 ms (200,000 ticks).
            FlushPending(Math.Max(endTicks, _pendingTicks + 200_000));
        _out.WriteByte(0x3B);
        _out.Flush();
    }

    public void Dispose()
    {
        try { _out.Dispose(); } catch { }
    }

    private static int Key(uint c) =>
        ((int)c >>> 8 & 0xF800) | ((int)c >>> 5 & 0x7E0) | ((int)c >>> 3 & 0x1F);

    // Map a pixel to its nearest palette color, memoized by RGB565 cube
    // point (most pixels in a frame are a few flat colors).
    private byte Map(uint c)
    {
        var k = Key(c);
        var idx = _lut[k];
        // A value below zero means this cube point has not been resolved against the current
        // palette yet.
        if (idx < 0) idx = (short)Fill(k);
        return (byte)idx;
    }

    // Fill one new key's nearest color by weighted distance in sRGB. The
    // weights (3,4,2) track perceived luminance — eyes are most sensitive
    // to green and least to blue.
    private int Fill(int k)
    {
        // The cube point's center: truncating to 5/6 bits then replicating
        // the top bits restores a full-range sRGB value.
        var r = k >> 11 & 0x1F; r = (r << 3) | (r >> 2);
        var g = k >> 5 & 0x3F; g = (g << 2) | (g >> 4);
        // Example: a 5-bit 31 becomes 248 | 7 = 255, and 0 stays 0, so the endpoints map to full
        // black and white.
        var b = (k & 0x1F) << 3 | (k & 0x1F) >> 2;
        var pick = 0;
        var dist = int.MaxValue;
        // With _pn at zero this loop is skipped and pick stays 0; BuildPalette always leaves at
        // least one entry, so that does not happen after a build.
        for (var i = 0; i < _pn; i++)
        {
            var dr = r - _pr[i]; var dg = g - _pg[i]; var db = b - _pb[i];
            var d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
            if (d < dist) { dist = d; pick = i; if (d == 0) break; }
        }
        _lut[k] = (short)pick;
        // Stored on a reduced scale that ReuseErr is set against; the three weights together sum
        // to 9.
        _lutErr[k] = dist / 3;
        return pick;
    }

    // How many pixels to examine for a w*h region: all of them when small,
    // an even subsample when large (the stride breaks alias against rows).
    private int Step(int area) => Math.Max(1, area / SampleBudget);

    // Do the pixels that changed this frame still fit the existing palette?
    // Not whether they're identical to a palette color (too strict) but
    // whether they're close to one; the palette is rebuilt only when too
    // many changed pixels are far from every color.
    private bool PaletteFits(Span<uint> cur, int x0, int y0, int bw, int bh, bool first)
    {
        var step = Step(bw * bh);
        int examined = 0, changed = 0, far = 0, s = 0;
        for (var y = y0; y < y0 + bh; y++)
        {
            var off = y * _w;
            for (var x = x0; x < x0 + bw; x++)
            {
                // The counter s continues across rows, so sampling follows a single stride through
                // the whole box rather than restarting at each row.
                if (++s < step) continue;
                s = 0;
                var c = cur[off + x];
                if (!first && c == _prev![off + x]) continue;
                examined++;
                var k = Key(c);
                if (_lut[k] < 0) Fill(k);
                if (_lutErr[k] > ReuseErr) far++;
            }
        }
        // <= 0.1% far changed pixels: reuse; otherwise rebuild.
        return far * 1000 <= examined;
    }

    // Build this frame's palette from its changed bounding box: histogram
    // over RGB565 (65536 buckets), then median cut by pixel count down to at
    // most 255 entries, leaving index 255 for transparency. Per-frame,
    // because the next frame's colors need not match this one's.
    private void BuildPalette(Span<uint> cur, int x0, int y0, int bw, int bh, bool first)
    {
        var touched = 0;
        // How many pixels to examine: subsample when the region is big.
        var step = Step(bw * bh);
        var s = 0;
        // If the subsample hit no changed pixel, retry with every pixel.
        while (true)
        {
            for (var y = y0; y < y0 + bh; y++)
            {
                var off = y * _w;
                for (var x = x0; x < x0 + bw; x++)
                {
                    if (++s < step) continue;
                    s = 0;
                    var c = cur[off + x];
                    // Transparent pixels do not take part in the palette, so it is built only from
                    // colors that will actually be mapped.
                    if (!first && c == _prev![off + x]) continue;
                    var k = Key(c);
                    if (_hc[k] == 0) _touched[touched++] = k;
                    _hc[k]++;
                    // Summing up to 65536 samples of at most 255 per bucket stays far below the
                    // int range.
                    _hr[k] += ((int)c >>> 16) & 0xFF;
                    _hg[k] += ((int)c >>> 8) & 0xFF;
                    _hb[k] += (int)c & 0xFF;
                }
            }
            // A retry is needed only when subsampling skipped every changed pixel; once step is 1,
            // an empty result is final.
            if (touched > 0 || step <= 1) break;
            step = 1;
            s = 0;
        }
        if (touched == 0) // every pixel matched the previous frame
        {
            // A single black entry keeps _pn at least 1, so Fill always has a color to choose.
            _touched[touched++] = 0;
            _hc[0] = 1;
        }

        var n = touched;
        var br = new int[n]; var bg = new int[n]; var bb = new int[n]; var bc = new int[n];
        for (var i = 0; i < n; i++)
        {
            var k = _touched[i];
            var cnt = _hc[k];
            br[i] = _hr[k] / cnt; bg[i] = _hg[k] / cnt; bb[i] = _hb[k] / cnt; bc[i] = cnt;
            // Zeroing the buckets here keeps the next build's histogram starting empty.
            _hc[k] = 0; _hr[k] = 0; _hg[k] = 0; _hb[k] = 0;
        }

        if (n <= MaxColors)
        {
            _pn = n;
            for (var i = 0; i < n; i++)
            {
                _pr[i] = (byte)br[i]; _pg[i] = (byte)bg[i]; _pb[i] = (byte)bb[i];
            }
        }
        else
        {
            MedianCut(br, bg, bb, bc, n);
        }

        // Every cached mapping points into the old palette, so all of them are invalidated
        // together.
        Array.Fill(_lut, (short)-1);
        _hasPalette = true;
    }

    // Median cut: repeatedly split the box with the highest score (its
    // weighted span times the square root of its pixel count) at the
    // pixel-count median along its widest axis, until there are MaxColors
    // boxes. Each box's color is the count-weighted mean of its colors.
    // Spans are weighted the way Fill weighs distances (3,4,2).
    private void MedianCut(int[] br, int[] bg, int[] bb, int[] bc, int n)
    {
        var indices = new int[n];
        var sorter = new int[n];
        for (var i = 0; i < n; i++) indices[i] = i;

        var boxes = new Box[MaxColors];
        var boxCount = 1;
        boxes[0] = Measure(0, n, indices, br, bg, bb, bc);

        while (boxCount < MaxColors)
        {
            int best = -1;
            double bestScore = 0;
            for (var i = 0; i < boxCount; i++)
            {
                // Boxes holding a single color, or with all colors equal, cannot be split.
                if (boxes[i].Len < 2 || boxes[i].Range == 0) continue;
                // Wider and heavier boxes split first (square root keeps a
                // huge box from starving the rest).
                var score = boxes[i].Range * Math.Sqrt(boxes[i].Count);
                if (score > bestScore) { bestScore = score; best = i; }
            }
            // When no box can be split, the result has fewer than MaxColors entries, and _pn
            // reflects that.
            if (best < 0) break;

            var box = boxes[best];
            var chan = box.Axis == 0 ? br : box.Axis == 1 ? bg : bb;
            for (var i = box.Start; i < box.Start + box.Len; i++) sorter[i] = chan[indices[i]];
            // Only the box's own slice of indices is reordered, so every other box's Start and Len
            // stay valid.
            Array.Sort(sorter, indices, box.Start, box.Len);

            // Split at the median pixel count, keeping both halves non-empty.
            var half = box.Count / 2;
            long seen = 0;
            var mid = box.Start + 1;
            // The loop stops one before the end, and mid starts at Start+1, so both halves always
            // keep at least one color even when one color holds most of the count.
            for (var i = box.Start; i < box.Start + box.Len - 1; i++)
            {
                seen += bc[indices[i]];
                mid = i + 1;
                if (seen >= half) break;
            }
            boxes[best] = Measure(box.Start, mid - box.Start, indices, br, bg, bb, bc);
            boxes[boxCount++] = Measure(mid, box.Start + box.Len - mid, indices, br, bg, bb, bc);
        }

        _pn = boxCount;
        for (var i = 0; i < boxCount; i++)
        {
            long sr = 0, sg = 0, sb = 0, sc = 0;
            for (var j = boxes[i].Start; j < boxes[i].Start + boxes[i].Len; j++)
            {
                var p = indices[j];
                long cnt = bc[p];
                sr += (long)br[p] * cnt; sg += (long)bg[p] * cnt; sb += (long)bb[p] * cnt;
                sc += cnt;
            }
            if (sc == 0) sc = 1; // can't happen — boxes are built from non-empty halves
            _pr[i] = (byte)(sr / sc); _pg[i] = (byte)(sg / sc); _pb[i] = (byte)(sb / sc);
        }
    }

    private struct Box { public int Start, Len, Axis, Range; public long Count; }

    // Bounding box of the colors in one median-cut box.
    private static Box Measure(int start, int len, int[] idx, int[] br, int[] bg, int[] bb, int[] bc)
    {
        int rmin = 255, rmax = 0, gmin = 255, gmax = 0, bmin = 255, bmax = 0;
        long count = 0;
        for (var i = start; i < start + len; i++)
        {
            var p = idx[i];
            if (br[p] < rmin) rmin = br[p]; if (br[p] > rmax) rmax = br[p];
            if (bg[p] < gmin) gmin = bg[p]; if (bg[p] > gmax) gmax = bg[p];
            if (bb[p] < bmin) bmin = bb[p]; if (bb[p] > bmax) bmax = bb[p];
            count += bc[p];
        }
        var rs = (rmax - rmin) * 3; var gs = (gmax - gmin) * 4; var bls = (bmax - bmin) * 2;
        // Ties go to green first, then red, then blue.
        int axis = gs >= rs && gs >= bls ? 1 : rs >= bls ? 0 : 2;
        return new Box { Start = start, Len = len, Axis = axis, Range = Math.Max(rs, Math.Max(gs, bls)), Count = count };
    }

    private void WriteAscii(string s)
    {
        var b = System.Text.Encoding.ASCII.GetBytes(s);
        _out.Write(b, 0, b.Length);
    }

    private void WriteShort(int v) => WriteShort(_out, v);

    private static void WriteShort(Stream s, int v)
    {
        s.WriteByte((byte)(v & 0xFF));
        s.WriteByte((byte)((v >> 8) & 0xFF));
    }

    // ---- GIF LZW (variable-code-width LZW over indices, 12-bit cap) ------

    private sealed class Lzw
    {
        private const int Bits = 12;
        private const int HSize = 5003;
        private const int MaxMaxCode = 1 << Bits; // 4096

        private static readonly int[] Masks = { 0, 1, 3, 7, 15, 31, 63, 127, 255,
            511, 1023, 2047, 4095, 8191, 16383, 32767, 65535 };

        private readonly int[] _htab = new int[HSize];
        private readonly int[] _codetab = new int[HSize];
        // Sub-block being assembled (max 255 bytes): an array plus a length,
        // written with index increments — no Add-with-grow-check per byte.
        private readonly byte[] _block = new byte[256];
        private int _blockLen;

        private int _initBits, _nBits, _maxCode, _clearCode, _eofCode;
        private int _freeEnt;
        private bool _clearFlag;
        private int _accum, _curBits;
        private Stream _s = null!;

        private static int MaxCodeOf(int n) => (1 << n) - 1;

        public void Encode(byte[] px, int count, Stream s)
        {
            _s = s;

            // The minimum code size is fixed at 8 because every frame's table has 256 entries,
            // whatever _pn is.
            s.WriteByte(8); // minimum code size: 8 bits for a 256-entry table

            _initBits = 9;
            _nBits = _initBits;
            _maxCode = MaxCodeOf(_nBits);
            _clearCode = 1 << 8;
            _eofCode = _clearCode + 1;
            _freeEnt = _clearCode + 2;
            _clearFlag = false;
            _accum = 0;
            _curBits = 0;
            _blockLen = 0;
            Array.Fill(_htab, -1);

            Output(_clearCode);

            if (count > 0)
            {
                // Codes are 12-bit, so keys are (ch << 12) + prefix and the
                // slot hash multiplies the pixel by 16.
                int ent = px[0];
                for (var q = 1; q < count; q++)
                {
                    int c = px[q];
                    var fcode = (c << Bits) + ent;
                    // Because c is at most 255 and ent below 4096, h stays under 4096 + 4080 and
                    // so fits within HSize (5003); the table is never more than 4096 entries full,
                    // so probing always finds an empty slot.
                    var h = (c << 4) ^ ent;
                    if (_htab[h] == fcode)
                    {
                        ent = _codetab[h];
                        continue;
                    }
                    if (_htab[h] >= 0)
                    {
                        // Open-addressing hash with secondary probe.
                        var disp = h == 0 ? 1 : HSize - h;
                        var foundChain = false;
                        do
                        {
                            h -= disp;
                            if (h < 0) h += HSize;
                            if (_htab[h] == fcode)
                            {
                                ent = _codetab[h];
                                foundChain = true;
                                break;
                            }
                        } while (_htab[h] >= 0);
                        if (foundChain) continue;
                    }
                    Output(ent);
                    ent = c;
                    // Once all 4096 codes are used, a clear code resets the dictionary and the new
                    // code is not added.
                    if (_freeEnt < MaxMaxCode)
                    {
                        _codetab[h] = _freeEnt++;
                        _htab[h] = fcode;
                    }
                    else
                    {
                        Array.Fill(_htab, -1);
                        _freeEnt = _clearCode + 2;
                        _clearFlag = true;
                        Output(_clearCode);
                    }
                }
                Output(ent);
            }

            Output(_eofCode);
            s.WriteByte(0); // zero-length terminator
            _s = null!;
        }

        private void Output(int code)
        {
            _accum &= Masks[_curBits];
            _accum = _curBits > 0 ? _accum | (code << _curBits) : code;
            _curBits += _nBits;
            while (_curBits >= 8) { Put((byte)(_accum & 0xFF)); _accum >>= 8; _curBits -= 8; }

            // The width grows after the code that filled the current width is written, and a clear
            // drops it back to 9 bits, matching the decoder's timing.
            if (_freeEnt > _maxCode || _clearFlag)
            {
                if (_clearFlag)
                {
                    _nBits = _initBits;
                    _maxCode = MaxCodeOf(_nBits);
                    _clearFlag = false;
                }
                else
                {
                    _nBits++;
                    _maxCode = _nBits == Bits ? MaxMaxCode : MaxCodeOf(_nBits);
                }
            }

            if (code == _eofCode)
            {
                // Pads the final partial byte; only the low bits carry meaning.
                while (_curBits > 0) { Put((byte)(_accum & 0xFF)); _accum >>= 8; _curBits -= 8; }
                FlushBlock();
            }
        }

        private void Put(byte b)
        {
            _block[_blockLen++] = b;
            // A sub-block may hold at most 255 data bytes, since its length prefix is a single
            // byte.
            if (_blockLen >= 255) FlushBlock();
        }

        private void FlushBlock()
        {
            if (_blockLen == 0) return;
            _s.WriteByte((byte)_blockLen);
            _s.Write(_block, 0, _blockLen);
            _blockLen = 0;
        }
    }
}
