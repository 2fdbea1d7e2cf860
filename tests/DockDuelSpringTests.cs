/*
 * Tests that a faster duel is decided in fewer ticks and that only a clamped StrikingSpring keeps
 * its offset inside the given bounds.
 */
using CompanionDock;
using Xunit;

public class DockDuelSpringTests
{
    [Fact]
    public void DuelAtSpeedTwoDecidesInFewerTicks()
    {
        var catalog = ThreeActionCatalog.Parse("""
            [{"name":"A","battle_hp":30,"basic":{"name":"Jab","damage":10},"power":{"name":"Kick","damage_primary":5},"special":{"name":"Slam","damage_primary":8}}]
            """);
        List<(string Id, string Name, int Side, double X, double Y)> teams = [("a", "A", 0, 0, 0), ("b", "A", 1, 300, 0)];
        int TicksToDecide(double speed)
        {
            var duel = new DockDuel(catalog, teams, _ => { }) { Speedup = speed };
            // Counts 0.1 s ticks until Decided, giving up after 5000.
            var ticks = 0;
            while (duel.Tick(ticks * .1, teams, false).Item1 != DockDuel.Step.Decided && ticks < 5000) ticks++;
            return ticks;
        }
        Assert.True(TicksToDecide(2) < TicksToDecide(1));
    }

    [Fact]
    public void OnlyTheArcadeBallIsClamped()
    {
        // Built as DockWindow builds it: new(!design.Arcade).
        var arcade = new StrikingSpring(!true);
        arcade.Drag(-80, 0);
        Assert.Equal(-50, arcade.Offset(0, false, -50, 50).X);
        // A personal dock past the screen edge has bounds that exclude its rest position.
        var personal = new StrikingSpring(!false);
        // Never dragged or hit, both waves are past Settle and give 0, so the free spring stays at
        // 0 although a clamped one would be pushed to 10.
        Assert.Equal((0.0, 0.0), personal.Offset(0, false, 10, 50));
    }
}
