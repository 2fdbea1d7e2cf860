/*
 * Pure functions that turn elapsed seconds and the owner window's size into the cat companion's
 * placement, walk frames, idle motion and greeting effects; nothing here keeps state. The paw
 * curves (Lunge, Recoil, Tilt, Glow) share one timeline: U maps 0 to PawSeconds onto 0 to 1, and
 * PawTimes gives the key times that ButtonEffects.Keyframes interpolates between.
 */
namespace CompanionDock;

/// <summary>Pure companion-animation mathematics for a process-local cat window.</summary>
public static class AstraCat
{
    public const double Tick = 0.05; // 20 frames per second.
    public const double CircleSeconds = 2.4;
    public const double MoveHold = 0.15;
    public const double FirstNuzzle = 15;
    public const double NuzzleEvery = 20;
    public const double PawSeconds = 0.8;

    /// <summary>The owner's height, clamped so a tiny window does not create a microscopic companion.</summary>
    public static double ArtSize(double ownerHeight)
        => Math.Clamp(ownerHeight * 0.7, 64, 230) * 0.7;

    /// <summary>
    /// The window is the art plus a quarter-art margin on each side; for example, 98 art gives a
    /// 147 window.
    /// </summary>
    public static double WindowSize(double ownerHeight) => ArtSize(ownerHeight) * 1.5;

    /// <summary>
    /// For example, an owner 200 high gives art 98, margin 24.5 and frame 147; with feet at 1000
    /// and no rise, top is 1000+24.5+6-147 = 883.5.
    /// </summary>
    public static (double Left, double Top) Place(double ownerLeft, double ownerWidth, double ownerHeight,
        double feet, double horizontal, double rise,
        (double Left, double Top, double Right, double Bottom) screen)
    {
        var art = ArtSize(ownerHeight);
        var margin = art * 0.25;
        var frame = art + margin * 2;
        // Centred on the owner and shifted by horizontal times 30% of its width; Max is applied
        // last, so the left screen edge wins when the frame is wider than the screen.
        var left = Math.Max(screen.Left, Math.Min(ownerLeft + ownerWidth / 2 + horizontal * ownerWidth * 0.3 - frame / 2, screen.Right - frame));
        var top = feet + margin + 6 - rise - frame;
        // The bottom may hang up to one margin below the screen edge, but the top never goes above
        // it.
        top = Math.Max(screen.Top, Math.Min(top, screen.Bottom + margin - frame));
        return (left, top);
    }

    /// <summary>
    /// progress 0 to 1 is one loop. Dy starts at 0 and reaches 2×min(10, 4% of the owner's height)
    /// at a quarter loop; facing turns to -1 whenever sin times side is not negative.
    /// </summary>
    public static (double Dx, double Dy, int Facing) Circle(double progress, int side, double ownerHeight)
    {
        var angle = progress * Math.PI * 2;
        return (Math.Cos(angle) * side, (1 - Math.Cos(angle) + Math.Sin(angle)) * Math.Min(10, ownerHeight * 0.04),
            Math.Sin(angle) * side >= 0 ? -1 : 1);
    }

    /// <summary>The stock role for one pace.</summary>
    public static string WalkRole(int facing, bool moving, double idle)
        => "walk-" + (facing < 0 ? "left" : "right") + "-" + (moving ? (int)(idle / 0.12) % 3 + 1 : 2);

    /// <summary>Astra's quiet idle motion: sway, lift, inhale and settle.</summary>
    public static (double Sway, double Lift, double Inhale, double Settle) Idle(double idle)
    {
        // The trick changes every 5 seconds through four phases: 0 sway only, 1 inhale 1.08 with
        // settle 0.82, 2 settle 1.08, 3 a bounce of up to 8; the sway of ±14 runs throughout.
        var trick = (int)(idle / 5) % 4;
        var sway = Math.Sin(idle * 0.6) * 14;
        var lift = trick == 3 ? Math.Abs(Math.Sin(idle * 2)) * 8 : 0;
        var inhale = trick == 1 ? 1.08 : 1.0;
        var settle = trick == 2 ? 1.08 : trick == 1 ? 0.82 : 1.0;
        return (sway, lift, inhale, settle);
    }

