/*
 * Keeps timed lists of effects and paints the live ones onto a transparent, click-through window
 * padded around the dock. Each entry is stamped with a start time on the dock's clock. The adding
 * methods append an entry and most of them tally it in Started; all of them then call Raise, which
 * brings the window forward when it is visible and calls Render. Render drops finished entries and
 * invalidates the inner Layer, whose OnRender turns each entry's age into a position, pose and
 * frame, and records the toy particle count and names. Active, Showing, BurstCount, FlashTexts and
 * the counters expose that live state, while Follow keeps the window's bounds tied to the dock so
 * Map can convert screen points.
 */
using System.Windows;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// Transparent top-most layer above the dock where click effects play: bursts at the dock,
/// and the <see cref="Flash"/> bubble displaying what the click did. It never takes input.
/// </summary>
internal sealed class DockEffectsWindow : Window, ILayered
{
    /// <summary>
    /// Supplies the clock (Now), scale, design and screen position; every timing and placement here
    /// reads from it.
    /// </summary>
    private readonly DockWindow dock;
    /// <summary>
    /// Where clicks land — x/y is the click in design units, <c>kind</c> the doing's kind: kinds with
    /// accents (<see cref="ToyAccents"/>) paint their own, the rest fall back to the classic toy effect.
    /// </summary>
    private readonly List<(double X, double Y, double Start, double Strength, DockRegion Kind)> bursts = new();
    /// <summary>
    /// What each doing did, at the dock — a bubble where you clicked;
    /// <c>color</c> is the ring color, <c>until</c> is when it goes.
    /// </summary>
    private readonly List<(double X, double Y, double Size, string Text, Color Color, double Until)> flashes = new();
    /// <summary>
    /// Not readonly: SetShields swaps in the caller's list whole. Shields have no expiry of their
    /// own, so they stay until they are replaced or cleared.
    /// </summary>
    private List<(Point At, double Size, double LabelY, int Seconds)> shields = new();
    /// <summary>
    /// Rate scales elapsed time, so an entry lives until age × Rate reaches 1.1.
    /// </summary>
    private readonly List<(ImageSource[] Frames, Point From, Point To, double Size, double Start, double Rate)> jumps = new();
    /// <summary>
    /// Frames is only used when it holds exactly three images; otherwise Image is drawn for the
    /// whole throw.
    /// </summary>
    private readonly List<(ImageSource Image, CastArtMode Mode, Point From, Point To, double Size, double Start, double Duration, int Seed, ImageSource[]? Frames)> art = new();
    private readonly List<(ImageSource Image, string Kind, Point From, Point To, double Size, double Start, double Duration)> motions = new();
    /// <summary>
    /// Lifetime is 0.55 / Rate seconds; Arc is the peak height of the arrow's parabola in layer
    /// pixels.
    /// </summary>
    private readonly List<(Point From, Point To, double Start, double Arc, double Length, double Rate)> arrows = new();
    /// <summary>
    /// At is stored already shifted by the fx anchor; lifetime is Fx.Duration in rate-scaled
    /// seconds.
    /// </summary>
    private readonly List<(ImageSource[] Frames, GuardianFx Fx, Point At, double Size, double Start, double Rate)> impacts = new();
    /// <summary>
    /// Each release holds three birds staggered 0.1 apart in rate-scaled time, each flying 0.8, so
    /// the entry ends at 1.
    /// </summary>
    private readonly List<(Point From, Point To, double Size, double Start, double Rate)> birds = new();
    /// <summary>
    /// Fixed lifetime of 1.2 seconds, which outlasts the last bird's window in Showing (0.16 + 0.72
    /// = 0.88).
    /// </summary>
    private readonly List<(Point From, Point To, double Size, double Start)> flights = new();
    private readonly Layer layer;
    /// <summary>Doings started per kind — the play-index observes the dispatch here.</summary>
    public readonly Dictionary<string, int> Started = new();

    /// <summary>
    /// Adds n to the tally for kind, starting from zero for a new key.
    /// </summary>
    private void Count(string kind, int n = 1) => Started[kind] = Started.GetValueOrDefault(kind) + n;
    /// <summary>
    /// Indexed by the bird's stagger slot in OnRender, so it must hold at least three entries.
    /// </summary>
    private static readonly string[] ToyBirds = { "pink", "red", "green" };
    private static readonly string[] FlightBirds = { "red", "orange", "yellow", "green", "pink" };

