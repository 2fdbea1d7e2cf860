/*
 * Holds the geometry and team rules for companions walking on the taskbar, with no state of its
 * own. Only a stored value of Right puts a companion on the right, so missing entries fall to the
 * left, and Normalize keeps only those right-side entries. The screen span splits at its midpoint
 * into two halves, and drops choose a side by the same point. Formation orders followers,
 * FollowerLeft places each one behind the companion in front, and Step advances a position toward
 * its goal frame by frame.
 */
namespace CompanionDock;

/// <summary>
/// Two-sided taskbar parties: independent teams walking toward each other, meeting at the centre.
/// </summary>
public static class Parties
{
    /// <summary>
    /// A follower sits 0.82 of the wider width behind: front middle 500, widths 100 and 80, facing
    /// right gives 500 − 82 − 40 = 378.
    /// </summary>
    public const double Spacing = 0.82;
    /// <summary>
    /// Pixels per second; Arrived is the distance in pixels at which travel stops.
    /// </summary>
    public const double Speed = 440;
    public const double Arrived = 2;
    /// <summary>
    /// Any value other than Right is treated as the left team by Team and Half.
    /// </summary>
    public const int Left = 1, Right = 2;

    /// <summary>
    /// Stored team allegiance. Only explicitly right-side companions are on the right; unknown ones
    /// are on the left — every pre-teams roster therefore keeps its old formation.
    /// </summary>
    public static int Team(IReadOnlyDictionary<string, int>? teams, string name) =>
        teams is not null && teams.TryGetValue(name, out var t) && t == Right ? Right : Left;

    /// <summary>
    /// Follower order: companions listed in Priority go first in that order; the rest keep roster order.
    /// </summary>
    public static List<string> Formation(IEnumerable<string> names) =>
        names.Select((name, order) => (name, order)).OrderBy(x => Rank(x.name)).ThenBy(x => x.order).Select(x => x.name).ToList();

    /// <summary>
    /// Names not in Priority rank after all listed ones; roster Zed, Comet, Bastion becomes
    /// Bastion, Comet, Zed.
    /// </summary>
    private static int Rank(string name) { var at = Array.IndexOf(Priority, name); return at < 0 ? Priority.Length : at; }

    /// <summary>Earlier entries rank first within each team formation.</summary>
    public static readonly string[] Priority =
        ["Bastion", "Jewel Tortoise", "Torq", "Kairo", "Jewel Dragon", "Comet", "Fen",
         "Jewel Serpent", "Astra", "Jewel Phoenix", "Halo", "Nova", "Flint", "Orin", "Jewel Deer"];

    /// <summary>
    /// The half of the visible area a team walks in; the two halves meet at the middle.
    /// </summary>
    public static (double Left, double Right) Half(double screenLeft, double screenRight, int team) =>
        team == Right ? ((screenLeft + screenRight) / 2, screenRight) : (screenLeft, (screenLeft + screenRight) / 2);

    /// <summary>Which team a dropped avatar joins: its side of the taskbar's middle.</summary>
    public static int TeamForDrop(double x, double screenLeft, double screenRight) =>
        x < (screenLeft + screenRight) / 2 ? Left : Right;

    /// <summary>Keeps a walking foot grid inside its team's half.</summary>
    public static double Clamp(double left, double footLeft, double footRight, (double Left, double Right) area) =>
        Math.Max(area.Left - footLeft, Math.Min(left, area.Right - footRight));

    /// <summary>
    /// Left edge of a follower behind the companion in front, opposite to the facing direction and
    /// spaced by the wider of the two times Spacing.
    /// </summary>
    public static double FollowerLeft(double frontMiddle, double frontWidth, double width, int facing) =>
        frontMiddle - (facing < 0 ? -1 : 1) * Math.Max(width, frontWidth) * Spacing - width / 2;

    /// <summary>
    /// One frame of constant-speed travel, so its duration grows with the distance and every run in
    /// a given direction looks the same — no ease at either end, no long overshoot past the goal.
    /// Null once within Arrived pixels — the pose rests there until another run begins.
    /// </summary>
    public static (double X, double Y)? Step((double X, double Y) from, (double X, double Y) to, double seconds)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        // Euclidean distance, so diagonal runs move at the same speed as horizontal ones.
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Returning null rather than the goal lets callers detect the end of a run.
        if (distance <= Arrived) return null;
        // Negative time moves nothing, and the fraction caps at 1 so the goal is never passed: 100
        // px away with 0.1 s gives 44/100 = 0.44.
        var fraction = Math.Min(1, Speed * Math.Max(0, seconds) / distance);
        return (from.X + dx * fraction, from.Y + dy * fraction);
    }

    /// <summary>
    /// What a persisted preferences file may keep: only known names assigned to the right side.
    /// Anything else reads back as nothing, so left is indistinguishable from "never said a word".
    /// </summary>
    public static Dictionary<string, int> Normalize(Dictionary<string, int>? teams, Func<string, bool> known) =>
        (teams ?? []).Where(t => t.Key != null && known(t.Key) && t.Value == Right).ToDictionary(t => t.Key, t => t.Value);
}
