/*
 * Computes which colored light particles belong on screen at one instant of a toy effect, without
 * drawing anything. Front first checks that the effect is still within its duration, then hands
 * off either to a reduced-motion still frame or to the generator for that effect. MusicLight and
 * ScreenLight are separate entry points for the desk glow and the screen-wide wash. Every
 * generator is a lazy iterator built from closed-form motion over age, fades from Envelope, and
 * random values from R keyed by seed, particle index and slot. Nothing is kept between frames, so
 * any instant can be asked for in any order and always gives the same particles.
 */
namespace CompanionDock;

/// <summary>
/// Screen effects for the little toys the companion plays with.
///
/// Everything here is pure. Given how long an effect has been playing, it says
/// which small pieces of colored light belong on the screen right now, where
/// they are, and how bright. Nothing in this file draws anything.
///
/// Effects are deterministic. The same instant and seed always give the same
/// picture, which keeps them cheap to compute every frame.
///
/// Particle positions are measured from the companion's body, with the origin
/// at its middle and positive y meaning up. The caller brings its own scale
/// and its own origin.
/// </summary>
public static class ToyEffects
{
    /// <summary>
    /// These values are positions in Palette, and the particles carry them as their color argument.
    /// </summary>
    public const int Cyan = 0, Pink = 1, Gold = 2, Violet = 3, Lime = 4, Orange = 5, White = 6, PaleGold = 7;

    /// <summary>
    /// Entries line up one-to-one with the color constants above, so the eight entries must stay in
    /// the same order.
    /// </summary>
    public static readonly uint[] Palette =
    {
        0x00E5FF, 0xFF4FD8, 0xFFD23F, 0xA66BFF, 0x7CFF6B, 0xFF8A2A, 0xFFFFFF, 0xFFF0A8,
    };

    /// <summary>
    /// Notes and Scores are picked by index through (int)(R * Length), which always falls in range
    /// because R is below 1.
    /// </summary>
    public static readonly string[] Notes = { "♪", "♫", "♬", "♩" };

    /// A handheld game's score popping up, the way they actually look.
    public static readonly string[] Scores = { "+100", "1UP", "+500", "BONUS!", "+250", "HIGH SCORE" };

    /// How long an effect runs, in seconds.
    public static double Duration(ToyFx fx) => fx switch
    {
        ToyFx.Music => 5.0,
        ToyFx.Arcade => 5.0,
        ToyFx.Bell => 3.0,
        ToyFx.Drawer => 3.0,
        _ => 1.4,
    };

    /// One beat. Half a second, which keeps the tune at about 120.
    public const double Beat = 0.5;

    /// Everything the same seed, index, and slot ask for gets the same number.
    public static double R(int seed, int i, int k)
    {
        unchecked
        {
            // Multiplication binds tighter than ^, so each input is scaled first and then XORed
            // together; unchecked lets the products wrap instead of throwing.
            int h = seed * 73856093 ^ i * 19349663 ^ k * 83492791 ^ unchecked((int)2654435769);
            // Two xor-shift-multiply rounds spread every input bit across the whole word, so
            // neighbouring indices or slots give unrelated values.
            h = (int)((uint)(h ^ ((uint)h >> 16)) * 0x7FEB352D);
            h = (int)((uint)(h ^ ((uint)h >> 15)) * 0x846CA68B);
            // The unsigned 32-bit result is divided by 2^32, so the value lies in [0, 1) and never
            // reaches 1.
            return ((uint)(h ^ ((uint)h >> 16))) / 4294967296.0;
        }
    }

    /// <summary>
    /// Clamp01 bounds EaseOut's input so it stays within 0..1 even when a caller passes a time
    /// slightly outside its window.
    /// </summary>
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private static double EaseOut(double t)
    {
        t = Clamp01(t);
        // Cubic ease-out: fast at first, then settling. For example, t = 0.5 gives 1 - 0.125 =
        // 0.875.
        return 1 - (1 - t) * (1 - t) * (1 - t);
    }