    /// <summary>The toy effects whose particles are playing now — the play-index reads these.</summary>
    public IReadOnlyList<string> ToysPlaying { get; internal set; } = Array.Empty<string>();

    public DockEffectsWindow(DockWindow dock)
    {
        this.dock = dock;
        layer = new Layer(this);
        Content = layer;
        Title = "Companion Dock effects";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // Never in the way: the dock's hover and context menu keep working under the layer.
        IsHitTestVisible = false;
        Focusable = false;
        Layering.Track(this);
        // Hooked to SourceInitialized because that is when the window's native handle first
        // exists; IsHitTestVisible only covers WPF hit testing.
        SourceInitialized += (_, _) => Native.ClickThrough(this);
    }

    /// <summary>Space around the dock for the effects to reach.</summary>
    private double Pad => Math.Max(60 * dock.Scale, 100);

    /// <summary>Is anything playing that wants frames — lets the timer sleep the rest of the time.</summary>
    public bool Active
    {
        get
        {
            // These thresholds mirror Render's pruning, so Active turns false once Render would
            // drop everything. Shields keep it true until they are replaced with an empty list.
            var now = dock.Now;
            return bursts.Any(b => now - b.Start < 3)
                || flashes.Any(f => f.Until > now)
                || shields.Count > 0
                || jumps.Any(j => (now - j.Start) * j.Rate < 1.1)
                || art.Any(a => now < a.Start + a.Duration)
                || motions.Any(m => now < m.Start + m.Duration)
                || arrows.Any(a => now < a.Start + 0.55 / a.Rate)
                || impacts.Any(f => (now - f.Start) * f.Rate < f.Fx.Duration)
                || birds.Any(b => (now - b.Start) * b.Rate < 1)
                || flights.Any(f => now - f.Start < 1.2);
        }
    }

    /// <summary>What is playing right now, by the name its play-index line uses (text, never a picture).</summary>
    public IReadOnlyList<string> Showing()
    {
        var now = dock.Now;
        var names = new List<string>();
        // Only entries whose window contains now are named, so entries scheduled ahead don't show
        // yet. Art names are the same lowercase mode strings Cast counts under.
        foreach (var a in art) if (now >= a.Start && now < a.Start + a.Duration) names.Add(a.Mode.ToString().ToLowerInvariant());
        foreach (var m in motions) if (now >= m.Start && now < m.Start + m.Duration) names.Add(m.Kind);
        foreach (var a in arrows) if (now >= a.Start && now < a.Start + 0.55 / a.Rate) names.Add("arrow");
        foreach (var f in impacts) if (now >= f.Start && (now - f.Start) * f.Rate < f.Fx.Duration) names.Add("impact-fx");
        // Names one entry per bird in the air: bird i starts 0.1 later and flies 0.8. At rate 1
        // and age 0.95 only bird 2 (t = 0.75) is listed.
        foreach (var b in birds) for (var i = 0; i < 3; i++) { var t = (now - b.Start) * b.Rate - i * 0.1; if (t >= 0 && t < 0.8) names.Add("bird"); }
        // Five birds start 0.04 s apart and each is visible for 0.72 s, so the last one leaves at
        // 0.88 s.
        foreach (var f in flights) for (var i = 0; i < 5; i++) { var t = (now - f.Start - i * 0.04) / 0.72; if (t >= 0 && t < 1) names.Add("flight"); }
        return names;
    }

    /// <summary>A hop through the air — three poses spread over the flight — as its own burst, so two hops can be in the air at once.</summary>
    public void Jump(ImageSource[] frames, Point from, Point to, double size, double start, double rate = 1)
    {
        // Start may lie in the future; OnRender skips the hop until then.
        jumps.Add((frames, from, to, size, start, rate));
        Count("jump");
        Raise();
    }

    /// <summary>
    /// A thrown artwork in the gesture <paramref name="mode"/> picks. <paramref name="frames"/> is the
    /// artwork's breakdown — when it holds three frames they play in turn over the throw.
    /// </summary>
    public void Cast(ImageSource image, CastArtMode mode, Point from, Point to, double size, double start, double duration,
        int seed = 0, ImageSource[]? frames = null)
    {
        art.Add((image, mode, from, to, size, start, duration, seed, frames));
        Count(mode.ToString().ToLowerInvariant());
        Raise();
    }

