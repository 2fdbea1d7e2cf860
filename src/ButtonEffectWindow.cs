/*
 * Shows one topmost, transparent, click-through window over the given bounds and repaints it about
 * every 16 ms. Each repaint passes the caller's draw callback the seconds elapsed so far, and the
 * window closes itself once that reaches the duration.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CompanionDock;

/// <summary>A transparent click-through window drawing one timed overlay.</summary>
internal sealed class ButtonEffectWindow : Window
{
    /// <summary>
    /// The stopwatch starts at construction, so time before Loaded already counts toward the
    /// duration.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Surface surface;
    private readonly double duration;
    public string Kind { get; }
    public double Elapsed => clock.Elapsed.TotalSeconds;

    public ButtonEffectWindow(string kind, Rect bounds, double duration, Action<DrawingContext, double> draw)
    {
        Kind = kind;
        this.duration = duration;
        Title = "Companion Dock " + kind;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Focusable = false;
        Left = bounds.Left; Top = bounds.Top; Width = bounds.Width; Height = bounds.Height;
        surface = new Surface { Draw = draw };
        Content = surface;
        SourceInitialized += (_, _) => Native.ClickThrough(this);
        timer.Tick += (_, _) => Step();
        Loaded += (_, _) => { timer.Start(); Step(); };
        Closed += (_, _) => timer.Stop();
    }

    private void Step()
    {
        var t = clock.Elapsed.TotalSeconds;
        // A duration of zero or less closes the window on its first step.
        if (t >= duration) { timer.Stop(); Close(); return; }
        surface.Age = t;
        surface.InvalidateVisual();
    }

    private sealed class Surface : FrameworkElement
    {
        public Action<DrawingContext, double>? Draw;
        public double Age;
        protected override void OnRender(DrawingContext dc) => Draw?.Invoke(dc, Age);
    }
}
