/*
 * Picks a surface for the dock, then from it a bounce length and strength. The companion's kind
 * decides first. With no companion, or an unlisted kind, the design key decides, and anything
 * unlisted there is Balanced. Dip then gives the offset for a time into the bounce.
 */
using System;

namespace CompanionDock;

public static class DockRebound
{
    public const double ContactDelay = 0.18;
    public enum Surface { Soft, Balanced, Firm }

    /// <summary>
    /// Soft rebounds longest and strongest (0.8 s, 1), Firm shortest and weakest (0.45 s, 0.7).
    /// </summary>
    public static double Duration(Surface s) => s == Surface.Soft ? .8 : s == Surface.Balanced ? .65 : .45;
    public static double Strength(Surface s) => s == Surface.Soft ? 1 : s == Surface.Balanced ? .85 : .7;

    /// <summary>The dock material is the product's chosen surface: a companion overrides, then the design's general class.</summary>
    public static Surface For(string design, CharacterKind? companion) => companion switch
    {
        CharacterKind.Guardian or CharacterKind.Toybox or CharacterKind.Candy or CharacterKind.Haunted => Surface.Soft,
        CharacterKind.Jewel or CharacterKind.Dinosaur or CharacterKind.Culinary or CharacterKind.Robot => Surface.Firm,
        CharacterKind.Ghost or CharacterKind.Anime or CharacterKind.Sea => Surface.Balanced,
        _ => design switch
        {
            "candy-battle" or "cloud-battle" or "halloween-battle" or "renegades-battle" or "guardians-battle"
          or "mushroom-battle" or "autumn-grove-battle" or "patisserie-battle" or "toybox-battle" => Surface.Soft,
            "robot-battle" or "amber-battle" or "clockwork-battle" or "dinosaur-battle" or "volcanic-battle"
          or "jewels-battle" or "crystal-battle" or "copperworks-battle" => Surface.Firm,
            _ => Surface.Balanced,
        },
    };

    /// <summary>The rebound amplitude grows with the dock width and is clamped between 2 and 4 logical pixels.</summary>
    public static double Amplitude(double width) => Math.Min(4, Math.Max(2, width / 440.0 * 3.5));

    public static double Dip(double time, double amplitude, Surface s)
    {
        var duration = Duration(s);
        // sin(3πp) times (1 - p)² makes three half-waves that fade out. Soft, amplitude 3, time
        // 0.2: p = 0.25, so 3 × 0.707 × 0.5625 × 1.38 ≈ 1.65.
        if (time <= 0 || time >= duration) return 0;
        var p = time / duration;
        return amplitude * Strength(s) * Math.Sin(p * 3 * Math.PI) * Math.Pow(1 - p, 2) * 1.38;
    }
}
