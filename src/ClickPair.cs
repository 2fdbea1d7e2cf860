/*
 * Add returns true when a click lands within the interval and half-size box of the remembered one,
 * then clears it; otherwise it remembers this click.
 */
namespace CompanionDock;

/// <summary>Pairs two clicks that land within the interval and the half-size box of each other;
/// a completed pair starts over.</summary>
public sealed class ClickPair
{
    private (int X, int Y, uint Time)? previous;

    public bool Add(int x, int y, uint time, uint interval, int halfWidth, int halfHeight)
    {
        // The long casts keep the subtraction and Math.Abs from overflowing for far-apart int
        // coordinates.
        if (previous is { } p && time - p.Time <= interval
            && Math.Abs((long)x - p.X) <= halfWidth && Math.Abs((long)y - p.Y) <= halfHeight)
        {
            previous = null;
            return true;
        }
        previous = (x, y, time);
        return false;
    }
}