    /// <summary>
    /// Ramps up over fadeIn, holds at 1, and ramps down over the last fadeOut seconds, with 0
    /// outside [0, duration). For example, age 0.075 of 5 s gives min(1, 0.5, 8.2) = 0.5.
    /// </summary>
    public static double Envelope(double age, double duration, double fadeIn = 0.15, double fadeOut = 0.6) =>
        age < 0 || age >= duration ? 0 : Math.Min(1, Math.Min(age / fadeIn, (duration - age) / fadeOut));

    /// <summary>
    /// The end is exclusive, so age equal to Duration already counts as finished.
    /// </summary>
    public static bool Playing(ToyFx fx, double age) => age >= 0 && age < Duration(fx);

    /// ── Front-face particles ────────────────────────────────────────────────

    /// What lights up in front of the body. Pure function of age, so
    /// evaluating it every frame adds nothing.
    ///
    /// With reduced motion, a still version in the same colors is shown instead.
    public static IEnumerable<ToyParticle> Front(ToyFx fx, double age, int seed, double strength, bool reduced)
    {
        // Front is not itself an iterator, so this check runs at call time. A finished or
        // not-yet-started effect gives an empty sequence.
        if (!Playing(fx, age)) return [];
        // Reduced motion takes precedence over the per-effect generators.
        if (reduced) return Still(fx, age);

        // Any value that is not Music, Arcade, Bell or Drawer falls through to Strike, matching
        // the default case in Duration.
        return fx switch
        {
            ToyFx.Music => Music(age, seed),
            ToyFx.Arcade => Arcade(age, seed),
            ToyFx.Bell => Bell(age, seed),
            ToyFx.Drawer => Drawer(age, seed),
            _ => Strike(age, seed, strength),
        };
    }

    /// Reduced motion gets one soft glow and at most one symbol, per frame,
    /// for as long as the effect lasts. Nothing rises, spins, or flashes.
    private static IEnumerable<ToyParticle> Still(ToyFx fx, double age)
    {
        // The longer 0.3 s fade-in keeps even the still glow from popping on.
        double e = Envelope(age, Duration(fx), 0.3, 0.6);
        var (color, y) = fx switch
        {
            ToyFx.Music => (Cyan, 40d),
            ToyFx.Arcade => (Pink, 25d),
            ToyFx.Bell => (Gold, 30d),
            ToyFx.Drawer => (Cyan, 25d),
            _ => (Orange, 0d),
        };

        // The glow sits at 40% of the symbol's height, and Strike gets a smaller glow.
        yield return new ToyParticle(ToyShape.Glow, 0, y * 0.4, fx == ToyFx.Strike ? 34 : 42,
            0.45 * e, color, 0, 0, 0, 0.8);

        // Strike has no case here, so it shows the glow alone.
        switch (fx)
        {
            case ToyFx.Music: yield return new ToyParticle(ToyShape.Note, 0, y, 22, e, Cyan, 0, 0, 1); break;
            case ToyFx.Arcade: yield return new ToyParticle(ToyShape.Score, 0, y, 12, e, Gold, 0, 0, 0); break;
            case ToyFx.Bell: yield return new ToyParticle(ToyShape.Note, 0, y, 20, e, Gold, 0, 0, 2); break;
            case ToyFx.Drawer: yield return new ToyParticle(ToyShape.Card, 0, y, 22, e, Cyan, 0, 0, 0); break;
        }
    }