    /// <summary>The paw frame alternates every four-tenths of a second.</summary>
    public static int PawFrame(double t) => (int)(Math.Max(0, t) / 0.4) % 2;

    /// <summary>
    /// Normalised key times; every value array keyed on them must have seven entries.
    /// </summary>
    private static readonly double[] PawTimes = [0, .16, .32, .49, .65, .81, 1];
    /// <summary>
    /// Clamped, so negative or late times hold the first or last keyframe.
    /// </summary>
    private static double U(double t) => Math.Clamp(t / PawSeconds, 0, 1);

    /// <summary>A greeting reaches past the cat and settles back home.</summary>
    public static double Lunge(double t)
        => ButtonEffects.Keyframes(U(t), PawTimes, [.65, 1.08, 1, 1.08, 1, 1.08, .9]);

    public static double Recoil(double t, int facing, double side)
    {
        var p = U(t); double[] w = [0, .035, -.018, .035, -.018, .035, 0];
        for (int i = 1; i < PawTimes.Length; i++)
            if (p <= PawTimes[i])
            {
                var from = (p - PawTimes[i - 1]) / (PawTimes[i] - PawTimes[i - 1]);
                // Smoothstep eases each segment; for example, 0.25 becomes 0.15625 and 0.5 stays
                // 0.5.
                from *= from * (3 - 2 * from);
                return (w[i - 1] + (w[i] - w[i - 1]) * from) * side * facing;
            }
        return 0;
    }

    public static double Tilt(double t)
        => ButtonEffects.Keyframes(U(t), PawTimes, [0, .035, -.025, .035, -.025, .035, 0]);

    public static double Glow(double t)
        => ButtonEffects.Keyframes(U(t), PawTimes, [0, .85, .12, .85, .12, .85, 0]);

    /// <summary>
    /// When keptOut is false, the curve fades in by 0.12 of the timeline, holds until 0.78 and
    /// fades out.
    /// </summary>
    public static double Appear(double t, bool keptOut)
        => keptOut ? 1 : ButtonEffects.Keyframes(U(t), [0, .12, .78, 1], [0, 1, 1, 0]);

    /// <summary>Nine soft puffs rise above the paw over 0.55 seconds.</summary>
    public static (double X, double Y, double Size, double Opacity)? Puff(int index, double t)
    {
        if (t < 0 || t >= .55)
            return null;
        var p = t / .55;
        // An ease-out curve, so puffs move fastest at the start; the nine indices are spaced 40
        // degrees apart and alternate between two sizes.
        var e = 1 - (1 - p) * (1 - p);
        var angle = index * Math.PI * 2 / 9;
        return (
            .5 + Math.Cos(angle) * .12 + Math.Cos(angle) * .19 * e,
            1 - Math.Sin(angle) * .12 - .43 - Math.Sin(angle) * .16 * e,
            (index % 2 == 0 ? .48 : .38) * (.45 + .9 * e),
            ButtonEffects.Keyframes(e, [0, .12, .42, 1], [0, .85, .5, 0]));
    }

    /// <summary>A sparkle drifts outward and fades after the greeting.</summary>
    public static (double X, double Y, double Opacity)? Sparkle(int index, double t)
    {
        // A sparkle appears 0.12 seconds in and lasts 0.48 seconds; its opacity peaks at p =
        // MoveHold.
        var local = t - .12;
        if (local < 0 || local >= .48)
            return null;
        var p = local / .48;
        var angle = index * Math.PI / 3.5;
        var radius = .22 + .16 * p;
        return (.5 + Math.Cos(angle) * radius, 1 - Math.Sin(angle) * radius - .45,
            ButtonEffects.Keyframes(p, [0, MoveHold, 1], [0, .9, 0]));
    }
}