    /// <summary>A gesture lasting <paramref name="duration"/> seconds: one eased move from <paramref name="from"/> to <paramref name="to"/> and back.</summary>
    public void Motion(ImageSource image, string kind, Point from, Point to, double size, double start, double duration)
    {
        motions.Add((image, kind, from, to, size, start, duration));
        Count(kind);
        Raise();
    }

    /// <summary>The point-at arrow, drawn each frame: outline under a yellow coat, with its fletching.</summary>
    public void Arrow(Point from, Point to, double start, double arc, double length, double rate = 1)
    {
        arrows.Add((from, to, start, arc, length, rate));
        Count("arrow");
        Raise();
    }

    /// <summary>The guardian strikes — fx placed by its anchor, rolled through and done.</summary>
    public void Impact(ImageSource[] frames, GuardianFx fx, Point at, double size, double start, double rate = 1)
    {
        // Stored at the sprite's corner by subtracting the anchor fractions of size: anchor (0.5,
        // 1), size 40 and at (100, 200) give (80, 160).
        impacts.Add((frames, fx, new Point(at.X - size * fx.Anchor.Item1, at.Y - size * fx.Anchor.Item2), size, start, rate));
        Count("impact-fx");
        Raise();
    }

    /// <summary>
    /// Birds released with eased launches; <paramref name="rate"/> is how fast they fly.
    /// </summary>
    public void Birds(Point from, Point to, double size, double start, double rate = 1)
    {
        birds.Add((from, to, size, start, rate));
        // Three birds per release.
        Count("bird", 3);
        Raise();
    }

    /// <summary>Birds in formation: five birds loosely line-abreast, not one arc.</summary>
    public void Flight(Point from, Point to, double size, double start)
    {
        flights.Add((from, to, size, start));
        // Five birds, one each 40ms.
        Count("flight", 5);
        Raise();
    }

    public void Open()
    {
        // Owning the dock window keeps this layer above the dock and closes it with the dock.
        // Follow runs before Show so the first frame already has the padded bounds.
        Owner = dock;
        Follow();
        Show();
    }

    /// <summary>Rides the dock's window — the layer is the same size around it whatever the dock does meanwhile.</summary>
    public void Follow()
    {
        // Pad is read once so all four edges use the same value. Map in OnRender relies on
        // Left/Top being the dock's minus this pad.
        var pad = Pad;
        Left = dock.Left - pad;
        Top = dock.Top - pad;
        Width = dock.Width + 2 * pad;
        Height = dock.Height + 2 * pad;
    }

    /// <summary>A click that landed lights up at the dock's coordinates (design units), <paramref name="start"/> in seconds.</summary>
    public void Burst(double x, double y, double start, double strength, DockRegion kind = DockRegion.Bag)
    {
        // Pruned here too, since bursts can arrive between renders. The list is then capped at 12
        // by dropping the earliest-added, so a thirteenth rapid click evicts the first.
        bursts.RemoveAll(b => dock.Now - b.Start > 3);
        if (bursts.Count >= 12) bursts.RemoveAt(0);
        bursts.Add((x, y, start, strength, kind));
        Raise();
    }

    /// <summary>Bursts still playing of one <paramref name="kind"/> — what the play-index reads, so a doing an agent told to play can be seen to have played.</summary>
    public int BurstCount(DockRegion kind) => bursts.Count(b => b.Kind == kind && dock.Now - b.Start >= 0 && dock.Now - b.Start < 3);

    /// <summary>
    /// Particles drawn across the bursts playing this frame, counted without screenshotting the desktop.
    /// </summary>
    public int ToyParticles { get; internal set; }

    /// <summary>The last text a flash showed.</summary>
    public string? LastFlash { get; private set; }
    /// <summary>Every flash so far — "last" hides a second click's flash behind the next.</summary>
    public int FlashCount { get; private set; }
    /// <summary>The texts of the flashes still showing right now (unlike <see cref="LastFlash"/>, which outlives them).</summary>
    public IReadOnlyList<string> FlashTexts => flashes.Where(f => f.Until > dock.Now).Select(f => f.Text).ToList();

