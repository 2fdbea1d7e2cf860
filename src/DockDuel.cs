/*
 * Runs one team battle on a battle dock: the left team (side 0) against the right team (side 1).
 * Each frame Tick re-syncs the battle with the live roster and advances it by the real time since
 * the previous frame at Rate times Speedup; a frame with a fighter being dragged pauses the clock,
 * and a roster missing a side makes the duel Invalid. The frame the battle finishes reports Decided
 * once and stamps EndAt; the result stays up for Linger seconds, after which Tick reports Over. The
 * static helpers turn raw hit points into the whole numbers health bars show.
 */
namespace CompanionDock;

internal sealed class DockDuel
{
    /// <summary>
    /// Invalid ends the duel, Paused only re-places fighters, Fighting and Showing re-sync health,
    /// Decided comes once when a result is known, and Over ends the duel.
    /// </summary>
    internal enum Step { Invalid, Paused, Fighting, Decided, Showing, Over }
    /// <summary>
    /// Battle seconds per real second; the dock's effects play at the same 1.9 so they keep pace.
    /// </summary>
    internal const double Rate = 1.9;
    /// <summary>Seconds the result stays up before the duel is over.</summary>
    const double Linger = 6;
    /// <summary>
    /// Longest real gap one frame may advance, so a stalled frame does not skip the fight ahead.
    /// </summary>
    internal const double MaxFrame = .25;
    /// <summary>Real time of the previous Tick, null before the first.</summary>
    double? last;
    public ThreeActionBattle Battle { get; }
    /// <summary>Multiplies the battle pace; 1 is the one normal pace.</summary>
    public double Speedup { get; set; } = 1;
    /// <summary>Real time the result became known; null while fighting.</summary>
    public double? EndAt { get; private set; }

    public DockDuel(ThreeActionCatalog catalog, IEnumerable<(string Id, string Name, int Side, double X, double Y)> roster, Action<ThreeActionBattle.Event> onEvent)
    {
        Battle = new(catalog) { OnEvent = onEvent };
        Battle.Sync(roster);
    }

    /// <summary>
    /// "Left Team wins!", "Right Team wins!" or "Draw!" once decided (a draw is a mutual wipe);
    /// the match-up before that.
    /// </summary>
    public string Title => EndAt is null ? "Battle · Left Team vs Right Team" : Battle.Winner switch { 0 => "Left Team wins!", 1 => "Right Team wins!", _ => "Draw!" };

    /// <summary>
    /// New seats joined a decided duel: the result is dropped so the fight goes on once the next
    /// Tick syncs them in, or is decided again if they cannot change it.
    /// </summary>
    public void Reopen() => EndAt = null;

    /// <summary>
    /// Item2 is the battle time advanced this frame, 0 unless fighting.
    /// </summary>
    public (Step, double) Tick(double now, IReadOnlyList<(string Id, string Name, int Side, double X, double Y)> roster, bool dragging)
    {
        var elapsed = last is { } before ? Math.Clamp(now - before, 0, MaxFrame) : 0; last = now;
        if (roster.Select(r => r.Side).Distinct().Count() < 2) return (Step.Invalid, 0);
        Battle.Sync(roster);
        if (dragging) return (Step.Paused, 0);
        if (EndAt is { } end) return (now - end >= Linger ? Step.Over : Step.Showing, 0);
        var step = elapsed * Rate * Speedup;
        Battle.Advance(step);
        if (!Battle.Finished) return (Step.Fighting, step);
        EndAt = now;
        return (Step.Decided, step);
    }

    /// <summary>
    /// Speeds of 1 (normal) to 3 are kept; others are clamped, and a non-finite speed becomes 1.
    /// </summary>
    public static double NormalizeSpeed(double speed) => double.IsFinite(speed) ? Math.Clamp(speed, 1, 3) : 1;

    /// <summary>
    /// Hit points as shown: rounded half away from zero, but a living fighter (the battle's Alive
    /// threshold) never shows 0 and a defeated or non-finite one always does.
    /// </summary>
    public static int DisplayedHealth(double hp) => double.IsFinite(hp) && hp > 1e-7 ? Math.Max(1, (int)Math.Round(hp, MidpointRounding.AwayFromZero)) : 0;

    /// <summary>The bar's caption, e.g. "45/100".</summary>
    public static string HealthCaption(double hp, double maximum) => $"{DisplayedHealth(hp)}/{(int)maximum}";
}
