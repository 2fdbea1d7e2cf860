namespace CompanionDock;

/// <summary>
/// Traced outlines of striking toys by dock key, in native art pixels; RevisedDock.Correct puts
/// them in place of the target outline. No outline has been traced yet, so every dock keeps its
/// own target shape.
/// </summary>
internal static class StrikingToyContours
{
    public static readonly IReadOnlyDictionary<string, (double x, double y)[]> Points = new Dictionary<string, (double x, double y)[]>();
}