    /// <summary>A ring of <paramref name="radius"/> at (<paramref name="x"/>, <paramref name="y"/>) with <paramref name="text"/> as its caption, shown for <paramref name="duration"/> seconds.</summary>
    public void Flash(double x, double y, double radius, string text, Color? color = null, double duration = 0.7)
    {
        // Set on every call, even for a zero duration whose flash never draws, because Until then
        // equals Now.
        LastFlash = text; FlashCount++;
        // Until is absolute on the dock clock: duration 0.7 at Now 10 gives 10.7, and Render drops
        // the flash once Now passes that.
        flashes.Add((x, y, radius, text, Color: color ?? Colors.Cyan, Until: dock.Now + duration));
        Raise();
    }

    /// <summary>Galaxy Quest's shield — a dome per shielded sprite, at screen coordinates, sized at the sprite's, labelled with the seconds left.</summary>
    public void SetShields(List<(Point At, double Size, double LabelY, int Seconds)> list)
    {
        // Skips the render when nothing was shown and nothing is asked for. Otherwise the caller's
        // list is kept by reference.
        if (list.Count == 0 && shields.Count == 0) return;
        shields = list;
        Render();
    }
    public int ShieldCount => shields.Count;

    private void Raise()
    {
        // Brings the window forward only while it is shown; Render runs regardless, so state is
        // pruned even before Open.
        if (IsVisible) Layering.Raise(this);
        Render();
    }

    /// <summary>Drops everything that is playing.</summary>
    public void Clear()
    {
        // Shields get a new list rather than being cleared, since the held list may be the very
        // one a caller passed to SetShields.
        bursts.Clear(); flashes.Clear(); jumps.Clear(); art.Clear(); birds.Clear(); flights.Clear(); motions.Clear(); arrows.Clear(); impacts.Clear(); shields = new();
        Render();
    }

    public void Render()
    {
        var now = dock.Now;
        // Prunes with the same limits Active checks. Entries scheduled for later survive, because
        // their ages are negative.
        bursts.RemoveAll(b => now - b.Start > 3);
        flashes.RemoveAll(f => f.Until < now);
        jumps.RemoveAll(j => (now - j.Start) * j.Rate >= 1.1);
        art.RemoveAll(a => now >= a.Start + a.Duration);
        birds.RemoveAll(b => (now - b.Start) * b.Rate >= 1);
        flights.RemoveAll(f => now - f.Start >= 1.2);
        motions.RemoveAll(m => now >= m.Start + m.Duration);
        arrows.RemoveAll(a => now >= a.Start + 0.55 / a.Rate);
        impacts.RemoveAll(f => (now - f.Start) * f.Rate >= f.Fx.Duration);
        // Only marks the layer for redraw; WPF calls OnRender later, and that is where
        // ToyParticles and ToysPlaying get set.
        layer.InvalidateVisual();
    }

