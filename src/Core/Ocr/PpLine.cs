namespace OldSnap.Core.Ocr;

/// <summary>源图像素里的轴对齐框。</summary>
public struct PpBox
{
    public float X0 { get; set; }
    public float Y0 { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
}

/// <summary>PP-OCR 认出的一行：每个字一个元素，CharBoxes[i] 是 Chars[i] 的框，都在 Bounds 内。</summary>
public class PpLine
{
    public List<string> Chars { get; set; } = [];
    public PpBox[] CharBoxes { get; set; } = [];
    public PpBox Bounds { get; set; }
    public float Confidence { get; set; }
}
