/*
 * Shows a list of MenuEntry rows in one shared borderless, topmost window near the mouse cursor.
 * ShowAtCursor creates the window on first use, hides any menu already showing, rebuilds the rows,
 * then positions it and animates it open. Prewarm lays the window out invisibly ahead of time.
 * Losing focus, Escape or a row click starts a fade out, and the clicked entry's action runs
 * shortly after. The _active, _closing and _gen fields keep a late fade completion from hiding a
 * menu that was reopened in the meantime.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>One entry of a <see cref="MenuPopup"/>.</summary>
public sealed class MenuEntry
{
    /// <summary>Item text.</summary>
    public string Text = null!;

    /// <summary>Right aligned shortcut hint, e.g. "Ctrl+C".</summary>
    public string? Hint;

    /// <summary>Invoked after the menu has dismissed itself.</summary>
    public Action? Click;

    /// <summary>True draws the check mark.</summary>
    public bool? Check;

    /// <summary>A separator line, no other field applies.</summary>
    public bool Separator;

    /// <summary>Paint the row in the danger colour (close, remove).</summary>
    public bool Danger;

    /// <summary>
    /// Returns a new entry on each access with only Separator set, which Fill renders as a thin
    /// line instead of a row.
    /// </summary>
    public static MenuEntry Sep => new() { Separator = true };
}

/// <summary>Small popup menu. The window is created once and recycled;
/// it is hidden instead of closed.</summary>
public sealed class MenuPopup : Window
{
    /// <summary>
    /// The single recycled window; the Closed handler clears it, so the next Ensure builds a fresh
    /// one.
    /// </summary>
    private static MenuPopup? _win;

    /// <summary>
    /// Hides at once without the fade, and does nothing if no menu window has been created yet.
    /// </summary>
    public static void CloseCurrent() => _win?.HideNow();

    public static void ShowAtCursor(IEnumerable<MenuEntry> items)
    {
        WpfRenderWake.Ensure("menu");
        var w = Ensure();
        // Hiding first drops a menu that is still showing or fading out, so the new rows go onto a
        // reset window.
        w.HideNow();
        w.Fill(items);
        w.Open();
    }

    /// <summary>Keep the menu renderer hot.</summary>
    public static void Prewarm(IEnumerable<MenuEntry>? sample)
    {
        var w = Ensure();
        // Skipped while a menu is open, since the Hide below would pull it away from the user.
        if (w._active) return;
        if (sample != null) w.Fill(sample);
        // Zero opacity keeps the brief Show below invisible.
        Anim.Set(w._frame, OpacityProperty, 0.0);
        w.Show();
        w.UpdateLayout();
        w.Hide();
    }

    private static MenuPopup Ensure() => _win ??= new MenuPopup();

    private readonly Grid _frame;
    /// <summary>
    /// Open resets the scale to 0.96 and springs it to 1, so the card grows in from the corner set
    /// on _frame.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.96, 0.96);
    private readonly StackPanel _list;
    private readonly Brush _fg, _mut, _line, _hover, _danger;
    private readonly FontFamily _mono;
    private static readonly Geometry CheckMark = MakeCheck();
    private static Geometry MakeCheck()
    { var g = Geometry.Parse("M1,5.5 L4.5,9 L11,2"); g.Freeze(); return g; }
    /// <summary>
    /// True from Open until HideNow.
    /// </summary>
    private bool _active;
    /// <summary>
    /// True while the fade out runs; row clicks and a second Dismiss are ignored during it.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Incremented by both Open and HideNow, so a fade callback can tell whether the menu changed
    /// after the fade started.
    /// </summary>
    private int _gen;

    private MenuPopup()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing does not take focus; Open activates the window itself once it is placed.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Parked off screen until Open moves it next to the cursor.
        Left = Top = -32000;
        Title = "OldSnap Menu";

        var app = Application.Current;
        FontFamily = (FontFamily)app.FindResource("UiFont");
        _mono = (FontFamily)app.FindResource("MonoFont");
        _fg = (Brush)app.FindResource("GlassFg");
        _mut = (Brush)app.FindResource("GlassMut");
        _line = (Brush)app.FindResource("GlassLine");
        _hover = (Brush)app.FindResource("GlassHover");
        var danger = new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x6E));
        danger.Freeze();
        _danger = danger;
        _list = new StackPanel();
        var card = new Border
        {
            Margin = new Thickness(14),
            Background = (Brush)app.FindResource("GlassBg"),
            BorderBrush = _line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(5),
            MinWidth = 210,
            Child = _list,
            Opacity = 0,
            RenderTransform = _scale,
        };
        _frame = CardShadow.Wrap(card, new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 26, ShadowDepth = 8, Direction = 270, Opacity = 0.5,
            Color = System.Windows.Media.Colors.Black }, 10, true);
        Content = _frame;

        // Clicking anywhere outside deactivates the window and starts the fade out.
        Deactivated += (_, __) => Dismiss();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Dismiss(); };
        // Clears the static only when it still points to this instance.
        Closed += (_, __) => { if (ReferenceEquals(_win, this)) _win = null; };
    }

    private void Fill(IEnumerable<MenuEntry> items)
    {
        _list.Children.Clear();
        foreach (var it in items)
            _list.Children.Add(it.Separator ? Sep() : Row(it));
    }

    private UIElement Sep() => new Border
    {
        Height = 1, Margin = new Thickness(8, 5, 8, 5), Background = _line,
    };

    private UIElement Row(MenuEntry it)
    {
        var ink = it.Danger ? _danger : _fg;
        var g = new Grid { Height = 32 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null or false Check draws no mark, but column 0 keeps its 22 px, so text stays aligned
        // with checked rows.
        if (it.Check == true)
        {
            var mark = new System.Windows.Shapes.Path
            {
                Data = CheckMark, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            mark.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "AccentBrush");
            g.Children.Add(mark);
        }
        var txt = new TextBlock
        {
            Text = it.Text, Foreground = ink, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(txt, 1);
        g.Children.Add(txt);
        if (!string.IsNullOrEmpty(it.Hint))
        {
            var h = new TextBlock
            {
                Text = it.Hint, Foreground = _mut, FontFamily = _mono, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 4, 0),
            };
            Grid.SetColumn(h, 2);
            g.Children.Add(h);
        }
        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Padding = new Thickness(4, 0, 8, 0),
            Child = g,
            Cursor = Cursors.Arrow,
        };
        row.MouseEnter += (_, __) => row.Background = _hover;
        row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, __) =>
        {
            // Ignores clicks once a fade out has begun or the menu is already hidden, so an action
            // cannot fire twice.
            if (!_active || _closing) return;
            Dismiss();
            // Let the close animation get a head start before the action runs.
            var t = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(120) };
            // The timer stops on its first tick, so Click runs once, about 120 ms after the 110 ms
            // fade began.
            t.Tick += (_, __) => { t.Stop(); it.Click?.Invoke(); };
            t.Start();
        };
        return row;
    }

    private void Open()
    {
        _gen++;
        _active = true;
        _closing = false;
        Anim.Set(_frame, OpacityProperty, 0.0);
        Anim.Set(_scale, ScaleTransform.ScaleXProperty, 0.96);
        Anim.Set(_scale, ScaleTransform.ScaleYProperty, 0.96);
        Show();
        UpdateLayout();
        var p = Screens.Cursor();
        var m = Screens.AtCursor();
        var rc = Screens.RectOf(this);
        int w = rc.Width, h = rc.Height;
        const int Gap = 14;
        // The card sits inside a 14 DIP margin, so Gap is converted to pixels here. At scale 1.5,
        // Gap is 21 px and x = p.X - 19, which puts the card's left edge 2 px right of the cursor.
        int x = (int)p.X - (int)Math.Round(Gap * m.Scale) + 2;
        int y = (int)p.Y - (int)Math.Round(Gap * m.Scale) + 2;
        bool flipY = false, flipX = false;
        // If the card would pass the work area's right edge, it opens to the left of the cursor
        // instead. Example at scale 1: p.X = 1900 and w = 260 give x = 1652, so the card's right
        // edge is at 1652 + 260 - 14 = 1898, 2 px left of the cursor.
        if (x + w - (int)Math.Round(Gap * m.Scale) > m.Work.X + m.Work.Width) { x = (int)p.X - w + (int)Math.Round(Gap * m.Scale) - 2; flipX = true; }
        if (y + h - (int)Math.Round(Gap * m.Scale) > m.Work.Y + m.Work.Height) { y = (int)p.Y - h + (int)Math.Round(Gap * m.Scale) - 2; flipY = true; }
        Screens.Place(this, x, y, w, h, true);
        // The scale animation grows from the card corner nearest the cursor.
        _frame.RenderTransformOrigin = new Point(flipX ? 1 : 0, flipY ? 1 : 0);
        Activate();
        // Focus is taken so the Escape key and the Deactivated handler can dismiss the menu.
        Native.SetForegroundWindow(Screens.Hwnd(this));
        Anim.To(_frame, OpacityProperty, 1, 120);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 220, Anim.Spring);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 220, Anim.Spring);
    }

    private void Dismiss()
    {
        if (!_active || _closing) return;
        _closing = true;
        // The completion hides only if no Open or HideNow has changed _gen since this point and
        // the menu is still closing.
        int gen = _gen;
        Anim.To(_frame, OpacityProperty, 0, 110, Anim.In, null, 0,
            () => { if (gen == _gen && _closing) HideNow(); });
    }

    private void HideNow()
    {
        // Returns when the menu is neither active nor visible; otherwise the state is reset even
        // if the window is already hidden.
        if (!_active && !IsVisible) return;
        _active = false;
        _closing = false;
        _gen++;
        Anim.Set(_frame, OpacityProperty, 0.0);
        // An exception from Hide is ignored, because the fields above are already reset.
        try { Hide(); } catch { }
    }
}
