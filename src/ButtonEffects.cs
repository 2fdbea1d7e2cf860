/*
 * Computes, as pure functions of elapsed time, the click dash and the thruster effects, leaving
 * drawing to the caller. Keyframes is the shared piecewise-linear evaluator: the dash methods
 * divide seconds by DashSeconds, clamp to 0-1 and sample their curves with it, and Boosters.Ring
 * uses it for ring opacity. For thrusters, a caller splits a pose name with Key, then passes the
 * key and mirror flag to Anchors and Angle, while Size, Pulse, Stretch, Rings and Ring give
 * per-frame shape. Only Astra and Comet have thruster tables.
 */
namespace CompanionDock;

/// Pure math for the click effects: the dash's timing, path, scale, opacity
/// and size.
public static class ButtonEffects
{
    /// How long the `link-output` dash between windows runs.
    public const double DashSeconds = 0.55;
    public const double FlightSeconds = 1.2;

    public static bool Fires(string name) => name is "Astra" or "Comet";

    /// One time-keyframe track with linear interpolation between the listed
    /// (t, v) points, clamped outside.
    public static double Keyframes(double t, double[] times, double[] values)
    {
        // times must be ascending and non-empty, with one value per time; t at or before the first
        // time gives the first value.
        if (t <= times[0]) return values[0];
        for (int i = 1; i < times.Length; i++)
        {
            if (t <= times[i])
            {
                // Interpolates within the first segment whose end is at or past t: with times {0,
                // 1} and values {0, 10}, t = 0.25 gives 2.5.
                return values[i - 1] + (values[i] - values[i - 1])
                    * (t - times[i - 1]) / (times[i] - times[i - 1]);
            }
        }
        return values[^1];
    }

    /// The dash's arc: it rises over the midpoint between the two points
    /// instead of going straight, lands on the target, then returns. The lift
    /// is fixed, not a fraction of the span.
    public static (double cx, double cy) DashCenter(
        (double cx, double cy) from, (double cx, double cy) to, double seconds)
    {
        double t = Math.Clamp(seconds / DashSeconds, 0, 1);
        // The peak sits 35 units above the higher of the two points (the smaller y), whatever the
        // distance between them.
        var mid = ((from.cx + to.cx) / 2, Math.Min(from.cy, to.cy) - 35);
        // The target is listed twice so the dash holds there from 0.30 to 0.68 of its run; from
        // (0,100) to (200,50), mid is (100,15), and at 0.06 of the run the point is (50,57.5).
        double[] px = { from.cx, mid.Item1, to.cx, to.cx, from.cx }, py = { from.cy, mid.Item2, to.cy, to.cy, from.cy };
        return (Keyframes(t, PathTimes, px), Keyframes(t, PathTimes, py));
    }
    /// <summary>
    /// Shared by both axes of DashCenter; its five times pair with the five path points.
    /// </summary>
    static readonly double[] PathTimes = { 0, 0.12, 0.30, 0.68, 1 };

    /// The dash's scale curve, keyed to the same time frame as the travel.
    public static double DashScale(double seconds)
        => Keyframes(Math.Clamp(seconds / DashSeconds, 0, 1),
            new[] { 0d, 0.30, 0.68, 1 }, new[] { 0.7, 1.05, 1, 0.7 });

    /// The dash's opacity curve - it fades in at the start and out at the end.
    public static double DashOpacity(double seconds)
        => Keyframes(Math.Clamp(seconds / DashSeconds, 0, 1),
            new[] { 0d, 0.08, 0.86, 1 }, new[] { 0d, 1, 1, 0 });

    /// The dash's size for a given character height.
    public static (double width, double height) DashSize(double height)
        => (height * 0.95, height * 1.35);

    /// <summary>
    /// 40% of the height, kept within 38-100: height 60 gives 38, height 300 gives 100.
    /// </summary>
    public static double BirdSize(double height) => Math.Clamp(height * 0.40, 38, 100);
}

