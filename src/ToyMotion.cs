/*
 * Plans and samples the toy's trip and its drag spin as plain numbers. Plan turns start, target
 * and home points into walk, interact and return durations, and Sample maps seconds since the
 * route began to a phase and an eased point. Destination picks a stop short of a target box that
 * still lies on the walkable floor, and falls back to Beside when the start is off the floor.
 * ToyDragMotion turns drag start and release times into a spin angle that settles after release.
 */
namespace CompanionDock;

/// <summary>
/// Pure geometry for the toy's walk, interaction and return.
/// WPF owns timers, animation, input and focus; these calculations stay testable.
/// </summary>
public sealed record ToyRoute(
    (double X, double Y) Start,
    (double X, double Y) Target,
    (double X, double Y) Home,
    double WalkSeconds,
    double InteractSeconds,
    double ReturnSeconds)
{
    /// <summary>
    /// Walkable polygon used when the shared flag is set and no floor is passed.
    /// </summary>
    public static readonly (double X, double Y)[] SharedFloor =
    [
        (34, 125), (65, 88), (375, 88), (406, 125), (375, 164), (65, 164)
    ];

    public static ToyRoute Plan((double X, double Y) start, (double X, double Y) target,
        (double X, double Y) home, bool striking, bool reduced)
    {
        // In reduced mode every point collapses to start and both travel times are zero, so only
        // the interact pause plays.
        var destination = reduced ? start : target;
        var back = reduced ? start : home;
        // Travel time is weighted distance / 85, clamped to .55–1.8s: 170 gives 2, clamped to 1.8;
        // 34 gives .4, raised to .55.
        return new(start, destination, back,
            reduced ? 0 : Math.Clamp(Travel(start, destination) / 85, .55, 1.8),
            striking ? 1.05 : 2.7,
            reduced ? 0 : Math.Clamp(Travel(destination, back) / 85, .55, 1.8));
    }
    public double Seconds => WalkSeconds + InteractSeconds + ReturnSeconds;
    /// <summary>
    /// Vertical gaps count 1.45 times as far: from (0,0) to (30,40) is sqrt(900 + 58²) ≈ 65.3.
    /// </summary>
    public static double Travel((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * 1.45 * ((b.Y - a.Y) * 1.45));
    public enum Phase { Walking, Interacting, Returning, Finished }
    public (Phase Phase, (double X, double Y) Point) Sample(double elapsed)
    {
        // Phases follow one another in time, so each test only needs its upper bound.
        if (elapsed < WalkSeconds)
            return (Phase.Walking,
                Lerp(Start, Target, Math.Max(0, elapsed) / WalkSeconds));
        if (elapsed < WalkSeconds + InteractSeconds) return (Phase.Interacting, Target);
        if (elapsed < Seconds)
            return (Phase.Returning,
                Lerp(Target, Home, (elapsed - WalkSeconds - InteractSeconds) / ReturnSeconds));
        return (Phase.Finished, Home);
    }
    internal static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double value)
    {
        var location = Math.Clamp(value, 0, 1);
        // Quadratic ease-in below .12, linear middle, mirrored ease-out above .88; the pieces meet
        // at .0682 and .9318 with equal slope, and .5 maps to .5.
        var eased = location < .12 ? location * location / .2112 :
            location > .88 ? 1 - (1 - location) * (1 - location) / .2112 :
            (location - .06) / .88;
        return (a.X + (b.X - a.X) * eased, a.Y + (b.Y - a.Y) * eased);
    }
    /// <summary>
    /// Chooses the stopping-line route: the first boundary contact before the
    /// element (or shared-floor line), plus roughly 12px clearance. For the
    /// top-right actions this keeps actual drawn bounds outside the real target.
    /// </summary>
    public static (double X, double Y) Destination(
        (double X, double Y) start, Box toy,
        IReadOnlyList<(double X, double Y)>? floor, bool shared = false)
    {
        // Point at fraction v along the line from s toward the box centre.
        static (double X, double Y) At(double v, (double X, double Y) s, double dx, double dy) =>
            (s.X + dx * v, s.Y + dy * v);
        static bool Inside(
            (double X, double Y) p, IReadOnlyList<(double X, double Y)>? f, bool s)
        {
            if (f != null) return RevisedDock.Inside(f, p.X, p.Y);
            if (s)
            {
                var c = RevisedDock.Clamp(SharedFloor, p.X, p.Y);
                return Math.Sqrt((p.X - c.x) * (p.X - c.x) + (p.Y - c.y) * (p.Y - c.y)) < .01;
            }
            // Without a floor, the walkable area is an ellipse at (220,190) with radii 146×55,
            // shrunk to 92%.
            var x = (p.X - 220) / 146;
            var y = (p.Y - 190) / 55;
            return Math.Sqrt(x * x + y * y) <= .92;
        }
        var dx = toy.MidX - start.X;
        var dy = toy.MidY - start.Y;
        var element = toy.Inset(-12, -12);
        // Fraction along the line where x reaches the box edge: dx 200 and width 100 give 1 -
        // 50/200 = .75; the later of the x and y crossings is where the line enters the box.
        var enter = Math.Abs(dx) < .001 ? 0 : 1 - element.W / 2 / Math.Abs(dx);
        var top = Math.Abs(dy) < .001 ? 0 : 1 - element.H / 2 / Math.Abs(dy);
        var v = Math.Clamp(Math.Max(enter, top), 0, 1);
        if (!Inside(start, floor, shared))
        {
            var beside = Beside(toy, shared);
            return floor == null ? beside : RevisedDock.Clamp(floor, beside.X, beside.Y);
        }
        // Start is known to be inside here, so bisection keeps lo inside and narrows to within
        // v/2^24 of the floor edge.
        if (!Inside(At(v, start, dx, dy), floor, shared))
        {
            var lo = 0d;
            var hi = v;
            for (var i = 0; i < 24; i++)
            {
                var mid = (lo + hi) / 2;
                if (Inside(At(mid, start, dx, dy), floor, shared)) lo = mid; else hi = mid;
            }
            v = lo;
        }
        return At(v, start, dx, dy);
    }
    public static (double X, double Y) Beside(Box toy, bool shared)
    {
        if (shared)
            return RevisedDock.Clamp(
                SharedFloor, toy.MidX, toy.MidY < 100 ? toy.MaxY + 10 : toy.Y - 18);
        // Low items get a spot 24 above, high items 8 below and 30 toward the centre, middle items
        // a side 18 away and 25 up.
        var point = toy.MidY > 232 ? (toy.MidX, toy.Y - 24) :
            toy.MidY < 155 ? (toy.MidX + (toy.MidX < 220 ? 30 : -30), toy.MaxY + 8) :
            toy.MidX < 190 ? (toy.MaxX + 18, toy.MidY - 25) : (toy.X - 18, toy.MidY - 25);
        var x = (point.Item1 - 220) / 146;
        var y = (point.Item2 - 190) / 55;
        var distance = Math.Sqrt(x * x + y * y);
        // Points outside the ellipse are pulled onto its 92% edge: (400,190) becomes (354.3,190).
        if (distance > .92)
            point = (220 + x / distance * 146 * .92, 190 + y / distance * 55 * .92);
        return point;
    }
    /// <summary>
    /// Kinds not listed map to "acknowledge".
    /// </summary>
    public static string Role(DockRegion kind) => kind switch
    {
        DockRegion.Mailbox => "copy",
        DockRegion.Voice => "read-window",
        DockRegion.Boombox => "action-music",
        DockRegion.Clipboard => "copy",
        DockRegion.Reminder => "reminder-created",
        DockRegion.ArcadeLeft or DockRegion.ArcadeRight => "shortcut-edited",
        _ => "acknowledge"
    };
}

