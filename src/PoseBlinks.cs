/*
 * Holds pure helpers for character pose images. PoseBlinks reads per-character eye data from JSON
 * into Fit and resolves a pose role to a stored key through aliases. It also checks eye entries,
 * keeps a fixed eye table for the T-rex, blends RGBA byte buffers and draws random blink waits.
 * PosePresentation decides which pose paths may be shown as stills and derives a size limit from a
 * pose's visible bounds. It then computes where a pose sits in a unit frame, and Moved maps a box
 * through that placement.
 */
using System.Text.Json;

namespace CompanionDock;

/// <summary>
/// Pure policy and image helpers for sprite blinks.
/// </summary>
public static class PoseBlinks
{
    /// <summary>
    /// Poses maps a stored pose key to its eye entries, and Aliases redirects a role key to a
    /// stored key before any lookup.
    /// </summary>
    public sealed class Fit
    {
        public double[][] Tiles { get; set; } = [];

        public Dictionary<string, double[][]> Poses { get; set; } = [];

        public Dictionary<string, string>? Aliases { get; set; }

        public string[]? TileSources { get; set; }

        public double[][][]? FrameTiles { get; set; }
    }

    public readonly record struct TrexEye(
        bool Far,
        double X,
        double Y,
        double Sx,
        double Sy,
        double Angle = 0);

    public const double HalfEnds = 0.08;
    public const double ClosedEnds = 0.26;
    public const double Done = 0.36;

    public static readonly IReadOnlyDictionary<string, TrexEye[]> Trex =
        new Dictionary<string, TrexEye[]>
        {
            ["idle-left"] = [new(false, 237, 187, .67, .72), new(true, 186, 165, .67, .72, 8)],
            ["idle-right"] = [new(false, 289, 162, -.63, .66), new(true, 345, 151, -.28, .42, -12)],
            ["happy"] =
            [
                new(false, 235, 160, -.57, .64),
                new(false, 309, 180, .40, .58, 17),
            ],
            ["curious"] =
            [
                new(false, 231, 162, -.50, .69, 12),
                new(false, 295, 205, .68, .61, 26),
            ],
            ["thinking"] =
            [
                new(false, 232, 165, -.63, .65, -8),
                new(false, 296, 148, .29, .48, -24),
            ],
            ["relaxed"] =
            [
                new(false, 298, 198, .62, .62, 16),
                new(false, 222, 170, -.48, .58, 6),
            ],
            ["wink-and-peace-sign"] = [new(false, 226, 169, -.58, .61, 8)],
        };