    /// ── Arcade: pixel bursts, tossed coins and score pop-ups ──────────────
    ///
    /// Three things at once:
    ///
    ///   1. Four blocky explosions 1.2 seconds apart: square pixels fly up and
    ///      fall back, with a few stars twinkling after each one.
    ///   2. Seven coins tossed one after another, turning as they fly.
    ///   3. Four scores popping up and drifting away.
    private static IEnumerable<ToyParticle> Arcade(double age, int seed)
    {
        // All parts share this 0.15 s / 0.6 s envelope, so the whole effect fades in and out
        // together.
        double e = Envelope(age, 5.0);

        // Bursts start at 0, 1.2, 2.4 and 3.6 s. Each is given 1.5 s, which covers the longest
        // pixel lifetime of 1.1 + 0.4.
        for (int burst = 0; burst < 4; burst++)
        {
            double start = burst * 1.2;
            double a = age - start;
            if (a < 0 || a >= 1.5) continue;

            for (int i = 0; i < 28; i++)
            {
                // Bursts are spaced 40 indices apart, so pixels (offsets 0..27) and stars (30..33)
                // of different bursts never share random values.
                int particle = burst * 40 + i;
                // Each pixel lives 1.1 to 1.5 s, so pixels of one burst vanish at staggered times.
                double lifetime = 1.1 + R(seed, particle, 0) * 0.4;
                if (a >= lifetime) continue;

                double sx = (R(seed, particle, 1) - 0.5) * 130;
                double sy = 95 + R(seed, particle, 2) * 75;
                double px = sx * a;
                // A ballistic arc: upward speed sy (95..170) against 130 a². It peaks at a = sy /
                // 260, so between about 0.37 and 0.65 s.
                double py = sy * a - 130 * a * a;
                // Full brightness until the last 35% of the pixel's own lifetime, then a linear
                // fade to 0.
                double alpha = Math.Min(1, (lifetime - a) / (lifetime * 0.35));
                // Positions are rounded to whole units to keep the blocky pixel look, and (int)(R
                // * 5) picks one of the five colors.
                yield return new ToyParticle(ToyShape.Pixel, Math.Round(px), Math.Round(py),
                    3 + Math.Floor(R(seed, particle, 3) * 3), alpha * e,
                    new[] { Cyan, Pink, Gold, Lime, Violet }[(int)(R(seed, particle, 4) * 5)]);
            }

            for (int i = 0; i < 4; i++)
            {
                // Star i appears 0.35 + 0.08 i s into the burst and lasts 0.6 s. Its size and
                // alpha follow sin(t π), so it swells and shrinks.
                double t = (a - 0.35 - i * 0.08) / 0.6;
                if (t < 0 || t >= 1) continue;
                int particle = burst * 40 + 30 + i;
                yield return new ToyParticle(ToyShape.Star, (R(seed, particle, 0) - 0.5) * 70, 40 + R(seed, particle, 1) * 25,
                    3 + 5 * Math.Sin(t * Math.PI), Math.Sin(t * Math.PI) * e, Gold, 0, 0, 1);
            }
        }

        // Seven coins start 0.62 s apart, from 0.25 s to 3.97 s. Each flies for 1.2 s.
        for (int c = 0; c < 7; c++)
        {
            double start = 0.25 + c * 0.62;
            double t = age - start;
            if (t < 0 || t >= 1.2) continue;
            // Even coins go to one side and odd coins to the other. The random base speed is
            // scaled by 1.6.
            double x = (c % 2 == 0 ? 1 : -1) * (20 + R(seed, 200 + c, 0) * 25) * t * 1.6;
            double y = -20 + (70 + R(seed, 200 + c, 1) * 30) * t - 115 * t * t;
            // Squash as it turns, the way a coin does when it is thrown.
            yield return new ToyParticle(ToyShape.Coin, x, y, 11, Math.Min(1, (1.2 - t) / 0.3) * e, Gold, 0, 0, 0,
                Math.Abs(Math.Cos(t * 14 + c)));
        }

        // Scores pop up at 0.2, 1.4, 2.6 and 3.8 s, each over 1.1 s.
        for (int s = 0; s < 4; s++)
        {
            double start = 0.2 + s * 1.2;
            double t = (age - start) / 1.1;
            if (t < 0 || t >= 1) continue;
            // Overshoots to 1.2 during the first 15%, then shrinks by 0.8 per unit t until the 0.2
            // cap. It settles at 1.0 from t = 0.4; for example, t = 0.3 gives 1.08.
            double pop = t < 0.15 ? t / 0.15 * 1.2 : 1.2 - Math.Min(0.2, (t - 0.15) * 0.8);
            // The text rises 40 units with ease-out. Alpha fades in over the first 10% and out
            // over the last 40%, and the score text is picked by index into Scores.
            yield return new ToyParticle(ToyShape.Score, (R(seed, 300 + s, 0) - 0.5) * 30, 10 + 40 * EaseOut(t),
                11 * pop, (t < 0.1 ? t / 0.1 : 1 - Math.Max(0, (t - 0.6) / 0.4)) * e,
                new[] { Gold, Cyan, Pink, Lime }[s % 4], 0, 0, (int)(R(seed, 300 + s, 1) * Scores.Length));
        }
    }

