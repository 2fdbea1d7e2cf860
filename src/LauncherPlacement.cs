/*
 * Picks where a utility window (the launcher, Settings, the editors) opens beside a companion.
 * Kept free of WPF so the rule can be tested: every box is in screen units, Y growing downward.
 */
namespace CompanionDock;

public static class LauncherPlacement
{
    /// <summary>The space left between the companion's body and the window.</summary>
    public const double Gap = 8;

    /// <summary>
    /// Tries the side facing the middle of the work area first, then the other side, then above and
    /// below; each spot is pulled inside the work area. The first spot that covers neither the
    /// companion nor an obstruction wins, then the first that only misses the obstructions, and
    /// else the first side. A companion at X 100 of a 1000-wide area opens the window on its right.
    /// </summary>
    public static (double Left, double Top) UtilityOrigin(Box companion, (double Width, double Height) size, Box area, Box[] obstructions)
    {
        (double, double) right = (companion.MaxX + Gap, companion.MidY - size.Height / 2),
            left = (companion.X - Gap - size.Width, companion.MidY - size.Height / 2),
            above = (companion.MidX - size.Width / 2, companion.Y - Gap - size.Height),
            below = (companion.MidX - size.Width / 2, companion.MaxY + Gap);
        var spots = (companion.MidX > area.MidX ? new[] { left, right } : [right, left])
            .Concat([above, below])
            .Select(s => new Box(Inside(s.Item1, area.X, area.MaxX - size.Width), Inside(s.Item2, area.Y, area.MaxY - size.Height), size.Width, size.Height))
            .ToList();
        bool Clear(Box spot) => !obstructions.Any(o => Overlaps(spot, o));
        var chosen = spots.Where(s => !Overlaps(s, companion)).FirstOrDefault(Clear, spots.FirstOrDefault(Clear, spots[0]));
        return (chosen.X, chosen.Y);
    }

    /// <summary>Clamps without throwing: a window larger than the area keeps to its left or top edge.</summary>
    private static double Inside(double value, double low, double high) => Math.Max(low, Math.Min(value, high));

    /// <summary>Half-open like Box.Contains, so boxes that only share an edge don't overlap.</summary>
    private static bool Overlaps(Box a, Box b) => a.X < b.MaxX && b.X < a.MaxX && a.Y < b.MaxY && b.Y < a.MaxY;
}
