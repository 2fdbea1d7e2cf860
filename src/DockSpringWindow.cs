using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// The arcade dock's spring toy, drawn on its own layer padded around the dock so a pull may reach
/// past the dock's edges. Presses on the drawn toy go to the dock.
/// </summary>
internal sealed class DockSpringWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly Surface surface;

    public DockSpringWindow(DockWindow dock)
    {
        this.dock = dock;
        surface = new Surface(this);
        Content = surface;
        Title = "Companion Dock spring";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Cursor = Cursors.Hand;
        Layering.Track(this);
        MouseLeftButtonDown += (_, e) => { e.Handled = true; dock.PointerDown(this, e); };
        MouseMove += (_, e) => dock.PointerMove(this, e);
        MouseLeftButtonUp += (_, _) => dock.PointerUp(this);
        MouseRightButtonUp += (_, e) => { e.Handled = true; dock.PointerMenu(this, e); };
        SourceInitialized += (_, _) => Native.NoActivate(this);
    }

    /// <summary>Room around the dock for the pulled toy, in DIPs.</summary>
    double Pad => Math.Max(120 * dock.Scale, 100);

    public void Open() { Owner = dock; Follow(); Show(); }

    public void Follow()
    {
        var pad = Pad;
        Left = dock.Left - pad; Top = dock.Top - pad; Width = dock.Width + 2 * pad; Height = dock.Height + 2 * pad;
    }

    public void Render() => surface.InvalidateVisual();

    sealed class Surface(DockSpringWindow owner) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            var dock = owner.dock; var d = dock.Design; var pad = dock.Left - owner.Left;
            dc.PushTransform(new TranslateTransform(pad, dock.Top - owner.Top));
            dc.PushTransform(new ScaleTransform(dock.Scale, dock.Scale));
            dc.PushTransform(new TranslateTransform(0, d.UnitHeight - DockDesign.Height));
            DockPaint.Spring(dc, dock.Offset, dock.Scale, d.Cabinet.Spring + ".png");
            dc.Pop(); dc.Pop(); dc.Pop();
        }
    }
}