    /// <summary>
    /// Property names match case-insensitively. A null result becomes an empty dictionary, and
    /// entries whose key starts with "jewel-" are dropped.
    /// </summary>
    public static Dictionary<string, Fit> Parse(string json)
    {
        var parsed = JsonSerializer.Deserialize<Dictionary<string, Fit>>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? [];

        return parsed
            .Where(kv => !kv.Key.StartsWith("jewel-", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>
    /// Falls back to the key itself when no alias exists.
    /// </summary>
    public static string Alias(Fit fit, string key) =>
        fit.Aliases is not null && fit.Aliases.TryGetValue(key, out var stored)
            ? stored
            : key;

    /// <summary>
    /// Returns the unaliased role key when its aliased form has eye data, else null. Neutral and
    /// flight-rest roles of a dinosaur, or of a fit with idle data, prefer idle-side and fall back
    /// to standing-or-base-idle. Other roles lose their side suffix and are renamed, so peace-left
    /// becomes wink-and-peace-sign.
    /// </summary>
    public static string? Key(Fit fit, string role, bool dinosaur)
    {
        var neutral = role is "neutral-left" or "neutral-right"
            or "flight-rest-left" or "flight-rest-right";

        if ((dinosaur
            || fit.Poses.ContainsKey("idle-left")
            || fit.Poses.ContainsKey("idle-right"))
            && neutral)
        {
            var side = role.EndsWith("left", StringComparison.Ordinal)
                ? "left"
                : "right";
            var directional = $"idle-{side}";

            role = fit.Poses.ContainsKey(Alias(fit, directional))
                ? directional
                : "standing-or-base-idle";
        }
        else
        {
            // Checks -left before -right, so one trailing suffix is removed: happy-right becomes
            // happy.
            foreach (var suffix in new[] { "-left", "-right" })
            {
                if (role.EndsWith(suffix, StringComparison.Ordinal))
                {
                    role = role[..^suffix.Length];
                }
            }

            role = role switch
            {
                "neutral" or "flight-rest" => "standing-or-base-idle",
                "peace" => "wink-and-peace-sign",
                _ => role,
            };
        }

        return fit.Poses.ContainsKey(Alias(fit, role)) ? role : null;
    }

    public static double[][] Eyes(Fit fit, string key) =>
        fit.Poses.TryGetValue(Alias(fit, key), out var eyes) ? eyes : [];

    /// <summary>
    /// Passes only when there is at least one eye and the caller's tile count equals
    /// fit.Tiles.Length. Each eye must also have six numbers whose first is a whole tile index in
    /// 0..tiles-1. With 3 tiles, 2.0 passes while 2.5 and 3 fail.
    /// </summary>
    public static bool Valid(Fit fit, double[][] eyes, int tiles) =>
        eyes.Length is not 0
        && tiles == fit.Tiles.Length
        && eyes.All(e => e.Length == 6 && e[0] >= 0 && e[0] < tiles && (int)e[0] == e[0]);

    /// <summary>
    /// Unlike Key, Replace removes -left and -right anywhere in the role. Neutral sides are mapped
    /// first because bare neutral has no Trex entry.
    /// </summary>
    public static string? TrexKey(string role)
    {
        if (role is "neutral-left") return "idle-left";
        if (role is "neutral-right") return "idle-right";

        var c = role.Replace("-left", "").Replace("-right", "");
        if (c is "peace") c = "wink-and-peace-sign";

        return Trex.ContainsKey(c) ? c : null;
    }

    /// <summary>
    /// Picks one of two fixed patches, a centre and half extents, by the far flag.
    /// </summary>
    public static (int CenterX, int CenterY, int HalfWidth, int HalfHeight) TrexPatch(bool far) =>
        far ? (134, 151, 11, 18) : (209, 176, 30, 28);

    /// <summary>
    /// Scales by the height ratio and offsets so the original's horizontal middle and top land on
    /// the placed box's. Original H 100, MidX 50, Y 10 with placed H 200, MidX 300, Y 40 gives
    /// scale 2, X 200, Y 20.
    /// </summary>
    public static (double Scale, double X, double Y) Fitted(Box original, Box placed)
    {
        var s = placed.H / original.H;
        return (s, placed.MidX - original.MidX * s, placed.Y - original.Y * s);
    }

    /// <summary>
    /// Expects w*h RGBA pixels. Each pixel is scaled by r, taken from its normalized distance d to
    /// the centre, where d is 1 at the edge midpoints. r is 1 up to d 0.8 and falls linearly to 0
    /// at d 1, so d 0.9 gives 0.5 and corners beyond the ellipse turn fully transparent. Scaling
    /// alpha together with colour keeps premultiplied pixels consistent.
    /// </summary>
    public static void Feather(byte[] p, int w, int h)
    {
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var dx = ((x + .5) / w) * 2 - 1;
                var dy = ((y + .5) / h) * 2 - 1;
                var r = Math.Clamp((1 - Math.Sqrt(dx * dx + dy * dy)) / .2, 0, 1);

                for (var ch = 0; ch < 4; ch++)
                {
                    var i = (y * w + x) * 4 + ch;
                    p[i] = (byte)Math.Round(p[i] * r);
                }
            }
        }
    }

    /// <summary>
    /// Premultiplied source-atop: colour becomes eye*bodyAlpha + body*(1-eyeAlpha) and body alpha
    /// is kept, so eyes show only where the body is opaque. Eye alpha 255 over body alpha 128, with
    /// reds 200 and 100, gives about 100. Eyes must be at least as long as body.
    /// </summary>
    public static void Atop(byte[] body, byte[] eyes)
    {
        for (var i = 0; i < body.Length; i += 4)
        {
            if (eyes[i + 3] == 0) continue;

            var e = eyes[i + 3] / 255.0;
            var b = body[i + 3] / 255.0;

            for (var c = 0; c < 3; c++)
            {
                body[i + c] = (byte)Math.Round(Math.Min(255, eyes[i + c] * b + body[i + c] * (1 - e)));
            }
        }
    }

    /// <summary>
    /// Premultiplied source-over on all four channels. The Min caps any sum above 255, which only a
    /// colour value larger than its alpha can produce.
    /// </summary>
    public static void Over(byte[] body, byte[] eyes)
    {
        for (var i = 0; i < body.Length; i += 4)
        {
            if (eyes[i + 3] == 0) continue;

            var a = eyes[i + 3] / 255.0;

            for (var c = 0; c < 4; c++)
            {
                body[i + c] = (byte)Math.Round(Math.Min(255, eyes[i + c] + body[i + c] * (1 - a)));
            }
        }
    }

    /// <summary>
    /// Takes the smaller of a 1.4–2.6 draw and a 4–7 draw. Because the first range stays below 4,
    /// the first wait lands in [1.4, 2.6), sooner than any NextWait value in [4, 7).
    /// </summary>
    public static double FirstWait(Random random) =>
        Math.Min(1.4 + random.NextDouble() * 1.2, 4 + random.NextDouble() * 3);

    public static double NextWait(Random random) =>
        4 + random.NextDouble() * 3;
}

/// <summary>Pure still-pose rules and output geometry.</summary>
public static class PosePresentation
{
    /// <summary>
    /// Height is the starting limit SafeHeight lowers, and Bottom is the margin Placement keeps
    /// under the pose, both as fractions of the frame.
    /// </summary>
    public readonly record struct Profile(double Height, double Bottom);

