/*
 * Plans and paths for thrown ability artwork, as pure functions of progress. For and ForPack give
 * an ability's plan: steps of (mode, where, delay, size factor, duration, sideways shift). Expand
 * turns a plan into one launch per destination point. Frame, Bird and Flight place a sprite at a
 * progress value; Keyframes hands on to ButtonEffects.Keyframes.
 */
namespace CompanionDock;

public static class CastArtwork
{
    /// <summary>Abilities whose art plays on the caster rather than on the event target.</summary>
    static readonly HashSet<string> Self =
    [
        "Brace", "Guardian Overdrive", "Reef Bulwark", "Cat Assist", "Captain’s Rally", "Citrine Sanctuary",
        "Emerald Aegis", "Peppermint Rally", "Tailwind Cheer", "Rally Blessing", "Harmony Boost",
        "Encore Cheer", "Ghost Captain Rally",
    ];
    /// <summary>Heals, shields and wards aimed at one ally.</summary>
    static readonly HashSet<string> Support =
    [
        "Crystal Guard", "Healing Light", "Life Pulse", "Sunlit Renewal", "Sunlit Sanctuary", "Verdant Growth",
        "Verdant Bloom", "Sweet Remedy", "Hearth Wisp", "Restoration", "Sweet Restoration", "Restorative Spores",
        "Patch-up Cheer", "Signal Lantern", "Smoke Cover", "Sugar Shield", "Leaf Shelter", "Helping Reach",
        "Licorice Ward", "Lollipop Ward", "Sunward Guard", "Frill Guard", "Vine Shield", "Glaze Guard",
        "Reluctant Guard", "Protective Ward", "Warm Ward", "Moss Ward", "Sanctuary", "Grove Ward", "Soul Aegis",
        "Parry Ward",
    ];
    /// <summary>Caster abilities that reach the whole side.</summary>
    static readonly HashSet<string> Party =
    [
        "Captain’s Rally", "Citrine Sanctuary", "Emerald Aegis", "Peppermint Rally", "Tailwind Cheer",
        "Rally Blessing", "Harmony Boost", "Encore Cheer", "Ghost Captain Rally", "Sunlit Sanctuary",
    ];

    public static bool TargetsCaster(string ability) => Self.Contains(ability);
    /// <summary>At a toy there is no ally to aim at, so supports glow on the caster too.</summary>
    public static bool TargetsCasterAtToy(string ability) => Self.Contains(ability) || Support.Contains(ability);

    public static double Keyframes(double t, double[] times, double[] values) => ButtonEffects.Keyframes(t, times, values);

    /// <summary>The shared action art: basics bolt in and hit, powers add a second bolt, specials rain on every enemy.</summary>
    public static (CastArtMode Mode, CastAt At, double Seconds, double Max, double Duration, double When)[] For(string ability, int slot)
    {
        if (slot < 0) return [];
        if (Party.Contains(ability)) return [(CastArtMode.Pulse, CastAt.Caster, 0, 1.6, .7, 0), (CastArtMode.Pulse, CastAt.Allies, .2, 1.2, .6, 0)];
        if (Self.Contains(ability)) return [(CastArtMode.Pulse, CastAt.Caster, 0, 1.6, .75, 0)];
        if (Support.Contains(ability)) return [(CastArtMode.Pulse, CastAt.Target, .1, 1.3, .7, 0)];
        return slot switch
        {
            0 => [(CastArtMode.Bolt, CastAt.Target, 0, .8, .4, 0), (CastArtMode.Impact, CastAt.Target, .35, 1.1, .35, 0)],
            1 => [(CastArtMode.Bolt, CastAt.Target, 0, .9, .45, -.15), (CastArtMode.Bolt, CastAt.Target, .1, .9, .45, .15),
                  (CastArtMode.Impact, CastAt.Target, .5, 1.3, .4, 0)],
            _ => [(CastArtMode.Vortex, CastAt.Caster, 0, 1.4, .5, 0), (CastArtMode.Rain, CastAt.Enemies, .3, 1, .6, 0),
                  (CastArtMode.Impact, CastAt.Target, .85, 1.6, .45, 0)],
        };
    }

    /// <summary>
    /// Pack effect frames (appear, peak, fade) play still where they land: basics on the target,
    /// the support move on its ally or the caster, the kit move on each enemy. Toybox and ghost
    /// effects are thrown first; the others appear in place.
    /// </summary>
    public static (CastArtMode Mode, CastAt At, double Seconds, double Max, double Duration, double When)[] ForPack(CharacterKind kind, string ability, int slot)
    {
        var at = Self.Contains(ability) ? CastAt.Caster : slot == 2 && !Support.Contains(ability) ? CastAt.Enemies : CastAt.Target;
        double delay = slot == 1 ? .24 : .18;
        if (at != CastAt.Caster && !Support.Contains(ability) && kind is CharacterKind.Toybox or CharacterKind.Ghost)
            return [(CastArtMode.Bolt, CastAt.Target, 0, .8, delay, 0), (CastArtMode.Still, at, delay, slot == 2 ? 1.3 : 1, .54, 0)];
        return [(CastArtMode.Still, at, delay, slot == 2 ? 1.3 : 1, .54, 0)];
    }

