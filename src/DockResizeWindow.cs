using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// The grip below the dock art that resizes the dock: a press begins the resize, the drag sets the
/// width change and the release applies it.
/// </summary>
internal sealed class DockResizeWindow : Window, ILayered
{
    readonly DockWindow dock;
    Point? pressed;

    public DockResizeWindow(DockWindow dock)
    {
        this.dock = dock;
        Title = "Resize dock";
        ToolTip = "Drag to make the dock bigger or smaller";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Cursor = Cursors.SizeNWSE;
        Content = new Grip(this);
        System.Windows.Automation.AutomationProperties.SetName((UIElement)Content, Title);
        Layering.Track(this);
        MouseLeftButtonDown += (_, e) => { e.Handled = true; pressed = PointToScreen(e.GetPosition(this)); CaptureMouse(); dock.BeginResize(); };
        MouseMove += (_, e) =>
        {
            if (pressed is not { } start) return;
            var now = PointToScreen(e.GetPosition(this));
            // Screen pixels to DIPs with the dock's own scale factor.
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            dock.ResizeDrag(TuckArrows.ResizeDelta((now.X - start.X) / dpi, (now.Y - start.Y) / dpi));
        };
        MouseLeftButtonUp += (_, _) => { if (pressed is null) return; pressed = null; ReleaseMouseCapture(); dock.EndResize(); };
        // The grip reads IsMouseOver at render time, so hover changes must force a redraw.
        MouseEnter += (_, _) => ((UIElement)Content).InvalidateVisual();
        MouseLeave += (_, _) => ((UIElement)Content).InvalidateVisual();
        SourceInitialized += (_, _) => Native.NoActivate(this);
    }

    /// <summary>True between a press on the grip and its release.</summary>
    internal bool Dragging => pressed is not null;

    /// <summary>
    /// For the self-test: a whole press, drag by dx, dy DIPs and release, as the mouse handlers do.
    /// </summary>
    internal void DragForTest(double dx, double dy)
    {
        dock.BeginResize();
        dock.ResizeDrag(TuckArrows.ResizeDelta(dx, dy));
        dock.EndResize();
    }

    /// <summary>Only sets bounds; the dock shows and hides the grip.</summary>
    public void Place(Box r) { Left = r.X; Top = r.Y; Width = r.W; Height = r.H; }

    /// <summary>A round plate with three diagonal grip lines, amber on battle docks and cyan elsewhere.</summary>
    sealed class Grip(DockResizeWindow owner) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            var color = owner.dock.Design.Battle ? Color.FromRgb(214, 156, 71) : Colors.Cyan;
            var size = RenderSize; var r = Math.Min(size.Width, size.Height) / 2 - 1;
            if (r <= 0) return;
            var c = new Point(size.Width / 2, size.Height / 2);
            dc.DrawEllipse(DockPaint.Brush(Color.FromRgb(20, 24, 32), owner.IsMouseOver ? .9 : .7), new Pen(DockPaint.Brush(color, 1), 1.5), c, r, r);
            var pen = new Pen(DockPaint.Brush(color, 1), 1.5);
            // Lines parallel to the diagonal, shorter toward the lower right corner.
            foreach (var k in new[] { -.5, 0, .3 })
                dc.DrawLine(pen, new Point(c.X + r * k, c.Y + r * .5), new Point(c.X + r * .5, c.Y + r * k));
        }
    }
}