    private sealed class Layer : FrameworkElement
    {
        private readonly DockEffectsWindow owner;
        public Layer(DockEffectsWindow owner)
        {
            this.owner = owner;
            // Nearest-neighbour scaling keeps bitmap sprites hard-edged when they are drawn
            // enlarged.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Screen coordinates to this layer's own.
            Point Map(Point p) => new(p.X - owner.Left, p.Y - owner.Top);
            var s = owner.dock.Scale;
            var now = owner.dock.Now;
            var reduced = owner.dock.Reduced;
            // Center scales x by s and flips y, because design y grows upward: UnitHeight 100, s
            // 2, pad 100 and point (10, 30) give (120, 240).
            var pad = owner.Pad;
            // Design units to this layer's pixels — burst x/y are in them.
            Point Center(double x, double y) => new(x * s + pad, (owner.dock.Design.UnitHeight - y) * s + pad);
            // Kinds with accents paint their own; the rest fall back to the classic toy effect on a non-revised design.
            var toyParticles = 0;
            var toysPlaying = new List<string>();
            foreach (var burst in owner.bursts)
            {
                var t = now - burst.Start;
                // Accent kinds draw for their first three seconds. Other kinds use the classic
                // branch only when the design has no Revised, and draw nothing otherwise.
                if (ToyAccents.Supports(burst.Kind))
                {
                    if (t is >= 0 and < 3)
                    {
                        toyParticles += ToyAccentPaint.Draw(dc, this, ToyAccents.Items(burst.Kind, burst.X, burst.Y, t, reduced), Center, s);
                        toysPlaying.Add(ToyAccents.Name(burst.Kind));
                    }
                }
                else if (owner.dock.Design.Revised == null) // non-revised unit (classic)
                {
                    // Clipboard bursts use Poof and every other classic kind uses Sawdust. The
                    // start time in whole milliseconds (12.3456 s becomes 12345) is passed along
                    // and stays fixed for the burst across frames.
                    var toy = burst.Kind == DockRegion.Clipboard ? ToyFx.Poof : ToyFx.Sawdust;
                    if (ToyEffects.Playing(toy, t))
                    {
                        toyParticles += ToyPaint.Draw(dc, ToyEffects.Front(toy, t, (int)(burst.Start * 1000), burst.Strength, reduced),
                            Center(burst.X, burst.Y), s, whiteLimit: 0.75);
                        toysPlaying.Add(toy.ToString());
                    }
                }
            }
            // Written during painting, so these values report the last painted frame, not the
            // current lists.
            owner.ToyParticles = toyParticles;
            owner.ToysPlaying = toysPlaying;
            // Every artwork cast right now, whatever started it.
            foreach (var a in owner.art)
            {
                // t is the throw's progress from 0 to 1; entries not yet started or already
                // finished are skipped.
                var t = (now - a.Start) / a.Duration;
                if (t < 0 || t >= 1) continue;
                var (x, y, scaleX, angle, scaleY) = CastArtwork.Frame(a.Mode, (a.From.X, a.From.Y), (a.To.X, a.To.Y), a.Size, t, a.Seed);
                // With exactly three frames, progress picks one per third, so t 0.5 gives index 1;
                // Min holds the index at 2 at most.
                DockPaint.Sprite(dc,
                    a.Frames is [_, _, _] broken ? broken[Math.Min(2, (int)(t * 3))] : a.Image,
                    Map(new Point(x, y)), a.Size, a.Size, angle, scaleX, scaleY);
            }
            // Gestures — an eased move out, a hold, and the return.
            foreach (var m in owner.motions)
            {
                if (now < m.Start) continue;
                var t = Math.Clamp((now - m.Start) / m.Duration, 0, 1);
                var push = t < 0.45 ? t / 0.45 : t < 0.72 ? 1 : (1 - t) / 0.28; // launch, hold, return
                // Smoothstep eases push: t 0.225 gives push 0.5 and e 0.5, while t 0.9 gives push
                // ≈ 0.36 and e ≈ 0.29, most of the way back.
                var e = push * push * (3 - 2 * push);
                var pounce = m.Kind == "pounce"; // hop with an arc vs a straight dart
                // The pounce's arc peaks at 0.7 × size halfway through the launch and is
                // subtracted from y, which lifts the sprite.
                var arc = pounce && t < 0.45 ? Math.Sin(t / 0.45 * Math.PI) * m.Size * 0.7 : 0;
                var jiggle = pounce && t is >= 0.45 and < 0.72 ? Math.Sin(t * 90) * m.Size * 0.07 : 0; // the tremble while holding
                var at = Map(m.From);
                var to = Map(m.To);
                // Position moves from at toward to by e, plus the hold tremble in x and the arc in
                // y.
                var c = new Point(at.X + (to.X - at.X) * e + jiggle, at.Y + (to.Y - at.Y) * e - arc);
                // The streak: faded segments trailing back one beat each.
                var glow = pounce ? DockPaint.Orange : Color.FromRgb(48, 176, 199);
                for (var i = 1; i <= 3; i++)
                {
                    // Segment i starts where the sprite was at e − 0.05·i, sits 3·i px lower and
                    // is thinner (width 5 − i), so the three trail back behind it.
                    var e2 = Math.Max(0, e - i * 0.05);
                    dc.DrawLine(new Pen(DockPaint.Brush(glow, 0.22), 5 - i) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                        new Point(at.X + (to.X - at.X) * e2, c.Y + i * 3), c);
                }
                var side = to.X > at.X ? 1 : -1;
                // A dart spins 6π over the gesture, three full turns, in the direction of travel;
                // a pounce only tilts, by at most 0.14 rad.
                var angle = pounce ? Math.Sin(t * Math.PI) * 0.14 * side : t * 6 * Math.PI * side; // tilt in flight; dart's spin
                DockPaint.Sprite(dc, m.Image, c, m.Size, m.Size, angle, 1, 1);
                if (pounce && t >= 0.45 && t < 0.75) // the danger tick at the landing
                    for (var i = 0; i < 3; i++)
                    {
                        // Three slanted strokes are centred on the landing point, spaced 0.17 ×
                        // size apart, with an alpha that flickers between 0.6 and 1.
                        var dx = (i - 1) * m.Size * 0.17;
                        var half = m.Size * 0.3;
                        dc.DrawLine(new Pen(DockPaint.Brush(DockPaint.Orange, 0.6 + 0.4 * Math.Abs(Math.Sin(t * 60))), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                            new Point(to.X + dx - half * 0.4, to.Y - half), new Point(to.X + dx + half * 0.4, to.Y + half));
                    }
            }
            // The guardian's impacts: anchored sprite, rolled at their own rate, gone when done.
            foreach (var f in owner.impacts)
            {
                // Age is in the fx's own time, so rate 2 plays it twice as fast; FrameAt turns
                // that age into an index into Frames.
                var age = (now - f.Start) * f.Rate;
                if (age < 0 || age >= f.Fx.Duration) continue;
                var corner = Map(f.At);
                // Half the size is added back to the anchored corner stored by Impact before
                // drawing.
                DockPaint.Sprite(dc, f.Frames[f.Fx.FrameAt(age)],
                    new Point(corner.X + f.Size / 2, corner.Y + f.Size / 2), f.Size, f.Size, 0, 1, 1);
            }
            // The arrow drawn live along its arc, head at the landing point: outline 3px @25%,
            // a yellow coat of 2.5px, a white head and the fletching.
            foreach (var a in owner.arrows)
            {
                if (now < a.Start) continue;
                // u runs from 0 to 1 over 0.55 / Rate seconds.
                var u = Math.Clamp((now - a.Start) * a.Rate / 0.55, 0, 1);
                var from = Map(a.From);
                var to = Map(a.To);
                var dx = to.X - from.X;
                var dy = to.Y - from.Y;
                // The tip follows a parabola above the straight line and is highest by Arc at u
                // 0.5 (4·Arc·0.25).
                var tip = new Point(from.X + dx * u, from.Y + dy * u - 4 * a.Arc * u * (1 - u));
                var ux = dx;
                // The heading is the derivative of that path: it climbs by 4·Arc at u 0, follows
                // the chord at 0.5 and descends at 1. For example, dx 100, dy 0 and Arc 20 give
                // (100, −80) at launch.
                var uy = dy - 4 * a.Arc * (1 - 2 * u);
                // The floor avoids dividing by zero when from equals to and the heading's y term
                // is zero.
                var len = Math.Max(1e-6, Math.Sqrt(ux * ux + uy * uy));
                ux /= len;
                uy /= len;
                // Places a point along the heading (negative values lie behind the tip) and across
                // it, perpendicular to the heading.
                Point At(double along, double across) => new(tip.X + ux * along - uy * across, tip.Y + uy * along + ux * across);
                // Draws a faint outline 1.6 × Length behind the tip, then the coat, the head's two
                // barbs 9 px back and 5 px out, and the fletching chevron at the tail.
                Stroke(DockPaint.Green, 3, 0.25, At(-a.Length * 1.6, 0), tip);
                Stroke(Color.FromRgb(255, 204, 0), 2.5, 1, At(-a.Length, 0), tip);
                Stroke(Colors.White, 2.5, 1, At(-9, 5), tip, At(-9, -5));
                Stroke(DockPaint.Green, 3, 1, At(-a.Length, 5), At(-a.Length + 7, 0), At(-a.Length, -5));
            }
            // The flock — three staggered birds per release, each on an eased launch, in their own colors.
            foreach (var b in owner.birds)
            {
                for (var i = 0; i < 3; i++)
                {
                    // Each of the three birds starts 0.1 later in rate-scaled time and shows for
                    // 0.8; slot i also picks its color from ToyBirds.
                    var t = (now - b.Start) * b.Rate - i * 0.1;
                    if (t < 0 || t >= 0.8) continue;
                    var (x, y, angle, diving) = CastArtwork.Bird((b.From.X, b.From.Y), (b.To.X, b.To.Y), b.Size, t);
                    // Birds draw at 1.65 × size, scaled further by the core factor Glow returns;
                    // when Glow gives no halo, the bird is skipped.
                    var shown = b.Size * 1.65;
                    var (halo, core) = DockPaint.Glow(Catalog.Bird(ToyBirds[i], diving ? "dive" : "launch", shown), shown);
                    if (halo == null) continue;
                    // Adds an eighth-turn tilt to the path angle, upward on launch and downward on
                    // a dive.
                    DockPaint.Sprite(dc, halo, Map(new Point(x, y)), shown * core, shown * core, angle + (diving ? -Math.PI / 4 : Math.PI / 4), 1, 1);
                }
            }
            // The formation flights.
            foreach (var f in owner.flights)
                DockPaint.Flight(dc, Map(f.From), Map(f.To), f.Size, now - f.Start);
            foreach (var j in owner.jumps)
            {
                // Phases in rate-scaled time: up to the apex by 0.3, down to the landing by 0.65,
                // then resting at the landing until 1.1.
                var t = (now - j.Start) * j.Rate;
                if (t < 0 || t >= 1.1) continue;
                var a = Map(j.From);
                var b = Map(j.To);
                // The apex sits 35% of the way across and 0.85 × size above the higher endpoint
                // (the smaller y).
                var apex = new Point(a.X + (b.X - a.X) * 0.35, Math.Min(a.Y, b.Y) - j.Size * 0.85);
                var pose = t < 0.3
                    ? a + (apex - a) * (t / 0.3)
                    : t < 0.65 ? apex + (b - apex) * ((t - 0.3) / 0.35) : b;
                var image = j.Frames[t < 0.3 ? 0 : t < 0.65 ? 1 : 2];
                // Fits the frame inside size × size while keeping its aspect, so a 64 × 32 frame
                // gives w = size and h = size/2; Max(1, …) keeps a zero height from dividing by
                // zero.
                var aspect = image.Width / Math.Max(1, image.Height);
                var w = aspect >= 1 ? j.Size : j.Size * aspect;
                var h = aspect >= 1 ? j.Size / aspect : j.Size;
                // Full opacity until t 0.95, then a fade to 0 at 1.1.
                dc.PushOpacity(Math.Clamp((1.1 - t) / 0.15, 0, 1));
                if (b.X < a.X) dc.PushTransform(new ScaleTransform(-1, 1, pose.X, pose.Y)); // mirrored when hopping left
                dc.DrawImage(image, new System.Windows.Rect(pose.X - w / 2, pose.Y - h / 2, w, h));
                // Pops in reverse order of the pushes: the mirror first, then the opacity.
                if (b.X < a.X) dc.Pop();
                dc.Pop();
            }
            foreach (var (x, y, size, text, color, until) in owner.flashes)
            {
                // Render may not have pruned since until passed, so expired flashes are skipped
                // here as well.
                if (until <= now) continue;
                var at = Map(new Point(x, y));
                // Size is the ring's radius in layer pixels; x and y are screen coordinates,
                // mapped like the others.
                dc.DrawEllipse(DockPaint.Brush(color, 0.08), new Pen(DockPaint.Brush(color, 1), 3), at, size, size);
                Label(text, at);
            }
            // Galaxy Quest's shield — a dome per shielded sprite (sizes in this layer's pixels, like the flashes' radii).
            foreach (var (p, size, labelY, left) in owner.shields)
            {
                var center = Map(p);
                dc.DrawEllipse(DockPaint.Brush(DockPaint.Orange, 0.08), new Pen(DockPaint.Brush(DockPaint.Orange, 1), 3), center, size, size);
                // Only y is mapped for the label: LabelY is a screen y, and the label is centred
                // on the dome's x.
                Label($"Shield {left}", new Point(center.X, labelY - owner.Top));
            }

            void Stroke(Color color, double width, double alpha, params Point[] points)
            {
                var pen = new Pen(DockPaint.Brush(color, alpha), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                // Joins consecutive points, so three points draw a two-segment bend.
                for (var i = 1; i < points.Length; i++) dc.DrawLine(pen, points[i - 1], points[i]);
            }

            void Label(string label, Point at)
            {
                var back = DockPaint.Format(this, label, 12, bold: false, DockPaint.Brush(Colors.Black, 0.8));
                var text = DockPaint.Format(this, label, 12, bold: false, System.Windows.Media.Brushes.White);
                // Centres the text horizontally on at and puts its bottom edge there.
                at = new Point(at.X - text.Width / 2, at.Y - text.Height);
                // Four copies in dark text, each offset by one pixel, sit behind the white text
                // and outline it.
                foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) }) dc.DrawText(back, new Point(at.X + dx, at.Y + dy));
                dc.DrawText(text, at);
            }
        }
    }
}
