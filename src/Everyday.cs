/*
 * Supplies stateless helpers and constants for the companion's everyday animation. They derive
 * frame indices for the sleep, walk and pickup sequences from elapsed seconds, compute a breathing
 * curve and test drag distance. They also parse per-skin offsets from JSON and place a figure
 * inside a unit cell. Callers pass elapsed time or boxes and get back indices, fractions or a new
 * Box.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>Everyday animation timing, frame counts, per-skin offsets and placement.</summary>
public static class Everyday
{
    public const double SleepAfter = 90;           // seconds of stillness before the pet dozes off
    public const double SleepFrame = 0.8;          // seconds per drowsy frame
    public const double SleepFade = 0.25;          // seconds to and from the doze
    public const double WalkFrameSeconds = 0.10;   // ten frames a second
    public const double BreathSeconds = 4.8;
    public const double BreathRise = 0.006;        // of a window height

    /// <summary>
    /// Frames per named sequence; the sleep count of 6 matches the modulo in SleepIndex.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Counts = new Dictionary<string, int>
    {
        ["idle"] = 6, ["sleep"] = 6, ["drag-release"] = 6,
        ["walk-left"] = 8, ["walk-right"] = 8,
        ["toy-reminders"] = 5, ["toy-game"] = 5, ["toy-music"] = 5,
        ["toy-mailbox-email"] = 5, ["toy-folder-chest"] = 5, ["toy-ai-voice"] = 5,
        ["toy-striking-target"] = 5
    };
    public static readonly double[] SoftRelease = [0.18, 0.22, 0.50];

    public static bool Sleeps(string folder) => folder is "dino-trex" or "armored-crab" or "frying-pan-knight";

    /// <summary>
    /// Negative time counts as zero; 5.0 s / 0.8 = 6.25 gives 6 % 6 = 0, so the doze loop restarts
    /// every 4.8 s.
    /// </summary>
    public static int SleepIndex(double elapsed) =>
        (int)(Math.Max(0, elapsed) / SleepFrame) % 6;

    /// <summary>
    /// A zero or negative frame count yields frame 0 instead of a modulo by zero; 1.25 s at 0.10 s
    /// per frame with 8 frames gives 12 % 8 = 4.
    /// </summary>
    public static int WalkFrame(double elapsed, int frames) =>
        frames > 0 ? (int)(Math.Max(0, elapsed) / WalkFrameSeconds) % frames : 0;

    /// <summary>
    /// Three pickup steps: frame 0 under 0.14 s, frame 1 under 0.34 s, then frame 2 held from then
    /// on.
    /// </summary>
    public static int PickupIndex(double elapsed) => elapsed < 0.14 ? 0 : elapsed < 0.34 ? 1 : 2;

    /// <summary>
    /// A drag counts when its straight-line distance exceeds 65% of the window height, such as more
    /// than 130 for a window 200 high.
    /// </summary>
    public static bool Substantial(double dx, double dy, double windowHeight) =>
        Math.Sqrt(dx * dx + dy * dy) > windowHeight * 0.65;

    public static double Breath(double elapsed)
    {
        static double Ease(double p) => p * p * (3 - 2 * p);
        // The value follows a smoothstep rise over the first 45% of each 4.8 s cycle, then a
        // slower fall over the remaining 55%; 1.08 s gives phase 0.225, eased input 0.5 and a
        // value of 0.5.
        double phase = Math.Max(0, elapsed) % BreathSeconds / BreathSeconds;
        return phase < 0.45 ? Ease(phase / 0.45) : 1 - Ease((phase - 0.45) / 0.55);
    }

    public static string ToySequence(string kind) => kind == "dance" ? null! : $"toy-{kind}";

    public static Dictionary<string, Dictionary<string, double>> ParseOffsets(string json)
    {
        // Blank text, malformed JSON or a literal null all yield an empty map, so missing offsets
        // never throw.
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(json)
                   ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Fits the figure into a unit cell: the scale follows the rest box's height, is limited by
    /// the group's combined silhouette and, when an offset is given, by the air above the feet.
    /// Returns null when the anchor box has no height.
    /// </summary>
    public static Box? Place(Box anchor, IReadOnlyList<Box> group, Box rest, double? offset)
    {
        if (anchor.H <= 0) return null;
        var restQuad = Quad(rest);
        var feet = Quad(anchor);
        // the silhouette across the whole group, flipped unit space
        var silhouette = group.Select(Quad)
            .Aggregate(feet, (x, g) => (Math.Min(x.X, g.X), Math.Min(x.Y, g.Y),
                             Math.Max(x.Right, g.Right), Math.Max(x.Bottom, g.Bottom)));
        // Starts from rest height over anchor height, then caps the size so the silhouette spans
        // at most 0.97 of the cell each way; rest 0.5 over anchor 0.8 gives 0.625, which is kept
        // for a 0.9-wide silhouette since 0.97 / 0.9 ≈ 1.08.
        double size = rest.H / anchor.H;
        size = Math.Min(size, Math.Min(
            .97 / Math.Max(.001, silhouette.Right - silhouette.X), .97 / Math.Max(.001, silhouette.Bottom - silhouette.Y)));
        double offsetUnit = offset ?? 0;
        double headroom = Math.Min(.015, restQuad.Y / 4);   // breathing air above the feet
        double dx, dy;
        if (offset is double offsetFrac)
        {
            // The ground line sits offsetFrac above the anchor's flipped top. The silhouette below
            // that line must fit between the rest box's top and 0.985, and any part above it must
            // fit under the rest box's top less the headroom.
            double groundY = feet.Y - offsetFrac;
            size = Math.Min(size, (.985 - restQuad.Y) / Math.Max(.001, silhouette.Bottom - groundY));
            if (groundY > silhouette.Y)
                size = Math.Min(size,
                    Math.Max(.001, restQuad.Y - headroom) / (groundY - silhouette.Y));
        }
        // stay horizontally centred; slide only as far as the silhouette allows
        dx = Math.Min(.985 - silhouette.Right * size, Math.Max(.015 - silhouette.X * size, (restQuad.X + restQuad.Right) / 2 - (feet.X + feet.Right) / 2 * size));
        // Vertically, the scaled anchor top is aligned with the rest box's top and shifted by the
        // scaled offset, then clamped between the headroom and 0.985; when both bounds conflict,
        // the outer Min wins.
        dy = Math.Min(.985 - silhouette.Bottom * size, Math.Max(headroom - silhouette.Y * size, restQuad.Y - feet.Y * size + offsetUnit * size));
        // dy is measured in flipped space, so the box's Y converts back as 1 - dy - size.
        return new Box(dx, 1 - dy - size, size, size);
    }

    /// <summary>Box → (left, top, right, bottom) with y flipped, unit space.</summary>
    internal static (double X, double Y, double Right, double Bottom) Quad(Box b) =>
        (b.X, 1 - b.MaxY, b.MaxX, 1 - b.Y);
}
