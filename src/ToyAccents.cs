/*
 * Works out the accent items to draw for one dock region at one moment, from the animation's age
 * in seconds. It keeps no state, so callers ask again each frame as age rises. Each supported
 * region has its own motion inside a three-second window, and outside that window or for other
 * regions the list is empty. The reduced flag swaps sine wobble, drift and pulsing for fixed
 * offsets. Items carry palette indexes and logical coordinates that ToyAccentPaint maps and
 * scales.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace CompanionDock;
/// <summary>
/// Tilt is in radians, Color indexes Colors, and Side sets the direction a Wave bows.
/// </summary>
public readonly record struct AccentItem(AccentShape Shape, double X, double Y, double Size, int Color, double Alpha, double Tilt = 0, string Text = "", double Side = 0);
public static class ToyAccents
{
    public const double Seconds = 3;
    public static readonly (byte R, byte G, byte B)[] Colors = {
        (255, 45, 85), (50, 173, 230), (255, 204, 0), (175, 82, 222), (52, 199, 89), (255, 149, 0) };
    public static readonly string[] Inputs = { "→ A+B", "↓ ↘ → + A", "← → + B" };
    public const int Yellow = 2, Orange = 5;
    public static bool Supports(DockRegion kind) => kind is DockRegion.Boombox or DockRegion.ArcadeLeft or DockRegion.ArcadeRight or DockRegion.Reminder or DockRegion.Voice;
    public static string Name(DockRegion kind) => kind switch { DockRegion.Boombox => "Music", DockRegion.ArcadeLeft or DockRegion.ArcadeRight => "Arcade", DockRegion.Reminder => "Alarm", DockRegion.Voice => "Ring", _ => kind.ToString() };
    /// <summary>
    /// Fades in over the first .12 s and out over the last tail seconds: at age 2.7 with tail .6
    /// this gives min(1, .3 / .6) = .5.
    /// </summary>
    static double Fade(double age, double tail) => Math.Min(1, age / .12) * Math.Min(1, (Seconds - age) / tail);
    /// <summary>
    /// Returns the fractional part, used for repeating 0 to 1 pulses: Frac(age * 2.5) restarts
    /// every .4 s.
    /// </summary>
    static double Frac(double v) => v - Math.Floor(v);
    public static List<AccentItem> Items(DockRegion kind, double x, double y, double age, bool reduced)
    {
        var result = new List<AccentItem>();
        if (!Supports(kind) || age < 0 || age >= Seconds) return result;
        switch (kind)
        {
            case DockRegion.Boombox:
                double band = Fade(age, .6);
                for (int i = 0; i < (reduced ? 8 : 48); i++)
                {
                    // Integer division groups the notes into waves of eight lanes; waves start .25
                    // s apart and lanes .055 s apart, so note 10 (wave 1, lane 2) starts at .36 s
                    // and lives 1.7 s.
                    double local = age - (i / 8) * .25 - (i % 8) * .055;
                    if (local < 0 || local >= 1.7) continue;
                    double alpha = Math.Min(1, local / .1) * Math.Min(1, (1.7 - local) / .5);
                    // The offsets -3.5 to 3.5 centre the eight lanes on x, 10 units apart.
                    double lane = (i % 8) - 3.5;
                    double px = x + lane * 10 + (reduced ? 0 : Math.Sin(local * 4 + i) * 7 + lane * local * 4);
                    double py = y + 12 + (reduced ? (i % 3) * 12 : local * (42 + (i % 3) * 8));
                    result.Add(new(AccentShape.Text, px, py, 21 + (i % 4) * 3, i % Colors.Length, alpha, reduced ? 0 : Math.Sin(local * 4 + i) * .25, i % 3 == 0 ? "♫" : "♪"));
                }
                foreach (double direction in new[] { -1.0, 1.0 })
                {
                    double ring = reduced ? .4 : Frac(age * 2.5);
                    // As ring goes from 0 to 1 the radius grows from 10 to 22 while alpha falls to
                    // 0.
                    result.Add(new(AccentShape.Ring, x + direction * 29, y, 10 + ring * 12, direction < 0 ? 1 : 0, band * (1 - ring) * .7));
                }
                // Sparkles start .12 s apart and, once started, fade only with band.
                for (int i = 0; i < 6; i++) { double local = age - i * .12; if (local >= 0) result.Add(new(AccentShape.Text, x + (i - 3) * 16, y + 25 + (reduced ? 20 : local * 24), 8 + (i % 3) * 2, (i + 2) % Colors.Length, band * .8, 0, "✦")); }
                break;
            case DockRegion.Voice:
                double speak = Fade(age, .65);
                double pulse = reduced ? .5 : Frac(age * 2.8);
                foreach (double direction in new[] { -1.0, 1.0 })
                    for (int i = 0; i < 3; i++) result.Add(new(AccentShape.Wave, x + direction * (25 + i * 7 + pulse * 5), y + 24, 12, i % 2 == 0 ? 1 : 2, speak * (.9 - pulse * .35), 0, "", direction));
                double shake = reduced ? 0 : Math.Sin(age * 25) * 3;
                result.Add(new(AccentShape.Text, x + shake, y + 49 + (reduced ? 0 : Math.Min(age, 1) * 12), 13, Yellow, speak, reduced ? 0 : Math.Sin(age * 16) * .06, "RING!"));
                break;
            case DockRegion.ArcadeLeft:
            case DockRegion.ArcadeRight:
                // The three prompts start .55 s apart and each lasts 1.8 s, so the last one ends
                // at 2.9 s, inside the window; even prompts drift right and odd ones drift left.
                for (int i = 0; i < Inputs.Length; i++)
                {
                    double local = age - i * .55;
                    if (local < 0 || local >= 1.8) continue;
                    double alpha = Math.Min(1, local / .12) * Math.Min(1, (1.8 - local) / .65);
                    result.Add(new(AccentShape.Pill, x + (reduced ? 0 : local * (i % 2 == 0 ? 12 : -12)), y + 18 + (reduced ? i * 26 : local * 48), 12, (i + 1) % Colors.Length, alpha, 0, Inputs[i]));
                }
                break;
            case DockRegion.Reminder:
                double alert = Fade(age, .7);
                // Size feeds the outward shift of the clock's arcs, and the tilt shakes with
                // sin(24 * age) while decaying by exp(-.45 * age).
                result.Add(new(AccentShape.Clock, x, y + 35 + (reduced ? 0 : Math.Min(age, 1) * 12), reduced ? 0 : Frac(age * 2) * 5, Yellow, alert, reduced ? 0 : Math.Sin(age * 24) * .12 * Math.Exp(-age * .45)));
                break;
        }
        return result;
    }
}
