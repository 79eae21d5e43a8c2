/*
 * Draws text as a filled glyph outline with an optional border around it. It builds a
 * FormattedText, turns it into a Geometry shifted inward by StrokeWidth, then strokes that
 * geometry and fills it. The text, the geometry and the pen are cached between layout passes.
 * Setting a property does not trigger a rebuild, so callers must call Refresh after changing any
 * of them.
 */
using System.Windows;
using System.Windows.Media;

namespace OldSnap.UI;

/// <summary>描边文字：由 FormattedText 生成 Geometry 再描边。文字、字号等改动后调用 Refresh 重建。</summary>
public sealed class OutlinedText : FrameworkElement
{
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 18;
    public FontFamily FontFamily { get; set; } = new("Microsoft YaHei UI");
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public Brush Fill { get; set; } = Brushes.White;
    public TextAlignment Align { get; set; } = TextAlignment.Left;
    public Brush? Stroke { get; set; }
    public double StrokeWidth { get; set; }

    private FormattedText? _ft;
    private Geometry? _geo;
    private Pen? _pen;
    /// <summary>
    /// Holds the padding the cached geometry was built with; NaN compares unequal to every width,
    /// so the first render always builds it.
    /// </summary>
    private double _geoPad = double.NaN;

    private FormattedText Build()
    {
        double ppd = 1;
        // If the DPI lookup throws, the scale stays at 1 pixel per DIP.
        try { ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
        var tf = new Typeface(FontFamily,
            Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
            System.Windows.FontStretches.Normal);
        // 空文本用一个空格代替
        string t = string.IsNullOrEmpty(Text) ? " " : Text;
        var ft = new FormattedText(t, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, Math.Max(1, FontSize), Fill ?? Brushes.White, ppd);
        // 宽度留一点余量，避免舍入导致换行
        double w = ft.WidthIncludingTrailingWhitespace;
        // Pins the layout width just past the measured width, e.g. 100.3 becomes 100.8, so Align
        // positions shorter lines within the widest one.
        ft.MaxTextWidth = Math.Max(1, w + 0.5);
        ft.TextAlignment = Align;
        return ft;
    }

    public void Refresh()
    {
        // The pen is cleared too, because OnRender otherwise keeps reusing an old Stroke or
        // StrokeWidth.
        _ft = null; _geo = null; _pen = null;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Refresh();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_ft == null)
        {
            _ft = Build();
            _geo = null; // 文字重建后几何也要重建
        }
        double pad = StrokeWidth;
        // Example: text width 100.8, height 24 and StrokeWidth 2 give 104.8 by 28.
        return new Size(_ft.MaxTextWidth + pad * 2, _ft.Height + pad * 2);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_ft == null)
        {
            _ft = Build();
            _geo = null;
        }
        // 几何按描边宽度缓存
        double pad = StrokeWidth;
        // A StrokeWidth change rebuilds the geometry without a Refresh, but the pen still needs
        // one.
        if (_geo == null || _geoPad != pad)
        {
            _geo = _ft.BuildGeometry(new Point(pad, pad));
            if (_geo.CanFreeze) _geo.Freeze();
            _geoPad = pad;
        }
        if (Stroke != null && StrokeWidth > 0)
        {
            if (_pen == null)
            {
                // The pen is twice StrokeWidth because it is centred on the outline; the fill then
                // covers the inner half, leaving StrokeWidth visible outside, which matches the
                // padding.
                _pen = new Pen(Stroke, StrokeWidth * 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                if (_pen.CanFreeze) _pen.Freeze();
            }
            dc.DrawGeometry(null, _pen, _geo);
        }
        dc.DrawGeometry(Fill, null, _geo);
    }
}
