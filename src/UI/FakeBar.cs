/*
 * Builds a non-clickable replica of the annotation toolbar for onboarding demos and lets a demo
 * move a highlight across it. Build lays icons left to right while tracking a running x, and
 * records each icon's centre in CenterX and its shape in Icons. The returned Width and Height let
 * callers place the bar. A demo calls ToolX for a key's left edge and feeds it to SetTool, which
 * slides the shared Indicator there and recolours the matching icon.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using OldSnap;
using OldSnap.Core;

namespace OldSnap.UI;

// ── 引导演示用的标注工具条（幽灵按钮，只展示，不可点）─────────
internal sealed class FakeBar
{
    /// <summary>
    /// Root is the outer framed bar. Indicator is the soft accent square behind the icons, and both
    /// are set only by Build.
    /// </summary>
    public Border? Root, Indicator;
    /// <summary>
    /// Moves Indicator horizontally; its X is in the same coordinates as CenterX because Indicator
    /// and the icon row share one Grid origin.
    /// </summary>
    public TranslateTransform IndMove = null!;
    public double Width, Height;
    Brush _fg = null!;

    /// <summary>
    /// Every cell is 34 wide, and x is the left edge of the next cell. Example for compact: 4 tools
    /// reach 136, a separator 145, 3 actions 247, another separator 256; the check centre is 275, x
    /// ends at 292 and Width is 304.
    /// </summary>
    public static FakeBar Build(bool light, bool compact = false)
    {
        var fb = new FakeBar();
        var bg = light ? ObPal.F("#F4FAFAFB") : ObPal.F("#EC1C1E22");
        fb._fg = light ? ObPal.F("#1B1E21") : ObPal.F("#ECEEF0");
        var line = light ? ObPal.F("#16000000") : ObPal.F("#1CFFFFFF");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        double x = 0;
        void Add(string key, bool accent = false)
        {
            var ic = Ob.IconFixed(key, 18, fb._fg, 2.2);
            if (accent) ic.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            // The mosaic cell stacks a faded, three-quarter-size fill under the stroked icon, so
            // it reads as tiles and not as a bare outline.
            if (key == "I.Mosaic")
            {
                var g = new Grid();
                var tiles = new System.Windows.Shapes.Path
                {
                    Data = Ob.G("I.MosaicFill"), Width = 24, Height = 24,
                    Stretch = Stretch.None, Fill = fb._fg, Opacity = 0.55,
                    LayoutTransform = new ScaleTransform(0.75, 0.75),
                };
                g.Children.Add(tiles);
                g.Children.Add(ic);
                row.Children.Add(new Border { Width = 34, Height = 34, Child = g });
            }
            else row.Children.Add(new Border { Width = 34, Height = 34, Child = ic });
            // Writing through the indexer means a repeated key would overwrite the earlier entry
            // and not throw.
            fb.CenterX[key] = x + 17; fb.Icons[key] = ic; x += 34;
        }
        // A separator takes 1 px plus 4 px margin on each side, so it advances x by 9.
        void Sep() { row.Children.Add(new Border { Width = 1, Height = 18, Background = line, Margin = new Thickness(4, 0, 4, 0) }); x += 9; }

        var tools = compact ? MiniTools : FullTools;
        foreach (var a in tools) Add(a);
        Sep();
        if (!compact)
        {
            Add("I.Undo");
            // Undo is dimmed to look unavailable; SetTool skips it, so this opacity and its stroke
            // stay as they are.
            fb.Icons["I.Undo"].Opacity = 0.32;
            Sep();
        }
        var actions = compact ? MiniActions : FullActions;
        foreach (var a in actions) Add(a, a == "I.Spark");
        Sep();
        if (!compact) Add("I.Close");
        // The confirm button is kept out of Icons, so SetTool never recolours it, but it gets a
        // CenterX entry so demos can aim the cursor at it.
        var check = Ob.IconFixed("I.Check", 18, null, 2.2);
        check.SetResourceReference(Shape.StrokeProperty, "OnAccentBrush");
        var checkBox = new Border { Width = 34, Height = 34, CornerRadius = new(8), Child = check, Margin = new Thickness(2, 0, 0, 0) };
        checkBox.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        row.Children.Add(checkBox);
        // The extra 2 is the button's left margin, so its centre is 19 past x and x advances by
        // 36.
        fb.CenterX["I.Check"] = x + 2 + 17;
        x += 34 + 2;

        fb.IndMove = new TranslateTransform();
        fb.Indicator = new Border { Width = 34, Height = 34, CornerRadius = new(8),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0, RenderTransform = fb.IndMove };
        fb.Indicator.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        var grid = new Grid();
        grid.Children.Add(fb.Indicator); grid.Children.Add(row);
        fb.Root = new Border
        {
            Background = bg, BorderBrush = line, BorderThickness = new(1), CornerRadius = new(12),
            Padding = new(5), Child = grid, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        // The extra 12 covers 5 px padding and 1 px border on each side. The height of 46 is 34
        // plus the same 12.
        fb.Width = x + 12; fb.Height = 46;
        return fb;
    }

    /// <summary>
    /// The indicator's position and opacity update on every call. Icons are recoloured only when
    /// the key or its on/off state changes, so per-frame calls with a steady tool skip the loop.
    /// </summary>
    public void SetTool(string key, double x, double opacity)
    {
        IndMove.X = x; Indicator!.Opacity = opacity;
        // Above half opacity counts as selected. Example: 0.4 moves the faded indicator but leaves
        // every icon in the foreground colour.
        bool on = opacity > .5;
        if (key == _lastTool && on == _lastOn) return;
        _lastTool = key; _lastOn = on;
        foreach (var (k, ic) in Icons)
            if (k is not ("I.Spark" or "I.Undo"))
            {
                if (k == key && opacity > .5)
                    ic.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                else ic.Stroke = _fg;
            }
    }
    /// <summary>
    /// Returns the cell's left edge, which is what IndMove.X expects. An unknown key gives 0, the
    /// first cell.
    /// </summary>
    public double ToolX(string key) => CenterX.TryGetValue(key, out var cx) ? cx - 17 : 0;

    static readonly string[] FullTools = ["I.Rect", "I.Ellipse", "I.Poly", "I.Arrow", "I.Pen", "I.Hl", "I.Number", "I.Text", "I.Mosaic", "I.Eraser"];
    static readonly string[] FullActions = ["I.Ocr", "I.Translate", "I.Spark", "I.Record", "I.Pin", "I.Save"];
    static readonly string[] MiniTools = ["I.Rect", "I.Arrow", "I.Text", "I.Mosaic"];
    static readonly string[] MiniActions = ["I.Ocr", "I.Translate", "I.Spark"];
    public readonly Dictionary<string, double> CenterX = new();
    public readonly Dictionary<string, System.Windows.Shapes.Path> Icons = new();
    /// <summary>
    /// Cache of the last SetTool state used to skip recolouring; both start unset, so the first
    /// call always recolours.
    /// </summary>
    string? _lastTool; bool _lastOn;
}
