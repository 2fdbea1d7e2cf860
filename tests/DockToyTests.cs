/*
 * Tests ToyGestures' timing and reset, StrikingSpring's pull, release and settling, and how
 * CastArtwork spreads a Special's rain over enemies and lands a self cast on the caster.
 */
using CompanionDock;
using Xunit;

public class DockToyTests
{
    [Fact]
    public void GesturesComeOutInOrderOneGapApartAndResetDropsThem()
    {
        var gestures = new ToyGestures();
        gestures.Add(false); gestures.Add(true); gestures.Add(false);
        Assert.Equal(false, gestures.Next(10));
        // The first Next set nextAt to 10.6, so 10.1 is too early and 11 gets the next gesture.
        Assert.Null(gestures.Next(10.1));
        Assert.Equal(true, gestures.Next(11));
        gestures.Reset();
        Assert.Empty(gestures.Queue);
        Assert.Null(gestures.Next(20));
    }

    [Fact]
    public void SpringFollowsThePullThenSwingsBackAndSettles()
    {
        var spring = new StrikingSpring(false);
        spring.Drag(-80, 20);
        Assert.Equal((-50.0, 20.0), spring.Offset(0, false, -50, 50));
        Assert.True(spring.Moving(0, false));
        spring.Release(5);
        Assert.False(spring.Dragging);
        Assert.Equal(5, spring.HitAt);
        // At release the back wave is 1, so x is the stored pull of -80, clamped to -50.
        Assert.Equal(-50, spring.Offset(5, false, -50, 50).X);
        // Two seconds on, the swing is past Settle and the offset is back at rest.
        Assert.Equal((0.0, 0.0), spring.Offset(7, false, -50, 50));
        Assert.False(spring.Moving(7, false));
        var free = new StrikingSpring(true);
        free.Drag(-80, 20);
        Assert.Equal((-80.0, 20.0), free.Offset(0, false, -50, 50));
    }
}

public class CastArtworkTests
{
    [Fact]
    public void SpecialsRainOnEachEnemyStaggeredAndSelfCastsLandOnTheCaster()
    {
        var enemies = Enumerable.Range(1, 7).Select(i => (i * 10.0, 0.0)).ToList();
        var rain = CastArtwork.Expand(CastArtwork.For("Any Special", 2), (0.0, 0.0), (10.0, 0.0), [], enemies).Where(l => l.Mode == CastArtMode.Rain).ToList();
        // Only the first five of the seven enemies get rain, delayed from 0.3 s in 0.08 s steps.
        Assert.Equal(enemies.Take(5), rain.Select(l => l.To));
        Assert.Equal([.3, .38, .46, .54, .62], rain.Select(l => Math.Round(l.Seconds, 2)));
        var self = Assert.Single(CastArtwork.Expand(CastArtwork.For("Brace", 1), (1.0, 2.0), (10.0, 0.0), [], enemies));
        Assert.Equal((1.0, 2.0), self.To);
        Assert.True(CastArtwork.TargetsCaster("Brace"));
        Assert.Empty(CastArtwork.For("Brace", -1));
    }
}
