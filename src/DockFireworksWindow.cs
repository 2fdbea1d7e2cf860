using System.Windows;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// Fireworks over the winning side's half of the dock when a duel is decided: bursts of sparks
/// that rise, open and fall away on a transparent, click-through layer padded above the dock.
/// </summary>
internal sealed class DockFireworksWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly Surface surface;
    double start = double.NegativeInfinity;
    int side;

    /// <summary>How long one show lasts, in seconds.</summary>
    const double Length = 3.2;
    /// <summary>Launch times of the bursts within the show.</summary>
    static readonly double[] Launches = [0, .45, .9, 1.4, 1.9];

    public DockFireworksWindow(DockWindow dock)
    {
        this.dock = dock;
        surface = new Surface(this);
        Content = surface;
        Title = "Companion Dock fireworks";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Focusable = false;
        Layering.Track(this);
        SourceInitialized += (_, _) => Native.ClickThrough(this);
    }

    public bool Playing => dock.Now - start < Length;

    double Pad => Math.Max(80 * dock.Scale, 100);

    /// <summary>Starts a show over side 0 (left) or 1 (right).</summary>
    public void Play(int side)
    {
        this.side = side; start = dock.Now;
        Owner ??= dock; Follow();
        if (!IsVisible) Show();
        Render();
    }

    public void Stop() { start = double.NegativeInfinity; if (IsVisible) Hide(); }

    public void Follow()
    {
        var pad = Pad;
        Left = dock.Left - pad; Top = dock.Top - pad; Width = dock.Width + 2 * pad; Height = dock.Height + pad;
    }

    public void Render()
    {
        if (!Playing && IsVisible) Hide();
        surface.InvalidateVisual();
    }

    /// <summary>The sparks of every burst at the given age of the show, in particle space around each burst's centre.</summary>
    IEnumerable<(Point At, ToyParticle Spark)> Sparks(double age)
    {
        var w = dock.Width; var pad = Pad;
        for (var b = 0; b < Launches.Length; b++)
        {
            var t = age - Launches[b];
            if (t < 0 || t > 1.3) continue;
            // Bursts spread over the winner's half, alternating high and low.
            var x = pad + w * (side == 0 ? .1 : .55) + w * .35 * ((b * 37 % 10) / 10.0);
            var y = pad * (b % 2 == 0 ? .6 : 1.1);
            var color = new[] { ToyEffects.Gold, ToyEffects.Pink, ToyEffects.Cyan, ToyEffects.Lime, ToyEffects.Violet }[b];
            if (t < .3)
            {
                // The rocket rises to the burst point.
                yield return (new Point(x, y + (1 - t / .3) * pad), new ToyParticle(ToyShape.Spark, 0, 0, 3, 1, ToyEffects.PaleGold));
                continue;
            }
            var open = t - .3; var reach = 55 * (1 - Math.Exp(-4 * open)); var fade = Math.Clamp(1 - open, 0, 1);
            for (var i = 0; i < 16; i++)
            {
                var a = i * Math.PI / 8;
                yield return (new Point(x, y), new ToyParticle(ToyShape.Spark, Math.Cos(a) * reach, Math.Sin(a) * reach - 20 * open * open, 3, fade, i % 4 == 0 ? ToyEffects.White : color, a));
            }
        }
    }

    sealed class Surface(DockFireworksWindow owner) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            if (!owner.Playing || owner.dock.Reduced) return;
            var scale = Math.Max(owner.dock.Scale, .5);
            foreach (var (at, spark) in owner.Sparks(owner.dock.Now - owner.start))
                ToyPaint.Draw(dc, [spark], at, scale);
        }
    }
}