/// <summary>
/// Drag spin of the toy; 0.65s is the release window after which the motion ends.
/// </summary>
public readonly record struct ToyDragMotion(
    double Age,
    double Strength,
    double? Released)
{
    public const double ReleaseSeconds = .65;
    /// <summary>After release the angle relaxes to the nearest upright pose.</summary>
    public double Angle(double speed)
    {
        var value = -Age * speed;
        if (Released is not { } rest) return value;
        // The multiple of 2π at or below the current angle; a cubic ease-out moves toward it,
        // reaching 87.5% halfway through the window.
        var upright = Math.Floor(value / (Math.PI * 2)) * (Math.PI * 2);
        var progress = Math.Min(1, rest / ReleaseSeconds);
        var eased = 1 - Math.Pow(1 - progress, 3);
        return value + (upright - value) * eased;
    }
    public static ToyDragMotion? At(double? started, double? released, double now)
    {
        if (started is not { } begin) return null;
        if (released is { } end)
        {
            // Age freezes at release; strength then falls quadratically from 1 to 0, and null is
            // returned once the window has passed.
            var age = end - begin;
            var rest = now - end;
            return rest < ReleaseSeconds
                ? new ToyDragMotion(age, Math.Pow(1 - rest / ReleaseSeconds, 2), rest)
                : null;
        }
        return new(now - begin, 1, null);
    }
}
