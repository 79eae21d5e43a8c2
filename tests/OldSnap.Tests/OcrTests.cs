using OldSnap.Core.Ocr;
using Xunit;

namespace OldSnap.Tests;

/// <summary>Recognize text (J8 and the jobs on its lines): the PP-OCR engine on the models embedded in
/// OldSnap.dll. TableBuilder is not tested here: OcrLineResult.Box is WPF's Rect, which does not load on Linux.</summary>
public class OcrTests
{
    static byte[] Model(string name)
    {
        using var s = typeof(PpOcrEngine).Assembly.GetManifestResourceStream(name)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    static readonly Lazy<PpOcrEngine> Engine = new(() =>
        new PpOcrEngine(Model("OldSnap.Ocr.det.onnx"), Model("OldSnap.Ocr.rec.onnx"), Model("OldSnap.Ocr.cls.onnx"), 2));

    /// <summary>A 1-bit PBM, black on white: ocr-words.pbm is "Hello World" over "Quick brown fox" (240 x 76),
    /// ocr-chinese.pbm "识别文字测试，中文内容。" in Noto Sans CJK SC (260 x 44).</summary>
    static BgraImage Load(string file, bool upsideDown)
    {
        var f = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file));
        var head = System.Text.Encoding.ASCII.GetString(f, 0, 16).Split((char[])[' ', '\n'], 4);
        int w = int.Parse(head[1]), h = int.Parse(head[2]), start = head[0].Length + head[1].Length + head[2].Length + 3;
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool ink = (f[start + y * ((w + 7) / 8) + x / 8] & (0x80 >> (x % 8))) != 0;
                int o = (upsideDown ? (h - 1 - y) * w + (w - 1 - x) : y * w + x) * 4;
                px[o] = px[o + 1] = px[o + 2] = ink ? (byte)0 : (byte)255;
                px[o + 3] = 255;
            }
        return new BgraImage(px, w, h);
    }

    [Theory]
    [InlineData("ocr-words.pbm", false, "Hello World|Quick brown fox")]
    [InlineData("ocr-words.pbm", true, "Quick brown fox|Hello World")]     // the orientation classifier turns it back
    [InlineData("ocr-chinese.pbm", false, "识别文字测试，中文内容。")]      // characters from the embedded dictionary
    public void EngineReadsEachLineWithItsCharacterBoxes(string file, bool upsideDown, string expected)
    {
        var img = Load(file, upsideDown);
        var lines = Engine.Value.Recognize(img).OrderBy(l => l.Bounds.Y0).ToList();

        Assert.Equal(expected.Split('|'), lines.Select(l => string.Concat(l.Chars)));
        foreach (var l in lines)
        {
            Assert.InRange(l.Confidence, 0.5f, 1f);
            Assert.True(l.Bounds.X0 >= 0 && l.Bounds.Y0 >= 0 && l.Bounds.X1 <= img.W && l.Bounds.Y1 <= img.H);
            Assert.Equal(l.Chars.Count, l.CharBoxes.Length);
            foreach (var b in l.CharBoxes)
                Assert.True(b.X0 >= l.Bounds.X0 && b.X1 <= l.Bounds.X1 && b.Y0 >= l.Bounds.Y0 && b.Y1 <= l.Bounds.Y1 && b.X0 < b.X1);
            // Reading order runs left to right in the image, or right to left when it was upside down.
            var xs = l.CharBoxes.Select(b => b.X0).ToList();
            Assert.Equal(upsideDown ? xs.OrderDescending() : xs.Order(), xs);
        }
        Assert.Contains("rec", Engine.Value.LastTimings);
    }

    [Fact]
    public void EngineFindsNoLinesInAnImageWithoutText()
    {
        var px = new byte[96 * 64 * 4];
        Array.Fill(px, (byte)255);
        Assert.Empty(Engine.Value.Recognize(new BgraImage(px, 96, 64)));
    }

    [Fact]
    public void BrokenModelsFailAtConstruction()
    {
        // This throw is what makes OcrService fall back to Windows OCR for the session.
        byte[] det = Model("OldSnap.Ocr.det.onnx"), rec = Model("OldSnap.Ocr.rec.onnx");
        Assert.ThrowsAny<Exception>(() => new PpOcrEngine(det[..(det.Length / 2)], rec, null, 1));
    }
}
