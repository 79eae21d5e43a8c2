/*
 * Tests the GIF writer by parsing the bytes it writes, and tests FrameQueue's bounded posting,
 * dropping, completion and buffer leasing. ParseGif walks the GIF block structure by hand, so the
 * test checks the encoder without any image library. The queue tests use a single thread and call
 * Rent, TryPost, Return, Complete and Take directly in a fixed order.
 */
using OldSnap.Record;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The screen-recording job: the GIF encoder the recorder writes through, and the frame queue
/// between the capture thread and the encoders.</summary>
public class RecordingTests
{
    static byte[] Solid(int w, int h, byte b, byte g, byte r)
    {
        var px = new byte[w * h * 4];
        // Pixels are in BGRA order, so b, g and r land at offsets 0 to 2 and alpha is set opaque.
        for (int i = 0; i < px.Length; i += 4) { px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255; }
        return px;
    }

    /// <summary>Reads a GIF's logical screen size and the delay (centiseconds) of every frame.</summary>
    static (int w, int h, List<int> delays, int images) ParseGif(byte[] f)
    {
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(f, 0, 6));
        int w = f[6] | f[7] << 8, h = f[8] | f[9] << 8;
        // The header is the 6-byte signature plus the 7-byte screen descriptor. When flag 0x80 is
        // set, a global colour table of 3 × 2^(n+1) bytes follows; for example, n = 7 gives 3 << 8
        // = 768 bytes.
        int p = 13 + ((f[10] & 0x80) != 0 ? 3 << ((f[10] & 7) + 1) : 0);
        var delays = new List<int>(); int images = 0;
        // Data sub-blocks each start with a length byte, and a zero length ends the run; p is left
        // just past that zero.
        void SkipBlocks() { while (f[p] != 0) p += f[p] + 1; p++; }
        while (f[p] != 0x3B)
        {
            if (f[p] == 0x21)
            {
                // A graphic control extension holds its delay as a little-endian value at bytes 4
                // and 5 after the 0x21 introducer.
                if (f[p + 1] == 0xF9) delays.Add(f[p + 4] | f[p + 5] << 8);
                p += 2; SkipBlocks();
            }
            else
            {
                Assert.Equal(0x2C, f[p]);
                byte flags = f[p + 9];
                // The image descriptor is 10 bytes, optionally followed by a local colour table;
                // the p++ below skips the LZW minimum code size byte.
                p += 10 + ((flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0);
                p++; SkipBlocks(); images++;
            }
        }
        return (w, h, delays, images);
    }

    [Fact]
    public void GifWriterWritesEveryFrameWithItsDelay()
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var gif = new GifWriter(path, 8, 6))
            {
                gif.Add(Solid(8, 6, 255, 0, 0), 5_000_000);
                gif.Add(Solid(8, 6, 0, 255, 0), 5_000_000 + 1_000_000);   // 100 ms later
                gif.Add(Solid(8, 6, 0, 255, 0), 5_000_000 + 2_000_000);   // unchanged: folds into the last frame
                gif.Add(Solid(8, 6, 0, 0, 255), 5_000_000 + 3_000_000);
                // With 10,000,000 ticks per second, the delays work out as follows: red gets
                // 1,000,000 ticks = 10 cs, green spans two steps = 20 cs, and blue runs to Finish,
                // 500,000 ticks = 5 cs.
                gif.Finish(5_000_000 + 3_500_000);
                Assert.Equal(3, gif.Frames);
            }
            var (w, h, delays, images) = ParseGif(File.ReadAllBytes(path));
            Assert.Equal((8, 6), (w, h));
            Assert.Equal(3, images);
            Assert.Equal(new[] { 10, 20, 5 }, delays);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FrameQueueDropsWhenFullAndHandsOutWhatItHolds()
    {
        var q = new FrameQueue(2, 16);
        var a = new RecFrame { Pixels = q.Rent(), Ticks = 1 };
        var b = new RecFrame { Pixels = q.Rent(), Ticks = 2 };
        var c = new RecFrame { Pixels = q.Rent(), Ticks = 3 };
        // Two posts fill this queue, so the third is refused and counted in Dropped.
        Assert.True(q.TryPost(a));
        Assert.True(q.TryPost(b));
        Assert.True(q.IsFull);
        Assert.False(q.TryPost(c));           // full: the caller keeps the frame
        Assert.Equal(1, q.Dropped);
        // A refused frame still belongs to the caller, so its buffer has to be handed back here.
        q.Return(c.Pixels);
        q.Complete();
        Assert.False(q.TryPost(new RecFrame()));   // completed: every post is refused
        Assert.Same(a, q.Take());
        Assert.Same(b, q.Take());
        // After Complete, Take drains the queued frames in order, then returns null.
        Assert.Null(q.Take());
    }

    [Fact]
    public void FrameQueueReusesReturnedBuffersAndBoundsTheLeases()
    {
        var q = new FrameQueue(2, 16);
        var first = q.Rent();
        q.Return(first);
        q.Return(first);                      // a second return of the same buffer is ignored
        Assert.Same(first, q.Rent());
        // The repeated return did not add a second pool entry, so one rent leaves one lease
        // outstanding.
        Assert.Equal(1, q.Outstanding);
        for (int i = 1; i < 6; i++) q.Rent();   // 2 × 3 leases at most
        Assert.Throws<InvalidOperationException>(() => q.Rent());
        // The failed Rent throws to the caller and is not recorded in Error.
        Assert.Null(q.Error);
    }
}
