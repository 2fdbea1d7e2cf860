/*
 * Draws Astra's cat in a square, transparent, click-through window that a 50 ms timer moves and
 * repaints. As a sidekick it trails her, faces her direction of travel, orbits her for 2.4 seconds
 * after she stops, sways while still, and every 20 idle seconds asks her to react happily. Every
 * timestamp is on the idle clock that Step advances. Pounce centres the window on a point and
 * plays a 0.8 second attack, painted by Draw through the nested Surface's OnRender. A window built
 * as a non-sidekick exists only to pounce, and it closes when the pounce ends.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CompanionDock;

/// <summary>The transparent, click-through window behind Astra that draws her cat.</summary>
internal sealed class AstraCatWindow : Window, ILayered
{
    private readonly CompanionWindow astra;
    private readonly App app;
    /// <summary>
    /// When false, Step closes the window as soon as its pounce finishes, and Draw paints nothing
    /// outside a pounce.
    /// </summary>
    private readonly bool sidekick;
    private readonly Surface surface;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(AstraCat.Tick) };
    /// <summary>
    /// Seconds of animation time, advanced only by Step with stalls capped; movingUntil,
    /// circleStart and nextNuzzle are all measured on this scale.
    /// </summary>
    private double idle;
    public int Facing { get; private set; } = 1;
    public string Role { get; private set; } = "walk-right-2";
    private double? lastX;
    /// <summary>
    /// Each horizontal shift pushes this 0.15 s ahead, so a tick where she happens not to move does
    /// not end her walk.
    /// </summary>
    private double movingUntil;
    private bool wasMoving;
    private double? circleStart;
    private int circleSide = 1;
    /// <summary>
    /// The first nuzzle comes after 15 idle seconds, and each later one 20 seconds after the
    /// previous attempt.
    /// </summary>
    private double nextNuzzle = AstraCat.FirstNuzzle;
    private readonly Stopwatch paw = new();
    /// <summary>
    /// Measures the real time between ticks, which feeds the idle clock.
    /// </summary>
    private readonly Stopwatch clock = new();
    public bool Pouncing => paw.IsRunning;
    public bool Circling => circleStart.HasValue;
    public int Nuzzles { get; private set; }
    /// <summary>
    /// Art cached for the window's life, keyed by colour and role.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> pictures = new();

    public AstraCatWindow(App app, CompanionWindow astra, bool sidekick)
    {
        this.app = app;
        this.astra = astra;
        this.sidekick = sidekick;
        Title = "Astra’s Cat";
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
        AutomationProperties.SetName(this, "Astra’s cat pet");
        // Owner lets the surface's OnRender call back into Draw.
        surface = new Surface { Owner = this };
        Content = surface;
        Resize();
        SourceInitialized += (_, _) => Native.ClickThrough(this);
        timer.Tick += (_, _) => Step();
        // Stepping once on load places the window before the first tick fires.
        Loaded += (_, _) => { timer.Start(); Step(); };
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// When false there is no orbit, no idle sway, no pounce and no nuzzle.
    /// </summary>
    private bool Animate => !app.State.ReducedMotion && SystemParameters.ClientAreaAnimation;

    private void Resize()
    {
        var side = AstraCat.WindowSize(astra.Height);  // a pounce needs room to leap without being cut off
        // Setting Width and Height together keeps the window square, and the 0.5 tolerance skips
        // needless resizes.
        if (Math.Abs(Width - side) > 0.5) Width = Height = side;
    }

    /// <summary>
    /// Converts the Windows Forms pixel rectangle to WPF units using Astra's DPI; at 150% scale a
    /// 1920-pixel-wide screen gives 1280. Passing working excludes the taskbar.
    /// </summary>
    private (double Left, double Top, double Right, double Bottom) Screen(bool working)
    {
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(astra).Handle);
        var area = working ? screen.WorkingArea : screen.Bounds;
        var dpi = VisualTreeHelper.GetDpi(astra);
        return (area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY,
                        area.Right / dpi.DpiScaleX, area.Bottom / dpi.DpiScaleY);
    }

    /// <summary>True while Astra herself is out of view, so her cat has nothing to orbit.</summary>
    private bool Away => !astra.IsVisible || astra.Opacity <= 0 || astra.Fainted || astra.Dock?.Dueling == true;

    private void Step()
    {
        if (Pouncing)
        {
            // For the first 0.8 s of a pounce the window stays put and only repaints.
            if (paw.Elapsed.TotalSeconds < AstraCat.PawSeconds) { surface.InvalidateVisual(); return; }
            paw.Reset();
            if (!sidekick) { timer.Stop(); Close(); return; }
        }
        if (!sidekick) return;
        if (Away)
        {
            if (IsVisible) Hide();
            // Forgetting lastX stops her reappearance at a new spot from reading as a walk that
            // would start an orbit.
            circleStart = null; wasMoving = false; lastX = null;
            return;
        }
        if (!IsVisible) Show();
        // Timer ticks stall while a modal window (the pin-placement crosshair, say) covers this
        // one; a raw tick count then reads that whole stall as idle time and folds the cat into
        // a nuzzle the moment it reappears -- sideways next to Astra, read as a stationary turn.
        var dt = clock.IsRunning ? clock.Elapsed.TotalSeconds : AstraCat.Tick; clock.Restart();
        Resize();
        // A 3 s stall therefore adds only 0.05 to idle.
        idle += dt > 0.25 ? AstraCat.Tick : dt;
        var center = astra.Left + astra.Width / 2d;
        // For example, a centre that goes from 500 to 498 sets Facing to -1 and keeps her moving
        // for another 0.15 idle seconds.
        if (lastX is { } was && Math.Abs(center - was) > 0.2) { Facing = center < was ? -1 : 1; movingUntil = idle + AstraCat.MoveHold; }
        lastX = center;
        var moving = idle < movingUntil;
        var live = Animate;
        // Stopping starts the orbit; a frame limit or size change never does.
        if (moving) circleStart = null;
        else if (wasMoving && live) { circleStart = idle; circleSide = Facing; }
        wasMoving = moving;
        // Turning animation off also cancels an orbit already under way.
        if (!live) circleStart = null;

        double x = Facing, tilt = 0;
        if (circleStart is { } start)
        {
            // t is the fraction of the 2.4 s orbit, so 1.2 s in gives 0.5; once t reaches 1 she
            // faces circleSide, the way she was walking when she stopped.
            var t = (idle - start) / AstraCat.CircleSeconds;
            if (t >= 1) { circleStart = null; Facing = circleSide; x = Facing; }
            else (x, tilt, Facing) = AstraCat.Circle(t, circleSide, astra.Height);
        }
        // Her feet line is Astra's top plus Body.MaxY times her height, and placement uses the
        // full screen bounds.
        var (left, top) = AstraCat.Place(astra.Left, astra.Width, astra.Height, astra.Top + astra.Body.MaxY * astra.Height, x, tilt, Screen(false));
        if (Math.Abs(Left - left) > 0.1) Left = left;
        if (Math.Abs(Top - top) > 0.1) Top = top;
        // The walk pose runs while she is moving or orbiting, but only if animation is on.
        Role = AstraCat.WalkRole(Facing, (moving || circleStart != null) && live, idle);
        if (idle >= nextNuzzle && live)
        {
            nextNuzzle = idle + AstraCat.NuzzleEvery;
            // The next attempt is scheduled even when Astra is busy or React refuses, so that
            // nuzzle is skipped and Nuzzles counts only accepted reactions.
            if (!astra.IsReacting && astra.React("happy-right")) Nuzzles++;
        }
        Native.Behind(this, astra);
        surface.InvalidateVisual();
    }

    /// <summary>Test aid: let it grow restless without waiting a real 15 seconds for "a while".</summary>
    internal void Age(double seconds) => idle += seconds;

    public bool Pounce(Point at)
    {
        // && binds tighter than ||, so Away only blocks a sidekick.
        if (Pouncing || !Animate || sidekick && Away) return false;
        if (!IsVisible) Show();
        circleStart = null; wasMoving = false;
        Resize();
        // She faces the side of Astra's centre that the click fell on.
        Facing = at.X < astra.Left + astra.Width / 2d ? -1 : 1;
        var (left, top, right, bottom) = Screen(true);
        // Centres on the point, clamped to the working area; with right 1280, width 300 and X 1250
        // this gives min(1100, 980), which is 980.
        Left = Math.Max(left, Math.Min(at.X - Width / 2d, right - Width));
        Top = Math.Max(top, Math.Min(at.Y - Height / 2d, bottom - Height));
        // Restarting makes Pouncing true and starts the animation time t at zero.
        paw.Restart();
        surface.InvalidateVisual();
        return true;
    }

    private BitmapSource Picture(string role)
    {
        var key = astra.Profile.Color + "/" + role;
        return pictures.TryGetValue(key, out var got) ? got : pictures[key] = Catalog.Picture(Catalog.Extra(astra.Profile, "astra-cat", role), ArtSide);
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>The glow uses the selected companion's accent.</summary>
    private Color Accent => (astra.Profile.Color == "original" ? Catalog.DefaultColor("Astra") : astra.Profile.Color) switch
    {
        "green" => Color.FromRgb(52, 199, 89),
        "orange" => Color.FromRgb(255, 149, 0),
        "yellow" => Color.FromRgb(255, 204, 0),
        "red" => Color.FromRgb(255, 59, 48),
        _ => Color.FromRgb(255, 45, 85),
    };

    internal double ArtSide => AstraCat.ArtSize(astra.Height);

    private void Draw(DrawingContext dc)
    {
        var side = ArtSide;
        // The wrapper spans the whole window on purpose: centring on that bakes
        // any padding the art happens to have straight into the feet position.
        var left = (Width - side) / 2d;
        // The bottom-left corner of the art rectangle, which is the pivot for the rotation and the
        // lunge scale.
        var anchor = new Point(left, left + side);
        // Parenthesised: in a C# ternary `cond ? "a" : "b" + n`, `+` would bind into the second operand.
        if (Pouncing)
        {
            var t = paw.Elapsed.TotalSeconds;
            // PawFrame is zero-based, while the art roles are numbered from 1.
            var art = Picture((Facing < 0 ? "attack-left-" : "attack-") + (AstraCat.PawFrame(t) + 1));
            dc.PushOpacity(AstraCat.Appear(t, sidekick));
            dc.PushTransform(new TranslateTransform(AstraCat.Recoil(t, Facing, side), 0));
            dc.PushTransform(new RotateTransform(-AstraCat.Tilt(t) * 180 / Math.PI, anchor.X, anchor.Y));
            dc.PushTransform(new ScaleTransform(AstraCat.Lunge(t), AstraCat.Lunge(t), anchor.X, anchor.Y));
            var glow = AstraCat.Glow(t);
            // The glow fades from alpha 200 × glow at its centre to clear at its edge, and it is
            // drawn before the art so it sits behind her.
            if (glow > 0)
            {
                var accent = Accent;
                dc.DrawEllipse(new RadialGradientBrush(
                    Color.FromArgb((byte)(200 * glow), accent.R, accent.G, accent.B), Color.FromArgb(0, accent.R, accent.G, accent.B)),
                    null, new Point(left + side / 2d, left + side * 0.55), side * 0.58, side * 0.52);
            }
            dc.DrawImage(art, new Rect(left, left, side, side));
            // A puff is drawn only when Puff yields a tuple for this frame, with its position and
            // size given as fractions of the art side.
            for (int i = 0; i < 9; i++)
                if (AstraCat.Puff(i, t) is (var ex, var ey, var es, var ep))
                {
                    dc.PushOpacity(ep);
                    dc.DrawEllipse(Puffs[0], null, new Point(left + ex * side, left + ey * side), es * side / 2, es * side / 2);
                    dc.Pop();
                }
            // Sparkles keep at least a 1.5-unit radius on small art.
            var sparkle = Math.Max(1.5, side * 0.012);
            for (int i = 0; i < 7; i++)
                if (AstraCat.Sparkle(i, t) is (var sx, var sy, var sp))
                {
                    dc.PushOpacity(sp);
                    dc.DrawEllipse(i % 2 == 0 ? White : Cyan, null, new Point(left + sx * side, left + sy * side), sparkle, sparkle);
                    dc.Pop();
                }
            dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
            return;
        }
        if (!sidekick) return;
        var image = Picture(Role);
        // The idle sway and squash apply only while she is not orbiting and animation is on;
        // lift raises her upward.
        if (circleStart == null && Animate)
        {
            var (sway, lift, stretch, press) = AstraCat.Idle(idle);
            dc.PushTransform(new TranslateTransform(sway, -lift));
            dc.PushTransform(new ScaleTransform(stretch, press, anchor.X, anchor.Y));
            dc.DrawImage(image, new Rect(left, left, side, side));
            dc.Pop(); dc.Pop();
        }
        else dc.DrawImage(image, new Rect(left, left, side, side));
    }

    /// <summary>
    /// Frozen brushes can be shared statically by every window.
    /// </summary>
    private static readonly Brush[] Puffs = [Frozen(new RadialGradientBrush(new GradientStopCollection([
        new GradientStop(Color.FromArgb(217, 219, 204, 255), 0),
        new GradientStop(Color.FromArgb(128, 148, 115, 212), 0.4),
        new GradientStop(Color.FromArgb(0, 148, 115, 212), 1)])))];
    private static readonly Brush White = Frozen(new SolidColorBrush(Colors.White));
    private static readonly Brush Cyan = Frozen(new SolidColorBrush(Colors.Cyan));

    private sealed class Surface : FrameworkElement { public AstraCatWindow? Owner;
        protected override void OnRender(DrawingContext dc) => Owner?.Draw(dc); }
}