    /// ── Bell: three strikes, each with rings and a handful of sparks ───────
    private static IEnumerable<ToyParticle> Bell(double age, int seed)
    {
        // The short 0.05 s fade-in lets the first strike land at once.
        double e = Envelope(age, 3.0, 0.05, 0.5);

        // Strikes fall at 0, 0.42 and 0.84 s. Each plays for 1.1 s, so they overlap.
        for (int strike = 0; strike < 3; strike++)
        {
            double a = age - strike * 0.42;
            if (a < 0 || a >= 1.1) continue;
            double t = a / 1.1;

            // A gold glow widens from 26 to 46 while fading to nothing across the strike.
            yield return new ToyParticle(ToyShape.Glow, 0, 6, 26 + 20 * t, (1 - t) * 0.5 * e, Gold, 0, 0, 0, 0.9);

            for (int ring = 0; ring < 3; ring++)
            {
                foreach (double ellipse in new[] { 0d, 180 })
                {
                    // Each ring starts 0.06 s after the one inside it and runs for 1 s. Both
                    // passes of the inner loop get the same u and differ only in the 0 / 180 value
                    // passed on.
                    double u = (a - ring * 0.06) / 1;
                    if (u < 0 || u >= 1) continue;
                    // Rings start 8 units apart and grow 34 units with ease-out. The innermost
                    // ring is White.
                    yield return new ToyParticle(ToyShape.Arc, 0, 8, 16 + ring * 8 + 34 * EaseOut(u),
                        Math.Pow(1 - u, 1.5) * 0.95 * e, ring == 0 ? White : Gold, ellipse, 70);
                }
            }

            // Strikes use indices 20 apart, so their sparks draw different random values.
            for (int p = 0; p < 12; p++)
            {
                int particle = strike * 20 + p;
                double lifetime = 0.6 + R(seed, particle, 0) * 0.35;
                if (a >= lifetime) continue;
                // Angles fall between 25° and 155°, a fan that opens upward.
                double angle = (25 + R(seed, particle, 1) * 130) * Math.PI / 180;
                double speed = 80 + R(seed, particle, 2) * 80;
                // x and y are the derivatives of px and py: gravity 105 a² gives -210 a. The
                // spark's heading in degrees and a length from its speed come from this velocity.
                double x = Math.Cos(angle) * speed;
                double y = Math.Sin(angle) * speed - 210 * a;
                double px = Math.Cos(angle) * speed * a;
                double py = 10 + Math.Sin(angle) * speed * a - 105 * a * a;
                yield return new ToyParticle(ToyShape.Spark, px, py, 1.8,
                    Math.Min(1, (lifetime - a) / (lifetime * 0.4)) * e, p % 3 == 0 ? White : Gold,
                    Math.Atan2(y, x) * 180 / Math.PI, Math.Sqrt(x * x + y * y) * 0.07);
            }
        }

        // The note rises over 2.6 s with a wobble whose swing decays as exp(-age).
        double note = age / 2.6;
        if (note < 1)
            yield return new ToyParticle(ToyShape.Note, Math.Sin(age * 3) * 6, 30 + 45 * EaseOut(note),
                20 + 4 * Math.Sin(Math.Min(1, age * 6) * Math.PI), (1 - note) * e, Gold,
                Math.Sin(age * 18) * 9 * Math.Exp(-age), 0, 2);
    }

