/*
 * Times a visitor that peeks out of a dock toy. Advance is fed the current time and starts, ends
 * or postpones a visit. Cancel bumps Generation and schedules the next visit. The static Emergence
 * and Place turn a visit's age into a box and an opacity.
 */
using System;

namespace CompanionDock;

/// <summary>Schedules and places a visitor that briefly peeks out from a dock toy.</summary>
public sealed class DockPeekVisitor(double now, Func<double>? roll = null)
{
    public const double Duration = 4.8;
    readonly Func<double> roll = roll ?? Random.Shared.NextDouble;
    public double? Started { get; private set; }
    public int Generation { get; private set; }
    /// <summary>
    /// The first visit is due 30 to 60 s after construction; after each Cancel the next is due 70
    /// to 150 s later.
    /// </summary>
    public double NextVisit { get; private set; } = now + 30 + 30 * (roll ?? Random.Shared.NextDouble)();

    public void Cancel(double now)
    {
        Generation++;
        Started = null;
        NextVisit = now + 70 + 80 * roll();
    }

    public void Advance(double now, bool eligible, bool preview = false)
    {
        if (!eligible)
        {
            // A visit that falls due while ineligible is postponed, not started the moment
            // eligibility returns.
            if (Started is not null || now >= NextVisit) Cancel(now);
        }
        else if (Started is { } start)
        {
            if (now - start >= Duration) Cancel(now);
        }
        else if (preview || now >= NextVisit)
        {
            Started = now;
        }
    }

    public static double Emergence(double age)
    {
        if (age <= 0 || age >= Duration) return 0;
        // Smoothstep over a 0.85 s rise and a 0.75 s fall; at age 0.425 both local and the result
        // are 0.5.
        var local = Math.Min(1, Math.Min(age / 0.85, (Duration - age) / 0.75));
        return local * local * (3 - 2 * local);
    }

    public static (Box Bounds, double Opacity)? Place(Box toy, double ceiling, double age)
    {
        var amount = Emergence(age);
        if (amount <= 0 || toy.W <= 0 || toy.H <= 0) return null;
        var top = Math.Min(toy.MaxY - 5, ceiling - 18);
        // Example: ceiling 100 and toy MaxY 90 give top 82 and size 16 / 0.86, about 18.6.
        var size = Math.Max(16, Math.Min(50, (ceiling - top - 2) / 0.86));
        var x = toy.MidX - size / 2 + Math.Sin(age * 2.4) * 2 * amount;
        var hidden = toy.MidY - size;
        var visible = top - size * 0.14;
        var opacity = Math.Min(1, amount / 0.3);
        return (new(x, hidden + (visible - hidden) * amount, size, size), opacity * opacity * (3 - 2 * opacity));
    }
}
