/*
 * Picks a decode width from fixed steps for artwork drawn at a given size and DPI scale.
 */
namespace CompanionDock;

/// <summary>
/// Decode widths for artwork: the smallest fixed step that covers the displayed width.
/// </summary>
public static class ArtworkScale
{
    static readonly int[] Steps = [256, 384, 512, 768, 1024];

    /// <summary>The decode width for something drawn at <paramref name="displayDip"/> DIPs wide, 0 meaning "source resolution".</summary>
    public static int DecodeWidth(double displayDip, double maxDpiScale)
    {
        // Scales below 1 count as 1. For example, 300 DIPs at scale 1.5 needs 450 and gets 512,
        // while 800 at 1.5 needs 1200, beyond every step, and gets 0.
        var needed = displayDip * Math.Max(1, maxDpiScale);
        foreach (var step in Steps) if (step >= needed) return step;
        return 0; // larger than every step: source resolution
    }
}
