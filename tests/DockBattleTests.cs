/*
 * Tests the dock's battle modes: a team duel between two sides, a free-for-all skirmish in which
 * each fighter is its own side, and the small helpers that clamp speed, round health for display
 * and time the low-health reaction.
 */
using CompanionDock;
using Xunit;

public class DockBattleTests
{
    // Every unit hits with 10-point Basics and weaker Powers and Specials; 30 HP each.
    static readonly ThreeActionCatalog Catalog = ThreeActionCatalog.Parse("""
        [{"name":"A","battle_hp":30,"basic":{"name":"Jab","damage":10},"power":{"name":"Kick","damage_primary":5},"special":{"name":"Slam","damage_primary":8}},
         {"name":"B","battle_hp":30,"basic":{"name":"Poke","damage":10},"power":{"name":"Push","damage_primary":5},"special":{"name":"Shove","damage_primary":8}}]
        """);
    /// <summary>
    /// Two A units on side 0 against one B unit on side 1 far to the right; with equal stats the
    /// larger side is expected to win.
    /// </summary>
    static readonly List<(string Id, string Name, int Side, double X, double Y)> Teams = [("a1", "A", 0, 0, 0), ("a2", "A", 0, 10, 0), ("b1", "B", 1, 300, 0)];

    [Fact]
    public void DuelRunsToAResultThenEnds()
    {
        var events = 0;
        var duel = new DockDuel(Catalog, Teams, _ => events++);
        var steps = new List<DockDuel.Step>();
        // Ticks every 0.1 s for at most 120 s, stopping once a tick reports Over.
        for (var now = 0.0; now < 120 && steps.LastOrDefault() != DockDuel.Step.Over; now += .1)
            steps.Add(duel.Tick(now, Teams, false).Item1);
        // Decided must be reported exactly once, before Over ends the loop.
        Assert.Equal(1, steps.Count(s => s == DockDuel.Step.Decided));
        Assert.Equal(DockDuel.Step.Over, steps[^1]);
        Assert.Equal(0, duel.Battle.Winner);
        Assert.Equal("Left Team wins!", duel.Title);
        Assert.True(events > 0 && duel.EndAt is not null);
    }

    [Fact]
    public void SkirmishRunsToOneWinnerShownThenOver()
    {
        var roster = new List<(string Id, string Name, double X, double Y)> { ("x", "A", 0, 0), ("y", "B", 100, 0), ("z", "A", 200, 0) };
        var fight = new DockSkirmish(Catalog, roster, _ => { }, new Random(7));
        // Each fighter's side is its index in roster order, and an unknown id gives -1.
        Assert.Equal([0, 1, 2], fight.Ids.Select(fight.SideOf));
        Assert.Equal(-1, fight.SideOf("stranger"));
        var now = 0.0; var step = DockSkirmish.Step.Fighting;
        for (; now < 300 && step == DockSkirmish.Step.Fighting; now += .1) step = fight.Tick(now);
        Assert.Equal(DockSkirmish.Step.Decided, step);
        var winner = Assert.Single(fight.Battle.Fighters, f => f.Alive);
        Assert.Equal($"{winner.Name} wins!", fight.Status);
        Assert.True(fight.Attacks >= 2);
        // The result is still shown 1.1 s after ResultAt and is gone by 1.3 s, when Result is
        // null.
        Assert.Equal(DockSkirmish.Step.Decided, fight.Tick(fight.ResultAt!.Value + 1.1));
        Assert.Equal(DockSkirmish.Step.Over, fight.Tick(fight.ResultAt!.Value + 1.3));
        Assert.Null(fight.Result);
    }

    [Fact]
    public void DuelTickBranches()
    {
        var duel = new DockDuel(Catalog, Teams, _ => { });
        duel.Tick(0, Teams, false);
        // A roster with one side left is invalid; dragging pauses the battle clock.
        Assert.Equal(DockDuel.Step.Invalid, duel.Tick(.1, Teams.Take(2).ToList(), false).Item1);
        Assert.Equal(DockDuel.Step.Paused, duel.Tick(.2, Teams, true).Item1);
        // Neither the invalid nor the paused tick advanced the battle clock.
        Assert.Equal(0, duel.Battle.Time);
        // A stalled 10 s frame advances at most MaxFrame of real time.
        Assert.Equal((DockDuel.Step.Fighting, DockDuel.MaxFrame * DockDuel.Rate), duel.Tick(10.2, Teams, false));
        var now = 10.2;
        while (duel.EndAt is null) duel.Tick(now += .1, Teams, false);
        // Reopen drops the result; a fight that still has one side standing is decided again.
        duel.Reopen();
        Assert.Equal("Battle · Left Team vs Right Team", duel.Title);
        Assert.Equal(DockDuel.Step.Decided, duel.Tick(now + .1, Teams, false).Item1);
    }

    /// <summary>
    /// Speed is clamped to 1..3, but NaN and positive infinity fall back to 1 rather than to a
    /// bound.
    /// </summary>
    [Theory]
    [InlineData(2, 2)]
    [InlineData(.2, 1)]
    [InlineData(7, 3)]
    [InlineData(double.NaN, 1)]
    [InlineData(double.PositiveInfinity, 1)]
    public void NormalizeSpeedKeepsOneToThree(double speed, double expected) => Assert.Equal(expected, DockDuel.NormalizeSpeed(speed));

    /// <summary>
    /// Health of 0.3 or 2.5 rounds up to 1 or 3, while 1e-8, negative values and NaN all show 0.
    /// </summary>
    [Theory]
    [InlineData(2.5, 3)]
    [InlineData(.3, 1)]
    [InlineData(1e-8, 0)]
    [InlineData(-4, 0)]
    [InlineData(double.NaN, 0)]
    public void DisplayedHealthNeverShowsZeroForTheLiving(double hp, int expected) => Assert.Equal(expected, DockDuel.DisplayedHealth(hp));

    /// <summary>
    /// 0.3 health shows as 1 of 100.
    /// </summary>
    [Fact]
    public void HealthCaptionShowsDisplayedOfMaximum() => Assert.Equal("1/100", DockDuel.HealthCaption(.3, 100));

    // A battle companion at 30% health or less shows its reaction, in 1.8 s beats every 3.8 s.
    [Fact]
    public void LowHealthReactionShowsAtThirtyPercentInBeats()
    {
        // The first flag must be true and the health fraction at most 0.3.
        Assert.True(LowHealthReaction.Active(true, true, .3));
        Assert.False(LowHealthReaction.Active(true, true, .31));
        Assert.False(LowHealthReaction.Active(false, true, .1));
        // With beats counted from 0, 5 s is 1.2 s into the second 3.8 s cycle, inside the 1.8 s
        // beat, while 6 s is 2.2 s in and outside it.
        Assert.True(LowHealthReaction.Beat(5, true));
        Assert.False(LowHealthReaction.Beat(6, true));
    }
}
