using System.Windows;

namespace CompanionDock;

/// <summary>
/// The striking toy's spring: a pull that the pointer drags, and damped swings after a release or
/// a hit. Offsets are in dock units; a clamped spring stays within the bounds that Offset is given.
/// </summary>
internal sealed class StrikingSpring
{
    readonly bool clamped;
    double pullX, pullY, releasedAt = double.NegativeInfinity, hitStrength;
    (double X, double Y) released;

    /// <summary>Only an arcade dock's ball is clamped to its bounds; a free toy swings past them.</summary>
    public StrikingSpring(bool free) => clamped = !free;

    /// <summary>Time of the last hit or release; minus infinity before the first.</summary>
    public double HitAt { get; private set; } = double.NegativeInfinity;
    public bool Dragging { get; private set; }

    const double Settle = 1.1, Frequency = 3, Damping = 4;

    public bool Moving(double now, bool reduced) => Dragging || (!reduced && now >= HitAt && now - HitAt < Settle) || (!reduced && now >= releasedAt && now - releasedAt < Settle);

    public void Drag(double dx, double dy) { Dragging = true; pullX = dx; pullY = dy; }

    /// <summary>Lets the pulled spring fly back from where it was let go.</summary>
    public void Release(double now)
    {
        if (!Dragging) return;
        Dragging = false; released = (pullX, pullY); pullX = pullY = 0; releasedAt = HitAt = now; hitStrength = 0;
    }

    /// <summary>Kicks the spring after the delay; a stronger hit swings it further.</summary>
    public void Bounce(double now, double delay, double strength) { HitAt = now + delay; hitStrength = strength; }

    /// <summary>The toy's offset now: the pull while dragging, else the decaying swings, clamped to minX..maxX.</summary>
    public (double X, double Y) Offset(double now, bool reduced, double minX, double maxX)
    {
        double x, y;
        if (Dragging) (x, y) = (pullX, pullY);
        else if (reduced) (x, y) = (0, 0);
        else
        {
            var back = Wave(now - releasedAt);
            var hit = Wave(now - HitAt) * hitStrength * 6;
            (x, y) = (released.X * back + hit, released.Y * back - Math.Abs(hit) * .5);
        }
        if (clamped) x = x < minX ? minX : x > maxX ? maxX : x;
        return (x, y);
    }

    /// <summary>In battle the toy sways gently after a hit and rests otherwise.</summary>
    public (double X, double Y) BattleSway(double now, bool reduced) => reduced ? (0, 0) : (Wave(now - HitAt) * hitStrength * 3, 0);

    static double Wave(double age) => age < 0 || age >= Settle ? 0 : Math.Exp(-Damping * age) * Math.Cos(2 * Math.PI * Frequency * age);
}