    /// ── Drawer: cards flying out, then a little shimmer ─────────────────────
    private static IEnumerable<ToyParticle> Drawer(double age, int seed)
    {
        // Drawer uses the same quick-in, half-second-out envelope as Bell.
        double e = Envelope(age, 3.0, 0.05, 0.5);
        // Six cards leave 0.16 s apart. Each is followed for 2.3 s along a shallow arc under 42 a²
        // of gravity.
        for (int i = 0; i < 6; i++)
        {
            double a = age - i * 0.16;
            if (a < 0 || a >= 2.3) continue;
            double t = a / 2.3;
            double dx = (R(seed, i, 0) - 0.5) * 90;
            double dy = 95 + R(seed, i, 1) * 45;
            double x = dx * a + Math.Sin(a * 4 + i) * 8;
            double y = 6 + dy * a - 42 * a * a;
            // Fades in over 0.12 s and out over the last 40% of the flight, scaled by the overall
            // envelope.
            double alpha = Math.Min(1, a / 0.12) * Math.Min(1, (1 - t) / 0.4) * e;
            // A faint cyan glow rides under every card at 30% of its alpha.
            yield return new ToyParticle(ToyShape.Glow, x, y, 16, alpha * 0.3, Cyan);
            yield return new ToyParticle(ToyShape.Card, x, y, 22, alpha, new[] { Cyan, Pink, Gold }[i % 3],
                Math.Sin(a * 6 + i) * 24 + (R(seed, i, 2) - 0.5) * 20, 0, 0, 0.35 + 0.65 * Math.Abs(Math.Cos(a * 4.5 + i)));
        }
        // A quick flash sweeping across, then a few stars - reward, not spectacle.
        double bloom = (age - 0.1) / 0.45;
        // The flash runs from 0.1 to 0.55 s, sliding x from -30 to +30 and brightest halfway.
        if (bloom >= 0 && bloom < 1)
            yield return new ToyParticle(ToyShape.Spark, -30 + 60 * bloom, -4, 3,
                Math.Sin(bloom * Math.PI) * 0.9 * e, White, 0, 22);
        for (int s = 0; s < 6; s++)
        {
            double twinkle = age * 3 + R(seed, 50 + s, 0) * Math.PI * 2;
            // Cubing the clipped sine leaves each star dark for half its cycle and brief when lit.
            double g = Math.Pow(Math.Max(0, Math.Sin(twinkle)), 3);
            yield return new ToyParticle(ToyShape.Star, (R(seed, 50 + s, 1) - 0.5) * 70, 5 + R(seed, 50 + s, 2) * 45,
                2 + g * 3.5, g * 0.9 * e, White, age * 50);
        }
    }