    /// <summary>
    /// One launch per destination: the caster, the target, each ally or up to five enemies.
    /// Launches to several points are staggered 0.08 s apart, and their index is the seed.
    /// </summary>
    public static IEnumerable<(CastArtMode Mode, TPoint To, double Seconds, double Max, double Duration, int Seed, double When)> Expand<TPoint>(
        IEnumerable<(CastArtMode Mode, CastAt At, double Seconds, double Max, double Duration, double When)> plan,
        TPoint from, TPoint to, IReadOnlyList<TPoint> allies, IReadOnlyList<TPoint> enemies)
    {
        foreach (var (mode, at, seconds, max, duration, when) in plan)
        {
            IReadOnlyList<TPoint> points = at switch
            {
                CastAt.Caster => [from],
                CastAt.Allies => allies.Count > 0 ? allies : [from],
                CastAt.Enemies => enemies.Count > 0 ? enemies.Take(5).ToList() : [to],
                _ => [to],
            };
            for (int i = 0; i < points.Count; i++) yield return (mode, points[i], seconds + i * .08, max, duration, i, when);
        }
    }

    /// <summary>
    /// Where a cast sprite is at progress t (0-1), with its scale, rotation (radians) and opacity.
    /// The seed varies the rain's drop and the vortex's turn.
    /// </summary>
    public static (double X, double Y, double Scale, double Angle, double Opacity) Frame(
        CastArtMode mode, (double X, double Y) from, (double X, double Y) to, double size, double t, int seed)
    {
        double fade = Keyframes(t, [0, .12, .8, 1], [0, 1, 1, 0]);
        double dx = to.X - from.X, dy = to.Y - from.Y;
        switch (mode)
        {
            case CastArtMode.Bolt:
            {
                // Eased out along a slight arc, pointed along the chord.
                double e = 1 - (1 - t) * (1 - t);
                double lift = Math.Min(size * .5, Math.Sqrt(dx * dx + dy * dy) * .15) * 4 * e * (1 - e);
                return (from.X + dx * e, from.Y + dy * e - lift, Keyframes(t, [0, .3, 1], [.5, 1, .9]), Math.Atan2(dy, dx), fade);
            }
            case CastArtMode.Pulse:
                return (to.X, to.Y, Keyframes(t, [0, .35, .6, 1], [.4, 1.1, .95, 1.2]), 0, Keyframes(t, [0, .15, .7, 1], [0, 1, .9, 0]));
            case CastArtMode.Rain:
            {
                // Falls from 1.8 sizes above, drifting in from one side picked by the seed.
                double side = (seed % 3 - 1) * .3 * size, e = Math.Min(1, t / .7);
                return (to.X + side * (1 - e), to.Y - size * 1.8 * (1 - e * e), 1, side == 0 ? 0 : -Math.Sign(side) * .2 * (1 - e), fade);
            }
            case CastArtMode.Impact:
                return (to.X, to.Y, Keyframes(t, [0, .2, 1], [1.4, 1, 1.1]), 0, Keyframes(t, [0, .05, .5, 1], [0, 1, 1, 0]));
            case CastArtMode.Cat:
            {
                // A leap that arcs 0.6 sizes high, lands at 0.6 and holds on the target.
                double e = Math.Min(1, t / .6);
                return (from.X + dx * e, from.Y + dy * e - Math.Sin(e * Math.PI) * size * .6, 1,
                    Math.Sin(e * Math.PI) * .2 * Math.Sign(dx == 0 ? 1 : dx), fade);
            }
            case CastArtMode.Vortex:
                return (to.X, to.Y, Keyframes(t, [0, .4, 1], [.3, 1.1, .6]), (seed % 2 == 0 ? 1 : -1) * t * 4 * Math.PI, fade);
            default:
                return (to.X, to.Y, 1, 0, fade);
        }
    }

    /// <summary>
    /// A summoned bird at t (0-0.8): an eased launch up from the caster, then a dive onto the
    /// target from 0.5 on. The angle follows the direction of travel.
    /// </summary>
    public static (double X, double Y, double Angle, bool Diving) Bird((double X, double Y) from, (double X, double Y) to, double size, double t)
    {
        double u = Math.Clamp(t / .8, 0, 1), e = u * u * (3 - 2 * u), lift = size * 2.5;
        double Y(double v) => from.Y + (to.Y - from.Y) * v - lift * 4 * v * (1 - v);
        double x = from.X + (to.X - from.X) * e, y = Y(e), step = .01;
        double angle = Math.Atan2(Y(Math.Min(1, e + step)) - Y(Math.Max(0, e - step)), (to.X - from.X) * 2 * step);
        return (x, y, angle, u >= .5);
    }

    /// <summary>One bird's place at p (0-1) on the shared arc, lifted by a quarter of the span (at least 40).</summary>
    public static (double X, double Y) Flight((double X, double Y) from, (double X, double Y) to, double p)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y, lift = Math.Max(40, Math.Sqrt(dx * dx + dy * dy) * .25);
        double e = 1 - Math.Pow(1 - p, 2);
        return (from.X + dx * e, from.Y + dy * e - lift * 4 * e * (1 - e));
    }
}
