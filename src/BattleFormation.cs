/*
 * Gives each battle stage five standing points and an eight-vertex boundary on a 440-wide stage,
 * mirrored for side 1. Most stages are derived from seven numbers, while the dinosaur stage is
 * listed whole.
 */
namespace CompanionDock;

public static class BattleFormation
{
    /// <summary>
    /// Per stage: left x and right x, then the y values used as happy, tool, hit, weary (before
    /// subtracting 12) and staff.
    /// </summary>
    private static readonly Dictionary<string, double[]> Values = new()
    {
        ["team"]=[36,180,61,88,97,58,101], ["robot-battle"]=[34,170,85,111,123,82,128],
        ["guardians-battle"]=[34,168,84,115,126,81,132], ["jewels-battle"]=[34,170,84,117,131,81,137],
        ["cloud-battle"]=[36,177,87,127,143,84,148], ["mushroom-battle"]=[35,176,89,123,139,86,146],
        ["crystal-battle"]=[37,176,95,132,150,92,156], ["autumn-grove-battle"]=[37,176,89,123,137,86,144],
        ["copperworks-battle"]=[36,175,88,128,143,85,149], ["patisserie-battle"]=[38,174,84,124,138,81,144],
        ["volcanic-battle"]=[43,175,89,124,141,86,148], ["amber-battle"]=[38,175,94,136,155,91,161],
        ["clockwork-battle"]=[36,176,88,130,149,85,156], ["toybox-battle"]=[38,175,84,114,127,81,133],
        ["shipwreck-battle"]=[39,174,87,123,137,84,144], ["harbor-battle"]=[37,175,88,130,147,85,153],
        ["renegades-battle"]=[43,158,101,136,155,98,161], ["ghost-pirates-battle"]=[37,163,125,157,175,122,182],
        ["candy-battle"]=[40,163,111,140,161,108,167], ["halloween-battle"]=[38,164,87,134,162,84,169],
        ["anime-battle"]=[47,177,104,130,143,101,150],
    };

    public static bool Has(string key) => key == "dinosaur-battle" || Values.ContainsKey(key);

    /// <summary>The complete Jurassic game field: five footing points and all eight playable-area anchors.</summary>
    private static readonly Profile Jurassic = new(
        [(150,92),(120,137),(175,119),(95,106),(63,128)],
        [(55,119),(90,99),(145,77),(177,94),(188,120),(162,139),(105,145),(68,135)]
    );

    public static Profile For(string key)
    {
        if (key == "dinosaur-battle") return Jurassic;
        // A key in neither place throws KeyNotFoundException; Has reports which keys succeed.
        var value = Values[key];
        var baseX = value[0]; var end = value[1]; var happy = value[2]; var tool = value[3]; var hit = value[4];
        var weary = value[5] - 12; var staff = value[6]; var span = end - baseX; var middle = (baseX + end) / 2;
        // For "team" (span 144), the points are (144,61), (108,97), (180,88), (72,61) and (36,88),
        // and the boundary starts at (29,80) and rises to y 46 at x 67.68 and 148.32.
        return new([(baseX + .75 * span, happy), (middle, hit), (end, tool), (baseX + .25 * span, happy), (baseX, tool)],
            [(baseX - 7, tool - 8), (baseX + .22 * span, weary), (baseX + .78 * span, weary), (end + 7, tool - 8), (end + 7, tool + 5), (baseX + .78 * span, staff), (baseX + .22 * span, staff), (baseX - 7, tool + 5)]);
    }

    public static (double X, double Y) Point(string key, int count, int index, int side)
    {
        var profile = For(key);
        // A count of 0, a negative count or a count above 5 falls to all five points; for example,
        // a count of 3 with index 2 yields point 4.
        var indexes = count switch { 1 => new[] { 0 }, 2 => new[] { 0, 4 }, 3 => new[] { 0, 1, 4 }, 4 => new[] { 0, 2, 3, 4 }, _ => new[] { 0, 1, 2, 3, 4 } };
        var p = profile.Points[indexes[Math.Clamp(index, 0, indexes.Length - 1)]];
        // Any side other than 0 mirrors x as 440 − X.
        return (side == 0 ? p.X : 440 - p.X, p.Y);
    }

    public static (double X, double Y) Clamp(string key, (double X, double Y) point, int side)
    {
        // Mirrors into side-0 coordinates, clamps there, then mirrors back, so one boundary serves
        // both sides.
        var local = (side == 0 ? point.X : 440 - point.X, point.Y);
        var clamped = For(key).Clamp(local.Item1, local.Item2);
        return side == 0 ? clamped : (440 - clamped.X, clamped.Y);
    }
    public sealed record Profile(IReadOnlyList<(double X, double Y)> Points, IReadOnlyList<(double X, double Y)> Boundary)
    {
        public bool Contains(double x, double y) => RevisedDock.Inside(Boundary, x, y);
        public (double X, double Y) Clamp(double x, double y) => RevisedDock.Clamp(Boundary, x, y);
    }
}
