/*
 * Provides small borderless, taskbar-less windows whose chromeless PressButton draws a round
 * chevron through DockArrowWindow.Paint. A DockArrowWindow tucks the board toward its Side when
 * clicked. A StripButtonWindow, used for the bottom board, either reveals the board or collapses
 * it, and also drags the tucked board with the same 4-DIP threshold and click-swallowing as the
 * edge handle. Each Glyph reads its owner's hover, pressed state and dock design while rendering,
 * so enter, leave and press changes invalidate it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Automation = System.Windows.Automation.AutomationProperties;

namespace CompanionDock;

/// <summary>
/// A non-activating round chevron that tucks the board to its side.
/// </summary>
sealed class DockArrowWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly Glyph glyph;
    readonly PressButton button;
    public TuckSide Side { get; }

    public DockArrowWindow(DockWindow dock, TuckSide side)
    {
        this.dock = dock; Side = side;
        glyph = new Glyph(this);
        Title = TuckArrows.Name(side);

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Cursor = System.Windows.Input.Cursors.Hand;
        ToolTip = TuckArrows.Name(side);
        Layering.Track(this);

        // Not focusable, and made non-activating once its native window exists on
        // SourceInitialized.
        button = new PressButton { Content = glyph, Template = EdgeHandleWindow.BareTemplate(), Focusable = false };
        Automation.SetName(button, TuckArrows.Name(side));
        Automation.SetAutomationId(button, "DockArrow." + side);
        Content = button;
        button.Click += (_, _) => dock.Tuck(side);
        // The glyph reads IsMouseOver at render time, so hover changes must force a redraw.
        MouseEnter += (_, _) => glyph.InvalidateVisual();
        MouseLeave += (_, _) => glyph.InvalidateVisual();

        SourceInitialized += (_, _) => Native.NoActivate(this);
    }

    /// <summary>
    /// Only sets bounds; unlike StripButtonWindow.Place it does not show the window.
    /// </summary>
    public void Place(Box r)
    { Left = r.X; Top = r.Y; Width = r.W; Height = r.H; }

    internal void Invoke()
    {
        // Raise the button's own Click so WPF walks it to the Click handler
        // above — the same path a real mouse click takes.
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }

    /// <summary>
    /// Draws the round plate and its chevron. Static so StripButtonWindow
    /// draws the same stroke.
    /// </summary>
    internal static void Paint(DrawingContext dc, TuckSide side, Size size, bool battle, bool hot, bool pressed)
    {
        // Amber in the battle design, cyan otherwise.
        Color color = battle ? Color.FromRgb(214, 156, 71) : Colors.Cyan;
        // The whole drawing is at 78% opacity unless hot; the Pop at the end matches this push.
        dc.PushOpacity(hot ? 1.0 : 0.78);
        // Half-DIP inset keeps the 1 DIP edge inside the window.
        var disk = new Rect(.5, .5, Math.Max(0, size.Width - 1), Math.Max(0, size.Height - 1));
        double r = Math.Min(disk.Width, disk.Height) / 2;
        // Near-black plate, fill opacity .82 idle, .92 hot, .98 pressed; ring opacity .45 idle, .8
        // hot.
        dc.DrawRoundedRectangle(DockPaint.Brush(Color.FromRgb(18, 18, 18), pressed ? .98 : hot ? .92 : .82), new Pen(DockPaint.Brush(color, hot ? .8 : .45), 1), disk, r, r);
        // The middle point sits 1.75 DIPs toward the named side and the arms 5.5 DIPs out, so the
        // chevron points at that side.
        double cx = size.Width / 2, cy = size.Height / 2;
        (Point a, Point b, Point c) = side switch
        {
            TuckSide.Left => (new Point(cx + 1.75, cy - 5.5), new Point(cx - 1.75, cy), new Point(cx + 1.75, cy + 5.5)),
            TuckSide.Right => (new Point(cx - 1.75, cy - 5.5), new Point(cx + 1.75, cy), new Point(cx - 1.75, cy + 5.5)),
            TuckSide.Top => (new Point(cx - 5.5, cy + 1.75), new Point(cx, cy - 1.75), new Point(cx + 5.5, cy + 1.75)),
            _ => (new Point(cx - 5.5, cy - 1.75), new Point(cx, cy + 1.75), new Point(cx + 5.5, cy - 1.75)),
        };
        var geometry = new StreamGeometry();
        // An open, unfilled figure of three points, drawn as a stroke only.
        using (var g = geometry.Open()) { g.BeginFigure(a, false, false); g.LineTo(b, true, true); g.LineTo(c, true, true); }
        // Round caps and joins; the stroke turns white when hot.
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(hot ? Colors.White : color), 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geometry);
        dc.Pop();
    }

    sealed class Glyph : FrameworkElement
    {
        readonly DockArrowWindow owner;
        public Glyph(DockArrowWindow owner) => this.owner = owner;
        /// <summary>
        /// Every point counts as a hit, so the transparent corners around the disk still take the
        /// mouse.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);
        protected override void OnRender(DrawingContext dc)
            => Paint(dc, owner.Side, RenderSize, owner.dock.Design.Battle, owner.IsMouseOver, owner.button.IsPressed);
    }

    /// <summary>
    /// Button that redraws its content when pressed or released, so the glyph
    /// shows the pressed plate.
    /// </summary>
    internal sealed class PressButton : Button
    {
        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsPressedChanged(e);
            // Redrawing the content lets the Glyph pick up the new IsPressed.
            if (Content is UIElement content) content.InvalidateVisual();
        }
    }
}

/// <summary>
/// The bottom board's strip control: a chevron that shows the board or
/// collapses it again, and drags the tucked board.
/// </summary>
sealed class StripButtonWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly Glyph glyph;
    readonly DockArrowWindow.PressButton button;
    Point? press;
    Point last;
    bool dragged;

    /// <summary>
    /// True draws the downward chevron and reveals the board; false draws the upward one and
    /// collapses it.
    /// </summary>
    public bool Reveal { get; }

    public StripButtonWindow(DockWindow dock, bool reveal)
    {
        this.dock = dock; Reveal = reveal;
        glyph = new Glyph(this);
        var name = TuckArrows.StripButtonName(reveal);
        Title = name;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Cursor = System.Windows.Input.Cursors.Hand;
        ToolTip = name;
        Layering.Track(this);

        button = new DockArrowWindow.PressButton { Content = glyph, Template = EdgeHandleWindow.BareTemplate(), Focusable = false };
        Automation.SetName(button, name);
        Automation.SetAutomationId(button, reveal ? "DockStrip.Show" : "DockStrip.Tuck");
        Content = button;

        button.Click += (_, _) =>
        {
            // A real grab is not a click.
            if (dragged) { dragged = false; return; }
            // Only a tucked board reacts.
            if (!dock.IsTucked) return;
            if (reveal) dock.ToggleTuck();
            else dock.CollapseBottom();
        };
        // Only a real drag counts, so a slight press-release is a click, not a move.
        PreviewMouseLeftButtonDown += (_, e) => { press = Screen(e); last = press.Value; dragged = false; dock.Used(); };
        PreviewMouseMove += (_, e) =>
        {
            if (press is not { } s || e.LeftButton != MouseButtonState.Pressed) return;
            var now = Screen(e);
            if (!dragged && (now - s).Length < 4) return;
            // The delta is forwarded before `last` moves on; every drag goes to AdjustTucked,
            // whatever the side.
            dragged = true; dock.AdjustTucked(now.X - last.X, now.Y - last.Y); last = now;
        };
        PreviewMouseLeftButtonUp += (_, _) => press = null;
        MouseEnter += (_, _) => glyph.InvalidateVisual();
        MouseLeave += (_, _) => glyph.InvalidateVisual();
        SourceInitialized += (_, _) => Native.NoActivate(this);
    }

    Point Screen(MouseEventArgs e)
    {
        var p = PointToScreen(e.GetPosition(this));
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY);
    }

    /// <summary>Place, and show if hidden.</summary>
    public void Place(Box r)
    {
        Left = r.X; Top = r.Y; Width = r.W; Height = r.H;
        // Placement also shows the window the first time.
        if (!IsVisible) Show();
    }

    internal Box Bounds => new(Left, Top, Width, Height);

    /// <summary>Tests drive the exact gesture a click produces.</summary>
    internal void Invoke()
        => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));

    /// <summary>Same stroke as DockArrowWindow.Paint — shared on purpose.</summary>
    sealed class Glyph : FrameworkElement
    {
        readonly StripButtonWindow owner;
        public Glyph(StripButtonWindow owner) => this.owner = owner;
        protected override HitTestResult HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);
        protected override void OnRender(DrawingContext dc)
            => DockArrowWindow.Paint(dc, owner.Reveal ? TuckSide.Bottom : TuckSide.Top, RenderSize, owner.dock.Design.Battle, owner.IsMouseOver, owner.button.IsPressed);
    }
}
