using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// The dock's foreground toys, drawn above the residents on the dock's own bounds. Only drawn art
/// takes the pointer, and presses on it go to the dock as if made there.
/// </summary>
internal sealed class DockFrontToysWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly Surface surface;

    public DockFrontToysWindow(DockWindow dock)
    {
        this.dock = dock;
        surface = new Surface(this);
        Content = surface;
        Title = "Companion Dock front toys";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Layering.Track(this);
        MouseLeftButtonDown += (_, e) => { e.Handled = true; dock.PointerDown(this, e); };
        MouseMove += (_, e) => dock.PointerMove(this, e);
        MouseLeftButtonUp += (_, _) => dock.PointerUp(this);
        MouseRightButtonUp += (_, e) => { e.Handled = true; dock.PointerMenu(this, e); };
        SourceInitialized += (_, _) => Native.NoActivate(this);
    }

    /// <summary>Owned by the dock, placed on it, then shown.</summary>
    public void Open() { Owner = dock; Follow(); Show(); }

    public void Follow() { Left = dock.Left; Top = dock.Top; Width = dock.Width; Height = dock.Height; }

    public void Render() => surface.InvalidateVisual();

    /// <summary>
    /// For the self-test: whether the toy comes in front by its own art, that is, this window
    /// paints the middle of the toy's frame while it leaves the dock point x, y (design units, y
    /// up) bare, so the arena there stays behind the companions.
    /// </summary>
    internal bool IsFrontArt(DockRegion region, double x, double y)
    {
        if (dock.Design.ToyFrame(region) is not { } frame) return false;
        int w = (int)Math.Ceiling(surface.ActualWidth), h = (int)Math.Ceiling(surface.ActualHeight);
        if (w < 1 || h < 1) return false;
        var picture = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        picture.Render(surface);
        bool Drawn(double ux, double uy)
        {
            int px = (int)(ux * dock.Scale), py = (int)((dock.Design.UnitHeight - uy) * dock.Scale);
            if (px < 0 || py < 0 || px >= w || py >= h) return false;
            var pixel = new byte[4];
            picture.CopyPixels(new Int32Rect(px, py, 1, 1), pixel, 4, 0);
            return pixel[3] >= 26;
        }
        return Drawn(frame.MidX, frame.MidY) && !Drawn(x, y);
    }

    sealed class Surface(DockFrontToysWindow owner) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            var dock = owner.dock; var d = dock.Design;
            // The same bottom-up design units as DockCanvas.
            dc.PushTransform(new ScaleTransform(dock.Scale, dock.Scale));
            dc.PushTransform(new TranslateTransform(0, d.UnitHeight - DockDesign.Height));
            if (d.Battle) BattlePaint.Front(dc, dock);
            else if (d.Revised is { } revised) RevisedPaint.Front(dc, this, revised, dock.ToyAge, dock.Reduced, dock.Width, dock.ToyDrag);
            dc.Pop(); dc.Pop();
        }
    }
}
