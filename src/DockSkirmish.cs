/*
 * Runs a free-for-all on a non-battle dock: every fighter is on its own side (its roster index),
 * and targets rotate so each one spreads its attacks over several opponents. Tick advances the
 * battle by the real time since the previous frame (at most DockDuel.MaxFrame) at DockDuel.Rate
 * times Speedup, with no time limit. When at most one fighter stands the result is stamped at
 * ResultAt and shown as the status for ShowSeconds, after which Tick reports Over and the result
 * is cleared.
 */
namespace CompanionDock;

internal sealed class DockSkirmish
{
    /// <summary>Decided lasts while the result is shown; Over ends the skirmish.</summary>
    internal enum Step { Fighting, Decided, Over }
    /// <summary>Seconds the winner is shown before the skirmish is over.</summary>
    const double ShowSeconds = 1.2;
    /// <summary>Real time of the previous Tick, null before the first.</summary>
    double? last;
    public ThreeActionBattle Battle { get; }
    readonly List<string> ids;
    /// <summary>Fighter ids in roster order; an id's index is its side.</summary>
    public IReadOnlyList<string> Ids => ids;
    /// <summary>Multiplies the battle pace; 1 is the one normal pace.</summary>
    public double Speedup { get; set; } = 1;
    /// <summary>Actions taken so far by all fighters.</summary>
    public int Attacks { get; private set; }
    /// <summary>Real time the result became known; null while fighting.</summary>
    public double? ResultAt { get; private set; }
    /// <summary>"Name wins!" (or "Draw!" after a mutual knockout) while shown; null otherwise.</summary>
    public string? Result { get; private set; }

    /// <summary>
    /// A null shuffle breaks target ties with Random.Shared; a seeded one makes the fight
    /// repeatable.
    /// </summary>
    public DockSkirmish(ThreeActionCatalog catalog, IReadOnlyList<(string Id, string Name, double X, double Y)> roster, Action<ThreeActionBattle.Event> onEvent, Random? shuffle)
    {
        ids = roster.Select(r => r.Id).ToList();
        Battle = new(catalog) { RotatingTargets = true, Shuffle = shuffle ?? Random.Shared };
        Battle.OnEvent = e => { if (e.Kind == "action") Attacks++; onEvent(e); };
        for (var i = 0; i < roster.Count; i++) Battle.Add(roster[i].Id, roster[i].Name, i, roster[i].X, roster[i].Y);
    }

    /// <summary>The title strip: the result while shown, otherwise the kind of fight.</summary>
    public string Status => Result ?? "Skirmish · Free for All";

    /// <summary>The fighter's own side, or -1 for an id not in the skirmish.</summary>
    public int SideOf(string id) => ids.IndexOf(id);

    public Step Tick(double now)
    {
        var elapsed = last is { } before ? Math.Clamp(now - before, 0, DockDuel.MaxFrame) : 0; last = now;
        if (ResultAt is { } at)
        {
            if (now - at < ShowSeconds) return Step.Decided;
            Result = null; return Step.Over;
        }
        Battle.Advance(elapsed * DockDuel.Rate * Speedup);
        if (!Battle.Finished) return Step.Fighting;
        ResultAt = now;
        Result = Battle.Fighters.Where(f => f.Alive).ToList() is [var winner] ? $"{winner.Name} wins!" : "Draw!";
        return Step.Decided;
    }
}
