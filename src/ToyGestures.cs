using System.Windows;

namespace CompanionDock;

/// <summary>
/// Toy clicks and casts queued for the dock's residents: true for a cast, false for a click. The
/// first is handed out at once and each next one after a short gap.
/// </summary>
internal sealed class ToyGestures
{
    const double Gap = .6;
    readonly List<bool> queue = [];
    double nextAt = double.NegativeInfinity;

    public IReadOnlyList<bool> Queue => queue;

    public void Reset() { queue.Clear(); nextAt = double.NegativeInfinity; }

    public void Add(bool cast) => queue.Add(cast);

    /// <summary>The next gesture once due, or null.</summary>
    public bool? Next(double now)
    {
        if (queue.Count == 0 || now < nextAt) return null;
        var cast = queue[0]; queue.RemoveAt(0); nextAt = now + Gap;
        return cast;
    }
}
