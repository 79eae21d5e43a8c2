using System.Windows;

namespace OldSnap.Core;

/// <summary>OCR 认出的一行。Box / CharBoxes 是源图的位图像素；CharBoxes 有的话与 Text 逐字对应。</summary>
public class OcrLineResult
{
    public string Text { get; set; } = "";
    public Rect Box { get; set; }
    public Rect[]? CharBoxes { get; set; }
    public double Confidence { get; set; }
}
