/*
 * Records one companion's place on a deck, including its window, name, side, and whether it is a
 * guest or standing outside, with an Id unique to each Seat in the process.
 */
namespace CompanionDock;

/// <summary>One companion on a deck: the window, who they are, and which side of the deck
/// they stand on.</summary>
internal sealed class Seat
{
    public required CompanionWindow Window { get; init; }
    public required string Name { get; init; }
    public int Side { get; set; }
    /// <summary>A companion visiting the deck rather than living in it.</summary>
    public bool Guest { get; init; }
    /// <summary>Standing outside rather than in the deck.</summary>
    public bool Outside { get; set; }
    /// <summary>Stable identity for one live seat.</summary>
    public string Id { get; } = $"seat-{Interlocked.Increment(ref next)}";
    /// <summary>
    /// Counter behind Id; Interlocked gives concurrently created seats distinct numbers.
    /// </summary>
    private static int next;
}