    /// ── Strike: a flash, rings and sparks ──────────────────────────────────
    /// A white and orange flash, two rings spreading out, sparks thrown in a
    /// fan that fall back under gravity, and a few stars drifting away.
    ///
    /// strength scales the burst. It is clamped to 0.5..2.5, so the display
    /// grows a little with it without ever getting out of hand.
    private static IEnumerable<ToyParticle> Strike(double age, int seed, double strength)
    {
        // Strike does not use Envelope; its parts fade on their own and are all gone before 1.4 s.
        double k = Math.Clamp(strength, 0.5, 2.5);
        // grow runs from 0.925 at strength 0.5 to 1.425 at 2.5.
        double grow = 0.8 + 0.25 * k;
        double f = age / 0.20;
        // The flash lasts 0.2 s, with the orange glow slightly wider than the white one.
        if (f < 1)
        {
            yield return new ToyParticle(ToyShape.Glow, 0, 0, (22 + 26 * f) * grow, (1 - f) * 0.95, White);
            yield return new ToyParticle(ToyShape.Glow, 0, 0, (30 + 30 * f) * grow, (1 - f) * 0.6, Orange);
        }
        // The second ring starts 0.09 s later at 75% of the first ring's size.
        for (int ring = 0; ring < 2; ring++)
        {
            double t = (age - ring * 0.09) / 0.65;
            if (t < 0 || t >= 1) continue;
            yield return new ToyParticle(ToyShape.Ring, 0, -6, (12 + 62 * EaseOut(t)) * grow * (ring == 0 ? 1 : 0.75),
                (1 - t) * (1 - t) * 0.95, ring == 0 ? Orange : Gold, 0, 4.5 * (1 - t) + 0.8, 0, 0.45);
        }
        // 14 sparks at the lowest strength and 22 at the highest. The minimum of 14 keeps sparks -
        // 1 above zero in the angle step.
        int sparks = (int)(12 + 4 * k);
        for (int p = 0; p < sparks; p++)
        {
            double lifetime = 0.4 + R(seed, p, 0) * 0.25;
            if (age >= lifetime) continue;
            // Sparks are spread evenly from 10° to 170°, then jittered by up to ±8°, so the fan
            // stays even without looking regular.
            double angle = (10 + p / (double)(sparks - 1) * 160 + (R(seed, p, 1) - 0.5) * 16) * Math.PI / 180;
            // The speed multiplier runs from 0.925 to 1.225 across the clamped strength range.
            double speed = (100 + R(seed, p, 2) * 90) * (0.85 + 0.15 * k);
            // A little line under gravity, lit like a falling spark.
            double x = Math.Cos(angle) * speed, y = Math.Sin(angle) * speed - 320 * age;
            double px = Math.Cos(angle) * speed * age, py = Math.Sin(angle) * speed * age - 160 * age * age;
            // The length is never below 3, so slow sparks near the top of their arc still show.
            yield return new ToyParticle(ToyShape.Spark, px, py, 2.2, Math.Min(1, (lifetime - age) / (lifetime * 0.45)),
                p % 3 == 0 ? White : p % 3 == 1 ? Gold : Orange, Math.Atan2(y, x) * 180 / Math.PI,
                Math.Max(3, Math.Sqrt(x * x + y * y) * 0.06));
        }
        // All five stars share one timeline from 0.05 s to 1.35 s. Only their random direction and
        // height differ.
        for (int s = 0; s < 5; s++)
        {
            double t = age - 0.05;
            if (t < 0) continue;
            double life = t / 1.3;
            if (life >= 1) continue;
            double x = (R(seed, 40 + s, 0) - 0.5) * 70 * EaseOut(life);
            double y = 10 + (30 + R(seed, 40 + s, 1) * 35) * EaseOut(life);
            yield return new ToyParticle(ToyShape.Star, x, y, 3 + 3 * Math.Sin(life * Math.PI),
                Math.Sin(life * Math.PI) * 0.9, s % 2 == 0 ? Gold : White, life * 240);
        }
    }

    /// The desk light. A soft glow that kicks on with the beat and fades between
    /// beats, so the body seems to lean along with the tune.
    public static IEnumerable<ToyParticle> MusicLight(double age, bool reduced)
    {
        // Past five seconds, or before the start, this yields nothing.
        if (!Playing(ToyFx.Music, age)) yield break;
        double e = Envelope(age, 5.0, 0.2, 0.6);
        // 120 breaths in a minute. Reduced motion keeps the color and the light
        // and drops the breathing.
        double pulse = reduced ? 0.4 : Math.Exp(-(age % Beat / Beat) * 4);
        // pulse is 1 on each beat and decays to about e^-4 just before the next. The color swaps
        // between Cyan and Pink every beat unless motion is reduced.
        yield return new ToyParticle(ToyShape.Glow, 0, 0, 40 + pulse * 8, (0.18 + 0.22 * pulse) * e,
            reduced || (int)(age / Beat) % 2 == 0 ? Cyan : Pink, 0, 0, 0, 0.55);
    }

