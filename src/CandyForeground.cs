/*
 * Holds outlines traced on the candy artwork, converted to stage coordinates by Traced.
 */
namespace CompanionDock;

public static class CandyForeground
{
    public const double Aspect = 0.56;
    public const double OldAspect = 0.48;

    /// <summary>Maps points traced on the 1204px-wide artwork onto the 440-wide stage, y pointing up.</summary>
    private static (double X, double Y)[] Traced(params (double X, double Y)[] source) =>
        Array.ConvertAll(source, p => (p.X * 440d / 1204d, 242d - p.Y * 440d / 1204d));

    /// <summary>
    /// For example, (335, 330) becomes about (122.4, 121.4): x is scaled by 440/1204, and y becomes
    /// 242 − 330 × 440/1204.
    /// </summary>
    public static readonly (double X, double Y)[] Hourglass = Traced(
        (335, 330), (347, 340), (363, 345), (369, 357), (365, 373), (363, 397), (365, 423), (372, 432), (372, 441), (359, 451), (340, 456), (318, 453), (301, 445), (299, 435), (307, 425), (309, 374), (304, 358), (306, 347), (322, 341));

    public static readonly (double X, double Y)[] Chest = Traced(
        (789, 397), (794, 369), (807, 349), (823, 340), (843, 344), (854, 353), (876, 360), (906, 368), (922, 383), (935, 401), (937, 439), (927, 454), (912, 464), (877, 460), (850, 450), (820, 442), (799, 433), (780, 431), (779, 414));
}