    public static readonly IReadOnlyDictionary<string, Profile> Profiles =
        new Dictionary<string, Profile>
        {
            ["cotton-candy-witch"] = new(.70, .12),
            ["peppermint-knight"] = new(.74, .10),
            ["licorice-rogue"] = new(.68, .12),
            ["lollipop-healer"] = new(.72, .10),
            ["dino-trex"] = new(.62, .16),
            ["dino-ankylosaurus"] = new(.44, .22),
            ["dino-brontosaurus"] = new(.64, .12),
            ["dino-raptor"] = new(.60, .16),
            ["dino-triceratops"] = new(.59, .17),
        };

    public static readonly IReadOnlySet<string> Everyday = new HashSet<string>
    {
        "standing-or-base-idle", "standing-or-base-idle-left",
        "standing-or-base-idle-right", "idle-left", "idle-right",
        "wave-or-greeting", "acknowledge", "thinking", "happy", "dance",
        "dj", "relaxed", "wink-and-peace-sign", "open-window", "read-window",
        "wait-by-window", "impatient-by-window", "point-to-window",
        "settling-or-stopped",
    };

    /// <summary>
    /// Accepts static/ paths whose name is in Everyday, and movement/ paths for walking-* plus two
    /// named moves. Slices 7 and 9 are the prefix lengths, so static/happy yields happy.
    /// </summary>
    public static bool Eligible(string path)
    {
        if (path.StartsWith("static/", StringComparison.Ordinal))
        {
            return Everyday.Contains(path[7..]);
        }

        if (path.StartsWith("movement/", StringComparison.Ordinal))
        {
            var name = path[9..];
            return name.StartsWith("walking-", StringComparison.Ordinal)
                || name is "being-dragged" or "flying-or-other-travel";
        }

        return false;
    }

    /// <summary>
    /// Starts from the profile height and lowers it to 0.9*H/W for each box with positive width, so
    /// a pose drawn at that height is at most 0.9 wide. Profile .62 with a box 300 wide and 150
    /// high gives .45, and no boxes leave the profile height.
    /// </summary>
    public static double SafeHeight(Profile profile, IEnumerable<Box> bounds) =>
        bounds.Where(b => b.W > 0)
            .Aggregate(profile.Height, (height, b) => Math.Min(height, .9 * b.H / b.W));

    /// <summary>
    /// Only the ankylosaurus dance and being-dragged poses are enlarged, by 1.18.
    /// </summary>
    public static double Target(string folder, string path, double safeHeight)
    {
        var scale = folder == "dino-ankylosaurus"
            && path is "static/dance" or "movement/being-dragged"
                ? 1.18
                : 1.00;

        return safeHeight * scale;
    }

    /// <summary>
    /// Returns X and Y offsets with the uniform scale in W and H. Scale is the smallest of three:
    /// reaching the target height, fitting 0.9 wide, or fitting above the bottom margin with 0.04
    /// spare. The box is centred and its base sits at 1-bottom; visible X .2, Y .1, W .4, H .8 with
    /// target .7 and bottom .12 gives scale .875, X .15, Y .0925.
    /// </summary>
    public static Box? Placement(Box visible, double target, double bottom)
    {
        if (visible.W <= 0 || visible.H <= 0) return null;

        var scale = Math.Min(
            target / visible.H,
            Math.Min(.9 / visible.W, (.96 - bottom) / visible.H));

        return new(
            .5 - visible.MidX * scale,
            1 - bottom - visible.MaxY * scale,
            scale,
            scale);
    }

    /// <summary>
    /// Sizes by the idle pose's height so a battle frame keeps the idle scale. It still shrinks so
    /// the frame fits 0.96 wide and (0.96-bottom) tall, and its base is anchored at 0.98 rather
    /// than at 1-bottom.
    /// </summary>
    public static Box? BattlePlacement(Box frame, Box idle, double safeHeight, double bottom)
    {
        if (idle.H <= 0 || frame.W <= 0 || frame.H <= 0) return null;

        var scale = Math.Min(
            safeHeight / idle.H,
            Math.Min(.96 / frame.W, (.96 - bottom) / frame.H));

        return new(
            .5 - frame.MidX * scale,
            .98 - frame.MaxY * scale,
            scale,
            scale);
    }

    /// <summary>
    /// Maps a box in source units into the frame through a placement from Placement or
    /// BattlePlacement, whose W and H carry the scale.
    /// </summary>
    public static Box Moved(Box visible, Box rect) => new(
        rect.X + visible.X * rect.W,
        rect.Y + visible.Y * rect.H,
        visible.W * rect.W,
        visible.H * rect.H);
}