    /// The screen-wide wash for the arcade toy. Kept separate from the front
    /// particles because the overlay fills the monitor, so these have to be
    /// wide and brief and calm.
    public static IEnumerable<ToyParticle> ScreenLight(double age, int seed, bool reduced, double width, double height)
    {
        // The wash follows the arcade timing, so it lasts exactly as long as the arcade effect.
        if (!Playing(ToyFx.Arcade, age)) yield break;
        double e = Envelope(age, 5.0, 0.10, 0.6);
        // The hue steps three times a second through the three colors. Reduced motion holds the
        // first.
        int hue = reduced ? 0 : (int)(age * 3) % 3;
        int[] colors = { Cyan, Pink, Violet };
        // The glow spans 75% of the larger screen side. The last argument is height over the
        // larger side, which is at most 1.
        yield return new ToyParticle(ToyShape.Glow, 0, 0, Math.Max(width, height) * 0.75,
            0.35 * e, colors[hue], 0, 0, 0, height / Math.Max(width, height));

        // With reduced motion, the screen gets only the steady wash.
        if (reduced) yield break;

        // One long bar sweeps down the screen, and a few pixels blink in and
        // out across it.
        double t = (age * 0.9) % 1;
        // t repeats every 1 / 0.9 ≈ 1.11 s, moving the bar's y from -height / 2 toward +height / 2
        // across the full width.
        yield return new ToyParticle(ToyShape.Bar, 0, -height / 2 + t * height, width, 0.55 * e, White, 0, 1.6);
        for (int i = 0; i < 6; i++)
        {
            // Each pixel shows only while its own sine is above 0.3, so about a third of the time.
            // Its spot stays within the middle 80% of the screen.
            if (Math.Sin(age * 7 + R(seed, 400 + i, 0) * 6) > 0.3)
                yield return new ToyParticle(ToyShape.Pixel, Math.Round((R(seed, 400 + i, 1) - 0.5) * width * 0.8),
                    Math.Round((R(seed, 400 + i, 2) - 0.5) * height * 0.8), 2.5, 0.9 * e,
                    new[] { Gold, Lime, Pink }[i % 3]);
        }
    }

    /// How high an equalizer bar stands at a given moment, each bar on its own
    /// phase and a little higher right on the beat.
    private static double Level(double at, int bar) =>
        at < 0 ? 0 : 0.25 + 0.75 * Math.Abs(Math.Sin(at * (5.5 + bar * 0.9) + bar * 1.7))
            * (0.55 + 0.45 * Math.Exp(-(at % Beat / Beat) * 3));

