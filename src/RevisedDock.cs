/*
 * Loads dock entries from JSON, tests pointer positions against their stations, and supplies
 * easing curves for their animations. Load reads the mechanics files before the listing files.
 * Each moving-part shape is converted from native plate coordinates into base coordinates and
 * passed through Correct. Each listing entry is then paired with the layout that has the same key.
 * An instance maps a DockRegion to a station name and looks up the rectangle or outline stored
 * under that name. The static helpers need no instance: they map coordinates, test polygons,
 * compute timing curves and clean alpha in pixel bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Path = System.IO.Path;

namespace CompanionDock;

/// <summary>
/// Instances come only from Load, because the constructor is private. Each instance is immutable
/// once built.
/// </summary>
public sealed class RevisedDock
{
    /// <summary>
    /// Hit tests the regions in this order and returns the first match. Where two station
    /// rectangles overlap, the earlier region wins, so Mailbox takes precedence over Voice.
    /// </summary>
    public static readonly DockRegion[] HitOrder = { DockRegion.Mailbox, DockRegion.Voice,
        DockRegion.Reminder, DockRegion.Clipboard, DockRegion.ArcadeLeft, DockRegion.Bag, DockRegion.Boombox };

    public const double PlaySeconds = 2.7;

    public static readonly (double x, double y)[] StandingFloor = {
        (68, 180), (100, 145), (155, 118), (185, 94), (255, 94), (285, 118),
        (340, 145), (372, 180), (340, 215), (285, 238), (155, 238), (100, 215) };

    /// <summary>
    /// These are file stems in the form Load expects, since Load appends ".json" to each one.
    /// Within one call, an entry in a later file replaces an earlier entry with the same key.
    /// </summary>
    public static readonly string[] Listings = { "mailvoice-docks", "toybox-mailvoice-docks", "jewel-mailvoice-docks",
        "robot-mailvoice-docks", "candy-mailvoice-docks", "anime-mailvoice-docks", "ghost-mailvoice-docks",
        "haunted-mailvoice-docks", "dinosaur-mailvoice-docks", "sea-culinary-mailvoice-docks" };

    public static readonly string[] Mechanics = { "toybox-mechanics", "guardian-mechanics", "jewel-mechanics",
        "robot-mechanics", "candy-mechanics", "anime-mechanics", "ghost-mechanics", "haunted-revised-mechanics",
        "dinosaur-mechanics", "sea-culinary-mechanics" };

    /// <summary>
    /// The ordinal comparer makes membership exact and case-sensitive.
    /// </summary>
    public static readonly HashSet<string> IntactMailboxes = new(StringComparer.Ordinal)
    {
        "ghost-pirates-brute-companion",
        "candy-gummy-brawler-companion",
        "candy-peppermint-knight-companion",
        "torq-companion"
    };

    public static readonly (double x, double y, double w, double h) MailboxRegion = (180, 0, 310, 235);

    public static readonly IReadOnlyDictionary<string, (double x, double y, double w, double h)> ClosedChests =
        new Dictionary<string, (double, double, double, double)>
        {
            ["halloween-lantern-ghost-companion"] = (690, 0, 250, 260),
            ["halloween-pumpkin-brawler-companion"] = (690, 0, 280, 265),
            ["halloween-thorn-creature-companion"] = (670, 0, 270, 260),
            ["dinosaur-ankylosaurus-companion"] = (680, 0, 300, 275),
            ["dinosaur-brontosaurus-companion"] = (680, 0, 300, 280)
        };

    public string Key { get; }
    public string Resource { get; }
    public string Skin { get; }
    public string Title { get; }
    /// <summary>
    /// Keyed by the station names that Name returns. Load stores these values exactly as the
    /// listing gives them; they are not converted through Rect.
    /// </summary>
    public IReadOnlyDictionary<string, Box> Rects { get; }
    /// <summary>
    /// Each polygon is kept unconverted, like Rects. A polygon counts as an outline only when it
    /// has at least three points.
    /// </summary>
    public IReadOnlyDictionary<string, (double x, double y)[]> Foreground { get; }
    /// <summary>
    /// Holds null when no mechanics entry shares this Key, because Load uses GetValueOrDefault.
    /// </summary>
    public MechLayout Layout { get; }

    private RevisedDock(string key, string resource, string skin, string title,
        IReadOnlyDictionary<string, Box> rects, IReadOnlyDictionary<string, (double, double)[]> foreground,
        MechLayout layout)
    {
        Key = key;
        Resource = resource;
        Skin = skin;
        Title = title;
        Rects = rects;
        Foreground = foreground;
        Layout = layout;
    }

    /// <summary>
    /// Returns the property name under which a station appears in a listing's "rects" and
    /// "foreground" objects. Any region not listed here yields null, so Frame, Outline and Hit
    /// ignore it.
    /// </summary>
    public static string? Name(DockRegion kind) => kind switch
    {
        DockRegion.ArcadeLeft => "game",
        DockRegion.Reminder => "reminder",
        DockRegion.Bag => "bag",
        DockRegion.Mailbox => "mail",
        DockRegion.Voice => "voice",
        DockRegion.Clipboard => "clipboard",
        DockRegion.Boombox => "music",
        _ => null
    };

    /// <summary>
    /// Yields null when the region has no name or the listing gave it no four-number rectangle.
    /// </summary>
    public Box? Frame(DockRegion kind) =>
        Name(kind) is { } name && Rects.TryGetValue(name, out var rect) ? rect : null;

    public DockRegion? Hit(double x, double y)
    {
        foreach (var kind in HitOrder)
        {
            // The loop stops at the first containing rectangle. A point inside no station
            // rectangle returns null.
            if (Frame(kind) is { } rect && rect.Contains(x, y)) return kind;
        }

        return null;
    }

    /// <summary>
    /// A new filtered array is built on every access. A station is included only when its outline
    /// has at least three points, the same condition Outline checks.
    /// </summary>
    public IReadOnlyList<DockRegion> ForegroundKinds => new[]
    {
        DockRegion.ArcadeLeft, DockRegion.Reminder, DockRegion.Bag, DockRegion.Mailbox,
        DockRegion.Voice, DockRegion.Clipboard, DockRegion.Boombox
    }.Where(k => Name(k) is { } name && Foreground.TryGetValue(name, out var points) && points.Length >= 3).ToArray();

    public (double x, double y)[]? Outline(DockRegion kind) =>
        Name(kind) is { } name && Foreground.TryGetValue(name, out var points) && points.Length >= 3 ? points : null;

    /// <summary>
    /// The null-forgiving operator is justified because ForegroundKinds keeps exactly the regions
    /// for which Outline returns a polygon.
    /// </summary>
    public bool ForegroundContains(double x, double y) =>
        ForegroundKinds.Any(k => Inside(Outline(k)!, x, y));

    /// <summary>
    /// Uses even-odd ray casting: each edge that crosses the horizontal line through y, to the
    /// right of x, flips the result. An empty polygon returns false. The straddle test guarantees
    /// yi differs from yj, so the division is never by zero. For the square
    /// (0,0),(10,0),(10,10),(0,10) and the point (5,5), only the edge at x=10 counts, so the result
    /// is true.
    /// </summary>
    public static bool Inside(IReadOnlyList<(double x, double y)> polygon, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (xi, yi) = polygon[i];
            var (xj, yj) = polygon[j];
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }

        return inside;
    }

    /// <summary>
    /// The boundary must be non-empty, because boundary[0] is read first.
    /// </summary>
    public static (double x, double y) Clamp(IReadOnlyList<(double x, double y)> boundary, double x, double y)
    {
        if (Inside(boundary, x, y)) return (x, y);

        var best = boundary[0];
        var bestDistance = double.MaxValue;
        for (var i = 0; i < boundary.Count; i++)
        {
            var a = boundary[i];
            var b = boundary[(i + 1) % boundary.Count];
            var dx = b.x - a.x;
            var dy = b.y - a.y;
            // The point is projected onto segment a-b, with t clamped to the segment. The 0.001
            // floor covers repeated vertices: there dx and dy are zero, so t is 0 and the
            // projection is a itself.
            var t = Math.Clamp(((x - a.x) * dx + (y - a.y) * dy) / Math.Max(0.001, dx * dx + dy * dy), 0, 1);
            var projected = (a.x + t * dx, a.y + t * dy);
            var distance = Math.Sqrt(Math.Pow(projected.Item1 - x, 2) + Math.Pow(projected.Item2 - y, 2));
            if (distance < bestDistance) { best = projected; bestDistance = distance; }
        }

        // The nearest edge point is moved 2% toward the vertex average so the result sits just off
        // the edge. For the square 0..10 and the point (15,5), the nearest point (10,5) becomes
        // (9.9,5).
        var center = (x: boundary.Average(p => p.x), y: boundary.Average(p => p.y));
        return (best.Item1 * 0.98 + center.x * 0.02, best.Item2 * 0.98 + center.y * 0.02);
    }

    // Native points are a 1100x733 plate scaled to the 440x303 docking base.
    public static (double x, double y) Point(double x, double y) => (x * 0.4, 338 - y * 303.0 / 733.0);

    /// <summary>
    /// Because of the flip, the native bottom edge y+h becomes the box's smaller y. The native
    /// rectangle (180,0,310,235) becomes roughly (72, 240.86, 124, 97.14).
    /// </summary>
    public static Box Rect(double x, double y, double w, double h) =>
        new(x * 0.4, 338 - (y + h) * 303.0 / 733.0, w * 0.4, h * 303.0 / 733.0);

    /// <summary>
    /// These names differ from those in Name; Bag, for instance, is "striking-target" here but
    /// "bag" there.
    /// </summary>
    public static string? SequenceName(DockRegion kind) => kind switch
    {
        DockRegion.Mailbox => "mailbox-email",
        DockRegion.Clipboard => "folder-chest",
        DockRegion.Voice => "ai-voice",
        DockRegion.Bag => "striking-target",
        DockRegion.ArcadeLeft => "game",
        DockRegion.Reminder => "reminders",
        DockRegion.Boombox => "music",
        _ => null
    };

    public static IReadOnlyDictionary<string, RevisedDock> Load(
        string folder,
        IEnumerable<string> listings,
        IEnumerable<string> mechanics)
    {
        var result = new Dictionary<string, RevisedDock>();
        var layouts = new Dictionary<string, MechLayout>();

        // Mechanics are read first so that each listing entry can look up its layout by key.
        // Missing files are skipped. An entry that ReadLayout rejects is dropped instead of
        // stopping the load.
        foreach (var file in mechanics)
        {
            var path = Path.Combine(folder, file + ".json");
            if (!File.Exists(path)) continue;
            using var config = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
            foreach (var entry in config.RootElement.EnumerateArray())
            {
                if (ReadLayout(entry) is { } layout) layouts[layout.Key] = layout;
            }
        }

        foreach (var file in listings)
        {
            var path = Path.Combine(folder, file + ".json");
            if (!File.Exists(path)) continue;
            // The root must be a JSON array. A listing entry that lacks key, rects, resource, skin
            // or title makes GetProperty throw, and nothing here catches that.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var key = e.GetProperty("key").GetString()!;
                var rects = new Dictionary<string, Box>();
                foreach (var r in e.GetProperty("rects").EnumerateObject())
                {
                    var v = r.Value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    // Entries that do not hold exactly four numbers are left out without an error.
                    if (v.Length == 4) rects[r.Name] = new Box(v[0], v[1], v[2], v[3]);
                }
                var foreground = new Dictionary<string, (double, double)[]>();
                if (e.TryGetProperty("foreground", out var fg) && fg.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // Passing false keeps foreground points in the listing's own coordinates,
                    // unlike mechanics shapes.
                    foreach (var p in fg.EnumerateObject()) foreground[p.Name] = Points(p.Value, false);
                }
                // A JSON null title becomes an empty string.
                result[key] = new RevisedDock(key, e.GetProperty("resource").GetString()!,
                    e.GetProperty("skin").GetString()!, e.GetProperty("title").GetString() ?? "", rects, foreground, layouts.GetValueOrDefault(key)!);
            }
        }

        return result;
    }

    /// <summary>
    /// Pairs that do not hold exactly two numbers are discarded. When artwork is true, each pair is
    /// mapped from native plate coordinates through Point.
    /// </summary>
    private static (double x, double y)[] Points(System.Text.Json.JsonElement list, bool artwork) =>
        list.EnumerateArray()
            .Select(p => p.EnumerateArray().Select(e => e.GetDouble()).ToArray())
            .Where(p => p.Length == 2)
            .Select(p => artwork ? Point(p[0], p[1]) : (p[0], p[1]))
            .ToArray();

    /// <summary>
    /// Needs at least four numbers, or it throws IndexOutOfRangeException, which ReadLayout
    /// catches.
    /// </summary>
    private static Box RectOf(System.Text.Json.JsonElement e)
    {
        var d = e.EnumerateArray().Select(x => x.GetDouble()).ToArray();
        return Rect(d[0], d[1], d[2], d[3]);
    }

    /// <summary>
    /// A property set to JSON null counts as absent.
    /// </summary>
    private static bool Has(System.Text.Json.JsonElement e, string name, out System.Text.Json.JsonElement value) =>
        e.TryGetProperty(name, out value) && value.ValueKind != System.Text.Json.JsonValueKind.Null;

    private static MechPiece Piece(System.Text.Json.JsonElement p)
    {
        // The pivot is required and must hold two numbers; a missing or short pivot throws.
        var pivot = p.GetProperty("pivot").EnumerateArray().Select(e => e.GetDouble()).ToArray();
        var points = Has(p, "points", out var pointsElement) ? Points(pointsElement, true) : Array.Empty<(double, double)>();
        return new MechPiece(
            points,
            Has(p, "oval", out var oval) ? RectOf(oval) : null,
            Point(pivot[0], pivot[1]),
            Has(p, "patch", out var patch) ? RectOf(patch) : null,
            Has(p, "clearAbove", out var above) ? Point(0, above.GetDouble()).Item2 : null,
            null);
    }
    /// <summary>
    /// The key, plate, music, flag, receiver, target, lid and joystick properties are required.
    /// Missing properties, wrong JSON kinds and short arrays all turn into null. Any other
    /// exception propagates.
    /// </summary>
    private static MechLayout? ReadLayout(System.Text.Json.JsonElement l)
    {
        try
        {
            var key = l.GetProperty("key").GetString()!;
            var plate = l.GetProperty("plate").GetString()!;
            var music = l.GetProperty("music").GetString()!;
            IReadOnlyList<MechPiece> pieces(string name) => Has(l, name, out var v)
                ? v.EnumerateArray().Select(Piece).ToArray() : Array.Empty<MechPiece>();
            IReadOnlyList<(double x, double y)> polygon(string name) => Has(l, name, out var v)
                ? Points(v, true) : Array.Empty<(double, double)>();
            return Correct(new MechLayout(key, plate, music, Has(l, "theme", out var theme) ? theme.GetString() : null,
                Piece(l.GetProperty("flag")), Piece(l.GetProperty("receiver")), Piece(l.GetProperty("target")),
                Piece(l.GetProperty("lid")), Piece(l.GetProperty("joystick")),
                pieces("bells"), pieces("buttons"), polygon("hinge"), polygon("screen"),
                Has(l, "discs", out var discs) ? discs.EnumerateArray().Select(RectOf).ToArray() : Array.Empty<Box>()));
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException) { return null; }
    }

    public static MechLayout Correct(MechLayout l)
    {
        // When StrikingToyContours has points for this key, they replace the target outline after
        // native conversion, and the oval is dropped.
        var target = StrikingToyContours.Points.TryGetValue(l.Key, out var points)
            ? l.Target with { Points = points.Select(p => Point(p.x, p.y)).ToArray(), Oval = null }
            : l.Target;
        // Every layout loses its target patch and gets an edge padding of 0.35, whether or not a
        // contour was found.
        target = target with { Patch = null, EdgePadding = 0.35 };

        // For the keys listed here, the flag shape is replaced. The first two shapes are in
        // reference coordinates and the other two in native coordinates. Any other key keeps the
        // flag it was loaded with.
        var flag = l.Key switch
        {
            "halloween-pumpkin-brawler-companion" => Reference(new (double x, double y)[]{(225,10),(246,4),(249,22),(238,28),(240,52),(229,55),(226,29)}, (235,54)),
            "dinosaur-trex-companion" => Reference(new (double x, double y)[]{(238,22),(250,20),(267,24),(277,31),(276,42),(267,52),(252,53),(251,65),(240,64)}, (246,63)),
            "halloween-scarecrow-captain-companion" => Native(new (double x, double y)[]{(342,20),(380,6),(381,32),(356,41),(357,82),(354,94),(343,98),(338,88)}, (350,86)),
            "halloween-thorn-creature-companion" => Native(new (double x, double y)[]{(321,20),(348,14),(350,36),(332,43),(335,97),(331,113),(321,116),(314,108),(318,96)}, (327,103)),
            _ => l.Flag
        };

        return l with { Target = target, Flag = flag };
    }

    /// <summary>
    /// Builds a piece that has only points and a pivot, both mapped from native coordinates through
    /// Point.
    /// </summary>
    internal static MechPiece Native(
        (double x, double y)[] points,
        (double x, double y) pivot) => new(
        points.Select(p => Point(p.x, p.y)).ToArray(),
        null,
        Point(pivot.x, pivot.y),
        null,
        null,
        null);

    /// <summary>
    /// Rescales from a 720x479 reference image to the 1100x733 plate before calling Native. For
    /// example, (225,10) becomes (343.75, 15.30), which ends up at about (137.5, 331.67).
    /// </summary>
    internal static MechPiece Reference(
        (double x, double y)[] points,
        (double x, double y) pivot) => Native(points.Select(p => (p.x * 1100.0 / 720.0, p.y * 733.0 / 479.0)).ToArray(),
            (pivot.x * 1100.0 / 720.0, pivot.y * 733.0 / 479.0));

    /// <summary>
    /// Rises over the first 0.16 of age, holds at 1 until 0.32, then falls to zero by 0.52. Age
    /// 0.08 gives 0.5, age 0.42 gives 0.5, and any negative age gives 0.
    /// </summary>
    public static double ClosedChestBlend(double age)
    {
        double Ease(double v) { var t = Math.Clamp(v, 0, 1); return t * t * (3 - 2 * t); }
        return Ease(age / 0.16) * (1 - Ease((age - 0.32) / 0.20));
    }

    /// <summary>
    /// Pixels are read as four-byte groups with alpha last; trailing bytes that do not fill a group
    /// are skipped. Alpha bytes of 250 and above are left alone. Alpha of 229 or below clears the
    /// whole pixel. Values in between are scaled linearly. Scaling all four bytes keeps colour in
    /// proportion to alpha: an alpha of 240 becomes 123.
    /// </summary>
    public static void Dehaze(byte[] pixels)
    {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3] / 255.0;
            if (alpha >= 0.98) continue;

            var scale = Math.Clamp((alpha - 0.90) / 0.08, 0, 1);
            for (var c = 0; c < 4; c++) pixels[i + c] = (byte)(pixels[i + c] * scale);
        }
    }

    public static double Opening(double age)
    {
        static double Smooth(double t)
        {
            t = Math.Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        // Taking the minimum combines a 0.55 ease-in with a 0.70 ease-out that ends at
        // PlaySeconds. Ages 0.55 to 2.0 give 1, age 2.35 gives 0.5, and any age at or past 2.7
        // gives 0.
        return Math.Min(Smooth(age / 0.55), Smooth((PlaySeconds - age) / 0.70));
    }
}