/// The thruster animation's geometry per character and pose.
public static class Boosters
{
    /// Normalized thruster points per pose, two (x, y) pairs each.
    private static readonly System.Collections.Generic.Dictionary<string, double[]> Astra = new()
    {
        ["neutral"] = new[] { .449, .855, .582, .879 },
        ["flight"] = new[] { .247, .742, .329, .865 },
        ["wave"] = new[] { .417, .853, .611, .887 },
        ["happy"] = new[] { .383, .810, .534, .899 },
        ["general-1"] = new[] { .427, .874, .596, .916 },
        ["general-2"] = new[] { .439, .877, .588, .920 },
        ["general-3"] = new[] { .423, .882, .599, .892 },
        ["general-4"] = new[] { .408, .900, .592, .883 },
        ["general-5"] = new[] { .406, .928, .601, .871 },
        ["general-6"] = new[] { .386, .926, .585, .901 },
        ["general-7"] = new[] { .383, .854, .557, .930 },
        ["general-8"] = new[] { .414, .904, .576, .904 },
        ["general-9"] = new[] { .399, .861, .550, .940 },
        ["general-10"] = new[] { .413, .899, .590, .903 },
        ["general-11"] = new[] { .473, .922, .625, .866 },
        ["general-12"] = new[] { .451, .910, .606, .861 },
        ["general-13"] = new[] { .459, .916, .615, .861 },
        ["general-14"] = new[] { .415, .910, .599, .915 },
        ["general-15"] = new[] { .400, .890, .558, .928 },
        ["general-16"] = new[] { .362, .844, .526, .907 },
        ["general-17"] = new[] { .384, .878, .554, .928 },
        ["general-18"] = new[] { .411, .888, .587, .927 },
        ["general-19"] = new[] { .410, .908, .597, .902 },
        ["impatient-1"] = new[] { .445, .839, .557, .900 },
        ["impatient-2"] = new[] { .482, .870, .610, .915 },
        ["impatient-3"] = new[] { .494, .916, .754, .890 },
        ["impatient-4"] = new[] { .440, .850, .602, .925 },
    };
    private static readonly System.Collections.Generic.Dictionary<string, double[]> Comet = new()
    {
        ["flight"] = new[] { .107, .924, .417, .791 },
        ["neutral"] = new[] { .383, .932, .598, .941 },
        ["general-1"] = new[] { .502, .919, .735, .916 },
    };

    /// <summary>
    /// Matches the two names that have anchor tables in Anchors.
    /// </summary>
    public static bool Has(string name) => name is "Astra" or "Comet";

    /// Strips a `-left`/`-right` suffix from the pose; `-left` marks it as
    /// mirrored.
    public static (string key, bool mirrored) Key(string pose)
        => pose.EndsWith("-left", StringComparison.Ordinal) ? (pose[..^5], true)
            : pose.EndsWith("-right", StringComparison.Ordinal) ? (pose[..^6], false)
            : (pose, false);

    /// Normalized (0-1) image points of this character's thrusters for this
    /// pose; empty when the pose has none.
    public static IReadOnlyList<(double x, double y)> Anchors(string name, string key, bool mirrored)
    {
        // Any other name, or a pose missing from its table, yields an empty list rather than an
        // error.
        var table = name == "Comet" ? Comet : name == "Astra" ? Astra : null;
        if (table is null || !table.TryGetValue(key, out var v)) return Array.Empty<(double, double)>();
        // Each array holds consecutive (x, y) pairs, so four numbers make two points; mirroring
        // flips x to 1 - x, so Astra neutral mirrored starts at (.551, .855).
        return Enumerable.Range(0, v.Length / 2)
            .Select(i => (mirrored ? 1 - v[i * 2] : v[i * 2], v[i * 2 + 1])).ToArray();
    }

    /// In radians: + is to the character's own right.
    public static double Angle(string name, string key, bool mirrored)
    {
        // Only the flight key tilts; mirroring negates the tilt, and every other pose gets 0.
        bool flight = key == "flight";
        return name == "Comet" ? (flight ? (mirrored ? 0.9 : -0.9) : 0)
            : flight ? (mirrored ? 1.3907963267948966 : -1.3907963267948966) : 0;
    }

    /// Size only, no rotation.
    public static (double width, double height) Size(string name, bool moving, double width, double height)
        => (width * (moving ? .08 : .065), height * (name == "Comet" ? (moving ? .085 : .03) : (moving ? .205 : .08)));

    /// 0-1 and back over a period of 2.
    private static double Triangle(double phase) { var p = phase % 2; return p < 1 ? p : 2 - p; }

    public static double Pulse(double t, int booster, bool moving)
    {
        // Each booster starts .13 later than the previous one and stays at full strength until
        // then.
        double offset = booster * .13;
        if (t < offset) return 1;
        // Swings between a floor (.7 moving, .5 idle) and 1; one rise or fall takes .16 time units
        // when moving and .7 when idle.
        return (moving ? .7 : .5) + (1 - (moving ? .7 : .5)) * Triangle((t - offset) / (moving ? .16 : .7));
    }

    /// <summary>
    /// Ranges from .65 to 1.25, cycling faster when moving.
    /// </summary>
    public static double Stretch(double t, bool moving) => .65 + .6 * Triangle(t / (moving ? .14 : .85));

    public static int Rings(bool moving) => moving ? 3 : 2;

    /// A ring's progress, scale and opacity at time t, or null before it
    /// starts.
    public static (double progress, double scale, double opacity)? Ring(double t, int ring, int booster, bool moving)
    {
        // A booster's rings are spread evenly over one period: moving, 3 rings at .85 start at 0,
        // .283 and .567, and each further booster adds .12.
        double period = moving ? .85 : 1.65, start = ring * period / Rings(moving) + booster * .12;
        if (t < start) return null;
        // p is the fraction through the current cycle, so a ring repeats forever once started;
        // scale grows from .65 to 1.5 while opacity fades in, then out.
        double p = ((t - start) % period) / period;
        return (p, .65 + .85 * p, ButtonEffects.Keyframes(p, new[] { 0d, .15, .65, 1 }, new[] { 0d, 1, .8, 0 }));
    }
}