    /// ── Music: beat rings, a pulsing glow, an equalizer, rising notes ───────
    ///
    /// Every beat sends out a pair of rings, the body glows brighter on the
    /// beat, nine bars bounce with a marker riding their recent peak, notes
    /// drift up from the body, and a few stars twinkle around it.
    private static IEnumerable<ToyParticle> Music(double age, int seed)
    {
        // Matches Music's five-second Duration.
        double e = Envelope(age, 5.0, 0.15, 0.6);

        // Two rings per beat, kept only while they are still spreading.
        for (int beat = (int)Math.Max(0, Math.Floor((age - 0.9) / Beat)); beat <= (int)Math.Floor(age / Beat); beat++)
        {
            // The beat loop starts 0.9 s back, the ring lifetime. For example, at age 2.3 it
            // covers beats 2 to 4; beat 2 (start 1.0 s) is past its 0.9 s and skipped, so beats 3
            // and 4 show.
            for (int r = 0; r < 2; r++)
            {
                double t = (age - beat * Beat - r * 0.07) / 0.9;
                if (t < 0 || t >= 1) continue;
                yield return new ToyParticle(ToyShape.Ring, 0, 4, 18 + 60 * EaseOut(t) + r * 8,
                    (1 - t) * (1 - t) * 0.6 * e, beat % 2 != 0 ? Pink : Cyan, 0, 2.6 * (1 - t) + 0.6, 0, 0.5);
            }
        }

        // The body, brighter on the beat.
        double pulse = Math.Exp(-(age % Beat / Beat) * 4);
        // The same beat-decay pulse as MusicLight, here slightly stronger and larger.
        yield return new ToyParticle(ToyShape.Glow, 0, 6, 34 + pulse * 10,
            (0.25 + 0.30 * pulse) * e, (int)(age / Beat) % 2 == 0 ? Cyan : Pink, 0, 0, 0, 0.6);

        // Nine bars, each pulsing on its own phase rather than all rising at
        // once. A marker rides the highest point the bar reached in the last
        // 0.6 seconds, sinking as that moment gets older.
        for (int k = 0; k < 9; k++)
        {
            // Level is 0 for negative time and otherwise between 0.25 and 1, so bars stand 11.5 to
            // 34 units tall.
            double height = 4 + 30 * Level(age, k);
            double previous = height;
            // Looks at six past samples 0.1 s apart. Each loses 4.5 units per 0.1 s of age, so an
            // old peak sinks at 45 units a second.
            for (int j = 1; j <= 6; j++)
            {
                // Level returns 0 before the effect began, so early samples only count their floor
                // of 4 minus the sink.
                double h = 4 + 30 * Level(age - j * 0.1, k) - j * 0.1 * 45;
                if (h > previous) previous = h;
            }
            // The nine bars sit 7.2 units apart, centered on x = 0 from -28.8 to 28.8.
            double x = (k - 4) * 7.2;
            yield return new ToyParticle(ToyShape.Bar, x, 58, 5, 0.85 * e,
                k % 3 == 0 ? Cyan : k % 3 == 1 ? Violet : Pink, 0, height);
            // The marker rides 2.5 units above the remembered peak, which is never below the
            // current height.
            yield return new ToyParticle(ToyShape.Pixel, x, 58 + previous + 2.5, 4.6, 0.95 * e, White);
        }

        // Notes drifting up from the body, one after another.
        for (int j = 0; j < 26; j++)
        {
            // Notes are born about 0.18 s apart with up to 0.08 s of jitter, and each lives 2.1 s.
            double born = j * 0.18 + R(seed, j, 0) * 0.08;
            double t = (age - born) / 2.1;
            // Notes born after 4.4 s are skipped so that a note starting late does not begin right
            // in the fade-out.
            if (t < 0 || t >= 1 || born > 4.4) continue;

            double x = R(seed, j, 1) - 0.5;
            // The random start offset of -35..35 also sets how far the note drifts outward, so
            // notes fan away from the center while wobbling ±10.
            double px = x * 70 + x * 30 * t + Math.Sin(t * 5 + R(seed, j, 2) * 6) * 10;
            double py = 12 + 115 * EaseOut(t);
            // Overshoots to 1.15 in the first 12%, then shrinks back to 1.0, reaching it at t =
            // 0.37.
            double pop = t < 0.12 ? t / 0.12 * 1.15 : 1.15 - Math.Min(0.15, (t - 0.12) * 0.6);
            // A quick linear fade-in, then a (1 - t)^0.8 fade that stays brighter than linear
            // until late.
            double alpha = (t < 0.1 ? t / 0.1 : Math.Pow(1 - t, 0.8)) * e;
            int color = new[] { Cyan, Pink, Gold, Violet, Lime }[(int)(R(seed, j, 3) * 5)];
            double size = (15 + R(seed, j, 4) * 9) * pop;

            // A glow behind each symbol so it reads against whatever is under it.
            yield return new ToyParticle(ToyShape.Glow, px, py + size * 0.35, size * 0.9, alpha * 0.35, color);

            // Slot 6 picks the symbol from Notes, independent of the color and size slots.
            int symbol = (int)(R(seed, j, 6) * Notes.Length);
            yield return new ToyParticle(ToyShape.Note, px, py, size, alpha, color,
                (R(seed, j, 5) - 0.5) * 30 + Math.Sin(t * 4) * 12, 0, symbol);
        }

        // A few stars twinkling around the body.
        for (int s = 0; s < 10; s++)
        {
            // Each star has its own speed (2.2 to 3.8 rad/s) and phase, so they never twinkle in
            // step.
            double twinkle = age * (2.2 + R(seed, 100 + s, 0) * 1.6) + R(seed, 100 + s, 1) * Math.PI * 2;
            // Stars are placed anywhere from -75 to 75 across and 10 to 105 up. The cubed sine
            // keeps them dark about half the time.
            double glow = Math.Pow(Math.Max(0, Math.Sin(twinkle)), 3);
            yield return new ToyParticle(ToyShape.Star, (R(seed, 100 + s, 2) - 0.5) * 150,
                10 + R(seed, 100 + s, 3) * 95, 2.5 + glow * 4.5, glow * 0.95 * e,
                s % 2 == 0 ? White : PaleGold, age * 40);
        }
    }
}
