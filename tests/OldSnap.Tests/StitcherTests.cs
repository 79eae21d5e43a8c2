using OldSnap.Capture.Scroll;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The scrolling capture's stitcher, fed windows cut from one tall random page under a fixed
/// header and over a fixed footer, the way the screen shows a page that scrolls.</summary>
public class StitcherTests
{
    const int W = 24, H = 80, Head = 8, Foot = 6, BodyRows = H - Head - Foot, Row = W * 4;

    static byte[] Noise(int rows, int seed)
    {
        var px = new byte[rows * Row];
        new Random(seed).NextBytes(px);
        for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        return px;
    }

    static readonly byte[] Page = Noise(400, 1), Header = Noise(Head, 2), Footer = Noise(Foot, 3), Other = Noise(400, 4);

    /// <summary>The screen with the page scrolled down by <paramref name="at"/> rows.</summary>
    static byte[] Frame(int at, byte[]? page = null)
    {
        var f = new byte[H * Row];
        Header.CopyTo(f, 0);
        Array.Copy(page ?? Page, at * Row, f, Head * Row, BodyRows * Row);
        Footer.CopyTo(f, (H - Foot) * Row);
        return f;
    }

    static Stitcher.Result Add(Stitcher st, byte[] img, out int dy) => st.Add(img, null, null, false, out dy, out _);

    [Fact]
    public void ScrolledFramesAreAppendedAndTheStoredRowsAreThePage()
    {
        var st = new Stitcher(W, H, 1, 10_000);
        Add(st, Frame(0), out _);
        int at = 0;
        foreach (int step in new[] { 5, 30, 1, 50 })
        {
            at += step;
            var img = Frame(at);
            Assert.Equal(Stitcher.Result.Appended, st.Add(img, null, null, false, out int dy, out var back));
            Assert.Equal(step, dy);
            // The worker grabs the next frame into the buffer it gets back: never the one kept.
            Assert.NotSame(img, back);
            if (back != null) Array.Fill(back, (byte)7);
        }

        var stored = st.Chunks.SelectMany(c => c.Data.Take(c.Rows * Row)).ToArray();
        Assert.Equal(Header.Concat(Page.Take((at + BodyRows) * Row)), stored);
        Assert.Equal(Head + at + BodyRows + Foot, st.TotalHeight);
        Assert.Equal(BodyRows, st.Body);
    }

    [Fact]
    public void SameFrameIsNoChangeEarlierIsBehindAndOtherContentFails()
    {
        var st = new Stitcher(W, H, 1, 10_000);
        foreach (int at in new[] { 0, 40, 80, 120, 150 }) Assert.Equal(Stitcher.Result.Appended, Add(st, Frame(at), out _));

        Assert.Equal(Stitcher.Result.NoChange, Add(st, Frame(150), out _));
        Assert.Equal(Stitcher.Result.Behind, Add(st, Frame(130), out int dy));
        Assert.Equal(-20, dy);

        // Too far back to overlap the last frame, but stored: a bounce, not new content.
        Assert.Equal(Stitcher.Result.Failed, Add(st, Frame(0), out _));
        Assert.True(st.SeenBefore());
        Assert.Equal(Stitcher.Result.Failed, Add(st, Frame(150, Other), out _));
        Assert.False(st.SeenBefore());
        Assert.Equal(Head + 150 + BodyRows + Foot, st.TotalHeight);
    }

    [Fact]
    public void TheHeightLimitMakesItFull()
    {
        var st = new Stitcher(W, H, 1, 150);
        Add(st, Frame(0), out _);
        Add(st, Frame(40), out _);
        Assert.False(st.Full);
        Assert.Equal(Stitcher.Result.Appended, Add(st, Frame(80), out _));
        Assert.True(st.Full);
        Assert.Equal(150, st.TotalHeight);
        Assert.Equal(150 - Foot, st.Chunks.Sum(c => c.Rows));
    }
}
