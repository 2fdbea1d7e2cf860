/*
 * Static helpers for animated desktop characters: a fixed catalog of kinds keyed by id, plus pure
 * functions that turn ids, random rolls, frame numbers and distances into sizes, waits, animation
 * names, links, eye boxes and limb motion. Grid math picks a resting spot either on a desktop area
 * or in the dock, avoiding spots already taken. The methods keep no state of their own, so callers
 * may use them in any order. Box is a rectangle value with derived edges, and SidekickSettings
 * holds one character's saved state, which Size and DockSpot turn into usable numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionDock;

/// The desktop characters, one per companion kind: their catalog, sizes, frame timings,
/// click links and the math that places them on the desktop or in the dock.
public static class DesktopSidekicks
{
    public const string Section = "Sidekicks";
    /// <summary>
    /// MinSize and MaxSize bound the result of Size, and DragThreshold is the pointer distance
    /// Dragged compares against.
    /// </summary>
    public const double MinSize = 70, MaxSize = 240, DefaultSize = 130, DragThreshold = 5;
    /// Seconds each frame of an animation is shown.
    public const double ClickFrame = 0.14, GestureFrame = 0.22, GreetingFrame = 0.24, BlinkFrame = 0.075,
        GlanceFrame = 0.14, KickFrame = 0.028, SettleFrame = 0.045;
    public const double HoverCooldown = 5;
    /// <summary>
    /// Frame 6, for example, gives a Phase of 6 * 2π / 24 = π/2.
    /// </summary>
    public const int KickFrames = 24;            // the frames in one full turn of Phase
    public const string Gmail = "https://mail.google.com/mail/";
    public const double DropReach = 30;          // how close to the floor a drop must land to count
    /// <summary>
    /// Order matters: PlacementIndex reads a kind's position in this list, so reordering entries
    /// moves sidekicks in the dock.
    /// </summary>
    public static readonly IReadOnlyList<Kind> All =
    [
        new("email", "Email Sidekick", "01-flap-peek", "01-delivery-bounce", 0.66, 0.59),
        new("files", "Files Sidekick", "01-folder-flourish", "01-folder-sway", 0.68, 0.50),
        new("ai", "AI Brain Sidekick", "01-idea-spark", "01-robot-shuffle", 0.65, 0.467),
        new("art", "Art Sidekick", "01-color-flourish", "01-brush-waltz", 0.65, 0.50),
        new("calendar", "Calendar Sidekick", "01-page-flip", "01-weekend-sway", 0.67, 0.50),
        new("camera", "Camera Sidekick", "01-shutter-snap", "01-lens-sway", 0.65, 0.50),
        new("clock", "Clock Sidekick", "01-bell-ring", "01-tick-tock-sway", 0.68, 0.50),
        new("coding", "Coding Sidekick", "01-lid-wake", "01-keyboard-groove", 0.70, 0.51),
        new("gaming", "Gaming Sidekick", "01-button-press", "01-dpad-disco", 0.68, 0.50),
        new("music", "Music Sidekick", "01-press-play", "01-speaker-groove", 0.67, 0.48),
        new("notes", "Notes Sidekick", "01-pencil-tap", "01-pencil-conductor", 0.69, 0.50),
        new("organizer", "Organizer Sidekick", "01-page-fan", "01-page-bop", 0.73, 0.50),
        new("shopping", "Shopping Sidekick", "01-handle-pop", "01-checkout-shuffle", 0.70, 0.42),
        new("social", "Social Sidekick", "01-tap-pop", "01-side-step-groove", 0.73, 0.50),
        new("video", "Video Sidekick", "01-clapper-clap", "01-clapper-groove", 0.73, 0.50),
        new("web", "Web Sidekick", "01-link-tap", "01-orbit-groove", 0.69, 0.50),
    ];
    public static Kind? Find(string id)
    {
        // Ids match with ordinal, case-sensitive equality, and an unknown id returns null.
        return All.FirstOrDefault(k => k.Id == id);
    }

    /// Where a companion's sidekick sits in the dock, read off the companion order.
    public static int PlacementIndex(string id)
    {
        // FindIndex gives -1 for an unknown id, which Math.Max turns into 0, so unknown ids share
        // the first slot; "ai" gives 2.
        return Math.Max(0, All.ToList().FindIndex(k => k.Id == id));
    }

    /// True for the two doodles whose faces carry motion of their own.
    public static bool FaceMotion(string id)
    {
        return id is "email" or "files";
    }

    /// The saved size clamped to what the doodle and its window can show.
    public static double Size(double? saved)
    {
        // Null, zero, negative and NaN fail the pattern and give 130; 300 clamps to 240, and 50
        // rises to 70.
        return saved is > 0 and var v ? Math.Clamp(v, MinSize, MaxSize) : DefaultSize;
    }

    /// A doodle about to be docked, which may never outgrow its dock.
    public static double DockedSize(double size, double dockScale)
    {
        // With dockScale 0.8 the cap is 80, so a 130 doodle docks at 80 while a 70 doodle keeps
        // its size.
        return Math.Min(size, 100 * dockScale);
    }

    /// True when a move is more than a click - the press becomes a drag.
    public static bool Dragged(double dx, double dy)
    {
        // The comparison is strict: a move of dx 3, dy 4 is exactly 5 and still counts as a click.
        return Math.Sqrt(dx * dx + dy * dy) > DragThreshold;
    }

    /// An idle doodle waits on a little random pause.
    public static double IdleWait(double roll)
    {
        // A roll between 0 and 1 spreads the wait from 3.5 to 6.5; a roll of 0.5 gives 5.0.
        return 3.5 + 3.0 * roll;
    }

    /// A standing doodle leaves a little longer between gestures.
    public static double GestureGap(double roll)
    {
        // A roll of 0.5 gives 19.0, and rolls from 0 to 1 span 14 to 24.
        return 14.0 + 10.0 * roll;
    }

    /// The greeting's frame counts; the envelope's differ from the others'.
    public static int[] Greeting(string id)
    {
        // A new array comes back on each call, so callers may change it; the email counts total 15
        // frames and the others 9.
        return id == "email" ? [4, 4, 3, 4] : [2, 2, 3, 2];
    }

    /// The link a doodle opens when clicked, or null when it has none.
    public static string? DefaultLink(string id)
    {
        // Any id not listed, unknown ids included, yields null, meaning no link.
        return id switch
        {
            "email" => "mailto:",                              // the default email app
            "calendar" => "outlookcal:",
            "clock" => "ms-clock:",
            "music" => "mswindowsmusic:",
            "notes" => "onenote:",
            "organizer" => "ms-todo:",
            "camera" => "microsoft.windows.camera:",
            _ => null,
        };
    }

    /// A doodle's peek animation - the flap on an envelope, the document for the others.
    public static string Peek(string id)
    {
        return id == "email" ? "click/01-flap-peek" : "click/02-document-peek";
    }

    /// One frame in radians, 0 to two pi.
    public static double Phase(int frame)
    {
        // Frames past 24 are not wrapped, but Wave only feeds the phase through a sine, so frame
        // 30 behaves like frame 6.
        return frame * 2 * Math.PI / KickFrames;
    }

    /// The side-to-side swing: a sine with one side half a turn behind the other.
    public static double Wave(double phase, int side, double strength = 1.0)
    {
        // Any side other than 0 is treated as the second side; at phase π/2 side 0 gives strength
        // and side 1 gives 0, while at phase 0 both give half of strength.
        return (Math.Sin(phase + (side == 0 ? 0 : Math.PI)) + 1) / 2 * strength;
    }

    /// One stride frame: how far the leg crouches and how far it swings.
    public static (double Scale, double Swing) Leg(double wave, int side)
    {
        // A wave of 1 gives scale 0.64 and a swing of 0.195, negated for side 1; a wave of 0 gives
        // (1, 0).
        return (1 - 0.36 * wave, (side == 0 ? 1 : -1) * 0.195 * wave);
    }

    /// The two eyes as canvas boxes: the left and right dot, in artboard points.
    public static (double X, double Y, double W, double H)[] Eyes(string id)
    {
        // Each call builds a new array with the left eye first, then the right.
        return id == "email"
            ? [(498, 507, 120, 115), (727, 464, 120, 110)]
            : [(513, 558, 120, 110), (720, 602, 135, 110)];
    }

    /// How far a blink closes the eye at the given distance.
    public static double BlinkWeight(double distance)
    {
        // Distance 1 gives 0, 0.935 gives 0.5, and 0.87 or less is capped at 1, fully closed.
        return Math.Min(1, (1 - distance) / 0.13);
    }

    /// How far the eye's dot shifts toward the gaze, fading with distance.
    public static double GazeShift(double gaze, double scale, double distance)
    {
        // The falloff is (1 - d²)²: distance 0 keeps the full 13 * scale * gaze, 0.5 keeps 0.5625
        // of it, and 1 gives 0.
        return gaze * 13 * scale * Math.Pow(1 - distance * distance, 2);
    }

    /// One companion's doodle: its id, title, click and dance animations, hip and split.
    public sealed record Kind(string Id, string Title, string Click, string Dance, double Hip, double Split);

    /// Picks where a sidekick settles in the dock: the grid spot nearest the preferred one
    /// that is clear of the companions and helpers already docked, or null when none is.
    public static (double X, double Y)? DockSpot(bool email, double preferredY, Func<(double X, double Y), (double X, double Y)> clamp, IReadOnlyList<(double, double)> companions, IReadOnlyList<(double, double)> helpers)
    {
        // The email sidekick prefers x 135 and the others x 305, each at the caller's preferred
        // height.
        var preferred = (x: email ? 135.0 : 305.0, y: preferredY);
        var candidates = new List<(double, double)>();
        // This builds 54 candidates, 9 columns from x 60 to 380 and 6 rows from y 70 to 220, each
        // passed through clamp, so two grid points may clamp to the same spot.
        for (int row = 0; row < 6; row++) for (int col = 0; col < 9; col++) candidates.Add(clamp((60 + col * 40, 70 + row * 30)));
        // Candidates are sorted by distance to the preferred spot and the first that is more than
        // 55 from every companion and more than 65 from every helper wins; empty lists reject
        // nothing.
        return candidates.OrderBy(p => Dist(p, preferred))
            .Where(p => companions.All(c => Dist(c, p) > 55) && helpers.All(h => Dist(h, p) > 65))
            .Select(p => ((double X, double Y)?)p)
            .FirstOrDefault();
    }

    /// <summary>
    /// Plain Euclidean distance, used by the spacing checks in DockSpot.
    /// </summary>
    static double Dist((double X, double Y) a, (double X, double Y) b)
    {
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// A spot on the desktop grid for the index-th doodle, filled from the bottom up.
    public static (double X, double Y) DesktopSpot(int index, double size, (double Left, double Top, double Right, double Bottom) area)
    {
        // An area 500 wide gives (500 - 80) / 160 = 2.625, truncated to 2 columns; areas narrower
        // than 240 still get one column.
        int cols = Math.Max(1, (int)((area.Right - area.Left - 80) / 160));
        // Rows fill upward from the bottom: with 2 columns, index 3 sits in column 1, row 1, at x
        // Left + 200 and y Bottom - 80 - size - 150.
        return (area.Left + 40 + index % cols * 160, area.Bottom - 80 - size - index / cols * 150);
    }
    /// <summary>
    /// Glance holds five weights rising to 1 and falling back, while Settle holds three falling to
    /// 0.
    /// </summary>
    public static readonly double[] Glance = [0.5, 1.0, 1.0, 1.0, 0.5];
    public static readonly double[] Settle = [0.65, 0.30, 0.0];
    /// <summary>
    /// Each of these sizes lies within MinSize and MaxSize, so Size returns it unchanged, and
    /// Medium matches DefaultSize.
    /// </summary>
    public static readonly (string Name, double Pixels)[] Sizes = [("Small", 90), ("Medium", 130), ("Large", 230)];
    /// <summary>
    /// The check is strict, so feet exactly 30 from the floored point do not count as landed.
    /// </summary>
    public static bool OnFloor((double X, double Y) feet, (double X, double Y) floored)
    {
        return Math.Sqrt((feet.X - floored.X) * (feet.X - floored.X) + (feet.Y - floored.Y) * (feet.Y - floored.Y)) < DropReach;
    }
}

public readonly record struct Box(double X, double Y, double W, double H)
{
    public double MaxX => X + W;
    public double MaxY => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;
    public bool Contains(double x, double y)
    {
        // The box is half-open, so a point on MaxX or MaxY is outside and two boxes sharing an
        // edge never both claim it.
        return x >= X && x < MaxX && y >= Y && y < MaxY;
    }
    public Box Inset(double dx, double dy)
    {
        // Each side moves in by dx or dy: Inset(10, 10) on a 100-wide box gives X + 10 and width
        // 80, while negative values grow the box.
        return new(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);
    }
    public Box Offset(double dx, double dy)
    {
        return new(X + dx, Y + dy, W, H);
    }
    public Box Union(Box o)
    {
        double x = Math.Min(X, o.X), y = Math.Min(Y, o.Y);
        // The result is the smallest box covering both: (0,0,10,10) with (5,5,10,10) gives
        // (0,0,15,15).
        return new(x, y, Math.Max(MaxX, o.MaxX) - x, Math.Max(MaxY, o.MaxY) - y);
    }
}

/// A scene's storage, its clipboard and reminder boxes, and the floor's inset.
public sealed record Scenic(string Storage, Box Clipboard, Box Reminder, double FloorInset);

public sealed record ArcadeArt(string Base, string Left, string Right, string Spring);

/// A companion's saved sidekick.
public sealed class SidekickSettings
{
    public bool Visible { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    /// <summary>
    /// The raw saved value is stored here, and DesktopSidekicks.Size clamps it or falls back to 130
    /// when it is used.
    /// </summary>
    public double? Size { get; set; }
    /// <summary>
    /// Destination and DockDesign have no initializer, so they stay null until assigned.
    /// </summary>
    public string Destination { get; set; }
    public string DockDesign { get; set; }
    public double? DockX { get; set; }                     // the sidekick's spot in the dock
    public double? DockY { get; set; }
    public bool Animations { get; set; } = true;
    public string Placement { get; set; } = "auto";
}
