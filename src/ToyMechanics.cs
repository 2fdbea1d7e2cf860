/*
 * Turns elapsed seconds since a trigger into angles, 0-to-1 amounts, opacities, offsets and Affine
 * transforms for the overlay's toy mechanisms. Most curves are clamped to a 5 s music loop or a 3
 * s utility loop and pass through the shared Smooth ease. Two lazily loaded JSON catalogues, ghost
 * parts and candy parts, are parsed into records and cached in static fields on first read. Each
 * frame, the caller picks a catalogue's running parts with GhostActive or CandyActive and then
 * asks GhostMotion or CandyMotion for each part's transform at its local age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CompanionDock;

/// <summary>Frame-by-frame motion for toy mechanisms.</summary>
public static class ToyMechanics
{
    /// <summary>
    /// Drawing area of 440 by 365; the 365 height is the same one JackPuzzlePoint uses to flip its
    /// y values.
    /// </summary>
    public static readonly Box Canvas = new(0, 0, 440, 365);

    /// <summary>
    /// Loop lengths in seconds; they bound the bell, lid, zipper and opening curves and set part
    /// durations by trigger.
    /// </summary>
    public const double MusicSeconds = 5, UtilitySeconds = 3;

    /// <summary>
    /// Smoothstep ease 3t² − 2t³ on a clamped t, so inputs outside 0..1 give flat ends; t = 0.5
    /// gives 0.25 × 2 = 0.5.
    /// </summary>
    private static double Smooth(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>Gear-Cranked Yeti: four full cranks eased over the 5 s
    /// music loop.</summary>
    public static double CrankAngle(double elapsed)
        => Math.Tau * 4 * Smooth(elapsed / MusicSeconds);

    /// <summary>Bell Jacks: each bell swings on a sinusoid that eases in and out,
    /// level outside the music loop.</summary>
    public static double JackBellAngle(double elapsed, int index)
    {
        // Outside the loop the bell rests at zero rather than freezing mid-swing.
        if (elapsed < 0 || elapsed >= MusicSeconds) return 0;
        var frequency = index == 0 ? 18.0 : 21.0;
        // Fades in over the first 1/12 s and out over the final 0.5 s; at 4.8 s this is 1 × min(1,
        // 0.4) = 0.4.
        var envelope = Math.Min(1, elapsed * 12) * Math.Min(1, (MusicSeconds - elapsed) * 2);
        return Math.Sin(elapsed * frequency) * 0.32 * envelope;
    }

    /// <summary>Spectral Mage bells: a sinusoid with a per-bell frequency.</summary>
    public static double MageBellAngle(double elapsed, int index)
    {
        // Bell index i swings at 17 + 2i rad/s, so neighbouring bells drift out of phase; the
        // fade-in here takes 0.1 s.
        if (elapsed < 0 || elapsed >= MusicSeconds) return 0;
        var envelope = Math.Min(1, elapsed * 10) * Math.Min(1, (MusicSeconds - elapsed) * 2);
        return Math.Sin(elapsed * (17 + index * 2)) * 0.30 * envelope;
    }

    /// <summary>0→1 lid opening: damped snap capped at the overshoot until settle,
    /// held open until 1.9 s, then closed by the end of the utility loop.</summary>
    public static double LidOpening(double elapsed, double settle, double overshoot,
                                    double decay, double frequency)
    {
        // Zero outside the 3 s utility loop, including negative ages before a trigger.
        if (elapsed < 0 || elapsed >= UtilitySeconds) return 0;
        if (elapsed < settle)
        {
            // Damped cosine that rises past 1 early on; Knight at 0.2 s gives 1 − e^−1.6·cos 2.6 ≈
            // 1.173, which the cap cuts to 1.12.
            var value = 1 - Math.Exp(-elapsed * decay) * Math.Cos(elapsed * frequency);
            return Math.Min(overshoot, value);
        }
        // From settle up to 1.9 s the lid reports fully open, whatever the snap curve reached.
        if (elapsed < 1.9) return 1;               // hold open
        // Linear close over the remaining 1.1 s: 1 at 1.9 s, 0.5 at 2.45 s, 0 at 3 s.
        return Math.Max(0, (UtilitySeconds - elapsed) / 1.1); // retract away
    }

    /// <summary>Paper Knight: lid snap with a 1.12 overshoot.</summary>
    public static double KnightLid(double e) => LidOpening(e, 0.65, 1.12, 8, 13);
    /// <summary>Spectral Mage: subtler 1.05 snap.</summary>
    public static double MageLid(double e) => LidOpening(e, 0.65, 1.05, 9, 11);
    /// <summary>Engineer: 1.04 snap settling at 0.7 s.</summary>
    public static double EngineerLid(double e) => LidOpening(e, 0.7, 1.04, 9, 10);
    /// <summary>One staggered reveal: item i starts at index·step and ramps in
    /// over length.</summary>
    public static double Stagger(double elapsed, int index, double step,
                                 double length)
        => Math.Clamp((elapsed - index * step) / length, 0, 1);
    /// <summary>Zipper: linear open over the first second, held until 1.9 s,
    /// then closed by the end of the utility loop.</summary>
    public static double ZipperAmount(double e)
    {
        // Same shape as the lid's hold and close, but the opening is a straight ramp where the
        // value equals the elapsed seconds.
        if (e < 0 || e >= UtilitySeconds) return 0;
        if (e < 1) return e;
        if (e < 1.9) return 1;
        return Math.Max(0, (UtilitySeconds - e) / 1.1);
    }

    /// <summary>Engineer knobs: amplitude = sin²(πe/3), 0.8 for the second knob.
    /// Returns (rotation degrees, scale add).</summary>
    public static (double Rotation, double ScaleAdd) EngineerKnob(double e, int index)
    {
        // sin² over the 3 s loop peaks at 1.5 s and repeats every 3 s with no range check; the
        // second knob reaches 0.8 of the peak.
        var amplitude = Math.Pow(Math.Sin(e / UtilitySeconds * Math.PI), 2)
                      * (index == 0 ? 1.0 : 0.8);
        // At the peak, knob 0 turns 5 degrees with scale add −12, and knob 1 turns 0.8 × 9 = 7.2
        // with −9.6.
        return (amplitude * (index == 0 ? 5.0 : 9.0), -amplitude * 12);
    }

    /// <summary>Jack Sequence Board: bilinear map of (u, v) onto the board quad,
    /// halved and flipped in the 365-high canvas.</summary>
    public static (double X, double Y) JackPuzzlePoint(double u, double v)
        => (((1 - v) * ((1 - u) * 117 + u * 251) + v * ((1 - u) * 144 + u * 277)) / 2.0,
           365 - ((1 - v) * ((1 - u) * 108 + u * 79) + v * ((1 - u) * 207 + u * 175)) / 2.0);

    /// <summary>Toys that have animated mechanisms.</summary>
    public static bool HasMechanisms(string resource)
        => resource == "dock-candy-battle" && CandyParts.Count > 0
        || resource is "toybox-knight-companion" or "toybox-jack-companion"
            or "toybox-engineer-companion" or "toybox-mage-companion" or "toybox-rabbit-companion"
        || GhostParts.Any(p => p.Dock == resource);

    /// <summary>
    /// Must be set before GhostParts is first read; while it is null the getter returns an empty
    /// list without caching it.
    /// </summary>
    public static string? GhostPartsPath { get; set; }

    /// <summary>
    /// Evaluated on first access; both HasMechanisms and GhostActive callers reach it through this
    /// property.
    /// </summary>
    public static IReadOnlyList<GhostPart> GhostParts
    {
        get
        {
            // Once a list has been stored, later changes to GhostPartsPath or to the files are not
            // reread.
            if (ghostParts is not null) return ghostParts;
            var path = GhostPartsPath;
            if (path is null) return Array.Empty<GhostPart>();
            // A second catalogue named haunted-mechanisms.json is looked for beside the main file.
            var hauntedPath = Path.Combine(Path.GetDirectoryName(path) ?? "", "haunted-mechanisms.json");
            // A missing main file yields no base parts; the main file's parts are kept whatever
            // their dock.
            var baseParts = File.Exists(path) ? ParseGhostParts(File.ReadAllText(path)) : Array.Empty<GhostPart>();
            // From the second catalogue only parts for the Halloween battle dock are kept, and
            // each one is marked InFrame.
            var framed = File.Exists(hauntedPath)
                ? ParseGhostParts(File.ReadAllText(hauntedPath), inFrame: true).Where(p => p.Dock == "dock-halloween-battle")
                : Array.Empty<GhostPart>();
            // Base parts come first, followed by the framed ones, and the combined array is
            // cached.
            return ghostParts = baseParts.Concat(framed).ToArray();
        }
    }

    /// <summary>Parses a ghost part catalogue (a JSON array) into playback descriptors.
    /// inFrame is recorded on each part.</summary>
    public static IReadOnlyList<GhostPart> ParseGhostParts(string json, bool inFrame = false)
    {
        // The root must be a JSON array; every listed property is required, and GetProperty throws
        // if one is missing.
        using var toys = JsonDocument.Parse(json);
        var parts = new List<GhostPart>();
        foreach (var part in toys.RootElement.EnumerateArray())
        {
            // Reads a numeric array property of the current element; pivot uses its first two
            // numbers and rect its first four.
            double[] Numbers(string name) => part.GetProperty(name).EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var p = Numbers("pivot");
            var r = Numbers("rect");
            parts.Add(new GhostPart(
                part.GetProperty("dock").GetString()!,
                part.GetProperty("name").GetString()!,
                part.GetProperty("trigger").GetString()!,
                part.GetProperty("mode").GetString()!,
                part.GetProperty("resource").GetString()!,
                (p[0], p[1]),
                new Box(r[0], r[1], r[2], r[3]),
                part.GetProperty("amount").GetDouble(),
                part.GetProperty("delay").GetDouble(),
                part.GetProperty("axis").GetDouble(),
                inFrame));
        }
        return parts;
    }

    public sealed record GhostPart(string Dock, string Name, string Trigger, string Mode, string Resource,
        (double X, double Y) Pivot, Box Frame, double Amount, double Delay, double Axis, bool InFrame = false)
    {
        /// <summary>
        /// Music-triggered parts run until the 5 s loop ends and all other triggers until the 3 s
        /// loop ends, less their delay; music with delay 0.5 lasts 4.5 s.
        /// </summary>
        public double Duration => (Trigger == "music" ? MusicSeconds : UtilitySeconds) - Delay;
    }

    /// <summary>The 220ms fade-in / 450ms fade-out window.</summary>
    public static double GhostEnvelope(double age, double duration)
        => age <= 0 || age >= duration ? 0 : Math.Min(1, age / 0.22) * Math.Min(1, (duration - age) / 0.45);

    /// <summary>Opening: eased 0.65s ramp, hold until 1.9s, eased close.</summary>
    public static double GhostOpening(double age)
    {
        // Eased rise over 0.65 s, full from 0.65 to 1.9 s, then an eased fall over the last 1.1 s;
        // age 0.325 gives 0.5.
        if (age <= 0 || age >= UtilitySeconds) return 0;
        if (age < 0.65) return Smooth(age / 0.65);
        if (age < 1.9) return 1;
        return Smooth((UtilitySeconds - age) / 1.1);
    }

    /// <summary>Every catalogue part of the dock active at its trigger's age.</summary>
    public static List<(GhostPart Part, double Age)> GhostActive(IEnumerable<GhostPart> parts,
                                                                 string dock, double music,
                                                                 double controls, double chest)
    {
        // Parts whose trigger is neither music nor controls are timed from the chest value.
        var active = new List<(GhostPart, double)>();
        foreach (var p in parts)
        {
            if (p.Dock != dock) continue;
            var trigger = p.Trigger == "music" ? music : p.Trigger == "controls" ? controls : chest;
            // A negative trigger value means that trigger is not running, so its parts are
            // skipped.
            if (trigger < 0) continue;
            // Local age subtracts the part's delay; music at 1.2 s with delay 0.5 gives age 0.7,
            // and only ages strictly inside (0, Duration) are kept.
            var age = trigger - p.Delay;
            if (age > 0 && age < p.Duration) active.Add((p, age));
        }
        return active;
    }

    /// <summary>Transform for one animated Ghost part at its local age.
    /// RollOffset is set only for rolling parts, which scroll instead.</summary>
    public static (Affine Transform, double? RollOffset) GhostMotion(GhostPart p, double age)
    {
        // Fades in over 0.22 s and out over 0.45 s; duration 3 at age 2.8 gives min(1, 0.2/0.45) ≈
        // 0.44.
        var envelope = GhostEnvelope(age, p.Duration);
        var t = Math.Min(1, age / p.Duration);
        var smooth = Smooth(t);
        // Amount counts eased full turns over the part's duration, so 2 turns 4π by the end.
        var angle = smooth * Math.Tau * p.Amount;
        // Each mode's operations sit between a translation by the pivot and, at the end, one by
        // its negation.
        var pivot = Affine.Identity.Translate(p.Pivot.X, p.Pivot.Y);
        Affine motion;
        switch (p.Mode)
        {
            case "swing":
                // Swing oscillates at 14 rad/s, decays by e^(−0.48·age), and Amount sets the peak
                // rotation.
                var sway = Math.Sin(age * 14) * Math.Exp(-age * 0.48) * p.Amount * envelope;
                motion = pivot.Rotate(sway);
                break;
            case "spin":
                // Roller parts spin inside a 0.72 vertical squash that is undone afterwards, so
                // their turn follows a flattened path.
                var spokeScale = p.Name.StartsWith("roller", StringComparison.Ordinal) ? 0.72 : 1.0;
                motion = pivot.Scale(1, spokeScale).Rotate(angle).Scale(1, 1 / spokeScale);
                break;
            case "slide":
                // Slide goes out and back once, with full Amount at half duration and zero at both
                // ends, along Axis given in degrees.
                var distance = Math.Sin(t * Math.PI) * p.Amount;
                var radians = p.Axis * Math.PI / 180;
                motion = pivot.Translate(distance * Math.Cos(radians), distance * Math.Sin(radians));
                break;
            case "press":
                // The negative y lifts the part in repeated upward bounces at 11 rad/s.
                motion = pivot.Translate(0, -Math.Abs(Math.Sin(age * 11)) * p.Amount * envelope);
                break;
            case "accordion":
                // Fold cycles between 0 and 1 every 2π/5 s and narrows the part horizontally by up
                // to Amount.
                var fold = (1 - Math.Cos(age * 5)) / 2;
                motion = pivot.Scale(1 - fold * p.Amount * envelope, 1);
                break;
            case "bow":
                // Tilts up to 46 degrees with the envelope while bobbing sideways and vertically
                // at 7 rad/s.
                motion = pivot.RotateDegrees(-46 * envelope).Translate(Math.Sin(age * 7) * 7 * envelope, Math.Sin(age * 7) * 9 * envelope);
                break;
            case "door":
                // Squeezes horizontally by up to 78% as the door opens.
                motion = pivot.Scale(1 - GhostOpening(age) * 0.78, 1);
                break;
            case "lid":
                // Flattens the lid along its axis as it opens.
                motion = pivot.RotateDegrees(p.Axis)
                    .Scale(1, Math.Cos(GhostOpening(age) * 2.13))
                    .RotateDegrees(-p.Axis);
                break;
            case "roll":
                // Belt-like scroll offset instead of a transform.
                var period = p.Frame.H - 4;
                // Returns early with the identity, so the pivot bracketing does not apply to
                // rolling parts.
                return (Affine.Identity, t * 3 * period % period);
            case "pulse":
                // Scales evenly about the pivot by ±Amount at 23 rad/s, scaled by the envelope.
                var pulse = 1 + Math.Sin(age * 23) * p.Amount * envelope;
                motion = pivot.Scale(pulse, pulse);
                break;
            case "openlid":
                // Stretches along the part's axis by up to 10% as GhostOpening reaches 1.
                motion = pivot.RotateDegrees(p.Axis).Scale(1, 1 + GhostOpening(age) * 0.1).RotateDegrees(-p.Axis);
                break;
            case "lift":
                // Lowers by up to 12 and tilts by up to 4 degrees, both following GhostOpening.
                motion = pivot.Translate(0, GhostOpening(age) * 12).RotateDegrees(GhostOpening(age) * 4);
                break;
            case "record":
                // Spins on a foreshortened ellipse (46% tall) about the part's axis.
                motion = pivot.RotateDegrees(p.Axis).Scale(1, 0.46).Rotate(angle).Scale(1, 2.1739130434782608)
                    .RotateDegrees(-p.Axis);
                break;
            case "pluck":
                // Fast sideways vibration at 70 rad/s, damped by e^(−1.2·age).
                motion = pivot.Translate(Math.Sin(age * 70) * Math.Exp(-age * 1.2) * p.Amount * envelope, 0);
                break;
            case "pipe":
                // Vertical stretch of ±Amount at 10 rad/s, scaled by the envelope.
                motion = pivot.Scale(1, 1 + Math.Sin(age * 10) * p.Amount * envelope);
                break;
            case "pressglow":
                // Same upward bounce as press, but slower at 8 rad/s.
                motion = pivot.Translate(0, -Math.Abs(Math.Sin(age * 8)) * p.Amount * envelope);
                break;
            default:
                // Unknown modes get the pivot translation alone, which cancels to no motion at the
                // end.
                motion = pivot;
                break;
        }
        return (motion.Translate(-p.Pivot.X, -p.Pivot.Y), null);
    }

    /// <summary>Path of the candy battle part catalogue.</summary>
    public static string? CandyPartsPath { get; set; }

    /// <summary>
    /// Caches the result on first read, an empty one included, so CandyPartsPath must be set before
    /// then; only candy battle parts are kept.
    /// </summary>
    public static IReadOnlyList<CandyPart> CandyParts
        => candyParts ??= CandyPartsPath is { } path && File.Exists(path)
            ? ParseCandyParts(File.ReadAllText(path)).Where(p => p.Dock == "dock-candy-battle").ToArray()
            : Array.Empty<CandyPart>();

    public static IReadOnlyList<CandyPart> ParseCandyParts(string json)
    {
        using var toys = JsonDocument.Parse(json);
        var parts = new List<CandyPart>();
        foreach (var part in toys.RootElement.EnumerateArray())
        {
            // Same numeric reader as the ghost parser, scoped to the current element.
            double[] Numbers(string name) => part.GetProperty(name).EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var p = Numbers("pivot");
            var r = Numbers("rect");
            // Outline points that are not exactly two numbers are dropped instead of failing the
            // parse.
            var outline = part.GetProperty("outline").EnumerateArray()
                .Select(static q => q.EnumerateArray().Select(static x => x.GetDouble()).ToArray())
                .Where(static q => q.Length == 2).Select(static q => (q[0], q[1])).ToArray();
            // Interior is optional and used only when it is an array, which must then hold four
            // numbers.
            Box? interior = part.TryGetProperty("interior", out var iv) && iv.ValueKind == JsonValueKind.Array
                ? new Box(iv[0].GetDouble(), iv[1].GetDouble(), iv[2].GetDouble(), iv[3].GetDouble()) : null;
            parts.Add(new CandyPart(part.GetProperty("dock").GetString()!, part.GetProperty("name").GetString()!,
                part.GetProperty("trigger").GetString()!, part.GetProperty("mode").GetString()!,
                part.GetProperty("resource").GetString()!, (p[0], p[1]), new Box(r[0], r[1], r[2], r[3]),
                part.GetProperty("amount").GetDouble(), part.GetProperty("delay").GetDouble(),
                part.GetProperty("axis").GetDouble(), outline, interior));
        }
        return parts;
    }

    public sealed record CandyPart(string Dock, string Name, string Trigger, string Mode, string Resource,
        (double X, double Y) Pivot, Box Frame, double Amount, double Delay, double Axis,
        (double X, double Y)[] Outline, Box? Interior)
    {
        /// <summary>
        /// Strike parts last 1.1 s, music parts 5 s and any other trigger 3 s, minus the delay.
        /// </summary>
        public double Duration => (Trigger == "music" ? MusicSeconds : Trigger == "strike" ? 1.1 : UtilitySeconds) - Delay;
    }

    /// <summary>
    /// Eased edges: in over 0.15 s and out over the last 0.35 s.
    /// </summary>
    public static double CandyEnvelope(double age, double duration)
        => age <= 0 || age >= duration ? 0 : Smooth(age / 0.15) * Smooth((duration - age) / 0.35);

    /// <summary>
    /// Candy variant of GhostOpening: eased over 0.7 s, held until 1.85 s, eased shut over the last
    /// 1.15 s.
    /// </summary>
    public static double CandyOpening(double age)
    {
        if (age <= 0 || age >= UtilitySeconds) return 0;
        if (age < 0.7) return Smooth(age / 0.7);
        if (age < 1.85) return 1;
        return Smooth((UtilitySeconds - age) / 1.15);
    }

    public static List<(CandyPart Part, double Age)> CandyActive(IEnumerable<CandyPart> parts, string dock,
        double music, double reminder, double chest, double strike)
    {
        var active = new List<(CandyPart, double)>();
        foreach (var p in parts)
        {
            if (p.Dock != dock) continue;
            // An unrecognised trigger maps to −1, so such parts are never active.
            var ageAt = p.Trigger switch { "music" => music, "reminder" => reminder, "chest" => chest, "strike" => strike, _ => -1.0 };
            if (ageAt < 0) continue;
            var age = ageAt - p.Delay;
            if (age > 0 && age < p.Duration) active.Add((p, age));
        }
        return active;
    }

    /// <summary>Mallets swing out and back by Amount; records spin on an ellipse
    /// matching the frame's aspect (at least 0.15).</summary>
    public static Affine CandyMotion(CandyPart p, double age)
    {
        // t is the part's progress through its own duration, capped at 1.
        var t = Math.Min(1, age / p.Duration);
        var angle = Smooth(t) * Math.Tau * p.Amount;
        var pivot = Affine.Identity.Translate(p.Pivot.X, p.Pivot.Y);
        Affine motion;
        switch (p.Mode)
        {
            case "mallet":
                // The sine of eased progress swings the mallet out to Amount radians at
                // mid-duration and back to rest.
                motion = pivot.Rotate(-Math.Sin(Smooth(t) * Math.PI) * p.Amount);
                break;
            case "record":
                // Frame W 83 and H 43 give 40 / 80 = 0.5; a very flat frame still gets at least
                // 0.15.
                var squeeze = Math.Max(0.15, (p.Frame.H - 3) / (p.Frame.W - 3));
                // Negative angle makes candy records turn the opposite way to ghost records.
                motion = pivot.Scale(1, squeeze).Rotate(-angle).Scale(1, 1 / squeeze);
                break;
            default:
                motion = pivot;
                break;
        }
        return motion.Translate(-p.Pivot.X, -p.Pivot.Y);
    }

    /// <summary>Decaying 1.6-second vapour/trail envelope:
    /// (1-t/1.6)^2 × min(1, t/0.045).</summary>
    public const double PhantomSeconds = 1.6;

    /// <summary>
    /// Ramps in over 0.045 s, then falls off quadratically; age 0.8 gives 0.5² = 0.25.
    /// </summary>
    public static double PhantomOpacity(double age)
        => age < 0 || age >= PhantomSeconds
            ? 0 : Math.Pow(1 - age / PhantomSeconds, 2) * Math.Min(1, age / 0.045);

    /// <returns>null until trail ghost i has started (0.11 s per index).</returns>
    public static (double Dx, double Dy, double Opacity)? PhantomTrail(double age, int index)
    {
        // Trail ghost i starts 0.11·i s late; before that its age clamps to 0 and it returns null.
        var ghostAge = Math.Max(0, age - index * 0.11);
        if (ghostAge <= 0) return null;
        // Later ghosts drift faster; index 1 at 0.61 s has age 0.5, moves by (−9, 10.5), and has
        // opacity ≈ 0.383 × 2 × 0.12 ≈ 0.092, scaled from the overall age rather than its own.
        return (-ghostAge * (12 + index * 6), ghostAge * (14 + index * 7), PhantomOpacity(age) * (3 - index) * 0.12);
    }

    /// <summary>Four vapour puffs; returns each circle's absolute position at age.</summary>
    public static (
        (double X, double Y) Upper, (double X, double Y) Middle, (double X, double Y) Lower, (double X, double Y) Tail)
        PhantomVapour(double age, int index)
    {
        // The first value starts at 386 + 10 per index and drops by 12 per second of age.
        var x = 386 + index * 10 - age * 12;
        // The second value starts at 217, or 229 for odd indices, and grows by 19 per second; the
        // other puffs are fixed offsets from this pair.
        var y = 217 + index % 2 * 12 + age * 19;
        return ((x, y), (x - 12, y + 13), (x + 8, y + 28), (x - 5, y + 40));
    }

    /// <summary>
    /// Backing caches for CandyParts and GhostParts, null until their first load.
    /// </summary>
    private static IReadOnlyList<CandyPart>? candyParts;
    private static IReadOnlyList<GhostPart>? ghostParts;
}
