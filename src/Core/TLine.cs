namespace OldSnap.Core;

/// <summary>原图翻译用的一行 OCR 结果：文字和它在图上的框（像素）。</summary>
public class TLine
{
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}
